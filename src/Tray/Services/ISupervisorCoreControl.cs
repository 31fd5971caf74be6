/*
 * Contract for asking the supervisor to stop and for checking core and web health against an
 * expected server process identity, with wait methods taking a timeout and cancellation token and
 * TryGetCoreHealth taking only a timeout.
 */
using System.Threading;

namespace LiveSoundRack.Tray.Services;

internal enum SupervisorStopResult
{
    Accepted = 0,
    Rejected = 1,
    Unreachable = 2,
}

internal interface ISupervisorCoreControl
{
    SupervisorStopResult RequestSupervisorStop(out string error);

    bool WaitForCoreHealth(
        ServerProcessIdentity expectedIdentity,
        int timeoutMilliseconds,
        CancellationToken cancellationToken,
        out long responseMilliseconds,
        out CoreHealthSnapshot snapshot);

    /// <summary>
    /// Unlike the core checks, this takes an expected session id and yields no health snapshot.
    /// </summary>
    bool WaitForWebHealth(
        ServerProcessIdentity expectedIdentity,
        string expectedSessionId,
        int timeoutMilliseconds,
        CancellationToken cancellationToken,
        out long responseMilliseconds);

    bool TryGetCoreHealth(
        ServerProcessIdentity expectedIdentity,
        int timeoutMilliseconds,
        out long responseMilliseconds,
        out CoreHealthSnapshot snapshot);
}
