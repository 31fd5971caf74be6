// Stand-in for LiveSoundRack.Server.Web.exe, the rack's web gateway, which is a host program outside
// this source. On port 21011 of every interface it passes each HTTP request on to the engine
// stand-in (LiveSoundRack.Server.Core.exe, 127.0.0.1:21012), which owns the state, and serves the
// state stream on /ws: a Subscribe is answered with Hello, then each change the engine publishes
// reaches the subscriber as its Delta, and a subscriber whose cursor is behind gets
// SnapshotRequired. It exits when the engine process that started it is gone.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using LiveSoundRack.StateProtocol;

namespace LiveSoundRack.Stubs
{
    internal static class Program
    {
        public const string EngineAddress = "http://127.0.0.1:21012";
        public const int Port = 21011;

        private static void Main(string[] args)
        {
            int index = Array.IndexOf(args, "--engine-process-id");
            int engineProcessId;
            if (index >= 0 && index + 1 < args.Length && int.TryParse(args[index + 1], out engineProcessId))
            {
                new Thread(() => WatchEngine(engineProcessId)) { IsBackground = true }.Start();
            }
            var listener = new TcpListener(IPAddress.Any, Port);
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => GatewayConnection.Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void WatchEngine(int processId)
        {
            while (true)
            {
                try
                {
                    using (Process engine = Process.GetProcessById(processId))
                    {
                        if (engine.HasExited) break;
                    }
                }
                catch (ArgumentException)
                {
                    break;
                }
                Thread.Sleep(500);
            }
            Environment.Exit(0);
        }
    }

