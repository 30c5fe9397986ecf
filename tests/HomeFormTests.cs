/*
 * Tests the home window against an OfficeNode that listens on a free loopback port in the same
 * process. The constructor starts that office and points Settings.Default.officePort at it, so
 * every window a test creates connects there. Each test starts the window, clicks buttons, types
 * lines or sends office commands. It then uses WaitFor to pump window messages until the chat
 * text, control states, the office's printed log or private fields of the form and its
 * VideoWrapper show the expected result. Dispose disconnects a live session, closes the window and
 * the office, and resets the settings. Tests run one at a time, since they all share
 * Settings.Default.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;
using GT.Net;
using MEdiaSpaceCore;
using MEdiaSpaceHome;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MEdiaSpace.Tests
{
    /// <summary>
    /// Drives the home window as Program starts it, with the office-node stand-in on a free port.
    /// </summary>
    public class HomeFormTests : IDisposable
    {
        /// <summary>
        /// Collects what the office prints, one "name = value" line per shared variable the home
        /// sends, which the Office property exposes to assertions.
        /// </summary>
        private readonly StringWriter _log = new StringWriter();
        private readonly OfficeNode.OfficeNode _office;
        private HomeForm _form;

        public HomeFormTests()
        {
            // Port 0 lets the listener take a free port, and Port reads back the one chosen. The
            // log is wrapped as synchronized because the office writes from its own threads while
            // the test thread reads it.
            _office = new OfficeNode.OfficeNode(0, TextWriter.Synchronized(_log));
            Settings.Default.officePort = _office.Port;
        }

        public void Dispose()
        {
            // The connect button toggles, so it is clicked only while the chat shows a connection
            // that no disconnect line has yet closed; clicking while disconnected would connect
            // again.
            if (Chat.Contains("Connected!") && !Chat.EndsWith("Disconnected from the office node" + Environment.NewLine))
                Click("connectButton");
            _form.Close();
            _office.Close();
            // Reset returns the settings to their defaults, so values a test saved, such as
            // homeConnectOnStartup, do not reach the next test's window. The lock is the same one
            // taken where the timer's thread may still be writing the settings.
            lock (Settings.Default)
                Settings.Default.Reset();
        }

        private string Chat
        {
            get { return Control("chatOutputBox").Text; }
        }

        private string Office
        {
            get { return _log.ToString(); }
        }

        private void Start()
        {
            _form = new HomeForm();
            _form.Show();
        }

        private Control Control(string name)
        {
            return _form.Controls[name];
        }

        private void Click(string button)
        {
            ((Button)Control(button)).PerformClick();
        }

        private Color ImageColor(string button)
        {
            // Buttons swap between resource bitmaps, and the pixel at (0, 0) is what tells the
            // swapped image apart in the assertions.
            return ((Bitmap)((Button)Control(button)).Image).GetPixel(0, 0);
        }

        private object FormField(string name)
        {
            // Reads a private instance field of the form by reflection, so a renamed field fails
            // here rather than in an assertion.
            return typeof(HomeForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
        }

        private object VideoField(string name)
        {
            object video = FormField("_videoWrapper");
            return typeof(VideoWrapper).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(video);
        }

        /// <summary>
        /// Pumps the window's messages until the condition holds, for 20 seconds at most.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            // Up to 2000 rounds of 10 ms give the 20-second bound. DoEvents lets work posted to
            // the window by network or timer threads run on this thread, which owns the window.
            for (int i = 0; i < 2000 && !condition(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // The condition is checked once more so that a timeout fails the test instead of
            // passing silently.
            Assert.True(condition());
        }

        private void Connect()
        {
            Start();
            Click("connectButton");
            WaitFor(() => Chat.Contains("Connected!"));
        }

        private void Type(string line)
        {
            Control box = Control("chatInputBox");
            box.Text = line;
            // Sets the text and then raises the box's KeyUp with Return by reflection, as if Enter
            // had been released in the box.
            typeof(Control).GetMethod("OnKeyUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { new KeyEventArgs(Keys.Return) });
        }

        [Fact]
        public void StartShowsStatusLines()
        {
            Start();
            Assert.Contains("MEdia Space: Setting up video..." + Environment.NewLine + "MEdia Space: Connecting to Skype application...", Chat);
            Assert.True(Control("connectButton").Enabled);
            Assert.False(Control("doorButton").Enabled || Control("documentButton").Enabled || Control("toolsButton").Enabled || Control("phoneButton").Enabled);
            Assert.Equal(ImageColor("phoneButton"), MEdiaSpaceHome.Properties.Resources.greenphone.GetPixel(0, 0));
            // The outgoing picture only gets an image once the camera's first frame has been
            // shown, so the test waits for it.
            WaitFor(() => ((PictureBox)Control("outgoingPictureBox")).Image != null);
        }

        [Fact]
        public void DisplayWorkDuringLoadRunsOnWindowThread()
        {
            // while Load runs, Mono's Invoke from another thread runs the work on that thread
            TextBox probe = new TextBox();
            Thread shownOn = null;
            probe.TextChanged += delegate { shownOn = Thread.CurrentThread; };
            _form = new HomeForm();
            _form.Load += delegate
            {
                Thread other = new Thread(() => _form.DisplayTextInControl(probe, "shown"));
                other.Start();
                // The wait is bounded at 500 ms so that Load still returns if the other thread's
                // call is held until Load ends.
                other.Join(500);
            };
            _form.Show();
            WaitFor(() => shownOn != null);
            // The text change must have run on the test thread, which is the window's thread.
            Assert.Equal(Thread.CurrentThread, shownOn);
        }

        [Fact]
        public void ConnectDisconnectAndOfficeLeaving()
        {
            Connect();
            Assert.Contains("Connecting to the office node..." + Environment.NewLine + "MEdia Space: Connected!", Chat);
            Assert.Equal(ImageColor("connectButton"), MEdiaSpaceHome.Properties.Resources.disconnect.GetPixel(0, 0));
            Assert.True(Control("phoneButton").Enabled && Control("documentButton").Enabled && Control("toolsButton").Enabled);
            // These lines come from the office printing what the home sent; the handle matches
            // Environment.UserName, which is the signed-in Skype handle.
            WaitFor(() => Office.Contains("homeStatus = Robin's Home Office") && Office.Contains("homeSkypeHandle = " + Environment.UserName));

            Click("connectButton");
            // Disconnecting updates the chat before Click returns, so no wait is needed here.
            Assert.EndsWith("Disconnected from the office node" + Environment.NewLine, Chat);
            Assert.Equal(ImageColor("connectButton"), MEdiaSpaceHome.Properties.Resources.connect.GetPixel(0, 0));
            Assert.False(Control("phoneButton").Enabled || Control("documentButton").Enabled || Control("toolsButton").Enabled);
            WaitFor(() => Office.Contains("Home left"));

            Click("connectButton");
            WaitFor(() => Chat.EndsWith("Connected!" + Environment.NewLine));
            // Frames are counted and then awaited again so that video is known to flow in the new
            // session before the office marks itself inactive.
            int frames = _office.FramesReceived;
            WaitFor(() => _office.FramesReceived > frames);
            _office.Command("/inactive");
            WaitFor(() => Chat.EndsWith("Disconnected from the office node" + Environment.NewLine));
            Assert.False(Control("toolsButton").Enabled);

            // connecting again stops the client and the timer of the session that ended, even
            // while that timer waits for the window to show an office line
            Client oldClient = (Client)FormField("_client");
            System.Timers.Timer oldTimer = (System.Timers.Timer)FormField("_timer");
            _office.Command("still there?");
            // Gives the office's chat line time to reach the home before reconnecting.
            Thread.Sleep(200);
            Click("connectButton");
            WaitFor(() => Chat.EndsWith("Connected!" + Environment.NewLine));
            Assert.False(oldClient.Active || oldTimer.Enabled);
        }

        [Fact]
        public void CannotConnectThenTriesAgain()
        {
            // With the office closed nothing listens on the port, so each of the two clicks fails
            // and prints the message once.
            _office.Close();
            Start();
            Click("connectButton");
            Click("connectButton");
            string message = "Cannot connect to the office node. (The office node might not be running right now...)";
            // Splitting on '\n' counts chat lines; a count of 2 shows the second click tried again
            // instead of being ignored.
            Assert.Equal(2, Chat.Split('\n').Count(line => line.Contains(message)));
            Assert.False(Control("toolsButton").Enabled);
        }

        [Fact]
        public void LostConnectionDisconnects()
        {
            Connect();
            // Closing the office drops the home's connection; the home first reports network
            // difficulties and then disconnects.
            _office.Close();
            WaitFor(() => Chat.EndsWith("Experiencing network difficulties..." + Environment.NewLine + "MEdia Space: Disconnected from the office node" + Environment.NewLine));
            Assert.False(Control("toolsButton").Enabled);
        }

        [Fact]
        public void ChatBothWaysInOrder()
        {
            Connect();
            Type("one");
            Type("two");
            Assert.Contains("Home: one" + Environment.NewLine + "Home: two", Chat);
            WaitFor(() => Office.Contains("homeMessage = two"));
            // Both lines travel over one connection whose writer thread sends its queue first in,
            // first out, so they are printed in the order typed.
            Assert.True(Office.IndexOf("homeMessage = one") < Office.IndexOf("homeMessage = two"));
            _office.Command("three");
            _office.Command("four");
            WaitFor(() => Chat.Contains("Office: three" + Environment.NewLine + "Office: four"));
        }

        [Fact]
        public void DoorOpensWhileAvailable()
        {
            Connect();
            // Sends doorActuationAvailable = true, which enables the door button; "/door off"
            // sends false.
            _office.Command("/door on");
            WaitFor(() => Control("doorButton").Enabled);
            Click("doorButton");
            WaitFor(() => Office.Contains("actuateDoor = True"));
            _office.Command("/door off");
            WaitFor(() => !Control("doorButton").Enabled);
        }

        [Fact]
        public void ConnectsOnStartupWhenSaved()
        {
            Settings.Default.homeConnectOnStartup = true;
            Settings.Default.Save();
            Settings.Default.Reload();
            // Set again after Reload so the window connects to this test's office.
            Settings.Default.officePort = _office.Port;
            Start();
            WaitFor(() => Chat.Contains("Connected!"));
        }

        [Fact]
        public void FramesBothWays()
        {
            Connect();
            WaitFor(() => _office.FramesReceived > 2 && ((PictureBox)Control("incomingPictureBox")).Image != null);
        }

        [Fact]
        public void OfficeVideoConfigurationIsAppliedAndSaved()
        {
            Connect();
            // Sends protocol VFW, compression 80, slow rate 2 and fast rate 20; with no call
            // active the video runs at the slow rate, so _frameRate becomes 2.
            _office.Command("/video VFW 80 2 20");
            WaitFor(() => (double)VideoField("_frameRate") == 2);
            Assert.Equal(80, VideoField("_compression"));
            // the timer's thread may still be writing the file
            lock (Settings.Default)
                Settings.Default.Reload();
            Assert.Equal(Constants.VIDEO_PROTOCOLS.VFW, Settings.Default.homeProtocol);
            Assert.Equal(20, Settings.Default.homeFrameRateFast);
            // The office's log never shows homeVideoConfiguration, so the home does not send the
            // received configuration back.
            Assert.DoesNotContain("homeVideoConfiguration", Office);
        }

        [Fact]
        public void BackloggedOfficeSlowsVideoDown()
        {
            // an office node that accepts, says Joined and never reads
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            // A small receive buffer on a listener that never reads lets the home's frames pile up
            // in its connection queue until the backlog limit is passed. The client then reports
            // TransportBacklogged and the frame rate drops below 30.
            listener.Server.ReceiveBufferSize = 4096;
            listener.Start();
            Settings.Default.officePort = ((IPEndPoint)listener.LocalEndpoint).Port;
            Settings.Default.homeFrameRateSlow = 30;
            Start();
            Click("connectButton");
            // Builds the Joined message in the connection's own framing: a 4-byte payload length,
            // channel byte 0 (the session channel), then the serialized message.
            MemoryStream joined = new MemoryStream();
            new BinaryFormatter().Serialize(joined, new SessionMessage(0, 0, SessionAction.Joined));
            NetworkStream office = listener.AcceptTcpClient().GetStream();
            office.Write(BitConverter.GetBytes((int)joined.Length), 0, 4);
            office.WriteByte(0);
            office.Write(joined.ToArray(), 0, (int)joined.Length);

            WaitFor(() => (double)VideoField("_frameRate") < 30);
            listener.Stop();
        }

        [Fact]
        public void CallPlacedAndEnded()
        {
            Connect();
            Click("phoneButton");
            // Before the office has sent a handle, clicking leaves the phone image green after
            // half a second.
            Thread.Sleep(500);
            Application.DoEvents();
            Assert.Equal(ImageColor("phoneButton"), MEdiaSpaceHome.Properties.Resources.greenphone.GetPixel(0, 0));

            _office.Command("/handle office");
            // "/handle" without a name sends null, which disables the phone button; sending a name
            // enables it again.
            _office.Command("/handle");
            WaitFor(() => !Control("phoneButton").Enabled);
            _office.Command("/handle office");
            WaitFor(() => Control("phoneButton").Enabled);
            Click("phoneButton");
            WaitFor(() => ImageColor("phoneButton") == MEdiaSpaceHome.Properties.Resources.redphone.GetPixel(0, 0));
            // The video runs at the fast rate during a call and goes back to the slow rate when
            // the call ends.
            Assert.Equal(Settings.Default.homeFrameRateFast, VideoField("_frameRate"));

            Click("phoneButton");
            WaitFor(() => ImageColor("phoneButton") == MEdiaSpaceHome.Properties.Resources.greenphone.GetPixel(0, 0));
            Assert.Equal(Settings.Default.homeFrameRateSlow, VideoField("_frameRate"));
        }

        /// <summary>
        /// Clicks the tools button and, in the dialog, calls the action and clicks a button.
        /// </summary>
        private void InToolsDialog(Action<ControlPanel> action, string button)
        {
            // The timer is started before the click, so it can act on the dialog even if the click
            // only returns once the dialog has closed. Its ticks run on the window thread.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer() { Interval = 100 };
            timer.Tick += delegate
            {
                ControlPanel panel = Application.OpenForms.OfType<ControlPanel>().FirstOrDefault();
                // Waits until the dialog is visible before touching it, and stops the timer so the
                // action runs once.
                if (panel != null && panel.Visible)
                {
                    timer.Stop();
                    action(panel);
                    ((Button)panel.Controls[button]).PerformClick();
                }
            };
            timer.Start();
            Click("toolsButton");
        }

        [Fact]
        public void ToolsOkAppliesAndCancelChangesNothing()
        {
            Connect();
            InToolsDialog(panel =>
            {
                ((NumericUpDown)panel.Controls["compressionUpDown"]).Value = 70;
                ((NumericUpDown)panel.Controls["frameRateSlowUpDown"]).Value = 3;
                ((NumericUpDown)panel.Controls["frameRateFastUpDown"]).Value = 12;
            }, "okButton");
            // OK applies the values at once: the slow rate 3 becomes the frame rate, since no call
            // is active, and compression becomes 70.
            Assert.Equal(3.0, VideoField("_frameRate"));
            Assert.Equal(70, VideoField("_compression"));
            WaitFor(() => Office.Contains("homeVideoConfiguration = DIRECTSHOW 70 3 12"));

            decimal shown = 0;
            InToolsDialog(panel =>
            {
                shown = ((NumericUpDown)panel.Controls["frameRateFastUpDown"]).Value;
                ((NumericUpDown)panel.Controls["frameRateFastUpDown"]).Value = 25;
            }, "cancelButton");
            // The dialog opened showing the fast rate saved by OK. After Reload the saved value is
            // still 12, so Cancel discarded the 25.
            Assert.Equal(12, shown);
            Settings.Default.Reload();
            Assert.Equal(12, Settings.Default.homeFrameRateFast);
        }
    }
}
