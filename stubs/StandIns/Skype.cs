// Stand-in for the Skype desktop program, a host program that can't run here. It is signed in as
// the machine's user, and the other end answers every call placed to a handle at once.
using System;
using System.Threading;

namespace Skype
{
    /// <summary>
    /// States of a call.
    /// </summary>
    public enum CallStatus
    {
        /// <summary>The call is being placed.</summary>
        Routing,
        /// <summary>The call is connected.</summary>
        InProgress,
        /// <summary>The call has ended.</summary>
        Finished
    }

    /// <summary>
    /// A call placed through the stand-in.
    /// </summary>
    public class Call
    {
        /// <summary>
        /// Creates a call on its way.
        /// </summary>
        internal Call(SkypeClient skype)
        {
            _skype = skype;
        }

        private readonly SkypeClient _skype;

        /// <summary>
        /// State of the call.
        /// </summary>
        public CallStatus Status { get; private set; }

        /// <summary>
        /// Hangs up.
        /// </summary>
        public void Finish()
        {
            SetStatus(CallStatus.Finished);
        }

        /// <summary>
        /// Changes the state, once for each state, and tells the client.
        /// </summary>
        internal void SetStatus(CallStatus status)
        {
            lock (this)
            {
                if (Status >= status)
                    return;
                Status = status;
            }
            _skype.OnCallStatusChanged(this);
        }
    }

    /// <summary>
    /// The running Skype program.
    /// </summary>
    public class SkypeClient
    {
        /// <summary>
        /// Raised when a call's status changes.
        /// </summary>
        public event Action<Call> CallStatusChanged;

        /// <summary>
        /// Handle of the signed-in user: the machine's user name.
        /// </summary>
        public string CurrentUserHandle
        {
            get { return Environment.UserName; }
        }

        /// <summary>
        /// Places a call to a handle; it connects on another thread.
        /// </summary>
        public Call PlaceCall(string handle)
        {
            Call call = new Call(this);
            ThreadPool.QueueUserWorkItem(state => call.SetStatus(CallStatus.InProgress));
            return call;
        }

        /// <summary>
        /// Raises CallStatusChanged.
        /// </summary>
        internal void OnCallStatusChanged(Call call)
        {
            CallStatusChanged?.Invoke(call);
        }
    }
}