    internal static class GatewayConnection
    {
        private const string WebSocketGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        public static void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                try
                {
                    string method;
                    string target;
                    Dictionary<string, string> headers;
                    byte[] body;
                    if (!ReadRequest(stream, out method, out target, out headers, out body))
                    {
                        return;
                    }
                    string upgrade;
                    string key;
                    if (target == "/ws" && headers.TryGetValue("Upgrade", out upgrade)
                        && string.Equals(upgrade, "websocket", StringComparison.OrdinalIgnoreCase)
                        && headers.TryGetValue("Sec-WebSocket-Key", out key))
                    {
                        string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + WebSocketGuid)));
                        WriteRaw(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n", null);
                        new StateSubscription(stream).Run();
                        return;
                    }
                    Forward(stream, method, target, headers, body);
                }
                catch (IOException)
                {
                }
            }
        }

        private static bool ReadRequest(Stream stream, out string method, out string target, out Dictionary<string, string> headers, out byte[] body)
        {
            method = target = null;
            body = null;
            headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var head = new List<byte>();
            while (head.Count < 4 || head[head.Count - 4] != 13 || head[head.Count - 3] != 10 || head[head.Count - 2] != 13 || head[head.Count - 1] != 10)
            {
                int next = stream.ReadByte();
                if (next < 0 || head.Count > 16 * 1024) return false;
                head.Add((byte)next);
            }
            string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length != 3) return false;
            method = requestLine[0];
            target = requestLine[1];
            foreach (string line in lines.Skip(1))
            {
                int separator = line.IndexOf(':');
                if (separator > 0) headers[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
            string lengthText;
            int length = headers.TryGetValue("Content-Length", out lengthText) ? int.Parse(lengthText) : 0;
            body = ReadExactly(stream, length);
            return true;
        }

        /// <summary>
        /// The engine listens on loopback only and refuses any other Host, so the Host the request
        /// was sent to reaches it as X-Forwarded-Host, and the pages it writes name this server.
        /// </summary>
        private static void Forward(Stream stream, string method, string target, Dictionary<string, string> headers, byte[] body)
        {
            var request = (HttpWebRequest)WebRequest.Create(Program.EngineAddress + target);
            request.Method = method;
            request.KeepAlive = false;
            request.Timeout = 15000;
            string value;
            if (headers.TryGetValue("Host", out value)) request.Headers["X-Forwarded-Host"] = value;
            if (headers.TryGetValue("Content-Type", out value)) request.ContentType = value;
            if (method != "GET" && method != "HEAD")
            {
                request.ContentLength = body.Length;
                using (Stream requestStream = request.GetRequestStream()) requestStream.Write(body, 0, body.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException exception) when (exception.Response != null)
            {
                response = (HttpWebResponse)exception.Response;
            }
            catch (WebException)
            {
                byte[] error = Encoding.UTF8.GetBytes("{\"error\":\"The LiveSoundRack engine is not reachable.\"}");
                WriteRaw(stream, "HTTP/1.1 502 Bad Gateway\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + error.Length + "\r\nConnection: close\r\n\r\n", error);
                return;
            }
            using (response)
            using (var content = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(content);
                WriteRaw(stream, "HTTP/1.1 " + (int)response.StatusCode + " " + response.StatusDescription + "\r\nContent-Type: " + response.ContentType
                    + "\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n", content.ToArray());
            }
        }

        public static byte[] ReadExactly(Stream stream, int count)
        {
            var bytes = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(bytes, offset, count - offset);
                if (read <= 0) throw new IOException("The connection ended early.");
                offset += read;
            }
            return bytes;
        }

        private static void WriteRaw(Stream stream, string head, byte[] body)
        {
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            stream.Write(headBytes, 0, headBytes.Length);
            if (body != null) stream.Write(body, 0, body.Length);
        }
    }

    /// <summary>
    /// One /ws subscriber. The engine's revisions are read every 200 ms; a domain that moved one
    /// revision past the subscriber's cursor is sent the engine's Delta for it, and one that moved
    /// further, or whose cursor is from another session, gets SnapshotRequired.
    /// </summary>
    internal sealed class StateSubscription
    {
        private readonly Stream stream;
        private readonly object writeLock = new object();
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        private volatile bool closed;

        public StateSubscription(Stream stream)
        {
            this.stream = stream;
        }

        public void Run()
        {
            byte[] subscribe = ReadMessage();
            Dictionary<string, object> current = ReadEngineRevisions();
            if (subscribe == null || current == null) return;
            LsrbReader reader;
            try
            {
                reader = new LsrbReader(subscribe, LsrbMessageKind.Subscribe, LsrbDomainId.Control);
            }
            catch (LsrbFormatException)
            {
                WriteFrame(8, new byte[0]);
                return;
            }
            int record = reader.RecordOffset(reader.RequireSection(LsrbProtocol.SubscriptionState, LsrbStride.SubscriptionState), 0);
            uint mask = reader.ReadUInt32(record);
            ulong epoch = ulong.Parse((string)current["sessionEpoch"]);
            var cursors = new Dictionary<LsrbDomainId, ulong>();
            var hello = new LsrbMessageBuilder(LsrbMessageKind.Hello, LsrbDomainId.Control, 0, 0, epoch);
            byte[] helloRecord = hello.AddSection(LsrbProtocol.SubscriptionState, LsrbStride.SubscriptionState, 1);
            LsrbMessageBuilder.Put(helloRecord, 0, mask, 4);
            foreach (LsrbDomainId domain in new[] { LsrbDomainId.Plugin, LsrbDomainId.Playback, LsrbDomainId.Core })
            {
                int slot = (int)domain - 1;
                if ((mask & (1u << slot)) == 0) continue;
                cursors[domain] = reader.SessionEpoch == epoch ? reader.ReadUInt64(record + 8 + slot * 8) : 0;
                LsrbMessageBuilder.Put(helloRecord, 8 + slot * 8, Revision(current, domain), 8);
            }
            WriteFrame(2, hello.Build());
            new Thread(() => { while (ReadMessage() != null) { } closed = true; }) { IsBackground = true }.Start();

            while (!closed)
            {
                current = ReadEngineRevisions();
                if (current == null || ulong.Parse((string)current["sessionEpoch"]) != epoch) break;
                foreach (LsrbDomainId domain in cursors.Keys.ToArray())
                {
                    ulong revision = Revision(current, domain);
                    ulong cursor = cursors[domain];
                    if (revision <= cursor) continue;
                    byte[] delta = revision == cursor + 1 ? ReadEngineDelta(domain) : null;
                    LsrbReader deltaReader = delta == null ? null : new LsrbReader(delta, LsrbMessageKind.Delta, domain);
                    if (deltaReader != null && deltaReader.BaseRevision == cursor)
                    {
                        WriteFrame(2, delta);
                        cursors[domain] = deltaReader.Revision;
                    }
                    else
                    {
                        WriteFrame(2, new LsrbMessageBuilder(LsrbMessageKind.SnapshotRequired, domain, revision, 0, epoch).Build());
                        cursors[domain] = revision;
                    }
                }
                Thread.Sleep(200);
            }
            WriteFrame(8, new byte[0]);
        }

        private static ulong Revision(Dictionary<string, object> revisions, LsrbDomainId domain)
        {
            return ulong.Parse((string)revisions[LsrbProtocol.DomainName(domain)]);
        }

        private Dictionary<string, object> ReadEngineRevisions()
        {
            byte[] body = ReadEngine("/api/state/revisions");
            return body == null ? null : serializer.DeserializeObject(Encoding.UTF8.GetString(body)) as Dictionary<string, object>;
        }

        private byte[] ReadEngineDelta(LsrbDomainId domain)
        {
            return ReadEngine("/api/state/delta/" + LsrbProtocol.DomainName(domain));
        }

        private static byte[] ReadEngine(string path)
        {
            try
            {
                using (var client = new WebClient())
                {
                    return client.DownloadData(Program.EngineAddress + path);
                }
            }
            catch (WebException)
            {
                return null;
            }
        }

        /// <summary>
        /// Gathers a message's frames, unmasking them; answers pings. Null means the subscriber
        /// closed the connection or it failed.
        /// </summary>
        private byte[] ReadMessage()
        {
            try
            {
                using (var message = new MemoryStream())
                {
                    while (true)
                    {
                        byte[] head = GatewayConnection.ReadExactly(stream, 2);
                        int opcode = head[0] & 0x0F;
                        long length = head[1] & 0x7F;
                        if (length >= 126)
                        {
                            byte[] extended = GatewayConnection.ReadExactly(stream, length == 126 ? 2 : 8);
                            length = 0;
                            foreach (byte value in extended) length = (length << 8) | value;
                        }
                        if (length > LsrbProtocol.MaximumDeltaBytes) return null;
                        byte[] mask = (head[1] & 0x80) != 0 ? GatewayConnection.ReadExactly(stream, 4) : null;
                        byte[] payload = GatewayConnection.ReadExactly(stream, (int)length);
                        for (int index = 0; mask != null && index < payload.Length; index++) payload[index] ^= mask[index % 4];
                        if (opcode == 8) return null;
                        if (opcode == 9) WriteFrame(10, payload);
                        if (opcode >= 8) continue;
                        message.Write(payload, 0, payload.Length);
                        if ((head[0] & 0x80) != 0) return message.ToArray();
                    }
                }
            }
            catch (IOException)
            {
                return null;
            }
        }

        private void WriteFrame(int opcode, byte[] payload)
        {
            var frame = new List<byte> { (byte)(0x80 | opcode) };
            if (payload.Length < 126)
            {
                frame.Add((byte)payload.Length);
            }
            else if (payload.Length <= ushort.MaxValue)
            {
                frame.Add(126);
                frame.Add((byte)(payload.Length >> 8));
                frame.Add((byte)payload.Length);
            }
            else
            {
                frame.Add(127);
                for (int shift = 56; shift >= 0; shift -= 8) frame.Add((byte)((long)payload.Length >> shift));
            }
            frame.AddRange(payload);
            lock (writeLock)
            {
                try
                {
                    stream.Write(frame.ToArray(), 0, frame.Count);
                }
                catch (IOException)
                {
                    closed = true;
                }
            }
        }
    }
}
