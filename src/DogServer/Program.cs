/*
 * Starts the main window only when AppHelper.InstanceCurrentApp() returns true, after reading an
 * optional first argument that can request a minimized start and set the host listen port.
 */
using System;
using System.Windows.Forms;
using LORMELIN.Microsoft;

namespace DogServer
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            if (AppHelper.InstanceCurrentApp())
            {
                var args = Environment.GetCommandLineArgs();
                // GetCommandLineArgs puts the executable path in args[0], so args[1] is the first
                // user argument.
                if (args.Length > 1)
                {
                    if (args[1].StartsWith("0:"))
                    {
                        MainForm.startWithMinimized = true;
                    }
                    // Takes the text after the first colon, so "0:6868" gives "6868"; with no
                    // colon IndexOf returns -1 and the whole argument is parsed.
                    var sPort = args[1].Substring(args[1].IndexOf(":") + 1);
                    // If parsing fails, TryParse writes 0 into the port field, replacing its
                    // previous value.
                    int.TryParse(sPort, out MainForm.hostProgramListenPort);
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }
    }
}
