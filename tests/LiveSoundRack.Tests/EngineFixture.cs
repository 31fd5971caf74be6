using System;
using System.Net;
using System.Threading;
using LiveSoundRack.Tray.Services;
using Xunit;

namespace LiveSoundRack.Tests
{
    /// <summary>
    /// Starts the engine stand-in through the tray's own ServerProcessManager and waits until its
    /// health and the gateway answer; the tests that use it share the fixed ports, so they run in
    /// one collection.
    /// </summary>
    public sealed class EngineFixture : IDisposable
    {
        internal readonly ServerProcessManager ProcessManager = new ServerProcessManager();
        internal readonly SupervisorCoreControlClient CoreControl = new SupervisorCoreControlClient();

        public EngineFixture()
        {
            // As the tray's Program sets it: Mono keeps the connection of a timed-out request.
            ServicePointManager.DefaultConnectionLimit = 64;
            ServerProcessIdentity identity = ProcessManager.StartServerHidden();
            long milliseconds;
            CoreHealthSnapshot health;
            if (!CoreControl.WaitForCoreHealth(identity, 20000, CancellationToken.None, out milliseconds, out health)
                || !CoreControl.WaitForWebHealth(identity, health.SessionId, 20000, CancellationToken.None, out milliseconds))
            {
                throw new InvalidOperationException("The engine stand-in did not become healthy.");
            }
        }

        public void Dispose()
        {
            ProcessManager.StopServer();
        }
    }

    [CollectionDefinition("Engine")]
    public sealed class EngineCollection : ICollectionFixture<EngineFixture>
    {
    }
}
