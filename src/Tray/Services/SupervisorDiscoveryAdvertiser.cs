/*
 * Broadcasts a small JSON announcement over UDP at a fixed interval so the supervisor can be found
 * on the local network. A background thread works out the IPv4 broadcast targets again on each
 * pass and sends one datagram per target, naming the local address that target came from. It then
 * sleeps for about two seconds. Dispose sets the shared stopping flag, which both the send loop
 * and the sleep loop poll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace LiveSoundRack.Tray.Services
{
    internal sealed class SupervisorDiscoveryAdvertiser : IDisposable
    {
        /// <summary>
        /// This is the same number as SupervisorHttpServer.Port, but here it is the UDP destination
        /// for broadcasts, while that one is a TCP listener.
        /// </summary>
        public const int DiscoveryPort = 21010;
        private readonly Thread thread;
        private volatile bool stopping;
        /// <summary>
        /// This value stays fixed for the object's lifetime and is new for each advertiser, so
        /// announcements with the same value come from the same running instance.
        /// </summary>
        private readonly string instanceId = Guid.NewGuid().ToString("N");

        public SupervisorDiscoveryAdvertiser()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "LiveSoundRack Supervisor Discovery" };
        }

        public void Start()
        {
            thread.Start();
        }

        /// <summary>
        /// The run loop checks the flag between passes and every 100 ms while sleeping, so it
        /// normally ends well within the 2.5 s join.
        /// </summary>
        public void Dispose()
        {
            stopping = true;
            if (thread.IsAlive)
            {
                thread.Join(2500);
            }
        }

        private void Run()
        {
            using (UdpClient udpClient = new UdpClient())
            {
                udpClient.EnableBroadcast = true;
                while (!stopping)
                {
                    // Targets are worked out again on every pass, so an interface that comes up or
                    // changes address is picked up without restarting the advertiser.
                    foreach (BroadcastTarget target in ResolveTargets())
                    {
                        try
                        {
                            // The host field carries the local IPv4 address of the interface that
                            // owns this broadcast target, so each subnet is told its own address.
                            // Both apiPort and the port inside serverId are fixed at 21011.
                            string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                            {
                                { "type", "livesoundrack.supervisor" },
                                { "serverId", Environment.MachineName + ":21011" },
                                { "machineName", Environment.MachineName },
                                { "displayName", "LiveSoundRack on " + Environment.MachineName },
                                { "host", target.Host },
                                { "apiPort", 21011 },
                                { "supervisorPort", SupervisorHttpServer.Port },
                                { "version", typeof(SupervisorDiscoveryAdvertiser).Assembly.GetName().Version.ToString() },
                                { "instanceId", instanceId }
                            });
                            byte[] bytes = Encoding.UTF8.GetBytes(json);
                            udpClient.Send(bytes, bytes.Length, target.Endpoint);
                        }
                        catch
                        {
                            // Discovery broadcasts are best-effort and retried shortly.
                        }
                    }

                    // Sleeps in 100 ms slices for about 2 s, so a stop request is noticed within
                    // one slice.
                    for (int elapsed = 0; elapsed < 2000 && !stopping; elapsed += 100)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
        }

        private static BroadcastTarget[] ResolveTargets()
        {
            List<BroadcastTarget> targets = new List<BroadcastTarget>();

            try
            {
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces().Where(item => item.OperationalStatus == OperationalStatus.Up))
                {
                    // Only non-loopback IPv4 addresses with a known mask can give a subnet
                    // broadcast address.
                    foreach (UnicastIPAddressInformation address in networkInterface.GetIPProperties().UnicastAddresses.Where(item => item.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(item.Address) && item.IPv4Mask != null))
                    {
                        byte[] ipBytes = address.Address.GetAddressBytes();
                        byte[] maskBytes = address.IPv4Mask.GetAddressBytes();
                        byte[] broadcastBytes = new byte[4];
                        for (int index = 0; index < broadcastBytes.Length; index++)
                        {
                            broadcastBytes[index] = (byte)(ipBytes[index] | (byte)~maskBytes[index]);
                        }
                        targets.Add(new BroadcastTarget { Endpoint = new IPEndPoint(new IPAddress(broadcastBytes), DiscoveryPort), Host = address.Address.ToString() });
                    }
                }
            }
            catch
            {
                // Fall back to limited broadcast below.
            }

            if (targets.Count == 0)
            {
                targets.Add(new BroadcastTarget { Endpoint = new IPEndPoint(IPAddress.Broadcast, DiscoveryPort), Host = ResolveFallbackHost() });
            }

            // Keeps the first target for each address-and-host pair, so two local addresses on one
            // subnet still give two entries with different hosts.
            return targets
                .GroupBy(item => item.Endpoint.Address + "|" + item.Host, StringComparer.Ordinal)
                .Select(group => group.First())
                .ToArray();
        }

        /// <summary>
        /// Returns the first non-loopback IPv4 address of this machine, or an empty host when there
        /// is none or the lookup throws.
        /// </summary>
        private static string ResolveFallbackHost()
        {
            try
            {
                IPAddress address = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(item => item.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(item));
                return address == null ? "" : address.ToString();
            }
            catch
            {
                return "";
            }
        }

        private sealed class BroadcastTarget
        {
            public IPEndPoint Endpoint { get; set; }
            public string Host { get; set; }
        }
    }
}
