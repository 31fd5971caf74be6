using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using LiveSoundRack.Tray.Services;
using Xunit;

namespace LiveSoundRack.Tests
{
    /// <summary>
    /// The tray's and the client's own code against the engine and gateway stand-ins. Each test
    /// leaves an engine running for the next.
    /// </summary>
    [Collection("Engine")]
    public sealed class EngineTests
    {
        /// <summary>
        /// This is the single fixture instance that xUnit creates for the whole collection and
        /// passes to each test class instance.
        /// </summary>
        private readonly EngineFixture engine;

        public EngineTests(EngineFixture engine)
        {
            this.engine = engine;
        }

        [Fact]
        public void StartAndStopAudioReachTheNewStateThroughTheStream()
        {
            using (var client = new TrayServerApiClient())
            {
                TrayCoreStateDto state = client.GetServerState(5000);
                Assert.Equal(engine.ProcessManager.RefreshServerIdentity().Identity.ProcessId, state.ProcessId);
                Assert.False(state.License.Licensed);
                Assert.True(state.License.DemoEndsAtUtcMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                Assert.False(state.AudioStatus.Running);

                Assert.True(client.StartAudio().Running);
                Assert.True(client.GetServerState(5000).AudioStatus.Running);
                // A second start while audio runs is refused with InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => client.StartAudio());
                Assert.False(client.StopAudio().Running);
                Assert.False(client.GetServerState(5000).AudioStatus.Running);
            }
        }

        [Fact]
        public void AudioStopIsRefusedWhileRecordingAndPlaybackRun()
        {
            using (var client = new TrayServerApiClient())
            {
                client.GetServerState(5000);
                client.StartAudio();
                // Recording and playback are started with raw posts of an empty JSON object, not
                // through the tray client.
                Post("/api/record/start");
                Post("/api/playback/start");

                // The stop is refused with this exact message while either runs. Stopping
                // recording and playback first lets the final stop succeed, leaving audio stopped
                // for later tests.
                Assert.Equal("Stop recording and playback before stopping ASIO.", Assert.Throws<InvalidOperationException>(() => client.StopAudio()).Message);
                Assert.False(client.StopRecord().Recording);
                Assert.False(client.StopPlayback().Playing);
                Assert.False(client.StopAudio().Running);
            }
        }

        [Fact]
        public void PendingPrewarmRestartsOnceIntoTheWarmupThenReportsReady()
        {
            using (var client = new TrayServerApiClient())
            using (var coordinator = new ServerRecoveryCoordinator(engine.ProcessManager, engine.CoreControl))
            {
                client.GetServerState(5000);
                // The finally block deletes the marker file even when an assertion fails, so no
                // later test starts with a pending prewarm.
                engine.ProcessManager.WriteWavesLivePrewarmMarker(new ServerProcessManager.WavesLivePrewarmMarkerRecord { schema = 1, state = "pending", attemptId = "attempt-1" });
                try
                {
                    Assert.True(WaitFor(() => client.GetServerState(5000).Settings.WavesLivePrewarmState == "pending"));
                    // The delegate asserts that the server accepted the stop request sent through
                    // the API.
                    coordinator.RestartForPrewarmWhenIdle(delegate { Assert.True(client.StopServer().Accepted); }, 15000, 15000);

                    // The restart is seen as the warm-up running, then its ready message.
                    // Afterwards the marker is gone and the reported prewarm state is empty.
                    Assert.True(WaitFor(() => client.GetServerState(5000).Settings.WavesWarmupRunning));
                    Assert.True(WaitFor(() => client.GetServerState(5000).Settings.WavesWarmupMessage == "Your Waves plugins are ready."));
                    Assert.False(engine.ProcessManager.IsWavesLivePrewarmMarkerPresent);
                    Assert.Equal(string.Empty, client.GetServerState(5000).Settings.WavesLivePrewarmState);
                }
                finally
                {
                    File.Delete(engine.ProcessManager.WavesLivePrewarmMarkerPath);
                }
            }
        }

        /// <summary>
        /// Reached as localhost, the page still names this server, and loaded in standalone mode its
        /// editor link takes the client's standalone path up to the missing editor host.
        /// </summary>
        [Fact]
        public void EditorLinkNamesTheHostReachedAndFollowsEditorMode()
        {
            string page;
            using (var web = new WebClient())
            {
                page = web.DownloadString("http://localhost:21011/?editorMode=standalone");
            }
            // The first href with the editor scheme is taken and HTML-decoded, so "&amp;"
            // separators become "&".
            string link = WebUtility.HtmlDecode(Regex.Match(page, "href=\"(LiveSoundRack-Editor://[^\"]+)\"").Groups[1].Value);
            // The server parameter is "localhost:21011" URL-encoded, since %3A is a colon.
            Assert.StartsWith("LiveSoundRack-Editor://open?server=localhost%3A21011&rack=0&", link);
            Assert.EndsWith("&mode=standalone", link);

            Assert.Equal("LiveSoundRack.Client.EditorHost.exe was not found next to LiveSoundRack.Client.exe.", ClientTests.OpenEditor(link));
            Assert.Equal("The selected Rack or slot identity changed. Open the plugin editor again.", ClientTests.OpenEditor(link.Replace("rackId=", "rackId=9").Replace("&mode=standalone", string.Empty)));
        }

        [Fact]
        public void SupervisorRestartBringsBackANewSession()
        {
            ServerProcessIdentity before = engine.ProcessManager.RefreshServerIdentity().Identity;
            long milliseconds;
            CoreHealthSnapshot oldHealth;
            Assert.True(engine.CoreControl.TryGetCoreHealth(before, 2000, out milliseconds, out oldHealth));
            using (var coordinator = new ServerRecoveryCoordinator(engine.ProcessManager, engine.CoreControl))
            {
                Assert.True(coordinator.TryBeginRecovery(ServerRecoveryKind.Restart).Accepted);
                // While the first recovery runs, a second request is refused with this code.
                Assert.Equal("supervisor-operation-in-progress", coordinator.TryBeginRecovery(ServerRecoveryKind.Restart).Code);
                Assert.Equal("completed", WaitForTerminalState(coordinator));
            }

            ServerProcessIdentity after = engine.ProcessManager.RefreshServerIdentity().Identity;
            CoreHealthSnapshot newHealth;
            Assert.NotEqual(before.ProcessId, after.ProcessId);
            Assert.True(engine.CoreControl.TryGetCoreHealth(after, 2000, out milliseconds, out newHealth));
            Assert.NotEqual(oldHealth.SessionId, newHealth.SessionId);
            // The old identity no longer answers health, so the previous process is gone.
            Assert.False(engine.CoreControl.TryGetCoreHealth(before, 2000, out milliseconds, out newHealth));
        }

        [Fact]
        public void ForceRestartEndsTheExactProcessOnly()
        {
            ServerProcessIdentity current = engine.ProcessManager.RefreshServerIdentity().Identity;
            // A start time one tick off, or a different executable path, is enough for
            // TryTerminateExact to refuse.
            Assert.False(engine.ProcessManager.TryTerminateExact(new ServerProcessIdentity(current.ProcessId, current.StartTimeUtcTicks + 1, current.ExecutablePath, true), 2000));
            Assert.False(engine.ProcessManager.TryTerminateExact(new ServerProcessIdentity(current.ProcessId, current.StartTimeUtcTicks, engine.ProcessManager.WebExecutablePath, true), 2000));

            using (var coordinator = new ServerRecoveryCoordinator(engine.ProcessManager, engine.CoreControl))
            {
                Assert.True(coordinator.TryBeginRecovery(ServerRecoveryKind.ForceRestart).Accepted);
                Assert.Equal("completed", WaitForTerminalState(coordinator));
            }
            Assert.NotEqual(current.ProcessId, engine.ProcessManager.RefreshServerIdentity().Identity.ProcessId);
        }

        /// <summary>
        /// A server that is not answering yet, as during a restart, counts as not there yet.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            // InvalidOperationException, as thrown while the server is unreachable, counts as
            // false. That gives up to 100 tries 100 ms apart, about 10 s. The last call is
            // unguarded, so an exception at that point fails the test.
            Func<bool> answered = () =>
            {
                try
                {
                    return condition();
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            };
            for (int attempt = 0; attempt < 100 && !answered(); attempt++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        private static string WaitForTerminalState(ServerRecoveryCoordinator coordinator)
        {
            // Up to 300 polls 100 ms apart, about 30 s. Any result other than "completed" carries
            // the operation's message, so a failing assertion shows why.
            for (int attempt = 0; attempt < 300; attempt++)
            {
                ServerRecoveryOperationSnapshot operation = coordinator.GetOperationSnapshot();
                if (operation.State == "completed" || operation.State == "completed-with-warning" || operation.State == "failed")
                {
                    return operation.State + (operation.State == "completed" ? string.Empty : ": " + operation.Message);
                }
                Thread.Sleep(100);
            }
            return "timed out";
        }

        private static void Post(string path)
        {
            using (var web = new WebClient())
            {
                web.UploadString("http://127.0.0.1:21011" + path, "{}");
            }
        }
    }
}
