// Stand-in for the office node, the other end of the video link, which is a separate program not
// in this project. It listens on 127.0.0.1, sends Joined to the home that connects, prints what
// arrives, sends the camera stand-in's frames, and turns typed lines into the office's messages.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GT.Net;
using MEdiaSpaceCore;

namespace OfficeNode
{
    /// <summary>
    /// The office end of one home at a time.
    /// </summary>
    public class OfficeNode : IObjectStream
    {
        /// <summary>
        /// Channels of the home's streams.
        /// </summary>
        private const byte SESSION = 0, VIDEO = 1, VALUES = 2;

        /// <summary>
        /// Starts listening on a port of 127.0.0.1 (0 for a free one).
        /// </summary>
        /// <param name="port">the port</param>
        /// <param name="output">where what arrives is printed</param>
        public OfficeNode(int port, TextWriter output)
        {
            _output = output;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _video = new VideoWrapper(Constants.VIDEO_PROTOCOLS.DIRECTSHOW, 5, 50, frame => frame.Dispose());
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private readonly TcpListener _listener;
        private readonly TextWriter _output;
        private readonly VideoWrapper _video;
        private Connection _home;

        /// <summary>
        /// The port listened on.
        /// </summary>
        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// Video frames received from the home.
        /// </summary>
        public int FramesReceived;

        /// <summary>
        /// Starts the office node: the port is the optional argument, 8080 by default.
        /// </summary>
        public static void Main(string[] args)
        {
            OfficeNode office = new OfficeNode(args.Length > 0 ? int.Parse(args[0]) : 8080, Console.Out);
            Console.WriteLine("Office node listening on 127.0.0.1:" + office.Port);
            Console.WriteLine("Type a chat line, or: /handle [name], /door on|off, /bell on|off, /video PROTOCOL COMPRESSION SLOW FAST, /left, /inactive, /quit");
            string line;
            while ((line = Console.ReadLine()) != null && line != "/quit")
                office.Command(line);
            office.Close();
        }

        /// <summary>
        /// Carries out a typed line.
        /// </summary>
        /// <param name="line">a chat line or a command</param>
        public void Command(string line)
        {
            string[] words = line.Split(' ');
            switch (words[0])
            {
                case "/handle":
                    SetVariable("officeSkypeHandle", words.Length > 1 ? words[1] : null);
                    break;
                case "/door":
                    SetVariable("doorActuationAvailable", words[1] == "on");
                    break;
                case "/bell":
                    SetVariable("doorbellStatus", words[1] == "on");
                    break;
                case "/video":
                    SetVariable("homeVideoConfiguration", new object[] {
                        Enum.Parse(typeof(Constants.VIDEO_PROTOCOLS), words[1]), int.Parse(words[2]),
                        double.Parse(words[3]), double.Parse(words[4]) });
                    break;
                case "/left":
                    Send(SESSION, new SessionMessage(SESSION, 0, SessionAction.Left));
                    break;
                case "/inactive":
                    Send(SESSION, new SessionMessage(SESSION, 0, SessionAction.Inactive));
                    break;
                default:
                    SetVariable("officeMessage", line);
                    break;
            }
        }

        /// <summary>
        /// Drops the home and stops listening.
        /// </summary>
        public void Close()
        {
            _listener.Stop();
            Drop(_home);
        }

        /// <summary>
        /// Sends a shared variable to the home.
        /// </summary>
        private void SetVariable(string name, object value)
        {
            Send(VALUES, new object[] { name, value });
        }

        /// <summary>
        /// Sends a video frame to the home; the video wrapper calls it.
        /// </summary>
        void IObjectStream.Send(object message)
        {
            Send(VIDEO, message);
        }

        /// <summary>
        /// The office node reads its messages as they arrive, so none wait.
        /// </summary>
        object IObjectStream.DequeueMessage(int index)
        {
            return null;
        }

        /// <summary>
        /// Sends a message to the home, if one is connected.
        /// </summary>
        private void Send(byte channel, object message)
        {
            Connection home = _home;
            if (home != null)
                home.Send(channel, message);
        }

        /// <summary>
        /// Takes one home at a time until the listener stops.
        /// </summary>
        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient tcp = _listener.AcceptTcpClient();
                    Drop(_home);
                    _output.WriteLine("Home connected");
                    Connection home = null;
                    home = _home = new Connection(tcp, Receive, () => Drop(home));
                    Send(SESSION, new SessionMessage(SESSION, 0, SessionAction.Joined));
                    _video.SetStream(this);
                }
            }
            catch (Exception e) when (e is SocketException || e is InvalidOperationException)
            {
                // the listener was stopped, maybe before the first accept
            }
        }

        /// <summary>
        /// Prints what arrives from the home and counts its frames.
        /// </summary>
        private void Receive(byte channel, object message)
        {
            if (channel == VIDEO && Interlocked.Increment(ref FramesReceived) % 10 == 0)
                _output.WriteLine("Video frames received: " + FramesReceived);
            object[] variable = message as object[];
            if (variable == null)
                return;
            object[] configuration = variable[1] as object[];
            _output.WriteLine(variable[0] + " = " + (configuration != null ? string.Join(" ", configuration) : variable[1]));
        }

        /// <summary>
        /// Stops sending video and closes the connection to a home, if it is still the one connected.
        /// </summary>
        private void Drop(Connection home)
        {
            if (home != null && Interlocked.CompareExchange(ref _home, null, home) == home)
            {
                _video.SetStream(null);
                _video.Stop();
                home.Close();
                _output.WriteLine("Home left");
            }
        }
    }
}
