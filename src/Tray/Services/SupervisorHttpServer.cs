/*
 * Serves a small HTTP/1.1 API for supervisor status and server restarts on a raw TCP listener. A
 * background thread accepts connections and hands each one to the thread pool. There,
 * SupervisorHttpRequestReader parses one request under a single deadline. Handle then checks, in
 * order, the route, the Origin header and the method, and for restarts the caller's address or API
 * token, before asking the recovery coordinator to begin. Each connection gets at most one JSON
 * response and is then closed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace LiveSoundRack.Tray.Services
{
    internal sealed class SupervisorHttpServer : IDisposable
    {
        /// <summary>
        /// This is the TCP port; the discovery advertiser announces it as supervisorPort.
        /// </summary>
        public const int Port = 21010;
        private const int DefaultReadTimeoutMilliseconds = 5000;
        private readonly ISupervisorStatusProvider healthMonitor;
        private readonly IServerRecoveryAdmissionController coordinator;
        private readonly TcpListener listener;
        private readonly int readTimeoutMilliseconds;
        /// <summary>
        /// Read once per server. When it is unset or empty, HasApiToken is always false, so only
        /// loopback callers can restart.
        /// </summary>
        private readonly string apiToken = Environment.GetEnvironmentVariable("LIVESOUNDRACK_API_TOKEN");
        private readonly Thread thread;
        private volatile bool stopping;

        public SupervisorHttpServer(SupervisorHealthMonitor healthMonitor, ServerRecoveryCoordinator coordinator)
            : this(healthMonitor, coordinator, IPAddress.Any, Port, DefaultReadTimeoutMilliseconds)
        {
        }

        /// <summary>
        /// A null address falls back to all interfaces. The timeout is clamped to at least 1 ms
        /// because a socket timeout of 0 means waiting forever.
        /// </summary>
        internal SupervisorHttpServer(ISupervisorStatusProvider healthMonitor, IServerRecoveryAdmissionController coordinator, IPAddress address, int port, int readTimeoutMilliseconds)
        {
            this.healthMonitor = healthMonitor ?? throw new ArgumentNullException(nameof(healthMonitor));
            this.coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
            listener = new TcpListener(address ?? IPAddress.Any, port);
            this.readTimeoutMilliseconds = Math.Max(1, readTimeoutMilliseconds);
            thread = new Thread(Run) { IsBackground = true, Name = "LiveSoundRack Supervisor HTTP" };
        }

        /// <summary>
        /// Reports the port actually bound, which matters when 0 was passed and the system chose a
        /// port. Returns 0 when the endpoint is not an IP endpoint.
        /// </summary>
        internal int BoundPort
        {
            get
            {
                IPEndPoint endpoint = listener.LocalEndpoint as IPEndPoint;
                return endpoint == null ? 0 : endpoint.Port;
            }
        }

        /// <summary>
        /// Returns false instead of throwing when the listener cannot start, for example when the
        /// port is already taken; in that case the accept thread is never started.
        /// </summary>
        public bool Start()
        {
            try
            {
                listener.Start();
                thread.Start();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void Dispose()
        {
            stopping = true;
            try
            {
                // Stopping the listener makes the blocked accept throw, which lets Run see the
                // flag and end.
                listener.Stop();
            }
            catch
            {
                // Best effort.
            }
            if (thread.IsAlive)
            {
                thread.Join(2000);
            }
        }

        private void Run()
        {
            while (!stopping)
            {
                try
                {
                    TcpClient client = listener.AcceptTcpClient();
                    // Each connection runs on the thread pool, so a slow client cannot hold up
                    // accepting the next one.
                    ThreadPool.QueueUserWorkItem(state => Handle((TcpClient)state), client);
                }
                catch
                {
                    // While the server is running, accept errors back off for 100 ms so that a
                    // persistent failure does not spin the loop.
                    if (!stopping)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
        }

        private void Handle(TcpClient client)
        {
            // The client is disposed after one response, which matches the Connection: close
            // header that Write sends.
            using (client)
            {
                // These settings also feed the reader's overall deadline, because the stream's
                // read timeout reflects the socket's receive timeout.
                client.ReceiveTimeout = readTimeoutMilliseconds;
                client.SendTimeout = readTimeoutMilliseconds;
                NetworkStream stream = client.GetStream();
                SupervisorHttpRequest request;
                SupervisorHttpReadFailure failure;
                // When reading fails, the reader's status (400 or 408) and its code are sent back
                // to the client before the connection closes.
                if (!SupervisorHttpRequestReader.TryRead(stream, out request, out failure))
                {
                    if (failure != null)
                    {
                        Write(stream, failure.Status, Error(failure.Code, failure.Message));
                    }
                    return;
                }

                // Paths must match exactly, including case; the reader has already cut off any
                // query string.
                bool statusRoute = request.Path == "/api/supervisor/status";
                bool standardRoute = request.Path == "/api/supervisor/server/restart";
                bool forceRoute = request.Path == "/api/supervisor/server/force-restart";
                // Unknown paths get 404 before any origin or method check.
                if (!statusRoute && !standardRoute && !forceRoute)
                {
                    Write(stream, 404, Error("not-found", "Supervisor route was not found."));
                    return;
                }

                // A web page may call this service only when it was served by this same host.
                string origin;
                if (request.Headers.TryGetValue("Origin", out origin) && !IsSameHostOrigin(origin, request))
                {
                    Write(stream, 403, Error("forbidden-origin", "Supervisor requests from other web pages are not allowed."));
                    return;
                }

                // A preflight request on a known route gets 204 with the CORS headers that Write
                // always adds, and this happens before any token check.
                if (request.Method == "OPTIONS")
                {
                    Write(stream, 204, string.Empty);
                    return;
                }

                if (statusRoute && request.Method == "GET")
                {
                    Write(stream, 200, new JavaScriptSerializer().Serialize(healthMonitor.GetSnapshot()));
                    return;
                }

                // Restart and force-restart share this path and differ only in the recovery kind
                // passed on. Loopback callers need no token.
                if ((standardRoute || forceRoute) && request.Method == "POST")
                {
                    // A restart from another machine must carry the server's API token.
                    if (!IPAddress.IsLoopback(((IPEndPoint)client.Client.RemoteEndPoint).Address) && !HasApiToken(request))
                    {
                        Write(stream, 403, Error("forbidden", "A restart from another machine needs the server's API token."));
                        return;
                    }

                    // The coordinator decides admission. Accepted maps to 202 and refused maps to
                    // 409, and both return the admission fields as JSON.
                    ServerRecoveryAdmission admission = coordinator.TryBeginRecovery(forceRoute ? ServerRecoveryKind.ForceRestart : ServerRecoveryKind.Restart);
                    Write(stream, admission.Accepted ? 202 : 409, Admission(admission));
                    return;
                }

                // Reached for a known route with a method it does not serve, such as POST on the
                // status path.
                Write(stream, 405, Error("method-not-allowed", "HTTP method is not allowed for this route."));
            }
        }

        /// <summary>
        /// Returns false when the Host header is missing or when either value fails to parse as an
        /// absolute URI, so an Origin of "null" is refused. Host names are compared without case,
        /// and ports are ignored.
        /// </summary>
        private static bool IsSameHostOrigin(string origin, SupervisorHttpRequest request)
        {
            string host;
            Uri originUri;
            Uri hostUri;
            return request.Headers.TryGetValue("Host", out host)
                && Uri.TryCreate(origin, UriKind.Absolute, out originUri)
                && Uri.TryCreate("http://" + host, UriKind.Absolute, out hostUri)
                && string.Equals(originUri.Host, hostUri.Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The header name matches in any case because the header dictionary ignores case, but the
        /// token value must match exactly.
        /// </summary>
        private bool HasApiToken(SupervisorHttpRequest request)
        {
            string token;
            return !string.IsNullOrEmpty(apiToken)
                && request.Headers.TryGetValue("X-LSR-Token", out token)
                && string.Equals(token, apiToken, StringComparison.Ordinal);
        }

        /// <summary>
        /// Error bodies always carry accepted false, plus a code and a message.
        /// </summary>
        private static string Error(string code, string error)
        {
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "accepted", false },
                { "code", code },
                { "error", error }
            });
        }

        /// <summary>
        /// Null admission fields are written as empty strings, so every key is always present.
        /// </summary>
        private static string Admission(ServerRecoveryAdmission admission)
        {
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "accepted", admission.Accepted },
                { "operationId", admission.OperationId ?? string.Empty },
                { "kind", admission.Kind ?? string.Empty },
                { "state", admission.State ?? string.Empty },
                { "code", admission.Code ?? string.Empty },
                { "error", admission.Error ?? string.Empty }
            });
        }

        /// <summary>
        /// Write failures are swallowed because the caller closes the connection right afterwards
        /// anyway.
        /// </summary>
        private static void Write(System.IO.Stream stream, int status, string body)
        {
            try
            {
                string statusText;
                // Any status not listed here, including 409, gets the reason text Conflict.
                switch (status)
                {
                    case 200: statusText = "OK"; break;
                    case 202: statusText = "Accepted"; break;
                    case 204: statusText = "No Content"; break;
                    case 400: statusText = "Bad Request"; break;
                    case 403: statusText = "Forbidden"; break;
                    case 404: statusText = "Not Found"; break;
                    case 405: statusText = "Method Not Allowed"; break;
                    case 408: statusText = "Request Timeout"; break;
                    default: statusText = "Conflict"; break;
                }
                // Content-Length counts UTF-8 bytes, not characters, so a body of "é" declares 2.
                // A null or empty body, as with 204, sends headers only.
                byte[] bodyBytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
                byte[] header = Encoding.ASCII.GetBytes(
                    "HTTP/1.1 " + status + " " + statusText + "\r\n" +
                    "Content-Type: application/json; charset=utf-8\r\n" +
                    "Content-Length: " + bodyBytes.Length + "\r\n" +
                    "Connection: close\r\n" +
                    "Cache-Control: no-store\r\n" +
                    "Access-Control-Allow-Origin: *\r\n" +
                    "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
                    "Access-Control-Allow-Headers: Content-Type\r\n\r\n");
                stream.Write(header, 0, header.Length);
                if (bodyBytes.Length != 0)
                {
                    stream.Write(bodyBytes, 0, bodyBytes.Length);
                }
            }
            catch
            {
                // Client disconnected or timed out.
            }
        }
    }

    /// <summary>
    /// Holds one parsed request: the method in upper case, the path without its query, headers
    /// keyed without case, and a body of at most MaximumBodyBytes.
    /// </summary>
    internal sealed class SupervisorHttpRequest
    {
        public string Method { get; set; }
        public string Path { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public byte[] Body { get; set; }
    }

    internal sealed class SupervisorHttpReadFailure
    {
        public int Status { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
    }

    internal static class SupervisorHttpRequestReader
    {
        /// <summary>
        /// These cap what one request may send: 16 KiB of headers and 4 KiB of body.
        /// </summary>
        public const int MaximumHeaderBytes = 16 * 1024;
        public const int MaximumBodyBytes = 4 * 1024;

        public static bool TryRead(NetworkStream stream, out SupervisorHttpRequest request, out SupervisorHttpReadFailure failure)
        {
            request = null;
            failure = null;
            try
            {
                // One deadline covers the header and the body together. When the stream has no
                // positive read timeout, it falls back to 5 s.
                int timeout = stream.ReadTimeout > 0 ? stream.ReadTimeout : 5000;
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
                // A null result always comes with failure already set.
                byte[] rawHeaders = ReadHeader(stream, deadline, out failure);
                if (rawHeaders == null)
                {
                    return false;
                }

                // The terminator was already stripped, so the lines hold the request line followed
                // by the header lines.
                string[] lines = Encoding.ASCII.GetString(rawHeaders).Split(new[] {"\r\n"}, StringSplitOptions.None);
                // Exactly three space-separated parts are required. "GET
                // /api/supervisor/status?x=1 HTTP/1.1" passes, while a double space or an absolute
                // URL target fails.
                string[] requestLine = lines[0].Split(' ');
                if (requestLine.Length != 3 ||
                    string.IsNullOrWhiteSpace(requestLine[0]) ||
                    string.IsNullOrWhiteSpace(requestLine[1]) ||
                    (requestLine[2] != "HTTP/1.1" && requestLine[2] != "HTTP/1.0") ||
                    !requestLine[1].StartsWith("/", StringComparison.Ordinal))
                {
                    failure = BadRequest("bad-request", "Malformed HTTP request line.");
                    return false;
                }

                Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int index = 1; index < lines.Length; index++)
                {
                    string line = lines[index];
                    // Empty lines are skipped rather than treated as the end of the headers.
                    if (line.Length == 0)
                    {
                        continue;
                    }
                    int separator = line.IndexOf(':');
                    // Rejects lines that have no colon or that start with the colon.
                    if (separator <= 0)
                    {
                        failure = BadRequest("bad-request", "Malformed HTTP header.");
                        return false;
                    }
                    string name = line.Substring(0, separator).Trim();
                    string value = line.Substring(separator + 1).Trim();
                    // Names are compared without case, so Host and host together count as a
                    // duplicate and fail the request.
                    if (name.Length == 0 || headers.ContainsKey(name))
                    {
                        failure = BadRequest("bad-request", "Duplicate or empty HTTP header.");
                        return false;
                    }
                    headers.Add(name, value);
                }

                string transferEncoding;
                // Only a missing, blank or identity Transfer-Encoding is accepted, because bodies
                // are read by Content-Length alone.
                if (headers.TryGetValue("Transfer-Encoding", out transferEncoding) &&
                    !string.IsNullOrWhiteSpace(transferEncoding) &&
                    !string.Equals(transferEncoding, "identity", StringComparison.OrdinalIgnoreCase))
                {
                    failure = BadRequest("request-body-encoding-not-supported", "Chunked request bodies are not supported.");
                    return false;
                }

                int contentLength = 0;
                string contentLengthValue;
                if (headers.TryGetValue("Content-Length", out contentLengthValue))
                {
                    // NumberStyles.None allows digits only, so "+5", "-1" or "5 5" fail. An
                    // unparsable value is also reported with the too-large code.
                    if (!int.TryParse(contentLengthValue, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out contentLength) ||
                        contentLength < 0 ||
                        contentLength > MaximumBodyBytes)
                    {
                        failure = BadRequest("request-body-too-large", "Request body exceeds 4 KiB.");
                        return false;
                    }
                }

                // Without Content-Length, the body is empty. Otherwise reads repeat until the
                // declared count has arrived, each one limited to the time left before the
                // deadline.
                byte[] body = new byte[contentLength];
                int offset = 0;
                while (offset < contentLength)
                {
                    ApplyRemainingTimeout(stream, deadline);
                    int read = stream.Read(body, offset, contentLength - offset);
                    // If the connection closes before all bytes arrive, the result is a 400, not a
                    // timeout.
                    if (read <= 0)
                    {
                        failure = BadRequest("request-body-incomplete", "Request body ended before Content-Length bytes were received.");
                        return false;
                    }
                    offset += read;
                }

                request = new SupervisorHttpRequest
                {
                    Method = requestLine[0].ToUpperInvariant(),
                    Path = requestLine[1].Split('?')[0],
                    Headers = headers,
                    Body = body
                };
                return true;
            }
            catch (System.IO.IOException)
            {
                // Both expiry of the deadline and socket read timeouts surface here, and both
                // become 408.
                failure = Timeout();
                return false;
            }
            catch (SocketException)
            {
                failure = Timeout();
                return false;
            }
        }

        /// <summary>
        /// Reads one byte at a time so that nothing past the blank line is consumed, which leaves
        /// the body in the stream for TryRead. Returns the header bytes without the CR LF CR LF
        /// terminator. Returns null with a 400 failure when the stream ends first, or when 16 KiB
        /// arrive without a terminator.
        /// </summary>
        private static byte[] ReadHeader(NetworkStream stream, DateTime deadline, out SupervisorHttpReadFailure failure)
        {
            failure = null;
            byte[] buffer = new byte[MaximumHeaderBytes];
            int length = 0;
            while (length < buffer.Length)
            {
                ApplyRemainingTimeout(stream, deadline);
                int next = stream.ReadByte();
                if (next < 0)
                {
                    failure = BadRequest("bad-request", "HTTP headers ended before the header terminator.");
                    return null;
                }
                buffer[length++] = (byte)next;
                if (length >= 4 && buffer[length - 4] == 13 && buffer[length - 3] == 10 && buffer[length - 2] == 13 && buffer[length - 1] == 10)
                {
                    byte[] result = new byte[length - 4];
                    Buffer.BlockCopy(buffer, 0, result, 0, result.Length);
                    return result;
                }
            }
            failure = BadRequest("request-header-too-large", "Request headers exceed 16 KiB.");
            return null;
        }

        /// <summary>
        /// Resets the read timeout to the time left before every read, so many slow reads cannot
        /// stretch past the deadline. Ceiling keeps any positive remainder at 1 ms or more; for
        /// example, 0.3 ms left becomes 1. At or below 0, the read is abandoned as a timeout.
        /// </summary>
        private static void ApplyRemainingTimeout(NetworkStream stream, DateTime deadline)
        {
            int remaining = (int)Math.Ceiling((deadline - DateTime.UtcNow).TotalMilliseconds);
            if (remaining <= 0)
            {
                throw new System.IO.IOException("HTTP request read deadline expired.");
            }
            stream.ReadTimeout = remaining;
        }

        private static SupervisorHttpReadFailure BadRequest(string code, string message)
        {
            return new SupervisorHttpReadFailure { Status = 400, Code = code, Message = message };
        }

        private static SupervisorHttpReadFailure Timeout()
        {
            return new SupervisorHttpReadFailure { Status = 408, Code = "request-timeout", Message = "Timed out while reading the HTTP request." };
        }
    }
}
