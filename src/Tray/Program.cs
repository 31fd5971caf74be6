using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace LiveSoundRack.Tray
{
    internal static class Program
    {
        /// <summary>
        /// A second launch sets this event, which brings up the running tray's widget.
        /// </summary>
        private const string ShowWidgetEventName = @"Local\LiveSoundRack.Server.ShowWidget";
        private const string WindowsStartupArgument = "--launched-from-windows-startup";

        [STAThread]
        private static void Main(string[] args)
        {
            bool createdNew;
            using (var showWidgetSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowWidgetEventName, out createdNew))
            {
                if (!createdNew)
                {
                    showWidgetSignal.Set();
                    return;
                }

                // Under Mono a request that times out keeps its connection, and the supervisor's
                // 500 ms probes would soon use up the default two connections per server.
                System.Net.ServicePointManager.DefaultConnectionLimit = 64;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                bool launchedFromWindowsStartup = args.Any(argument => string.Equals(argument, WindowsStartupArgument, StringComparison.OrdinalIgnoreCase));
                // Mono's Application.Run does not dispose the context when its loop ends, so the
                // tray's shutdown runs here.
                using (var context = new TrayApplicationContext(showWidgetSignal, launchedFromWindowsStartup))
                {
                    Application.Run(context);
                }
            }
        }
    }
}
