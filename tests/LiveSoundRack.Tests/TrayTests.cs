/*
 * Tests three tray areas: the status widget's check boxes, the supervisor HTTP service, and the
 * rule that picks a single server process by its path. The HTTP test starts a real listener on a
 * loopback port and talks to it through Send. FixedStatus supplies a constant status, and
 * FixedAdmission returns a switchable admission answer and records which recovery kind was
 * requested.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using LiveSoundRack.Tray;
using LiveSoundRack.Tray.Services;
using Xunit;

namespace LiveSoundRack.Tests
{
    public sealed class TrayTests
    {
        [Fact]
        public void WidgetRaisesEventsForClicksOnlyNeverForApplyState()
        {
            using (var widget = new MiniStatusWidgetForm())
            {
                var raised = new List<string>();
                widget.ServerCheckedChanged += (sender, args) => raised.Add("server " + args.IsChecked);
                widget.AsioCheckedChanged += (sender, args) => raised.Add("asio " + args.IsChecked);
                widget.ClientCheckedChanged += (sender, args) => raised.Add("client " + args.IsChecked);

                // ApplyState sets the boxes from code and must not raise the change events; it
                // leaves ASIO checked and Server.Web disabled.
                widget.ApplyState(true, true, true, false, true, true, false, false, false, false, true, true);
                Assert.Empty(raised);
                CheckBox asio = Box(widget, "ASIO");
                Assert.True(asio.Checked);
                Assert.False(Box(widget, "Server.Web").Enabled);

                // A change made after ApplyState reaches its handler, here with the new state
                // False.
                asio.Checked = false;
                Assert.Equal(new[] { "asio False" }, raised);
            }
        }

        [Fact]
        public void SupervisorServiceAnswersStatusAndRefusesOtherRoutesMethodsAndPages()
        {
            var coordinator = new FixedAdmission { Accepted = true };
            // Port 0 lets the system choose a free port, which BoundPort then reports.
            using (var server = new SupervisorHttpServer(new FixedStatus(), coordinator, IPAddress.Loopback, 0, 2000))
            {
                Assert.True(server.Start());
                string root = "http://127.0.0.1:" + server.BoundPort;

                // The status body is the provider's dictionary written out as JSON.
                Assert.Equal("{\"schemaVersion\":1}", Send(root + "/api/supervisor/status", "GET", HttpStatusCode.OK));
                Send(root + "/api/supervisor/other", "GET", HttpStatusCode.NotFound);
                Send(root + "/api/supervisor/status", "DELETE", (HttpStatusCode)405);
                // An accepted recovery answers 202 and passes ForceRestart to the admission
                // controller.
                Assert.Contains("\"accepted\":true", Send(root + "/api/supervisor/server/force-restart", "POST", HttpStatusCode.Accepted));
                Assert.Equal(ServerRecoveryKind.ForceRestart, coordinator.Kind);
                // A foreign Origin is refused with 403 on both the status and the recovery route.
                // Kind still holding ForceRestart afterwards shows the refused restart never
                // reached the controller.
                Send(root + "/api/supervisor/status", "GET", HttpStatusCode.Forbidden, "http://example.com");
                Send(root + "/api/supervisor/server/restart", "POST", HttpStatusCode.Forbidden, "http://example.com");
                Assert.Equal(ServerRecoveryKind.ForceRestart, coordinator.Kind);
                coordinator.Accepted = false;
                // An Origin on the loopback address with a different port gets past the origin
                // check, and a rejected admission is answered with 409.
                Send(root + "/api/supervisor/server/restart", "POST", HttpStatusCode.Conflict, "http://127.0.0.1:21011");
            }
        }

        [Fact]
        public void OnlyOneExactPathMatchIsFound()
        {
            string path = Path.GetFullPath("LiveSoundRack.Server.Core.exe");
            var first = new ServerProcessIdentity(10, 5, path, false);
            // This path differs from the first only in letter case, and the Ambiguous result below
            // shows both count as exact matches.
            var second = new ServerProcessIdentity(11, 6, path.ToUpperInvariant(), false);
            var other = new ServerProcessIdentity(12, 7, Path.GetFullPath("Other.exe"), false);

            // With no candidate on the path the state is Stopped, and with one match the same
            // identity object is returned.
            Assert.Equal(ServerProcessLookupState.Stopped, ServerProcessIdentityPolicy.SelectSingleExact(path, new[] { other }).State);
            Assert.Same(first, ServerProcessIdentityPolicy.SelectSingleExact(path, new[] { first, other }).Identity);
            Assert.Equal(ServerProcessLookupState.Ambiguous, ServerProcessIdentityPolicy.SelectSingleExact(path, new[] { first, second }).State);
        }

        private static CheckBox Box(Control root, string text)
        {
            // Only the children of the root's direct children are searched, and Single throws
            // unless exactly one check box carries the text.
            return root.Controls.Cast<Control>().SelectMany(control => control.Controls.Cast<Control>()).OfType<CheckBox>().Single(box => box.Text == text);
        }

        private static string Send(string url, string method, HttpStatusCode expected, string origin = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (origin != null) request.Headers["Origin"] = origin;
            // An empty POST is given an explicit zero length.
            if (method == "POST") request.ContentLength = 0;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException exception)
            {
                // Error statuses arrive as a WebException, so the response is taken from it to
                // check the code and read the body.
                response = (HttpWebResponse)exception.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                Assert.Equal(expected, response.StatusCode);
                return reader.ReadToEnd();
            }
        }

        private sealed class FixedStatus : ISupervisorStatusProvider
        {
            public Dictionary<string, object> GetSnapshot()
            {
                return new Dictionary<string, object> { { "schemaVersion", 1 } };
            }
        }

        private sealed class FixedAdmission : IServerRecoveryAdmissionController
        {
            public bool Accepted;
            public ServerRecoveryKind? Kind;

            public ServerRecoveryAdmission TryBeginRecovery(ServerRecoveryKind kind)
            {
                // Kind keeps the last requested recovery, so the test can tell whether a refused
                // request ever reached this method.
                Kind = kind;
                return new ServerRecoveryAdmission { Accepted = Accepted, State = Accepted ? "accepted" : "rejected" };
            }
        }
    }
}
