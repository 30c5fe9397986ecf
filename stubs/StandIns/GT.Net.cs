// Stand-in for the GT.Net networking library, which no registry serves. It holds only the members
// that the program calls, and carries every channel of a client over one TCP connection: each
// message is a length, the channel and the object in the .NET binary serialization format.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

[assembly: InternalsVisibleTo("OfficeNode")]

namespace GT.Net
{
    /// <summary>
    /// Delegate for the errors that a client reports.
    /// </summary>
    /// <param name="summary">what went wrong</param>
    public delegate void ErrorEventNotication(ErrorSummary summary);

    /// <summary>
    /// Kinds of error that a client reports.
    /// </summary>
    public enum SummaryErrorCode
    {
        /// <summary>The connection to the other end was lost.</summary>
        RemoteUnavailable,
        /// <summary>More messages wait to be sent than the configuration allows.</summary>
        TransportBacklogged,
        /// <summary>An exception was thrown by the program's own code.</summary>
        UserException
    }

    /// <summary>
    /// Actions that a session message tells of.
    /// </summary>
    public enum SessionAction
    {
        /// <summary>The other end joined the session.</summary>
        Joined,
        /// <summary>The other end left the session.</summary>
        Left,
        /// <summary>The other end became inactive.</summary>
        Inactive
    }

    /// <summary>
    /// How a channel's messages must be delivered.
    /// </summary>
    public enum Reliability
    {
        /// <summary>Every message arrives.</summary>
        Reliable
    }

    /// <summary>
    /// Whether a channel's messages may be sent together.
    /// </summary>
    public enum MessageAggregation
    {
        /// <summary>Messages may be sent together.</summary>
        Aggregatable
    }

    /// <summary>
    /// In which order a channel's messages arrive.
    /// </summary>
    public enum Ordering
    {
        /// <summary>Messages arrive in the order they were sent.</summary>
        Ordered
    }

    /// <summary>
    /// The requirements of a channel. TCP delivers every channel reliably and in order, which is
    /// all that the program asks for, so nothing of them is kept.
    /// </summary>
    public class ChannelDeliveryRequirements
    {
        /// <summary>
        /// Creates the requirements of a channel.
        /// </summary>
        public ChannelDeliveryRequirements(Reliability reliability, MessageAggregation aggregation, Ordering ordering)
        {
        }
    }

    /// <summary>
    /// An error reported by a client.
    /// </summary>
    public class ErrorSummary
    {
        /// <summary>
        /// Creates an error summary.
        /// </summary>
        /// <param name="errorCode">kind of error</param>
        public ErrorSummary(SummaryErrorCode errorCode)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Kind of error.
        /// </summary>
        public SummaryErrorCode ErrorCode { get; private set; }
    }

    /// <summary>
    /// Thrown when nothing answers at the address and port asked for.
    /// </summary>
    public class CannotConnectException : Exception
    {
        /// <summary>
        /// Creates the exception.
        /// </summary>
        public CannotConnectException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// A message about the session with the other end.
    /// </summary>
    [Serializable]
    public class SessionMessage
    {
        /// <summary>
        /// Creates a session message. The stand-in has one session a connection, so only the
        /// action is kept.
        /// </summary>
        /// <param name="channel">channel of the session</param>
        /// <param name="clientId">identifier of the client the action is about</param>
        /// <param name="action">what happened</param>
        public SessionMessage(byte channel, int clientId, SessionAction action)
        {
            Action = action;
        }

        /// <summary>
        /// What happened.
        /// </summary>
        public SessionAction Action { get; private set; }
    }

    /// <summary>
    /// A channel that receives session messages.
    /// </summary>
    public interface ISessionStream
    {
        /// <summary>
        /// Returns the message at the given place in the queue (0 is the next), or null.
        /// </summary>
        SessionMessage DequeueMessage(int index);
    }

    /// <summary>
    /// A channel that sends and receives objects.
    /// </summary>
    public interface IObjectStream
    {
        /// <summary>
        /// Sends an object to the other end.
        /// </summary>
        void Send(object message);

