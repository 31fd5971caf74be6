/*
 * Listens for server announcements: a background task receives UDP datagrams on port 21010 on all
 * IPv4 interfaces and parses each as a JSON object. For messages of type livesoundrack.supervisor,
 * it builds an http API address from the advertised host or the sender's address plus the
 * advertised or default port. Each match raises ServerDiscovered on that task's thread, and the
 * event args normalize the address and derive the supervisor address. Start launches the loop when
 * none is running; Stop cancels its token and closes the shared socket, and Dispose just calls
 * Stop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LiveSoundRack.Client.Services
{
    public sealed class ServerDiscoveryService : IDisposable
    {
        /// <summary>
        /// Same value as ServerEndpointSettings.DiscoveryPort; the listener binds to it.
        /// </summary>
        public const int DiscoveryPort = 21010;

        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        private CancellationTokenSource cancellation;
        private Task worker;
        private Socket socket;

        public event EventHandler<ServerDiscoveredEventArgs> ServerDiscovered;

        /// <summary>
        /// The token is handed to Run as a value, so after a Stop and a new Start an older loop
        /// keeps watching its own cancelled token.
        /// </summary>
        public void Start()
        {
            if (this.worker != null && !this.worker.IsCompleted)
            {
                return;
            }

            this.cancellation = new CancellationTokenSource();
            CancellationToken token = this.cancellation.Token;
            this.worker = Task.Run(delegate { this.Run(token); });
        }

        /// <summary>
        /// Closing the socket makes a blocked ReceiveFrom fail at once instead of waiting out its
        /// one-second timeout; the worker is not awaited.
        /// </summary>
        public void Stop()
        {
            if (this.cancellation != null)
            {
                this.cancellation.Cancel();
                this.cancellation = null;
            }

            Socket current = this.socket;
            if (current != null)
            {
                try { current.Close(); }
                catch
                {
                }
            }

            this.socket = null;
            this.worker = null;
        }

        public void Dispose()
        {
            this.Stop();
        }

        private void Run(CancellationToken token)
        {
            Socket current = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            this.socket = current;
            try
            {
                // ReuseAddress is set before Bind so the port can be bound even when another
                // socket already holds it.
                current.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                current.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
                // The timeout makes ReceiveFrom throw TimedOut every second while idle, which
                // returns control to the token check.
                current.ReceiveTimeout = 1000;
                byte[] buffer = new byte[4096];

                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                        int received = current.ReceiveFrom(buffer, ref remote);
                        IPEndPoint remoteEndpoint = remote as IPEndPoint;
                        if (received <= 0 || remoteEndpoint == null)
                        {
                            continue;
                        }

                        // Datagrams are decoded as UTF-8; a parse error throws into the catch-all
                        // below and the datagram is skipped.
                        string json = Encoding.UTF8.GetString(buffer, 0, received);
                        ServerDiscoveryMessage message = this.ParseMessage(json);
                        if (message == null
                            || !String.Equals(message.Type, "livesoundrack.supervisor", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // A missing, zero, negative or too-large apiPort falls back to 21011; for
                        // example apiPort 70000 resolves to 21011.
                        int apiPort = ResolvePort(message.ApiPort, ServerEndpointSettings.DefaultApiPort);
                        string hostPart = FormatPayloadHost(message.Host) ?? FormatHost(remoteEndpoint.Address);
                        string address = "http://" + hostPart + ":" + apiPort.ToString(CultureInfo.InvariantCulture);
                        // Copying the delegate first keeps an unsubscribe between the check and
                        // the call from causing a null call; subscribers run on this background
                        // thread.
                        EventHandler<ServerDiscoveredEventArgs> handler = this.ServerDiscovered;
                        if (handler != null)
                        {
                            handler(this, new ServerDiscoveredEventArgs(message, address));
                        }
                    }
                    catch (SocketException socketException)
                    {
                        // Timeouts are the normal idle case; other socket errors pause 250 ms so a
                        // lasting failure doesn't spin the loop, except during shutdown.
                        if (socketException.SocketErrorCode != SocketError.TimedOut
                            && !token.IsCancellationRequested)
                        {
                            Thread.Sleep(250);
                        }
                    }
                    catch
                    {
                        // A malformed broadcast from an old or unrelated service is not fatal.
                    }
                }
            }
            finally
            {
                try { current.Close(); }
                catch
                {
                }
                // Only this loop's own socket is cleared, so a socket stored by a newer worker is
                // left in place.
                if (this.socket == current)
                {
                    this.socket = null;
                }
            }
        }

        private ServerDiscoveryMessage ParseMessage(string json)
        {
            // JSON objects come back as Dictionary<string, object>; arrays and scalars yield null
            // and are ignored.
            object parsed = this.serializer.DeserializeObject(json);
            Dictionary<string, object> values = parsed as Dictionary<string, object>;
            if (values == null)
            {
                return null;
            }

            return new ServerDiscoveryMessage
            {
                Type = GetString(values, "type"),
                ServerId = GetString(values, "serverId"),
                MachineName = GetString(values, "machineName"),
                DisplayName = GetString(values, "displayName"),
                Host = GetString(values, "host"),
                ApiPort = GetInt(values, "apiPort"),
                SupervisorPort = GetInt(values, "supervisorPort"),
                Version = GetString(values, "version"),
                InstanceId = GetString(values, "instanceId"),
            };
        }

        private static string FormatHost(IPAddress address)
        {
            if (address == null)
            {
                return "127.0.0.1";
            }

            return address.AddressFamily == AddressFamily.InterNetworkV6
                ? "[" + address.ToString() + "]"
                : address.ToString();
        }

        private static string FormatPayloadHost(string host)
        {
            host = (host ?? String.Empty).Trim();
            // Values that look like URLs or paths are rejected, so the sender's address is used
            // instead.
            if (host.Length == 0
                || host.IndexOf("://", StringComparison.Ordinal) >= 0
                || host.IndexOf('/') >= 0
                || host.IndexOf('\\') >= 0)
            {
                return null;
            }

            IPAddress literal;
            if (IPAddress.TryParse(host, out literal))
            {
                return FormatHost(literal);
            }

            // Names that aren't valid host names, such as ones containing spaces, also fall back
            // to the sender's address.
            return Uri.CheckHostName(host) == UriHostNameType.Unknown ? null : host;
        }

        private static string GetString(Dictionary<string, object> values, string key)
        {
            object value;
            // Non-string values such as numbers are converted to text rather than rejected.
            return values.TryGetValue(key, out value) && value != null
                ? Convert.ToString(value)
                : null;
        }

        private static int GetInt(Dictionary<string, object> values, string key)
        {
            object value;
            // Missing, null or unconvertible values read as 0, which ResolvePort treats as absent.
            if (!values.TryGetValue(key, out value) || value == null)
            {
                return 0;
            }

            try { return Convert.ToInt32(value); }
            catch { return 0; }
        }

        private static int ResolvePort(int port, int fallbackPort)
        {
            return port > 0 && port <= 65535 ? port : fallbackPort;
        }
    }

    public sealed class ServerDiscoveredEventArgs : EventArgs
    {
        public ServerDiscoveredEventArgs(ServerDiscoveryMessage message, string address)
        {
            this.Message = message;
            this.Address = ServerEndpointSettings.NormalizeAddress(address);
            this.SupervisorAddress = ServerEndpointSettings.BuildSupervisorAddress(this.Address);
        }

        public ServerDiscoveryMessage Message { get; private set; }

        public string Address { get; private set; }

        public string SupervisorAddress { get; private set; }
    }

    /// <summary>
    /// Plain holder filled by ParseMessage; missing keys leave strings null and integers 0.
    /// </summary>
    public sealed class ServerDiscoveryMessage
    {
        public string Type { get; set; }

        public string ServerId { get; set; }

        public string MachineName { get; set; }

        public string DisplayName { get; set; }

        public string Host { get; set; }

        public int ApiPort { get; set; }

        public int SupervisorPort { get; set; }

        public string Version { get; set; }

        public string InstanceId { get; set; }
    }
}
