using System.Drawing;
using System.Resources;

namespace MEdiaSpaceHome.Properties
{
    /// <summary>
    /// Images that the home window switches between.
    /// </summary>
    internal static class Resources
    {
        private static readonly ResourceManager _resources = new ResourceManager("MEdiaSpaceHome.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// Connect button image while not connected.
        /// </summary>
        internal static Bitmap connect
        {
            get { return (Bitmap)_resources.GetObject("connect"); }
        }

        /// <summary>
        /// Connect button image while connected.
        /// </summary>
        internal static Bitmap disconnect
        {
            get { return (Bitmap)_resources.GetObject("disconnect"); }
        }

        /// <summary>
        /// Phone button image while no call is active.
        /// </summary>
        internal static Bitmap greenphone
        {
            get { return (Bitmap)_resources.GetObject("greenphone"); }
        }

        /// <summary>
        /// Phone button image during a call.
        /// </summary>
        internal static Bitmap redphone
        {
            get { return (Bitmap)_resources.GetObject("redphone"); }
        }
    }
}
