using System;
using System.Windows.Forms;

namespace MEdiaSpaceHome
{
    /// <summary>
    /// Start of the software.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Runs the home window.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new HomeForm());
        }
    }
}
