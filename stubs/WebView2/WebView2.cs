// Stand-in for Microsoft's WebView2 control (packages Microsoft.Web.WebView2.Core and
// Microsoft.Web.WebView2.WinForms). The real control drives the Edge browser runtime through a
// Windows loader DLL and cannot run under Mono, so this is a minimal browser with only the members
// LiveSoundRack.Client calls: it fetches a page over HTTP, shows its title, text and links, and
// raises the navigation events the client listens to. It runs no script and draws no page layout.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WebView2Control = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException()
            : base("The browser runtime was not found.")
        {
        }
    }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment()
        {
        }

        public static string GetAvailableBrowserVersionString()
        {
            // This stub always returns a string built from its own assembly version and never
            // throws WebView2RuntimeNotFoundException. The real method reports the installed Edge
            // runtime version and throws that exception when no runtime is installed.
            return "stand-in " + typeof(CoreWebView2Environment).Assembly.GetName().Version;
        }

        /// <summary>
        /// The user data folder is created as the real runtime does; this browser keeps nothing in it.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options)
        {
            if (!string.IsNullOrEmpty(userDataFolder))
            {
                Directory.CreateDirectory(userDataFolder);
            }
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId)
        {
            Uri = uri;
            NavigationId = navigationId;
        }

        public string Uri { get; private set; }
        public ulong NavigationId { get; private set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, ulong navigationId)
        {
            IsSuccess = isSuccess;
            NavigationId = navigationId;
        }

        public bool IsSuccess { get; private set; }
        public ulong NavigationId { get; private set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    /// <summary>
    /// Never raised here: the pages are fetched inside this process, so there is no browser process to fail.
    /// </summary>
    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
    }

    public sealed class CoreWebView2
    {
        private static readonly Regex TitlePattern = new Regex(@"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex LinkPattern = new Regex(@"<a\b([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex AttributePattern = new Regex(@"([\w-]+)\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.Singleline);
        private static readonly Regex HiddenPattern = new Regex(@"<(script|style|head)\b.*?</\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex TagPattern = new Regex(@"<[^>]+>", RegexOptions.Singleline);
        private readonly WebView2Control view;
        private readonly List<string> documentCreatedScripts = new List<string>();
        private ulong lastNavigationId;

        internal CoreWebView2(WebView2Control view)
        {
            this.view = view;
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        /// <summary>
        /// Handlers are dropped here, so ProcessFailed can never reach them. The real control
        /// raises it when a browser process fails.
        /// </summary>
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed
        {
            add { }
            remove { }
        }
        public event EventHandler<object> DocumentTitleChanged;

        public string Source { get; private set; }
        public string DocumentTitle { get; private set; }

        /// <summary>
        /// Kept for each document; this browser has no script engine to run them.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            documentCreatedScripts.Add(javaScript);
            return Task.FromResult(documentCreatedScripts.Count.ToString());
        }

        public void Reload()
        {
            if (!string.IsNullOrEmpty(Source))
            {
                Navigate(Source);
            }
        }

        /// <summary>
        /// A cancelled navigation still completes, unsuccessfully. Otherwise the page is fetched off the
        /// UI thread and shown back on it; a newer navigation makes an older one's result unused.
        /// </summary>
        public void Navigate(string uri)
        {
            ulong navigationId = ++lastNavigationId;
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, navigationId);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, navigationId));
                return;
            }

            Source = uri;
            SynchronizationContext uiContext = SynchronizationContext.Current ?? new SynchronizationContext();
            Task.Run(() =>
            {
                string html = null;
                try
                {
                    // An unparsable URI only ends as an unsuccessful NavigationCompleted here. The
                    // real Navigate throws ArgumentException for an invalid URI.
                    html = Fetch(uri);
                }
                catch (Exception exception) when (exception is WebException || exception is IOException || exception is UriFormatException || exception is NotSupportedException)
                {
                }
                uiContext.Post(state => ShowPage(navigationId, uri, html), null);
            });
        }

        private static string Fetch(string uri)
        {
            var request = WebRequest.Create(uri);
            request.Timeout = 10000;
            // The body is always read as UTF-8. The charset declared by the page or its headers is
            // ignored, unlike in the Edge runtime.
            using (WebResponse response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private void ShowPage(ulong navigationId, string uri, string html)
        {
            if (navigationId != lastNavigationId || view.IsDisposed)
            {
                return;
            }

            var page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = view.BackColor, ForeColor = Color.Gainsboro };
            string title = string.Empty;
            if (html != null)
            {
                Match titleMatch = TitlePattern.Match(html);
                title = titleMatch.Success ? PlainText(titleMatch.Groups[1].Value) : string.Empty;
                page.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(1200, 0), Text = PlainText(HiddenPattern.Replace(html, " ")) });
                foreach (Match link in LinkPattern.Matches(html))
                {
                    page.Controls.Add(CreateLink(uri, link.Groups[1].Value, PlainText(link.Groups[2].Value)));
                }
            }
            view.ShowPage(page);
            if (!string.Equals(title, DocumentTitle ?? string.Empty, StringComparison.Ordinal))
            {
                DocumentTitle = title;
                DocumentTitleChanged?.Invoke(this, null);
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(html != null, navigationId));
        }

        /// <summary>
        /// A link with target="_blank" asks the host for a new window; any other link navigates this view.
        /// </summary>
        private LinkLabel CreateLink(string pageUri, string attributes, string text)
        {
            string href = null;
            string target = null;
            foreach (Match attribute in AttributePattern.Matches(attributes))
            {
                string value = WebUtility.HtmlDecode(attribute.Groups[2].Success ? attribute.Groups[2].Value : attribute.Groups[3].Success ? attribute.Groups[3].Value : attribute.Groups[4].Value);
                if (string.Equals(attribute.Groups[1].Value, "href", StringComparison.OrdinalIgnoreCase)) href = value;
                if (string.Equals(attribute.Groups[1].Value, "target", StringComparison.OrdinalIgnoreCase)) target = value;
            }
            Uri resolved;
            string destination = href != null && System.Uri.TryCreate(new Uri(pageUri), href, out resolved) ? resolved.OriginalString : href;
            var label = new LinkLabel { AutoSize = true, Text = text.Length == 0 ? destination ?? string.Empty : text, LinkColor = Color.LightSkyBlue };
            label.LinkClicked += (sender, args) =>
            {
                if (string.IsNullOrEmpty(destination))
                {
                    return;
                }
                if (string.Equals(target, "_blank", StringComparison.OrdinalIgnoreCase))
                {
                    var request = new CoreWebView2NewWindowRequestedEventArgs(destination);
                    NewWindowRequested?.Invoke(this, request);
                    if (request.Handled)
                    {
                        return;
                    }
                }
                Navigate(destination);
            };
            return label;
        }

        private static string PlainText(string html)
        {
            string text = WebUtility.HtmlDecode(TagPattern.Replace(html, " "));
            return Regex.Replace(text, @"\s+", " ").Trim();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        /// <summary>
        /// The environment argument is ignored, and CoreWebView2 exists as soon as this returns.
        /// With the real control, CoreWebView2 stays null until the returned task completes.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this);
            }
            return Task.FromResult(0);
        }

        internal void ShowPage(Control page)
        {
            while (Controls.Count > 0)
            {
                Control previous = Controls[0];
                Controls.RemoveAt(0);
                previous.Dispose();
            }
            Controls.Add(page);
        }
    }
}
