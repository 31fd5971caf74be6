/*
 * Top-level window hosting a WebView2 browser on an environment passed in by its creator. The
 * browser is set up when the form is first shown: the shared startup script and event handlers
 * attach before the initial URI loads. Navigations that OriginalEditorCoordinator.IsEditorUri
 * accepts are cancelled and handed to OriginalEditorCoordinator.Open. New-window requests go to
 * the default browser or to another form of this type. The caption follows the page title, and a
 * failed browser process triggers a reload.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LiveSoundRack.Client
{
    internal sealed class ClientPopupForm : Form
    {
        private readonly CoreWebView2Environment environment;
        private readonly string initialUri;
        private readonly WebView2 browser;
        /// <summary>
        /// Set when an editor navigation is cancelled; cleared once WebView2 reports completion for
        /// that same navigation id.
        /// </summary>
        private UInt64? cancelledEditorNavigationId;
        /// <summary>
        /// Keeps OnShown from initializing the browser a second time.
        /// </summary>
        private Boolean initialized;

        /// <summary>
        /// Only the environment is checked; initialUri is stored as given and loaded once the form
        /// is shown.
        /// </summary>
        public ClientPopupForm(CoreWebView2Environment environment, String initialUri)
        {
            if (environment == null)
            {
                throw new ArgumentNullException("environment");
            }

            this.environment = environment;
            this.initialUri = initialUri;
            this.Text = "LiveSoundRack";
            StartPosition = FormStartPosition.CenterParent;
            this.MinimumSize = new Size(800, 540);
            ClientSize = new Size(1280, 820);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            browser = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = Color.FromArgb(0x12, 0x12, 0x14),
            };
            this.Controls.Add(browser);
        }

        /// <summary>
        /// Being async void, this method catches every setup failure itself, reports it and closes
        /// the form.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (initialized)
            {
                return;
            }

            initialized = true;
            try
            {
                // The core must exist before the script and handlers can attach, and both precede
                // Navigate so the first document already gets the script and the editor
                // interception.
                await browser.EnsureCoreWebView2Async(environment);
                await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(ClientPageIntegration.DocumentStartupScript);
                browser.CoreWebView2.NavigationStarting += this.OnNavigationStarting;
                browser.CoreWebView2.NavigationCompleted += this.OnNavigationCompleted;
                browser.CoreWebView2.DocumentTitleChanged += this.OnDocumentTitleChanged;
                browser.CoreWebView2.NewWindowRequested += this.OnNewWindowRequested;
                browser.CoreWebView2.ProcessFailed += this.OnProcessFailed;
                browser.CoreWebView2.Navigate(initialUri);
                browser.Focus();
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    this,
                    "LiveSoundRack couldn't open this window.\r\n\r\n" + exception.Message,
                    "LiveSoundRack Client",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                Close();
            }
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args)
        {
            if (!OriginalEditorCoordinator.IsEditorUri(args.Uri))
            {
                return;
            }

            // The navigation stays cancelled whether or not Open succeeds; the current page URI is
            // passed along with the editor URI.
            cancelledEditorNavigationId = args.NavigationId;
            args.Cancel = true;
            try
            {
                OriginalEditorCoordinator.Open(
                    args.Uri,
                    ((CoreWebView2)sender).Source,
                    new Action<string>(this.ReportOriginalEditorFailure));
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    this,
                    exception.Message,
                    "Open Plugin Editor",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Off the UI thread it re-posts itself via BeginInvoke; an InvalidOperationException from
        /// that post, as when the window handle is gone, is swallowed and the message dropped.
        /// </summary>
        private void ReportOriginalEditorFailure(String message)
        {
            if (this.IsDisposed)
            {
                return;
            }

            if (this.InvokeRequired)
            {
                try
                {
                    this.BeginInvoke(
                        (Action<String>)this.ReportOriginalEditorFailure,
                        message);
                }
                catch (InvalidOperationException)
                {
                }
                return;
            }

            MessageBox.Show(
                this,
                message,
                "Open Plugin Editor",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            if (cancelledEditorNavigationId.HasValue
                && cancelledEditorNavigationId.Value == args.NavigationId)
            {
                cancelledEditorNavigationId = null;
            }
        }

        private void OnDocumentTitleChanged(object sender, object args)
        {
            // The title is read from the core because the event args carry none; a blank title
            // falls back to the product name.
            string title = browser.CoreWebView2 == null ? null : browser.CoreWebView2.DocumentTitle;
            this.Text = String.IsNullOrWhiteSpace(title) ? "LiveSoundRack" : title;
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            // Marking the request handled without supplying a new window stops WebView2 from
            // opening its own popup on every path below.
            args.Handled = true;
            CoreWebView2 senderBrowser = sender as CoreWebView2;
            if (ClientNavigation.TryOpenExternalBrowser(
                args.Uri,
                senderBrowser == null ? null : senderBrowser.Source,
                this))
            {
                return;
            }

            // Same-origin and non-web targets open in another form of this type, owned by this one
            // and sharing this environment.
            ClientPopupForm popup = new ClientPopupForm(environment, args.Uri);
            popup.Show(this);
        }

        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs args)
        {
            if (this.IsDisposed || browser.CoreWebView2 == null)
            {
                return;
            }

            // The reload is posted rather than run inside the event, and the disposal and core
            // checks repeat because the form may close before the posted call runs.
            this.BeginInvoke(new MethodInvoker(delegate
            {
                if (!this.IsDisposed && browser.CoreWebView2 != null)
                {
                    browser.CoreWebView2.Reload();
                }
            }));
        }
    }
}
