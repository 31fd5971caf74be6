/*
 * xUnit tests of the LiveSoundRack client cover command-line parsing and its execution policy,
 * server address normalization, UDP discovery on loopback, link routing and refusal of malformed
 * editor links. Two tests show a real ClientForm and drive it by pumping its message loop while
 * discovery datagrams are sent to loopback. FindControl and PumpUntil support those form tests.
 * OpenEditor turns the asynchronous failure callback of OriginalEditorCoordinator.Open into a
 * return value, and EngineTests reuses it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LiveSoundRack.Client;
using LiveSoundRack.Client.Services;
using Xunit;

namespace LiveSoundRack.Tests
{
    public sealed class ClientTests
    {
        [Fact]
        public void LaunchOptionsChooseTheModeAndItsPolicy()
        {
            ClientLaunchOptions options;
            string error;
            // "--REMOTE" is accepted in upper case. ForcedRemote mode gets its own mutex name,
            // window title and profile, and it turns off the automatic switch to a discovered
            // server.
            Assert.True(ClientLaunchOptions.TryParse(new[] { "--REMOTE" }, out options, out error));
            var remote = new ClientExecutionPolicy(options.ExecutionMode);
            Assert.Equal(@"Local\LiveSoundRack.Client.ForcedRemote", remote.MutexName);
            Assert.Equal("LiveSoundRack Client [Remote Mode]", remote.WindowTitleBase);
            Assert.Equal("ForcedRemote", remote.ProfileName);
            Assert.False(remote.AllowAutomaticDiscoveredServerFallback);

            // No arguments at all means Automatic mode, whose mutex name is the bare client name
            // without a mode suffix.
            Assert.True(ClientLaunchOptions.TryParse(null, out options, out error));
            var automatic = new ClientExecutionPolicy(options.ExecutionMode);
            Assert.Equal(@"Local\LiveSoundRack.Client", automatic.MutexName);
            Assert.True(automatic.AllowAutomaticDiscoveredServerFallback);

            // A single unknown option fails the whole parse, even after a valid one, and the error
            // names that option.
            Assert.False(ClientLaunchOptions.TryParse(new[] { "--remote", "--debug" }, out options, out error));
            Assert.Equal("Unsupported command-line option: --debug", error);
            // The policy constructor refuses an enum value outside the defined modes instead of
            // picking a default.
            Assert.Throws<ArgumentOutOfRangeException>(() => new ClientExecutionPolicy((ClientExecutionMode)7));
        }

        [Fact]
        public void ServerAddressesAreNormalizedAndShown()
        {
            // Worked cases: surrounding spaces are trimmed, http and port 21011 are added when
            // missing, the scheme is lower-cased and a trailing slash is dropped. A bare IPv6
            // address gets brackets, an explicit port is kept, and a non-web scheme or a blank
            // string gives null.
            Assert.Equal("http://192.168.1.20:21011", ServerEndpointSettings.NormalizeAddress(" 192.168.1.20 "));
            Assert.Equal("https://stage:21011", ServerEndpointSettings.NormalizeAddress("HTTPS://stage/"));
            Assert.Equal("http://[::1]:21011", ServerEndpointSettings.NormalizeAddress("::1"));
            Assert.Equal("http://stage:8080", ServerEndpointSettings.NormalizeAddress("stage:8080"));
            Assert.Null(ServerEndpointSettings.NormalizeAddress("ftp://stage"));
            Assert.Null(ServerEndpointSettings.NormalizeAddress("  "));
            // The shown authority drops the scheme and also drops port 80, the default for http.
            // The supervisor address always uses port 21010, whatever port was given.
            Assert.Equal("127.0.0.1:21011", ServerEndpointSettings.FormatEndpointAuthority("http://127.0.0.1:21011"));
            Assert.Equal("stage", ServerEndpointSettings.FormatEndpointAuthority("http://stage:80"));
            Assert.Equal("http://stage:21010", ServerEndpointSettings.BuildSupervisorAddress("stage:9000"));
            Assert.True(ServerEndpointSettings.IsTransportLocal("localhost"));
        }

        [Fact]
        public void DiscoveryDatagramOnLoopbackReachesTheEvent()
        {
            using (var discovery = new ServerDiscoveryService())
            using (var received = new ManualResetEventSlim())
            using (var sender = new UdpClient())
            {
                ServerDiscoveredEventArgs discovered = null;
                discovery.ServerDiscovered += (source, args) => { discovered = args; received.Set(); };
                discovery.Start();
                // The send is repeated up to 20 times with 250 ms waits, about 5 s in all, so a
                // datagram that arrives before the listener is bound does not fail the test. The
                // address is built from host and apiPort, and the supervisor address swaps in
                // 21010.
                byte[] datagram = Encoding.UTF8.GetBytes("{\"type\":\"livesoundrack.supervisor\",\"displayName\":\"FOH\",\"host\":\"10.0.0.5\",\"apiPort\":21050}");
                for (int attempt = 0; attempt < 20 && !received.IsSet; attempt++)
                {
                    sender.Send(datagram, datagram.Length, "127.0.0.1", ServerDiscoveryService.DiscoveryPort);
                    received.Wait(250);
                }

                Assert.NotNull(discovered);
                Assert.Equal("http://10.0.0.5:21050", discovered.Address);
                Assert.Equal("http://10.0.0.5:21010", discovered.SupervisorAddress);
                Assert.Equal("FOH", discovered.Message.DisplayName);
            }
        }

        /// <summary>
        /// In remote mode the first announcement selects its server. While that server is retried,
        /// an address typed outlasts the retries and further announcements, and Connect uses it.
        /// </summary>
        [Fact]
        public void TypedAddressOutlastsRetriesAndAnnouncementsUntilConnect()
        {
            // FindControl with an always-true match takes the first ComboBox and the first Button
            // in depth-first order. The test therefore depends on the address box and the Connect
            // button being the first of their kind in the form.
            using (var form = new ClientForm(new ClientExecutionPolicy(ClientExecutionMode.ForcedRemote)))
            using (var sender = new UdpClient())
            {
                form.Show();
                ComboBox box = FindControl<ComboBox>(form, control => true);
                Button connect = FindControl<Button>(form, control => true);
                byte[] datagram = Encoding.UTF8.GetBytes("{\"type\":\"livesoundrack.supervisor\",\"displayName\":\"FOH\",\"host\":\"10.0.0.5\",\"apiPort\":21011}");
                // announce always returns false. Inside "announce() || condition" it sends one
                // datagram per poll and then checks the real condition. Passed alone, as below, it
                // makes PumpUntil run for the full time while announcing.
                Func<bool> announce = () => { sender.Send(datagram, datagram.Length, "127.0.0.1", ServerDiscoveryService.DiscoveryPort); return false; };
                // The announced server must appear at index 0 and Connect must be enabled.
                Assert.True(PumpUntil(() => announce() || (box.SelectedIndex == 0 && connect.Enabled), 10000));
                connect.PerformClick();
                Assert.True(PumpUntil(() => announce() || FindControl<Label>(form, label => label.Text.EndsWith("Retrying automatically...")) != null, 10000));

                // The selection is cleared first so the typed text is not treated as a list item.
                box.SelectedIndex = -1;
                box.Text = "127.0.0.1:9";
                PumpUntil(announce, 3000);
                Assert.Equal("127.0.0.1:9", box.Text);
                connect.PerformClick();
                // The title is the remote title base followed by the authority actually connected
                // to.
                Assert.Equal("LiveSoundRack Client [Remote Mode] - 127.0.0.1:9", form.Text);
                form.Close();
            }
        }

        /// <summary>
        /// In Automatic mode the local server fails first and answers on a retry; a network server
        /// announced after that does not take the client away from it.
        /// </summary>
        [Fact]
        public void LocalServerThatAnswersOnARetryIsKeptWhenAServerIsAnnounced()
        {
            // As EngineFixture sets it: the engine tests reach this port later from this process.
            ServicePointManager.DefaultConnectionLimit = 64;
            using (var form = new ClientForm(new ClientExecutionPolicy(ClientExecutionMode.Automatic)))
            using (var sender = new UdpClient())
            using (var local = new HttpListener())
            {
                form.Show();
                Label status = null;
                // status is assigned inside the lambda so that the later wait can watch the same
                // label's Visible flag.
                Assert.True(PumpUntil(() => (status = FindControl<Label>(form, label => label.Text.EndsWith("Retrying automatically..."))) != null, 10000));
                local.Prefixes.Add("http://127.0.0.1:21011/");
                local.Start();
                // BeginGetContext is called once, so only a single request receives this page.
                local.BeginGetContext(result =>
                {
                    using (HttpListenerResponse response = local.EndGetContext(result).Response)
                    {
                        byte[] page = Encoding.UTF8.GetBytes("<html><title>LiveSoundRack</title></html>");
                        response.OutputStream.Write(page, 0, page.Length);
                    }
                }, null);
                // A hidden status label is taken as the sign that the retry connected.
                Assert.True(PumpUntil(() => !status.Visible, 10000));

                byte[] datagram = Encoding.UTF8.GetBytes("{\"type\":\"livesoundrack.supervisor\",\"displayName\":\"FOH\",\"host\":\"10.0.0.5\",\"apiPort\":21011}");
                PumpUntil(() => { sender.Send(datagram, datagram.Length, "127.0.0.1", ServerDiscoveryService.DiscoveryPort); return false; }, 3000);
                // After the announcements, the title still names the local server.
                Assert.Equal("LiveSoundRack Client - 127.0.0.1:21011", form.Text);
                form.Close();
            }
        }

        /// <summary>
        /// Depth-first search in Controls order. A child that is a T but fails the match is
        /// searched inside, and null means nothing matched anywhere below parent.
        /// </summary>
        private static T FindControl<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                T found = child is T && match((T)child) ? (T)child : FindControl(child, match);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Polls every 50 ms and calls DoEvents between polls so work posted to the form's UI
        /// thread can run. The condition is evaluated once more after the loop, so the result
        /// reflects the state at return, and the condition runs one extra time (one more datagram
        /// for announce).
        /// </summary>
        private static bool PumpUntil(Func<bool> condition, int milliseconds)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.UtcNow < end)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return condition();
        }

        [Fact]
        public void SameOriginAndNonWebLinksStayInTheClient()
        {
            // Host case is ignored when comparing with the page origin. The editor scheme and a
            // relative link are not sent to an external browser either.
            Assert.False(ClientNavigation.TryOpenExternalBrowser("http://stage:21011/rack", "http://STAGE:21011/", null));
            Assert.False(ClientNavigation.TryOpenExternalBrowser("LiveSoundRack-Editor://open", "http://stage:21011/", null));
            Assert.False(ClientNavigation.TryOpenExternalBrowser("/relative", "http://stage:21011/", null));
        }

        [Theory]
        [InlineData("LiveSoundRack-Editor://close?server=127.0.0.1", "Unsupported LiveSoundRack editor URL action.")]
        [InlineData("LiveSoundRack-Editor://open?rack=0", "Missing server address in editor URL.")]
        [InlineData("LiveSoundRack-Editor://open?server=127.0.0.1&rack=0&rackId=0&slot=0&slotId=1&slotInstanceId=1", "Invalid stable Rack or slot identity in editor URL.")]
        [InlineData("LiveSoundRack-Editor://open?server=10.0.0.5&rack=0&rackId=1&slot=0&slotId=1&slotInstanceId=1", "The editor link names another server than the page it is on.")]
        public void MalformedEditorLinksAreRefused(string link, string expected)
        {
            // Each link passes IsEditorUri, so each refusal comes from Open's own checks, in the
            // order of the messages.
            Assert.True(OriginalEditorCoordinator.IsEditorUri(link));
            Assert.Equal(expected, OpenEditor(link));
        }

        internal static string OpenEditor(string link)
        {
            string failure = null;
            using (var reported = new ManualResetEventSlim())
            {
                OriginalEditorCoordinator.Open(link, "http://127.0.0.1:21011/", message => { failure = message; reported.Set(); });
                reported.Wait(15000);
            }
            return failure;
        }
    }
}
