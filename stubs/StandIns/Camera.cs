// Stand-in for the camera, a device that these machines lack. Opened through a capture driver, it
// draws moving test frames tinted by the driver's name.
using System.Drawing;

namespace Camera
{
    /// <summary>
    /// A camera opened through a capture driver.
    /// </summary>
    public class CaptureDevice
    {
        /// <summary>
        /// Opens the camera through a driver.
        /// </summary>
        /// <param name="driver">name of the capture driver</param>
        public CaptureDevice(string driver)
        {
            int tint = 0;
            foreach (char c in driver)
                tint += c;
            _background = Color.FromArgb(tint * 37 % 128, tint * 71 % 128, tint * 113 % 128);
        }

        private readonly Color _background;

        /// <summary>
        /// Number of frames drawn, which moves the picture.
        /// </summary>
        private int _frames;

        /// <summary>
        /// Returns the next frame: a bar sweeping across and a ball in the top-left quarter.
        /// </summary>
        public Bitmap GrabFrame()
        {
            Bitmap frame = new Bitmap(320, 240);
            int step = _frames++ % 32;
            using (Graphics graphics = Graphics.FromImage(frame))
            {
                graphics.Clear(_background);
                graphics.FillRectangle(Brushes.White, step * 10, 0, 10, 240);
                graphics.FillEllipse(Brushes.Orange, 20 + step * 3, 20, 40, 40);
            }
            return frame;
        }
    }
}
