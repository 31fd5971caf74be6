/*
 * Outcomes of looking up a server process: stopped, found or ambiguous.
 */
namespace LiveSoundRack.Tray.Services;

internal enum ServerProcessLookupState
{
    Stopped = 0,
    Found = 1,
    Ambiguous = 2,
}
