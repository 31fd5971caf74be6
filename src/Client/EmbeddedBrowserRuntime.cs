using System;
using System.IO;

namespace LiveSoundRack.Client
{
    /// <summary>
    /// Prepares the browser component before anything else starts. A fixed-version browser runtime
    /// shipped in the WebView2Runtime folder beside the Client is used in place of the installed one.
    /// </summary>
    internal static class EmbeddedBrowserRuntime
    {
        private const string RuntimeFolderName = "WebView2Runtime";
        private const string BrowserFolderVariable = "WEBVIEW2_BROWSER_EXECUTABLE_FOLDER";

        public static void Install()
        {
            string runtimeFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RuntimeFolderName);
            if (Directory.Exists(runtimeFolder))
            {
                Environment.SetEnvironmentVariable(BrowserFolderVariable, runtimeFolder);
            }
        }
    }
}
