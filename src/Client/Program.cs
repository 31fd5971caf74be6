/*
 * Starts the client: prepares the embedded browser runtime, parses launch options, then runs a
 * ClientForm under a named mutex so each execution mode has at most one instance. A duplicate
 * launch in the same mode exits without a message. ClientExecutionPolicy maps the mode to the
 * mutex name, window title, browser profile folder and whether automatic fallback to a discovered
 * server is allowed.
 */
using System;
using System.Windows.Forms;

namespace LiveSoundRack.Client
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // The runtime is prepared before anything else; any failure stops startup with a
                // dialog.
                EmbeddedBrowserRuntime.Install();
            }
            catch (Exception exception)
            {
                ShowStartupError("The LiveSoundRack Client couldn't prepare its browser component.\r\n\r\n" + exception.Message);
                return;
            }

            ClientLaunchOptions launchOptions;
            string launchError;
            if (!ClientLaunchOptions.TryParse(args, out launchOptions, out launchError))
            {
                // Parse errors get a generic message; launchError is not shown.
                ShowStartupError("The LiveSoundRack Client couldn't start with the provided launch options.\r\nStart it normally or check its shortcut settings.");
                return;
            }

            RunSingleInstanceApplication(new ClientExecutionPolicy(launchOptions.ExecutionMode));
        }

        private static void RunSingleInstanceApplication(ClientExecutionPolicy executionPolicy)
        {
            bool createdNew;
            System.Threading.Mutex singleInstance;
            try
            {
                // The Local\ prefix scopes the mutex to the current session. Separate names let an
                // Automatic and a forced-remote client run side by side, while a second launch in
                // the same mode finds the mutex already existing.
                singleInstance = new System.Threading.Mutex(initiallyOwned: true, name: executionPolicy.MutexName, out createdNew);
            }
            catch (UnauthorizedAccessException)
            {
                ShowStartupError("The LiveSoundRack Client couldn't start.\r\nClose any existing Client in the same mode and try again.");
                return;
            }
            catch (System.IO.IOException)
            {
                ShowStartupError("The LiveSoundRack Client couldn't start.\r\nClose any existing Client in the same mode and try again.");
                return;
            }

            // The mutex stays owned until Application.Run returns and the using block disposes it.
            using (singleInstance)
            {
                if (!createdNew)
                {
                    return;
                }

                // Failure to create the plugin folders only warns; the client still starts.
                EnsureLocalPluginFolders();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new ClientForm(executionPolicy));
            }
        }

        private static void EnsureLocalPluginFolders()
        {
            try
            {
                string clientBaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(clientBaseDirectory, "VST3"));
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(clientBaseDirectory, "CLAP"));
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException || exception is System.IO.IOException || exception is System.Security.SecurityException)
            {
                MessageBox.Show(
                    "LiveSoundRack couldn't create the local VST3 and CLAP folders next to this Client.\r\n\r\nCreate these folders manually or allow write access to the Client folder.",
                    "LiveSoundRack Client",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        private static void ShowStartupError(string message)
        {
            MessageBox.Show(
                message,
                "LiveSoundRack Client",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Derives every mode-specific setting from the single Mode value, so both modes use the same
    /// code with different mutexes, titles and profile folders.
    /// </summary>
    internal sealed class ClientExecutionPolicy
    {
        private const string AutomaticMutexName = @"Local\LiveSoundRack.Client";
        private const string ForcedRemoteMutexName = @"Local\LiveSoundRack.Client.ForcedRemote";

        public ClientExecutionPolicy(ClientExecutionMode mode)
        {
            // Rejects undefined enum values, such as an arbitrary integer cast to
            // ClientExecutionMode.
            if (mode != ClientExecutionMode.Automatic && mode != ClientExecutionMode.ForcedRemote)
            {
                throw new ArgumentOutOfRangeException("mode");
            }

            Mode = mode;
        }

        public ClientExecutionMode Mode { get; private set; }

        public bool IsForcedRemote
        {
            get { return Mode == ClientExecutionMode.ForcedRemote; }
        }

        public bool AllowAutomaticDiscoveredServerFallback
        {
            // Only Automatic mode may switch from a failed local server to a discovered one.
            get { return !IsForcedRemote; }
        }

        public string MutexName
        {
            get { return IsForcedRemote ? ForcedRemoteMutexName : AutomaticMutexName; }
        }

        public string WindowTitleBase
        {
            get { return IsForcedRemote ? "LiveSoundRack Client [Remote Mode]" : "LiveSoundRack Client"; }
        }

        public string ProfileName
        {
            get { return IsForcedRemote ? "ForcedRemote" : "Automatic"; }
        }
    }
}
