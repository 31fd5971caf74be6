/*
 * Names the state domains, numbered from one, and the possible results of applying a domain delta.
 */
namespace LiveSoundRack.Tray.State;

internal enum StateDomain
{
    Rack = 1,
    Routing = 2,
    Plugin = 3,
    Playback = 4,
    Core = 5,
}

internal enum DomainDeltaApplyResult
{
    Applied = 0,
    AlreadyApplied = 1,
    SnapshotRequired = 2,
    SessionReplaced = 3,
    Invalid = 4,
}
