using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using Camera;
using GT.Net;

namespace MEdiaSpaceCore
{
    /// <summary>
    /// Captures the local camera's images and sends them to the other end as JPEG bytes, and
    /// decodes the images received from there.
    /// </summary>
    public class VideoWrapper
    {
        /// <summary>
        /// Creates a video wrapper; Start begins capturing.
        /// </summary>
        /// <param name="protocol">protocol through which the camera is opened</param>
        /// <param name="frameRate">frames captured a second</param>
        /// <param name="compression">JPEG compression, from 0 (best quality) to 100 (smallest)</param>
        /// <param name="localImageSent">called with each captured image</param>
        public VideoWrapper(Constants.VIDEO_PROTOCOLS protocol, double frameRate, int compression, LocalImageSentHandler localImageSent)
        {
            _camera = new CaptureDevice(protocol.ToString());
            _frameRate = frameRate;
            _compression = compression;
            _localImageSent = localImageSent;
        }

        /// <summary>
        /// Delegate for each captured image.
        /// </summary>
        /// <param name="image">the captured image</param>
        public delegate void LocalImageSentHandler(Image image);

        /// <summary>
        /// Delegate for each image received from the other end.
        /// </summary>
        /// <param name="image">the received image</param>
        public delegate void RemoteImageReceivedHandler(Image image);

        /// <summary>
        /// Raised with each image received from the other end.
        /// </summary>
        public event RemoteImageReceivedHandler ImageReceived;

        /// <summary>
        /// Lowest frame rate that SlowDown goes to.
        /// </summary>
        private const double MIN_FRAME_RATE = 1;

        /// <summary>
        /// The JPEG encoder, looked up once rather than for every frame.
        /// </summary>
        private static readonly ImageCodecInfo JPEG_ENCODER = Array.Find(ImageCodecInfo.GetImageEncoders(), codec => codec.FormatID == ImageFormat.Jpeg.Guid);

        private readonly LocalImageSentHandler _localImageSent;
        private readonly object _lock = new object();
        private CaptureDevice _camera;
        private double _frameRate;
        private int _compression;
        private IObjectStream _stream;
        private bool _capturing;
        private Thread _captureThread;

        /// <summary>
        /// Starts capturing, unless it is already.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                _capturing = true;
                if (_captureThread == null)
                {
                    _captureThread = new Thread(Capture);
                    _captureThread.IsBackground = true;
                    _captureThread.Start();
                }
            }
        }

        /// <summary>
        /// Stops capturing after the image under way.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
                _capturing = false;
        }

        /// <summary>
        /// Sets the stream that images are sent on, and captures; null stops sending.
        /// </summary>
        /// <param name="stream">the stream, or null</param>
        public void SetStream(IObjectStream stream)
        {
            _stream = stream;
            if (stream != null)
                Start();
        }

        /// <summary>
        /// Sets the frame rate.
        /// </summary>
        /// <param name="frameRate">frames a second</param>
        public void SetFramerate(double frameRate)
        {
            lock (_lock)
                _frameRate = frameRate;
        }

        /// <summary>
        /// Lowers the frame rate by a fifth, down to one frame a second.
        /// </summary>
        public void SlowDown()
        {
            lock (_lock)
                _frameRate = Math.Max(MIN_FRAME_RATE, _frameRate * 0.8);
        }

        /// <summary>
        /// Sets the JPEG compression.
        /// </summary>
        /// <param name="compression">from 0 (best quality) to 100 (smallest)</param>
        public void SetJPEGCompression(int compression)
        {
            lock (_lock)
                _compression = compression;
        }

        /// <summary>
        /// Opens the camera through another protocol.
        /// </summary>
        /// <param name="protocol">the protocol</param>
        public void SetVideoProtocol(Constants.VIDEO_PROTOCOLS protocol)
        {
            lock (_lock)
                _camera = new CaptureDevice(protocol.ToString());
        }

        /// <summary>
        /// Decodes an image from the other end and raises ImageReceived with it.
        /// </summary>
        /// <param name="message">JPEG bytes</param>
        public void HandleIncomingMessage(object message)
        {
            Image image = Image.FromStream(new MemoryStream((byte[])message));
            ImageReceived?.Invoke(image);
        }

        /// <summary>
        /// Captures images until Stop: each is sent while there is a stream, then handed to the
        /// local handler, which may change it.
        /// </summary>
        private void Capture()
        {
            while (true)
            {
                Bitmap frame;
                int compression;
                double frameRate;
                lock (_lock)
                {
                    if (!_capturing)
                    {
                        _captureThread = null;
                        return;
                    }
                    frame = _camera.GrabFrame();
                    compression = _compression;
                    frameRate = _frameRate;
                }

                IObjectStream stream = _stream;
                if (stream != null)
                    stream.Send(Compress(frame, compression));
                _localImageSent(frame);
                Thread.Sleep((int)(1000 / frameRate));
            }
        }

        /// <summary>
        /// Returns an image as JPEG bytes.
        /// </summary>
        private static byte[] Compress(Image image, int compression)
        {
            EncoderParameters parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)(100 - compression));
            MemoryStream bytes = new MemoryStream();
            image.Save(bytes, JPEG_ENCODER, parameters);
            return bytes.ToArray();
        }
    }
}
