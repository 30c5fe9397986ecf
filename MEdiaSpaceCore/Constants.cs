namespace MEdiaSpaceCore
{
    /// <summary>
    /// Constants shared by both ends.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Protocols (capture drivers) through which the camera is opened.
        /// </summary>
        public enum VIDEO_PROTOCOLS
        {
            /// <summary>DirectShow capture.</summary>
            DIRECTSHOW,
            /// <summary>Video for Windows capture.</summary>
            VFW
        }
    }
}
