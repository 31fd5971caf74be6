using System;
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
        internal ServerProcessIdentity Identity;

        public EngineFixture()
        {
            Identity = ProcessManager.StartServerHidden();
            long milliseconds;
            CoreHealthSnapshot health;
            if (!CoreControl.WaitForCoreHealth(Identity, 20000, CancellationToken.None, out milliseconds, out health)
                || !CoreControl.WaitForWebHealth(Identity, health.SessionId, 20000, CancellationToken.None, out milliseconds))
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
