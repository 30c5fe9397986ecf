using System.Configuration;

namespace MEdiaSpaceCore
{
    /// <summary>
    /// The home's saved settings. The office node's address and port are read from the program's
    /// configuration file; the rest are kept for each user from one run to the next.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// The settings of this run.
        /// </summary>
        public static Settings Default { get; } = new Settings();

        /// <summary>
        /// Saves the user's settings; a save waits for one under way on another thread, and so
        /// does whatever locks this object.
        /// </summary>
        public override void Save()
        {
            lock (this)
                base.Save();
        }

        /// <summary>
        /// Address of the office node.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("127.0.0.1")]
        public string officeAddress
        {
            get { return (string)this["officeAddress"]; }
            set { this["officeAddress"] = value; }
        }

        /// <summary>
        /// Port of the office node.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("8080")]
        public int officePort
        {
            get { return (int)this["officePort"]; }
            set { this["officePort"] = value; }
        }

        /// <summary>
        /// Whether the window connects to the office node when it starts.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool homeConnectOnStartup
        {
            get { return (bool)this["homeConnectOnStartup"]; }
            set { this["homeConnectOnStartup"] = value; }
        }

        /// <summary>
        /// Protocol through which the home's camera is opened.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("DIRECTSHOW")]
        public Constants.VIDEO_PROTOCOLS homeProtocol
        {
            get { return (Constants.VIDEO_PROTOCOLS)this["homeProtocol"]; }
            set { this["homeProtocol"] = value; }
        }

        /// <summary>
        /// JPEG compression of the home's video, from 0 (best quality) to 100 (smallest).
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("50")]
        public int homeCompression
        {
            get { return (int)this["homeCompression"]; }
            set { this["homeCompression"] = value; }
        }

        /// <summary>
        /// Frame rate of the home's video while no call is active.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("5")]
        public double homeFrameRateSlow
        {
            get { return (double)this["homeFrameRateSlow"]; }
            set { this["homeFrameRateSlow"] = value; }
        }

        /// <summary>
        /// Frame rate of the home's video during a call.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("15")]
        public double homeFrameRateFast
        {
            get { return (double)this["homeFrameRateFast"]; }
            set { this["homeFrameRateFast"] = value; }
        }
    }
}
