using GT.Net;

namespace MEdiaSpaceCore
{
    /// <summary>
    /// The program's configuration of its GT client.
    /// </summary>
    public class MEdiaSpaceClientConfiguration : ClientConfiguration
    {
        /// <summary>
        /// How many messages, about two seconds of video at the fast frame rate, may wait to be
        /// sent before the client reports TransportBacklogged.
        /// </summary>
        public override int BacklogLimit
        {
            get { return 30; }
        }
    }
}
