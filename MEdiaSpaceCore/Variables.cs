using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using GT.Net;

namespace MEdiaSpaceCore
{
    /// <summary>
    /// Variables shared between the two ends, and the home's saved settings. Every variable
    /// travels as the same message: an object array of its name and its value.
    /// </summary>
    public class Variables
    {
        /// <summary>
        /// Creates the shared variables; a video configuration saved from now on is applied and
        /// sent to the other end.
        /// </summary>
        public Variables()
        {
            Settings.Default.SettingsSaving += new SettingsSavingEventHandler(Settings_SettingsSaving);
        }

        /// <summary>
        /// Delegate for the door actuation available event.
        /// </summary>
        /// <param name="available">whether the door can be opened</param>
        public delegate void DoorActuationAvailableHandler(bool available);

        /// <summary>
        /// Delegate for the doorbell status changed event.
        /// </summary>
        /// <param name="status">status of the doorbell</param>
        public delegate void DoorbellStatusChangeHandler(bool status);

        /// <summary>
        /// Delegate for the message changed events.
        /// </summary>
        /// <param name="message">the text message</param>
        public delegate void MessageChangeHandler(string message);

        /// <summary>
        /// Delegate for the video configuration changed event.
        /// </summary>
        /// <param name="protocol">protocol for video capture</param>
        /// <param name="compression">image compression level</param>
        /// <param name="frameRateSlow">slow frame rate when idle</param>
        /// <param name="frameRateFast">fast frame rate during call</param>
        public delegate void VideoConfigurationChangeHandler(Constants.VIDEO_PROTOCOLS protocol,
            int compression, double frameRateSlow, double frameRateFast);

        /// <summary>
        /// Delegate for the Skype handle changed event.
        /// </summary>
        /// <param name="skypeHandle">the Skype handle</param>
        public delegate void SkypeHandleChangeHandler(string skypeHandle);

        /// <summary>
        /// Raised when the other end tells whether its door can be opened.
        /// </summary>
        public event DoorActuationAvailableHandler DoorActuationAvailable;

        /// <summary>
        /// Raised when the other end's doorbell status changes.
        /// </summary>
        public event DoorbellStatusChangeHandler DoorbellStatusChanged;

        /// <summary>
        /// Raised when the home sends a text message.
        /// </summary>
        public event MessageChangeHandler HomeMessageChanged;

        /// <summary>
        /// Raised when the home's video configuration is saved here or by the other end.
        /// </summary>
        public event VideoConfigurationChangeHandler HomeVideoConfigurationChanged;

        /// <summary>
        /// Raised when the office sends a text message.
        /// </summary>
        public event MessageChangeHandler OfficeMessageChanged;

        /// <summary>
        /// Raised when the office's Skype handle changes.
        /// </summary>
        public event SkypeHandleChangeHandler OfficeSkypeHandleChanged;

        /// <summary>
        /// Stream to the other end, or null.
        /// </summary>
        private IObjectStream _stream;

        /// <summary>
        /// Latest value of each variable, by name.
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        /// <summary>
        /// True while a video configuration from the other end is saved, so it is not sent back.
        /// </summary>
        private bool _receiving;

        /// <summary>
        /// Text message of the home; assigning it sends it.
        /// </summary>
        public string homeMessage
        {
            get { return Get("homeMessage") as string; }
            set
            {
                Set("homeMessage", value);
                HomeMessageChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// Skype handle of the home.
        /// </summary>
        public string homeSkypeHandle
        {
            get { return Get("homeSkypeHandle") as string; }
            set { Set("homeSkypeHandle", value); }
        }

        /// <summary>
        /// Status of the home.
        /// </summary>
        public string homeStatus
        {
            get { return Get("homeStatus") as string; }
            set { Set("homeStatus", value); }
        }

        /// <summary>
        /// Whether the window connects to the office node when it starts.
        /// </summary>
        public bool homeConnectOnStartup
        {
            get { return Settings.Default.homeConnectOnStartup; }
        }

        /// <summary>
        /// Protocol through which the home's camera is opened.
        /// </summary>
        public Constants.VIDEO_PROTOCOLS homeProtocol
        {
            get { return Settings.Default.homeProtocol; }
        }

        /// <summary>
        /// JPEG compression of the home's video.
        /// </summary>
        public int homeCompression
        {
            get { return Settings.Default.homeCompression; }
        }

        /// <summary>
        /// Frame rate of the home's video while no call is active.
        /// </summary>
        public double homeFrameRateSlow
        {
            get { return Settings.Default.homeFrameRateSlow; }
        }

        /// <summary>
        /// Frame rate of the home's video during a call.
        /// </summary>
        public double homeFrameRateFast
        {
            get { return Settings.Default.homeFrameRateFast; }
        }

        /// <summary>
        /// Sets the stream on which variables are sent to the other end.
        /// </summary>
        /// <param name="stream">the stream, or null</param>
        public void SetStream(IObjectStream stream)
        {
            _stream = stream;
        }

        /// <summary>
        /// Asks the other end to open its door.
        /// </summary>
        public void ActuateDoor()
        {
            Send("actuateDoor", true);
        }

        /// <summary>
        /// Stores a variable received from the other end and raises its event.
        /// </summary>
        /// <param name="message">the name and value of the variable</param>
        public void HandleIncomingMessage(object message)
        {
            object[] variable = (object[])message;
            string name = (string)variable[0];
            lock (_values)
                _values[name] = variable[1];

            switch (name)
            {
                case "officeMessage":
                    OfficeMessageChanged?.Invoke((string)variable[1]);
                    break;
                case "officeSkypeHandle":
                    OfficeSkypeHandleChanged?.Invoke((string)variable[1]);
                    break;
                case "doorActuationAvailable":
                    DoorActuationAvailable?.Invoke((bool)variable[1]);
                    break;
                case "doorbellStatus":
                    DoorbellStatusChanged?.Invoke((bool)variable[1]);
                    break;
                case "homeVideoConfiguration":
                    // saving raises HomeVideoConfigurationChanged
                    object[] configuration = (object[])variable[1];
                    lock (Settings.Default)
                    {
                        _receiving = true;
                        Settings.Default.homeProtocol = (Constants.VIDEO_PROTOCOLS)configuration[0];
                        Settings.Default.homeCompression = (int)configuration[1];
                        Settings.Default.homeFrameRateSlow = (double)configuration[2];
                        Settings.Default.homeFrameRateFast = (double)configuration[3];
                        Settings.Default.Save();
                        _receiving = false;
                    }
                    break;
            }
        }

        /// <summary>
        /// Applies the saved video configuration, and sends it to the other end unless it came
        /// from there.
        /// </summary>
        private void Settings_SettingsSaving(object sender, CancelEventArgs e)
        {
            if (!_receiving)
                Send("homeVideoConfiguration", new object[] { homeProtocol, homeCompression, homeFrameRateSlow, homeFrameRateFast });
            HomeVideoConfigurationChanged?.Invoke(homeProtocol, homeCompression, homeFrameRateSlow, homeFrameRateFast);
        }

        /// <summary>
        /// Returns a variable's value, or null.
        /// </summary>
        private object Get(string name)
        {
            object value;
            lock (_values)
                return _values.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// Stores a variable's value and sends it to the other end.
        /// </summary>
        private void Set(string name, object value)
        {
            lock (_values)
                _values[name] = value;
            Send(name, value);
        }

        /// <summary>
        /// Sends a variable to the other end when there is a stream.
        /// </summary>
        private void Send(string name, object value)
        {
            IObjectStream stream = _stream;
            if (stream != null)
                stream.Send(new object[] { name, value });
        }
    }
}
