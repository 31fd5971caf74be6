/*
 * Contract that returns a supervisor status snapshot as a string-keyed dictionary of values.
 */
using System.Collections.Generic;

namespace LiveSoundRack.Tray.Services;

internal interface ISupervisorStatusProvider
{
    Dictionary<string, object> GetSnapshot();
}
