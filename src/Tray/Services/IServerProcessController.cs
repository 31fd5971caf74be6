
/*
 * Declares the process operations the tray relies on: finding the server or starting it hidden,
 * waiting for or ending an exact process identity, and tracking web processes until they exit, all
 * with millisecond timeouts.
 */
namespace LiveSoundRack.Tray.Services
{
    interface IServerProcessController
    {
        ServerProcessLookupResult RefreshServerIdentity();
        ServerProcessIdentity StartServerHidden();
        ServerProcessIdentity StartServerHidden(bool launchedByWindowsStartupTray);
        bool WaitForServerExit(int timeoutMilliseconds);
        bool TryTerminateExact(ServerProcessIdentity identity, int timeoutMilliseconds);
        ServerProcessIdentity[] CaptureWebProcessIdentities();
        bool WaitForWebProcessesExit(ServerProcessIdentity[] identities, int timeoutMilliseconds);
        bool IsWebProcessRunning { get; }
    }
}