        /// <summary>
        /// Returns the message at the given place in the queue (0 is the next), or null.
        /// </summary>
        object DequeueMessage(int index);
    }

    /// <summary>
    /// The settings that a client reads.
    /// </summary>
    public abstract class ClientConfiguration
    {
        /// <summary>
        /// How many messages may wait to be sent before the client reports TransportBacklogged.
        /// </summary>
        public abstract int BacklogLimit { get; }
    }

    /// <summary>
    /// A client that opens channels to other ends.
    /// </summary>
    public class Client : IDisposable
    {
        /// <summary>
        /// Creates a client.
        /// </summary>
        /// <param name="configuration">settings that the client reads</param>
        public Client(ClientConfiguration configuration)
        {
            _configuration = configuration;
        }

        private readonly ClientConfiguration _configuration;

        /// <summary>
        /// Open connections by address and port.
        /// </summary>
        private readonly Dictionary<string, Connection> _connections = new Dictionary<string, Connection>();

        /// <summary>
        /// Messages received and not yet dequeued, by channel.
        /// </summary>
        private readonly ConcurrentQueue<object>[] _received = new ConcurrentQueue<object>[256];

        /// <summary>
        /// 1 while a connection loss or a backlog waits to be reported by Update.
        /// </summary>
        private int _lost, _backlogged;

        /// <summary>
        /// Raised by Update for each error.
        /// </summary>
        public event ErrorEventNotication ErrorEvent;

        /// <summary>
        /// True from Start until Stop or the loss of a connection.
        /// </summary>
        public bool Active { get; private set; }

        /// <summary>
        /// Starts the client.
        /// </summary>
        public void Start()
        {
            Active = true;
        }

        /// <summary>
        /// Sends what waits and closes every connection.
        /// </summary>
        public void Stop()
        {
            Active = false;
            lock (_connections)
            {
                foreach (Connection connection in _connections.Values)
                    connection.Close();
                _connections.Clear();
            }
        }

        /// <summary>
        /// Stops the client.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Reports the errors met since the last update.
        /// </summary>
        public void Update()
        {
            if (Interlocked.Exchange(ref _backlogged, 0) == 1)
                ErrorEvent?.Invoke(new ErrorSummary(SummaryErrorCode.TransportBacklogged));
            if (Interlocked.Exchange(ref _lost, 0) == 1)
            {
                Active = false;
                ErrorEvent?.Invoke(new ErrorSummary(SummaryErrorCode.RemoteUnavailable));
            }
        }

        /// <summary>
        /// Returns the session channel to an address and port, connecting first if need be.
        /// </summary>
        public ISessionStream GetSessionStream(string address, string port, byte channel, ChannelDeliveryRequirements reqs)
        {
            return new Stream(this, Connect(address, port), channel);
        }

        /// <summary>
        /// Returns an object channel to an address and port, connecting first if need be.
        /// </summary>
        public IObjectStream GetObjectStream(string address, string port, byte channel, ChannelDeliveryRequirements reqs)
        {
            return new Stream(this, Connect(address, port), channel);
        }

        /// <summary>
        /// Returns the connection to an address and port, opening it the first time.
        /// </summary>
        private Connection Connect(string address, string port)
        {
            string key = address + ":" + port;
            lock (_connections)
            {
                Connection connection;
                if (!_connections.TryGetValue(key, out connection))
                {
                    // A small socket buffer keeps what the other end does not read waiting in
                    // the connection's queue, where the backlog is counted, as in GT.
                    TcpClient tcp = new TcpClient() { SendBufferSize = 65536 };
                    try
                    {
                        tcp.Connect(address, int.Parse(port));
                    }
                    catch (SocketException e)
                    {
                        tcp.Close();
                        throw new CannotConnectException("Nothing answers at " + key, e);
                    }
                    connection = new Connection(tcp, (c, message) => Queue(c).Enqueue(message), () => _lost = 1);
                    _connections.Add(key, connection);
                }
                return connection;
            }
        }

