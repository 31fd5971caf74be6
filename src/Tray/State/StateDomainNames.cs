/*
 * Converts StateDomain values to lowercase wire names and back; both methods share the same five
 * names, so ToWireName output always parses back to its value.
 */
using System;

namespace LiveSoundRack.Tray.State
{
    internal static class StateDomainNames
    {
        public static string ToWireName(StateDomain domain)
        {
            switch (domain)
            {
                case StateDomain.Rack: return "rack";
                case StateDomain.Routing: return "routing";
                case StateDomain.Plugin: return "plugin";
                case StateDomain.Playback: return "playback";
                case StateDomain.Core: return "core";
                // Undefined values, such as a cast integer, throw instead of getting a name.
                default: throw new ArgumentOutOfRangeException("domain");
            }
        }

        public static bool TryParse(string value, out StateDomain domain)
        {
            // Null becomes empty; trimming and lowercasing let " Rack " parse as Rack.
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "rack": domain = StateDomain.Rack; return true;
                case "routing": domain = StateDomain.Routing; return true;
                case "plugin": domain = StateDomain.Plugin; return true;
                case "playback": domain = StateDomain.Playback; return true;
                case "core": domain = StateDomain.Core; return true;
                // Unknown or empty text returns false with the enum's zero value.
                default: domain = default(StateDomain); return false;
            }
        }
    }
}
