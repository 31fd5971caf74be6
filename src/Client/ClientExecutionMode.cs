/*
 * Lists the two client execution modes, Automatic and ForcedRemote.
 */
namespace LiveSoundRack.Client
{
    internal enum ClientExecutionMode
    {
        Automatic,
        ForcedRemote
    }
}
