using System;
using System.Windows.Forms;

namespace EnterpriseInstaller
{
    /// <summary>
    /// Entry point of the setup wizard
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application. The first command-line argument names the
        /// components of a silent install (e.g. UI_CS).
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Common.CommandLineComponents = args.Length > 0 ? args[0] : string.Empty;

            Application.Run(new frmMain());
        }
    }
}