        /// <summary>
        /// Returns the queue of a channel.
        /// </summary>
        private ConcurrentQueue<object> Queue(byte channel)
        {
            lock (_received)
                return _received[channel] ?? (_received[channel] = new ConcurrentQueue<object>());
        }

        /// <summary>
        /// A channel of a connection.
        /// </summary>
        private class Stream : ISessionStream, IObjectStream
        {
            private readonly Client _client;
            private readonly Connection _connection;
            private readonly byte _channel;

            public Stream(Client client, Connection connection, byte channel)
            {
                _client = client;
                _connection = connection;
                _channel = channel;
            }

            public void Send(object message)
            {
                if (_connection.Send(_channel, message) > _client._configuration.BacklogLimit)
                    _client._backlogged = 1;
            }

            public object DequeueMessage(int index)
            {
                object message;
                return _client.Queue(_channel).TryDequeue(out message) ? message : null;
            }

            SessionMessage ISessionStream.DequeueMessage(int index)
            {
                return (SessionMessage)DequeueMessage(index);
            }
        }
    }

    /// <summary>
    /// One TCP connection that carries the messages of every channel, at either end.
    /// </summary>
    internal class Connection
    {
        /// <summary>
        /// Starts reading and writing on a connected socket.
        /// </summary>
        /// <param name="tcp">the connected socket</param>
        /// <param name="received">called on the reading thread with each channel and message</param>
        /// <param name="lost">called once when the other end closes or the connection fails</param>
        internal Connection(TcpClient tcp, Action<byte, object> received, Action lost)
        {
            _tcp = tcp;
            _stream = tcp.GetStream();
            _received = received;
            _lost = lost;
            _writer = new Thread(Write) { IsBackground = true };
            _writer.Start();
            new Thread(Read) { IsBackground = true }.Start();
        }

        private readonly TcpClient _tcp;
        private readonly NetworkStream _stream;
        private readonly Action<byte, object> _received;
        private readonly Action _lost;
        private readonly Thread _writer;
        private readonly BlockingCollection<byte[]> _outgoing = new BlockingCollection<byte[]>();
        private int _closed;

        /// <summary>
        /// Queues a message to be sent on a channel; after Close it is dropped.
        /// </summary>
        /// <returns>how many messages wait to be sent</returns>
        internal int Send(byte channel, object message)
        {
            MemoryStream frame = new MemoryStream();
            frame.Position = 5;
            new BinaryFormatter().Serialize(frame, message);
            frame.Position = 0;
            frame.Write(BitConverter.GetBytes((int)frame.Length - 5), 0, 4);
            frame.WriteByte(channel);
            lock (_outgoing)
            {
                if (!_outgoing.IsAddingCompleted)
                    _outgoing.Add(frame.ToArray());
            }
            return _outgoing.Count;
        }

        /// <summary>
        /// Sends what waits, for a second at most, and closes the connection.
        /// </summary>
        internal void Close()
        {
            Interlocked.Exchange(ref _closed, 1);
            lock (_outgoing)
                _outgoing.CompleteAdding();
            _writer.Join(1000);
            _tcp.Close();
        }

        /// <summary>
        /// Writes the queued messages until Close.
        /// </summary>
        private void Write()
        {
            try
            {
                foreach (byte[] frame in _outgoing.GetConsumingEnumerable())
                    _stream.Write(frame, 0, frame.Length);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                Lose();
            }
        }

        /// <summary>
        /// Reads messages until the connection ends.
        /// </summary>
        private void Read()
        {
            try
            {
                BinaryReader reader = new BinaryReader(_stream);
                while (true)
                {
                    int length = reader.ReadInt32();
                    byte channel = reader.ReadByte();
                    byte[] payload = reader.ReadBytes(length);
                    if (payload.Length < length)
                        throw new EndOfStreamException();
                    _received(channel, new BinaryFormatter().Deserialize(new MemoryStream(payload)));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                Lose();
            }
        }

        /// <summary>
        /// Tells of the loss once, unless Close came first.
        /// </summary>
        private void Lose()
        {
            if (Interlocked.Exchange(ref _closed, 1) == 0)
                _lost();
        }
    }
}
