using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace LiveSoundRack.Client.Services
{
    public sealed class ServerEndpoint
    {
        /// <summary>
        /// Fixed text that replaces the formatted endpoint and suppresses the connection state;
        /// only Unavailable sets it.
        /// </summary>
        private readonly string displayText;

        private ServerEndpoint(string displayName, string address)
            : this(displayName, address, null)
        {
        }

        private ServerEndpoint(string displayName, string address, string displayText)
        {
            this.DisplayName = displayName;
            // The stored address is already normalized, so it is null when the input was rejected.
            this.Address = ServerEndpointSettings.NormalizeAddress(address);
            this.displayText = displayText;
        }

        public string DisplayName { get; private set; }

        public string Address { get; private set; }

        /// <summary>
        /// Free text set by callers and appended in parentheses by ToString.
        /// </summary>
        public string ConnectionState { get; set; }

        public static ServerEndpoint Local(string address)
        {
            return new ServerEndpoint("Local", address);
        }

        /// <summary>
        /// A blank display name falls back to the raw address given, not the normalized one.
        /// </summary>
        public static ServerEndpoint Discovered(string displayName, string address)
        {
            return new ServerEndpoint(
                String.IsNullOrWhiteSpace(displayName) ? address : displayName,
                address);
        }

        public static ServerEndpoint Unavailable(string address)
        {
            return new ServerEndpoint("Server not found", address, "Server not found");
        }

        /// <summary>
        /// Example: a discovered endpoint for studio, on a machine not named studio, with
        /// ConnectionState Connected renders as studio:21011 (Connected), while Unavailable always
        /// renders Server not found.
        /// </summary>
        public override string ToString()
        {
            string text = !String.IsNullOrWhiteSpace(this.displayText)
                ? this.displayText
                : this.FormatEndpointText();
            return (String.IsNullOrWhiteSpace(this.displayText) && !String.IsNullOrWhiteSpace(this.ConnectionState))
                ? text + " (" + this.ConnectionState + ")"
                : text;
        }

        private string FormatEndpointText()
        {
            // Loopback addresses and this machine's own name show as Local regardless of the
            // display name.
            if (ServerEndpointSettings.IsTransportLocal(this.Address))
            {
                return "Local";
            }

            string authority = ServerEndpointSettings.FormatEndpointAuthority(this.Address);
            if (!String.IsNullOrWhiteSpace(authority))
            {
                return authority;
            }

            // Reached when the address couldn't be formatted, such as a null Address.
            if (String.Equals(this.DisplayName, "Local", StringComparison.OrdinalIgnoreCase))
            {
                return "Local";
            }

            string text = this.Address ?? String.Empty;
            int schemeIndex = text.IndexOf("://", StringComparison.Ordinal);
            if (schemeIndex >= 0)
            {
                text = text.Substring(schemeIndex + 3);
            }
            return text.TrimEnd('/');
        }
    }

    public static class ServerEndpointSettings
    {
        public const int DiscoveryPort = 21010;
        public const int SupervisorPort = 21010;
        public const int DefaultApiPort = 21011;
        public const string DefaultLocalAddress = "http://127.0.0.1:21011";

        public static string BuildSupervisorAddress(string publicServerAddress)
        {
            string normalized = NormalizeAddress(publicServerAddress);
            Uri uri;
            if (String.IsNullOrWhiteSpace(normalized) || !Uri.TryCreate(normalized, UriKind.Absolute, out uri))
            {
                return "http://127.0.0.1:" + SupervisorPort.ToString(CultureInfo.InvariantCulture);
            }

            return "http://" + FormatAuthorityHost(uri.Host)
                + ":" + SupervisorPort.ToString(CultureInfo.InvariantCulture);
        }

        public static string NormalizeAddress(string address)
        {
            address = (address ?? String.Empty).Trim();
            if (address.Length == 0)
            {
                return null;
            }

            if (address.IndexOf("://", StringComparison.Ordinal) < 0)
            {
                address = "http://" + PrepareBareAuthority(address);
            }
            else
            {
                address = BracketUnbracketedIpv6Authority(address);
            }

            // Port presence is read from the text, because Uri reports the scheme default (80 or
            // 443) when none is written.
            bool explicitPort = HasExplicitPort(address);
            Uri uri;
            if (!Uri.TryCreate(address, UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || String.IsNullOrWhiteSpace(uri.Host))
            {
                return null;
            }

            int port = explicitPort ? uri.Port : DefaultApiPort;
            if (port <= 0 || port > 65535)
            {
                return null;
            }

            return uri.Scheme.ToLowerInvariant()
                + "://" + FormatAuthorityHost(uri.Host)
                + ":" + port.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True for loopback hosts or this machine's own name; false for anything NormalizeAddress
        /// rejects.
        /// </summary>
        public static bool IsTransportLocal(string address)
        {
            address = NormalizeAddress(address);
            if (String.IsNullOrWhiteSpace(address))
            {
                return false;
            }

            Uri uri;
            return Uri.TryCreate(address, UriKind.Absolute, out uri)
                && IsTransportLocal(uri);
        }

        public static string CanonicalizeServerIdentity(string address)
        {
            address = NormalizeAddress(address);
            Uri uri;
            if (String.IsNullOrWhiteSpace(address) || !Uri.TryCreate(address, UriKind.Absolute, out uri))
            {
                return String.Empty;
            }

            string host = IsTransportLocal(uri) ? "local" : FormatAuthorityHost(uri.Host);
            return uri.Scheme.ToLowerInvariant()
                + "://" + host.ToLowerInvariant()
                + ":" + uri.Port.ToString(CultureInfo.InvariantCulture);
        }

        public static string FormatEndpointAuthority(string address)
        {
            address = NormalizeAddress(address);
            Uri uri;
            if (String.IsNullOrWhiteSpace(address) || !Uri.TryCreate(address, UriKind.Absolute, out uri))
            {
                return String.Empty;
            }

            string host = FormatAuthorityHost(uri.Host);
            int defaultPort = uri.Scheme == Uri.UriSchemeHttps ? 443 : 80;
            return uri.Port == defaultPort
                ? host
                : host + ":" + uri.Port.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Host and machine name are compared after trimming brackets and a trailing dot, ignoring
        /// case, so studio-pc. matches a machine named STUDIO-PC.
        /// </summary>
        private static bool IsTransportLocal(Uri uri)
        {
            return uri != null
                && (uri.IsLoopback
                    || String.Equals(NormalizeHostName(uri.Host), NormalizeHostName(Environment.MachineName), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Splits off any path, query or fragment, then adds :21011 to the authority when it has no
        /// port; an IP literal is rewritten through FormatAuthorityHost and given :21011, e.g. ::1
        /// becomes [::1]:21011.
        /// </summary>
        private static string PrepareBareAuthority(string value)
        {
            int suffixIndex = IndexOfAuthorityTerminator(value);
            string authority = suffixIndex >= 0 ? value.Substring(0, suffixIndex) : value;
            string suffix = suffixIndex >= 0 ? value.Substring(suffixIndex) : String.Empty;

            if (authority.StartsWith("[", StringComparison.Ordinal))
            {
                // A bracketed host with nothing after ] gets the default port; e.g. [::1] becomes
                // [::1]:21011.
                if (authority.IndexOf(']') == authority.Length - 1)
                {
                    authority += ":" + DefaultApiPort.ToString(CultureInfo.InvariantCulture);
                }
                return authority + suffix;
            }

            IPAddress address;
            if (IPAddress.TryParse(authority, out address))
            {
                return FormatAuthorityHost(address.ToString())
                    + ":" + DefaultApiPort.ToString(CultureInfo.InvariantCulture)
                    + suffix;
            }

            if (!HasExplicitPort("http://" + authority))
            {
                authority += ":" + DefaultApiPort.ToString(CultureInfo.InvariantCulture);
            }
            return authority + suffix;
        }

        private static string BracketUnbracketedIpv6Authority(string value)
        {
            int schemeIndex = value.IndexOf("://", StringComparison.Ordinal);
            if (schemeIndex < 0)
            {
                return value;
            }

            int start = schemeIndex + 3;
            int suffixIndex = IndexOfAuthorityTerminator(value.Substring(start));
            int end = suffixIndex >= 0 ? start + suffixIndex : value.Length;
            string authority = value.Substring(start, end - start);
            if (authority.StartsWith("[", StringComparison.Ordinal))
            {
                return value;
            }

            IPAddress address;
            if (!IPAddress.TryParse(authority, out address) || address.AddressFamily != AddressFamily.InterNetworkV6)
            {
                return value;
            }

            return value.Substring(0, start) + FormatAuthorityHost(address.ToString()) + value.Substring(end);
        }

        /// <summary>
        /// A port counts only if it is valid text from 1 to 65535, after ] for bracketed hosts or
        /// after the single colon of an unbracketed host, so studio:9000 qualifies but fe80::1 and
        /// studio:0 do not.
        /// </summary>
        private static bool HasExplicitPort(string value)
        {
            int schemeIndex = value.IndexOf("://", StringComparison.Ordinal);
            int start = schemeIndex >= 0 ? schemeIndex + 3 : 0;
            int suffixIndex = IndexOfAuthorityTerminator(value.Substring(start));
            string authority = suffixIndex >= 0 ? value.Substring(start, suffixIndex) : value.Substring(start);

            if (authority.StartsWith("[", StringComparison.Ordinal))
            {
                int closing = authority.IndexOf(']');
                return closing >= 0
                    && closing + 1 < authority.Length
                    && authority[closing + 1] == ':'
                    && IsValidPortText(authority.Substring(closing + 2));
            }

            int colon = authority.LastIndexOf(':');
            return colon > 0
                && authority.IndexOf(':') == colon
                && IsValidPortText(authority.Substring(colon + 1));
        }

        private static bool IsValidPortText(string value)
        {
            int port;
            return Int32.TryParse(value, out port) && port > 0 && port <= 65535;
        }

        /// <summary>
        /// Returns the earliest of /, ? or #, or -1 when none occurs; e.g. host?a/b gives 4.
        /// </summary>
        private static int IndexOfAuthorityTerminator(string value)
        {
            int slash = value.IndexOf('/');
            int query = value.IndexOf('?');
            int fragment = value.IndexOf('#');
            int result = -1;
            foreach (int index in new[] { slash, query, fragment })
            {
                if (index >= 0 && (result < 0 || index < result))
                {
                    result = index;
                }
            }
            return result;
        }

        /// <summary>
        /// IP literals take their canonical lowercase text and IPv6 gets brackets; other hosts are
        /// lowercased, with brackets added if they contain a colon.
        /// </summary>
        private static string FormatAuthorityHost(string host)
        {
            host = NormalizeHostName(host);
            IPAddress address;
            if (IPAddress.TryParse(host, out address))
            {
                host = address.ToString().ToLowerInvariant();
                return address.AddressFamily == AddressFamily.InterNetworkV6
                    ? "[" + host + "]"
                    : host;
            }
            return host.IndexOf(':') >= 0 ? "[" + host.ToLowerInvariant() + "]" : host.ToLowerInvariant();
        }

        private static string NormalizeHostName(string host)
        {
            // Strips whitespace, enclosing brackets and trailing dots; null becomes an empty
            // string.
            return (host ?? String.Empty).Trim().Trim('[', ']').TrimEnd('.');
        }
    }
}
