using Skype;

namespace MEdiaSpaceCore
{
    /// <summary>
    /// Places and ends audio calls to the other end through Skype.
    /// </summary>
    public class AudioWrapper
    {
        /// <summary>
        /// Creates an audio wrapper.
        /// </summary>
        /// <param name="sinkUsername">Skype handle to call, or null</param>
        public AudioWrapper(string sinkUsername)
        {
            _sinkUsername = sinkUsername;
            _skype.CallStatusChanged += Skype_CallStatusChanged;
        }

        /// <summary>
        /// Delegate for the call connected event.
        /// </summary>
        /// <param name="talking">whether a call is in progress</param>
        public delegate void CallConnectedHandler(bool talking);

        /// <summary>
        /// Delegate for the calling available event.
        /// </summary>
        /// <param name="available">whether a call can be placed</param>
        public delegate void CallingAvailableHandler(bool available);

        /// <summary>
        /// Raised when a call connects and when it ends.
        /// </summary>
        public event CallConnectedHandler CallConnected;

        /// <summary>
        /// Raised when calling becomes possible or impossible.
        /// </summary>
        public event CallingAvailableHandler CallingAvailable;

        private readonly SkypeClient _skype = new SkypeClient();
        private string _sinkUsername;
        private Call _call;

        /// <summary>
        /// Returns the handle of the signed-in Skype user, or null where there is none.
        /// </summary>
        public string CurrentHandle()
        {
            string handle = _skype.CurrentUserHandle;
            return string.IsNullOrEmpty(handle) ? null : handle;
        }

        /// <summary>
        /// Sets the Skype handle to call; calling is possible while there is one and a user is
        /// signed in.
        /// </summary>
        /// <param name="sinkUsername">the handle, or null</param>
        public void SetSinkUsername(string sinkUsername)
        {
            bool wasAvailable = CallingPossible();
            _sinkUsername = sinkUsername;
            bool available = CallingPossible();
            if (available != wasAvailable)
                CallingAvailable?.Invoke(available);
        }

        /// <summary>
        /// Calls the sink, unless there is no handle to call or a call is under way.
        /// </summary>
        public void StartCall()
        {
            lock (this)
            {
                if (CallingPossible() && _call == null)
                    _call = _skype.PlaceCall(_sinkUsername);
            }
        }

        /// <summary>
        /// Hangs up the call, if there is one.
        /// </summary>
        public void StopCall()
        {
            Call call = _call;
            if (call != null)
                call.Finish();
        }

        /// <summary>
        /// Tells whether a call is in progress.
        /// </summary>
        public bool IsTalking()
        {
            Call call = _call;
            return call != null && call.Status == CallStatus.InProgress;
        }

        /// <summary>
        /// Whether there is a handle to call and a signed-in user.
        /// </summary>
        private bool CallingPossible()
        {
            return _sinkUsername != null && CurrentHandle() != null;
        }

        /// <summary>
        /// Raises CallConnected when the call connects or ends.
        /// </summary>
        private void Skype_CallStatusChanged(Call call)
        {
            if (call.Status == CallStatus.Finished)
            {
                lock (this)
                    _call = null;
                CallConnected?.Invoke(false);
            }
            else if (call.Status == CallStatus.InProgress)
                CallConnected?.Invoke(true);
        }
    }
}
