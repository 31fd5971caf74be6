/*
 * Defines recovery kinds and a contract asking whether a recovery may begin.
 */
namespace LiveSoundRack.Tray.Services;

internal enum ServerRecoveryKind
{
    Restart = 0,
    ForceRestart = 1,
}

internal interface IServerRecoveryAdmissionController
{
    ServerRecoveryAdmission TryBeginRecovery(ServerRecoveryKind kind);
}
