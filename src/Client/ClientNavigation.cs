/*
 * Decides where a link opens: absolute http or https links to a different origin than the current
 * page go to the default browser, and the result tells the caller whether the link was consumed.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace LiveSoundRack.Client
{
    internal static class ClientNavigation
    {
        public static bool TryOpenExternalBrowser(
            string requestedUri,
            string currentUri,
            IWin32Window owner)
        {
            Uri target;
            // Relative, malformed or non-web URIs return false and stay with the caller.
            if (!Uri.TryCreate(requestedUri, UriKind.Absolute, out target)
                || target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }

            Uri current;
            // If the current URI doesn't parse, no origin check is made and the link goes
            // external.
            if (Uri.TryCreate(currentUri, UriKind.Absolute, out current)
                && IsSameOrigin(current, target))
            {
                return false;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = target.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    owner,
                    "LiveSoundRack couldn't open this link in your default browser.\r\n\r\n" + exception.Message,
                    "Open Web Link",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }

            // True even when launching failed, because the error dialog has already handled the
            // link.
            return true;
        }

        private static bool IsSameOrigin(Uri left, Uri right)
        {
            return String.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase)
                && String.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase)
                && left.Port == right.Port;
        }
    }
}
