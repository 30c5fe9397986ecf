using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace MEdiaSpaceCore
{
    /// <summary>
    /// Base window whose display methods may be called from any thread: each does its work on
    /// the window's thread.
    /// </summary>
    public class CustomForm : Form
    {
        /// <summary>
        /// Enables or disables a control.
        /// </summary>
        /// <param name="control">the control</param>
        /// <param name="enabled">on/off status of the control</param>
        public void EnableControl(Control control, bool enabled)
        {
            OnWindowThread(delegate { control.Enabled = enabled; });
        }

        /// <summary>
        /// Shows an image in a picture box and frees the one it showed before.
        /// </summary>
        /// <param name="pictureBox">the picture box</param>
        /// <param name="image">the image, or null to clear the picture box</param>
        public void DisplayImageInPictureBox(PictureBox pictureBox, Image image)
        {
            OnWindowThread(delegate
            {
                Image old = pictureBox.Image;
                pictureBox.Image = image;
                if (old != null && old != image)
                    old.Dispose();
            });
        }

        /// <summary>
        /// Sets a control's text; a text box then shows its last line.
        /// </summary>
        /// <param name="control">the control</param>
        /// <param name="text">the new text</param>
        public void DisplayTextInControl(Control control, string text)
        {
            OnWindowThread(delegate
            {
                control.Text = text;
                TextBox textBox = control as TextBox;
                if (textBox != null)
                {
                    textBox.SelectionStart = textBox.TextLength;
                    textBox.ScrollToCaret();
                }
            });
        }

        /// <summary>
        /// Gives a control the focus.
        /// </summary>
        /// <param name="control">the control</param>
        public void FocusOnControl(Control control)
        {
            OnWindowThread(delegate { control.Focus(); });
        }

        /// <summary>
        /// The thread that created the window. Mono's InvokeRequired is false on every thread
        /// until the window's Load event ends, and its Invoke then runs the work on the calling
        /// thread, so the thread is compared instead and the work is queued with BeginInvoke.
        /// </summary>
        private readonly Thread _windowThread = Thread.CurrentThread;

        /// <summary>
        /// Runs work on the window's thread, waiting for it; once the window is closed it is
        /// dropped.
        /// </summary>
        /// <param name="work">the work</param>
        protected void OnWindowThread(MethodInvoker work)
        {
            if (IsDisposed)
                return;
            if (Thread.CurrentThread == _windowThread)
            {
                work();
                return;
            }
            try
            {
                EndInvoke(BeginInvoke(work));
            }
            catch (InvalidOperationException)
            {
                // the window was closed while the work waited
            }
        }
    }
}
