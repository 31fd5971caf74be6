/*
 * Hosts a WebView2 browser showing a LiveSoundRack server's Web UI, with a connection card laid
 * over it whenever no page is loaded. On first show it starts network discovery, builds the
 * browser, then either navigates to the local default address or, in forced-remote mode, waits for
 * the user to pick a server. Navigation results drive the bool state fields: success hides the
 * card and stops retrying, while failure shows the card, may switch once to a discovered server,
 * and otherwise retries every two seconds. Discovery events are marshalled onto the UI thread,
 * timestamped and pruned when stale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using LiveSoundRack.Client.Services;

namespace LiveSoundRack.Client
{
    internal sealed class ClientForm : Form
    {
        /// <summary>
        /// Delay between reconnect attempts; a tick only renavigates when nothing is pending, so a
        /// slow attempt is not overlapped by the next one.
        /// </summary>
        private const int RetryIntervalMilliseconds = 2000;
        /// <summary>
        /// A discovered server is dropped once no announcement has refreshed it for longer than
        /// this; with the 5-second cleanup timer an entry can linger up to about 13 seconds.
        /// </summary>
        private static readonly TimeSpan DiscoveredServerLifetime = TimeSpan.FromSeconds(8);
        private readonly ClientExecutionPolicy executionPolicy;
        private readonly ServerDiscoveryService discoveryService;
        private readonly Panel browserHost;
        private readonly Panel connectionPanel;
        private readonly ComboBox serverComboBox;
        private readonly Button connectButton;
        private readonly Label connectionStatusLabel;
        private readonly System.Windows.Forms.Timer retryTimer;
        private readonly System.Windows.Forms.Timer discoveryCleanupTimer;
        /// <summary>
        /// Keyed by announced address, ignoring case, so repeated announcements from one server
        /// overwrite its entry and refresh its timestamp instead of adding duplicates.
        /// </summary>
        private readonly Dictionary<string, DiscoveredServerEntry> discoveredServers =
            new Dictionary<string, DiscoveredServerEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Created lazily, reused by every browser and popup, and rebuilt only during
        /// process-failure recovery.
        /// </summary>
        private CoreWebView2Environment environment;
        private WebView2 browser;
        /// <summary>
        /// Normalized address of the latest navigation target; the retry timer and crash recovery
        /// navigate to it again.
        /// </summary>
        private string activeServerAddress;
        /// <summary>
        /// Set once in OnShown; it stops a second run and gates the Connect button until startup
        /// has begun.
        /// </summary>
        private bool initialized;
        private bool closing;
        /// <summary>
        /// True from NavigateToServer until the matching NavigationCompleted; retry ticks are
        /// skipped while it is set.
        /// </summary>
        private bool navigationInFlight;
        private bool connected;
        /// <summary>
        /// Set when navigation to a local-transport address fails; it is the precondition for the
        /// one-time switch to a discovered server.
        /// </summary>
        private bool localNavigationFailed;
        /// <summary>
        /// Once true, no automatic fallback happens again; a manual Connect also sets it so a later
        /// discovery cannot override the user's choice.
        /// </summary>
        private bool automaticFallbackAttempted;
        /// <summary>
        /// Stops overlapping recoveries when ProcessFailed fires again while a replacement browser
        /// is being built, and blocks retry ticks meanwhile.
        /// </summary>
        private bool browserRecoveryInProgress;
        /// <summary>
        /// Id of a navigation cancelled because it targeted the plugin editor, so its completion
        /// event is ignored instead of counting as a failed connection.
        /// </summary>
        private ulong? cancelledEditorNavigationId;
        /// <summary>
        /// Pairs a discovered endpoint with the UTC time of its latest announcement, which
        /// PruneExpiredDiscoveredServers compares against the lifetime.
        /// </summary>
        private sealed class DiscoveredServerEntry
        {
            public DiscoveredServerEntry(ServerEndpoint endpoint, DateTime lastSeenUtc)
            {
                Endpoint = endpoint;
                LastSeenUtc = lastSeenUtc;
            }

            public ServerEndpoint Endpoint { get; private set; }
            public DateTime LastSeenUtc { get; private set; }
        }

        /// <summary>
        /// Builds both layers up front: the browser host and the connection panel both fill the
        /// form, and z-order alone decides which one the user sees.
        /// </summary>
        public ClientForm(ClientExecutionPolicy executionPolicy)
        {
            if (executionPolicy == null)
            {
                throw new ArgumentNullException("executionPolicy");
            }

            this.executionPolicy = executionPolicy;
            discoveryService = new ServerDiscoveryService();
            // Subscribed here but the service is only started in OnShown, so no event arrives
            // before the window handle exists.
            discoveryService.ServerDiscovered += OnServerDiscovered;
            Text = executionPolicy.WindowTitleBase;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(960, 640);
            ClientSize = new Size(1600, 960);
            WindowState = FormWindowState.Maximized;
            BackColor = Color.FromArgb(18, 18, 20);

            try
            {
                // Takes the icon from the executable; any failure keeps the default form icon.
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
            }

            browserHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(18, 18, 20) };
            Controls.Add(browserHost);

            connectionPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(26, 27, 31) };
            Controls.Add(connectionPanel);

            // A 3x3 grid whose outer rows and columns take 50% each keeps the auto-sized card in
            // the middle cell centred at any window size.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = connectionPanel.BackColor,
                ColumnCount = 3,
                RowCount = 3
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            connectionPanel.Controls.Add(root);

            var card = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.FromArgb(36, 37, 42),
                Padding = new Padding(28),
                ColumnCount = 2,
                RowCount = 4,
                Margin = new Padding(0)
            };
            // Fixed column widths of 112 and 430 add up to 542, which is why the status label
            // spanning both columns is 542 wide.
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 430));
            root.Controls.Add(card, 1, 1);

            var title = new Label
            {
                AutoSize = true,
                ForeColor = Color.White,
                Font = new Font(Font.FontFamily, 16F, FontStyle.Bold),
                Text = "LiveSoundRack Client",
                Margin = new Padding(0, 0, 0, 22)
            };
            card.Controls.Add(title, 0, 0);
            card.SetColumnSpan(title, 2);

            var serverLabel = new Label
            {
                AutoSize = true,
                ForeColor = Color.Gainsboro,
                Text = "Server",
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 7, 12, 7)
            };
            card.Controls.Add(serverLabel, 0, 1);

            serverComboBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDown,
                Width = 430,
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Margin = new Padding(0, 4, 0, 4)
            };
            // Both events refresh the button, so typing or picking an entry enables Connect as
            // soon as a usable address exists.
            serverComboBox.TextChanged += delegate { UpdateConnectButtonState(); };
            serverComboBox.SelectedIndexChanged += delegate { UpdateConnectButtonState(); };
            card.Controls.Add(serverComboBox, 1, 1);

            connectButton = new Button
            {
                AutoSize = true,
                Text = "Connect",
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0, 14, 0, 10),
                Padding = new Padding(16, 4, 16, 4)
            };
            connectButton.Click += OnConnectClicked;
            card.Controls.Add(connectButton, 1, 2);

            // Fixed size so long status messages wrap inside the card instead of widening it.
            connectionStatusLabel = new Label
            {
                AutoSize = false,
                Width = 542,
                Height = 58,
                ForeColor = Color.Silver,
                TextAlign = ContentAlignment.TopLeft,
                Margin = new Padding(0, 10, 0, 0)
            };
            card.Controls.Add(connectionStatusLabel, 0, 3);
            card.SetColumnSpan(connectionStatusLabel, 2);

            retryTimer = new System.Windows.Forms.Timer { Interval = RetryIntervalMilliseconds };
            retryTimer.Tick += OnRetryTimerTick;
            // Runs every 5 seconds, removing entries older than DiscoveredServerLifetime.
            discoveryCleanupTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            discoveryCleanupTimer.Tick += delegate { PruneExpiredDiscoveredServers(); };

            Shown += OnShown;
            FormClosing += OnFormClosing;
            // Connect starts disabled because initialized is still false and no browser exists
            // yet.
            UpdateConnectButtonState();
            ShowConnectionPanel(executionPolicy.IsForcedRemote
                ? "Looking for LiveSoundRack servers on this network..."
                : "Connecting to the local LiveSoundRack server...");
        }

        /// <summary>
        /// Runs once. Discovery starts before the browser exists, so servers are collected while
        /// WebView2 initialises. A browser creation failure is fatal: the card shows a red message
        /// and Connect stays disabled. After success, Automatic mode connects to the local default
        /// address at once, while forced-remote mode waits for the user.
        /// </summary>
        private async void OnShown(object sender, EventArgs args)
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            discoveryService.Start();
            discoveryCleanupTimer.Start();
            try
            {
                await CreateBrowserAsync(recreateEnvironment: false);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                ShowFatalStartupFailure("The Microsoft Edge browser component is required.\r\nInstall or repair it, then start this Client again.");
                return;
            }
            catch (Exception exception)
            {
                ShowFatalStartupFailure("LiveSoundRack couldn't initialize its browser component.\r\n\r\n" + exception.Message);
                return;
            }

            if (executionPolicy.IsForcedRemote)
            {
                // Refreshing after the browser exists also re-evaluates the Connect button, which
                // needed a ready browser.
                RefreshServerChoices();
                ShowConnectionPanel("Select a discovered server or enter its address.");
                return;
            }

            RefreshServerChoices();
            NavigateToServer(ServerEndpointSettings.DefaultLocalAddress);
        }

        /// <summary>
        /// Builds a new WebView2 control and swaps it in only after it has fully initialised, so a
        /// failure leaves any previous browser in place. The environment is reused unless
        /// recreateEnvironment forces a new one.
        /// </summary>
        private async System.Threading.Tasks.Task CreateBrowserAsync(bool recreateEnvironment)
        {
            if (recreateEnvironment)
            {
                environment = null;
            }

            if (environment == null)
            {
                // A blank version string is reported with the same exception type OnShown turns
                // into its install-or-repair message.
                string browserVersion = CoreWebView2Environment.GetAvailableBrowserVersionString();
                if (string.IsNullOrWhiteSpace(browserVersion))
                {
                    throw new WebView2RuntimeNotFoundException();
                }

                // Each execution mode gets its own profile folder, e.g.
                // ...\LiveSoundRack\Client\ForcedRemote, so the two modes, which may run at once,
                // keep separate browser data.
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LiveSoundRack",
                    "Client",
                    executionPolicy.ProfileName);
                environment = await CoreWebView2Environment.CreateAsync(
                    null,
                    userDataFolder,
                    null);
            }

            WebView2 newBrowser = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = Color.FromArgb(18, 18, 20)
            };
            browserHost.Controls.Add(newBrowser);
            // Placed on top so it covers the previous browser while it loads.
            newBrowser.BringToFront();
            try
            {
                await newBrowser.EnsureCoreWebView2Async(environment);
                // Registered before any navigation, so the startup script runs in every document
                // this browser loads.
                await newBrowser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(ClientPageIntegration.DocumentStartupScript);
            }
            catch
            {
                // Removes the half-built control so the host keeps only the working browser, then
                // rethrows for the caller to report.
                browserHost.Controls.Remove(newBrowser);
                newBrowser.Dispose();
                throw;
            }
            ConfigureBrowser(newBrowser);

            // Swapped before the old control is disposed, so browser is not left null while the
            // old control is torn down.
            WebView2 previousBrowser = browser;
            browser = newBrowser;
            if (previousBrowser != null)
            {
                browserHost.Controls.Remove(previousBrowser);
                previousBrowser.Dispose();
            }
        }

        /// <summary>
        /// Handlers attach to each new browser's core; the old core goes away with its disposed
        /// control.
        /// </summary>
        private void ConfigureBrowser(WebView2 target)
        {
            target.CoreWebView2.NavigationStarting += OnNavigationStarting;
            target.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            target.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
            target.CoreWebView2.ProcessFailed += OnProcessFailed;
        }

        /// <summary>
        /// Editor links are diverted: the navigation is cancelled and handed to
        /// OriginalEditorCoordinator with the URL of the page it came from, so the Web UI stays
        /// loaded. The id is recorded because the cancelled navigation still raises
        /// NavigationCompleted.
        /// </summary>
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args)
        {
            if (!OriginalEditorCoordinator.IsEditorUri(args.Uri))
            {
                return;
            }

            cancelledEditorNavigationId = args.NavigationId;
            args.Cancel = true;
            try
            {
                OriginalEditorCoordinator.Open(args.Uri, ((CoreWebView2)sender).Source, ReportOriginalEditorFailure);
            }
            catch (Exception exception)
            {
                // Only synchronous failures appear here; later ones arrive through
                // ReportOriginalEditorFailure.
                MessageBox.Show(this, exception.Message, "Open Plugin Editor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Can be called from another thread; it re-posts itself onto the UI thread and drops the
        /// message once the form is closing or disposed. InvalidOperationException from
        /// BeginInvoke, raised when no window handle is available, is swallowed.
        /// </summary>
        private void ReportOriginalEditorFailure(string message)
        {
            if (closing || IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(new Action<string>(ReportOriginalEditorFailure), message);
                }
                catch (InvalidOperationException)
                {
                }
                return;
            }

            MessageBox.Show(this, message, "Open Plugin Editor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            // The completion of a cancelled editor navigation leaves connection state untouched.
            if (cancelledEditorNavigationId.HasValue && cancelledEditorNavigationId.Value == args.NavigationId)
            {
                cancelledEditorNavigationId = null;
                return;
            }

            // Cleared on success and failure alike so the retry timer can act again.
            navigationInFlight = false;
            if (args.IsSuccess)
            {
                connected = true;
                localNavigationFailed = false;
                retryTimer.Stop();
                HideConnectionPanel();
                UpdateWindowTitle();
                return;
            }

            connected = false;
            // Only a failed local address may switch away: with the local server down and a
            // discovered server known, the client moves once to that server. If the switch is not
            // taken, the card shows and retries continue.
            if (ServerEndpointSettings.IsTransportLocal(activeServerAddress))
            {
                localNavigationFailed = true;
                if (TryAutomaticDiscoveredServerFallback())
                {
                    return;
                }
            }

            // The ?? fallback covers a null authority, e.g. when the address cannot be formatted.
            ShowConnectionPanel("The Web UI is not available at " + (ServerEndpointSettings.FormatEndpointAuthority(activeServerAddress) ?? "this server") + ". Retrying automatically...");
            retryTimer.Start();
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            // Marking the request handled first keeps WebView2 from opening a window of its own.
            // Links the navigation helper accepts go to the external browser; the rest open in a
            // popup form sharing this environment and profile.
            args.Handled = true;
            CoreWebView2 requestingView = sender as CoreWebView2;
            if (ClientNavigation.TryOpenExternalBrowser(args.Uri, requestingView != null ? requestingView.Source : null, this))
            {
                return;
            }

            var popup = new ClientPopupForm(environment, args.Uri);
            popup.Show(this);
        }

        /// <summary>
        /// Any display process failure replaces both the browser and its environment, then reloads
        /// the active server. If rebuilding fails, the retry timer takes over. The flag is cleared
        /// in finally so a later failure can be recovered again.
        /// </summary>
        private async void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs args)
        {
            if (closing || browserRecoveryInProgress)
            {
                return;
            }

            browserRecoveryInProgress = true;
            connected = false;
            // Cleared so the aborted navigation does not block retry ticks.
            navigationInFlight = false;
            retryTimer.Stop();
            ShowConnectionPanel("The Client display process stopped. Recovering the current server view...");
            try
            {
                await CreateBrowserAsync(recreateEnvironment: true);
                if (!string.IsNullOrWhiteSpace(activeServerAddress))
                {
                    NavigateToServer(activeServerAddress);
                }
            }
            catch (Exception exception)
            {
                ShowConnectionPanel("Client display recovery failed. " + exception.Message);
                retryTimer.Start();
            }
            finally
            {
                browserRecoveryInProgress = false;
            }
        }

        /// <summary>
        /// Filtering runs on the calling thread, while dictionary and list changes are posted to
        /// the UI thread. Local-transport addresses and announcements carrying this machine's name
        /// are ignored, so the client does not list itself. The handle check avoids BeginInvoke
        /// before the window exists.
        /// </summary>
        private void OnServerDiscovered(object sender, ServerDiscoveredEventArgs args)
        {
            if (args == null || string.IsNullOrWhiteSpace(args.Address) || closing)
            {
                return;
            }

            if (ServerEndpointSettings.IsTransportLocal(args.Address))
            {
                return;
            }

            if (args.Message != null
                && !string.IsNullOrWhiteSpace(args.Message.MachineName)
                && string.Equals(args.Message.MachineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            BeginInvoke(new MethodInvoker(delegate
            {
                // Checked again because the form may start closing between posting and running.
                if (closing || IsDisposed)
                {
                    return;
                }

                // Falls back to the raw address when the announcement has no display name.
                string displayName = args.Message != null && !string.IsNullOrWhiteSpace(args.Message.DisplayName)
                    ? args.Message.DisplayName
                    : args.Address;
                discoveredServers[args.Address] = new DiscoveredServerEntry(
                    ServerEndpoint.Discovered(displayName, args.Address),
                    DateTime.UtcNow);
                RefreshServerChoices();
                // A server may be discovered after the local navigation has already failed, so
                // each announcement retries the fallback; automaticFallbackAttempted limits it to
                // a single switch.
                TryAutomaticDiscoveredServerFallback();
            }));
        }

        /// <summary>
        /// Switches once from a failed local server to the discovered server whose display name
        /// sorts first, e.g. with "Stage" and "FOH" it picks "FOH". Returns false, leaving the
        /// caller to show the card and retry, when the policy forbids it, no local failure
        /// occurred, the switch already happened, or nothing is discovered.
        /// </summary>
        private bool TryAutomaticDiscoveredServerFallback()
        {
            if (!executionPolicy.AllowAutomaticDiscoveredServerFallback
                || !localNavigationFailed
                || automaticFallbackAttempted
                || discoveredServers.Count == 0)
            {
                return false;
            }

            ServerEndpoint firstDiscovered = discoveredServers.Values
                .OrderBy(entry => entry.Endpoint.DisplayName)
                .Select(entry => entry.Endpoint)
                .FirstOrDefault();
            if (firstDiscovered == null)
            {
                return false;
            }

            // Set before navigating, so if the discovered server fails too, normal retrying takes
            // over instead of another switch.
            automaticFallbackAttempted = true;
            SelectServerChoice(firstDiscovered.Address);
            NavigateToServer(firstDiscovered.Address);
            return true;
        }

        /// <summary>
        /// Iterates over a snapshot because entries are removed inside the loop. Example: an entry
        /// last seen 9 seconds ago exceeds the 8-second lifetime and is removed, while one seen
        /// exactly 8 seconds ago stays. The list is rebuilt only if something was removed.
        /// </summary>
        private void PruneExpiredDiscoveredServers()
        {
            DateTime now = DateTime.UtcNow;
            bool changed = false;
            foreach (var discovered in discoveredServers.ToArray())
            {
                if (now - discovered.Value.LastSeenUtc <= DiscoveredServerLifetime)
                {
                    continue;
                }

                discoveredServers.Remove(discovered.Key);
                changed = true;
            }

            if (changed)
            {
                RefreshServerChoices();
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch: the local default entry first in Automatic mode, then
        /// discovered servers by display name. The selection and typed text are captured before
        /// clearing so they can be restored afterwards.
        /// </summary>
        private void RefreshServerChoices()
        {
            string selected = GetSelectedServerAddress();
            string typed = serverComboBox.Text;
            bool addressTyped = IsAddressTyped();
            // BeginUpdate holds redrawing until EndUpdate in finally, which runs even if the
            // rebuild throws.
            serverComboBox.BeginUpdate();
            try
            {
                serverComboBox.Items.Clear();
                if (!executionPolicy.IsForcedRemote)
                {
                    serverComboBox.Items.Add(ServerEndpoint.Local(ServerEndpointSettings.DefaultLocalAddress));
                }
                foreach (ServerEndpoint endpoint in discoveredServers.Values
                    .OrderBy(entry => entry.Endpoint.DisplayName)
                    .Select(entry => entry.Endpoint))
                {
                    serverComboBox.Items.Add(endpoint);
                }

                // If the previous choice vanished, remote mode falls back to the first entry,
                // while Automatic mode, and any mode with typed text, keeps what the user typed.
                if (!SelectServerChoice(selected))
                {
                    if (executionPolicy.IsForcedRemote && serverComboBox.Items.Count > 0 && !addressTyped)
                    {
                        serverComboBox.SelectedIndex = 0;
                    }
                    else
                    {
                        serverComboBox.SelectedIndex = -1;
                        serverComboBox.Text = typed;
                    }
                }
            }
            finally
            {
                serverComboBox.EndUpdate();
            }

            UpdateConnectButtonState();
        }

        /// <summary>
        /// Selects the entry whose address matches the normalised address, ignoring case. Returns
        /// false for a blank address or no match and leaves the selection unchanged.
        /// </summary>
        private bool SelectServerChoice(string address)
        {
            address = ServerEndpointSettings.NormalizeAddress(address);
            if (string.IsNullOrWhiteSpace(address))
            {
                return false;
            }

            for (int index = 0; index < serverComboBox.Items.Count; index++)
            {
                ServerEndpoint endpoint = serverComboBox.Items[index] as ServerEndpoint;
                if (endpoint != null && string.Equals(endpoint.Address, address, StringComparison.OrdinalIgnoreCase))
                {
                    serverComboBox.SelectedIndex = index;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Text the user typed leaves no entry selected; it stays until the user connects or picks
        /// an entry.
        /// </summary>
        private bool IsAddressTyped()
        {
            return serverComboBox.SelectedIndex < 0 && !string.IsNullOrWhiteSpace(serverComboBox.Text);
        }

        /// <summary>
        /// A manual connect marks the fallback as used, so a later discovery or local failure will
        /// not redirect away from the user's choice.
        /// </summary>
        private void OnConnectClicked(object sender, EventArgs args)
        {
            string address = GetSelectedServerAddress();
            if (string.IsNullOrWhiteSpace(address))
            {
                ShowConnectionPanel("Enter a valid LiveSoundRack server address.");
                return;
            }

            automaticFallbackAttempted = true;
            NavigateToServer(address);
        }

        /// <summary>
        /// A selected entry's address wins; otherwise the result is whatever NormalizeAddress makes
        /// of the typed text, and a blank result disables Connect.
        /// </summary>
        private string GetSelectedServerAddress()
        {
            ServerEndpoint selected = serverComboBox.SelectedItem as ServerEndpoint;
            if (selected != null)
            {
                return selected.Address;
            }

            return ServerEndpointSettings.NormalizeAddress(serverComboBox.Text);
        }

        /// <summary>
        /// Every connection attempt goes through here: startup, Connect, fallback, retry and crash
        /// recovery. State is set before Navigate so NavigationCompleted judges the new address.
        /// </summary>
        private void NavigateToServer(string address)
        {
            address = ServerEndpointSettings.NormalizeAddress(address);
            if (string.IsNullOrWhiteSpace(address))
            {
                ShowConnectionPanel("Enter a valid LiveSoundRack server address.");
                return;
            }

            // Reached when a connect is attempted before browser creation has finished or after it
            // failed.
            if (browser == null || browser.CoreWebView2 == null)
            {
                ShowConnectionPanel("The Client display is still starting. Try again in a moment.");
                return;
            }

            activeServerAddress = address;
            connected = false;
            navigationInFlight = true;
            retryTimer.Stop();
            // Selecting an entry would replace text the user typed, so typed text is left
            // untouched.
            if (!IsAddressTyped())
            {
                SelectServerChoice(address);
            }
            ShowConnectionPanel("Connecting to " + ServerEndpointSettings.FormatEndpointAuthority(address) + "...");
            UpdateWindowTitle();
            browser.CoreWebView2.Navigate(BuildWebUiUrl(address));
        }

        /// <summary>
        /// A remote server, or any server in forced-remote mode, gets "?editorMode=standalone"; a
        /// local server in Automatic mode gets the plain root. A trailing slash is trimmed first so
        /// the path does not start with a double slash.
        /// </summary>
        private string BuildWebUiUrl(string address)
        {
            string serverBase = ServerEndpointSettings.NormalizeAddress(address).TrimEnd('/');
            bool originalMode = executionPolicy.IsForcedRemote || !ServerEndpointSettings.IsTransportLocal(address);
            return originalMode
                ? serverBase + "/?editorMode=standalone"
                : serverBase + "/";
        }

        private void OnRetryTimerTick(object sender, EventArgs args)
        {
            // Ticks only act when disconnected and idle, so a pending navigation or recovery is
            // not interrupted.
            if (closing || connected || navigationInFlight || browserRecoveryInProgress)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(activeServerAddress))
            {
                NavigateToServer(activeServerAddress);
            }
        }

        /// <summary>
        /// Shows the card on top of the browser, which keeps whatever page it has underneath.
        /// </summary>
        private void ShowConnectionPanel(string message)
        {
            connectionStatusLabel.Text = message ?? string.Empty;
            connectionPanel.Visible = true;
            connectionPanel.BringToFront();
            UpdateConnectButtonState();
        }

        private void HideConnectionPanel()
        {
            connectionPanel.Visible = false;
            browserHost.BringToFront();
            if (browser != null)
            {
                browser.Focus();
            }
        }

        /// <summary>
        /// Stops retrying, disables Connect, shows the message in red on the card and repeats it in
        /// a modal dialog.
        /// </summary>
        private void ShowFatalStartupFailure(string message)
        {
            retryTimer.Stop();
            connectionStatusLabel.ForeColor = Color.FromArgb(255, 176, 176);
            connectionStatusLabel.Text = message;
            connectButton.Enabled = false;
            connectionPanel.Visible = true;
            connectionPanel.BringToFront();
            MessageBox.Show(this, message, "LiveSoundRack Client", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Connect needs startup to have begun, an initialised browser core and a non-blank
        /// address.
        /// </summary>
        private void UpdateConnectButtonState()
        {
            connectButton.Enabled = initialized
                && browser != null
                && browser.CoreWebView2 != null
                && !string.IsNullOrWhiteSpace(GetSelectedServerAddress());
        }

        private void UpdateWindowTitle()
        {
            // The title is the mode's base title, plus " - " and the endpoint authority when one
            // can be formatted.
            string authority = ServerEndpointSettings.FormatEndpointAuthority(activeServerAddress);
            Text = string.IsNullOrWhiteSpace(authority)
                ? executionPolicy.WindowTitleBase
                : executionPolicy.WindowTitleBase + " - " + authority;
        }

        private void OnFormClosing(object sender, FormClosingEventArgs args)
        {
            // Set first so queued BeginInvoke callbacks, discovery events and process-failure
            // handlers return early; the handler is detached before the discovery service is
            // disposed.
            closing = true;
            retryTimer.Stop();
            discoveryCleanupTimer.Stop();
            discoveryService.ServerDiscovered -= OnServerDiscovered;
            discoveryService.Dispose();
            if (browser != null)
            {
                browser.Dispose();
                browser = null;
            }
        }
    }
}
