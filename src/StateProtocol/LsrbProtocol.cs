/*
 * Defines the LSRB wire constants and the small classification checks built on them. These are
 * protocol version numbers, header and directory sizes, size and count ceilings, flag masks, the
 * state content type, and the 16-bit section IDs grouped by domain. The static helpers answer
 * yes/no questions about content types, message kinds, section IDs and domains. They return a bool
 * or a name and never throw. LsrbFormatException is the error type that the validator in this
 * document raises for malformed messages.
 */
using System;

namespace LiveSoundRack.StateProtocol
{
    /// <summary>LSRB protocol constants and message classification helpers.</summary>
    public static class LsrbProtocol
    {
        public const ushort ProtocolMajor = 1;
        public const ushort ProtocolMinor = 0;
        public const ushort HeaderSize = 64;
        public const ushort DirectoryEntrySize = 32;
        public const uint SchemaVersion = 1;
        /// <summary>
        /// Ceilings are in bytes for messages and in records or strings for counts. For example, 64
        /// * 1024 * 1024 is 67,108,864 bytes for a snapshot and 4 * 1024 is 4,096 bytes for a
        /// control message.
        /// </summary>
        public const int MaximumSnapshotBytes = 64 * 1024 * 1024;
        public const int MaximumDeltaBytes = 16 * 1024 * 1024;
        public const int MaximumControlBytes = 4 * 1024;
        public const ushort MaximumSectionCount = 256;
        public const int MaximumFixedRecordCount = 1024 * 1024;
        public const int MaximumStringCount = 1024 * 1024;

        public const uint AllStateDomainMask = 31;
        public const ushort DeltaFormatVersion = 1;
        public const ushort DeltaOperationRecordVersion = 1;
        /// <summary>
        /// Read as bit masks, 7 covers bits 0–2 and 63 covers bits 0–5.
        /// </summary>
        public const uint KnownDeltaFlags = 7;
        public const uint KnownDeltaOperationFlags = 63;
        /// <summary>
        /// IsStateContentType compares against this value. The comparison ignores case and any
        /// parameters that follow a semicolon.
        /// </summary>
        public const string StateContentType = "application/vnd.livesoundrack.state";

        /// <summary>
        /// Section IDs are grouped by high byte. 0x00 holds the shared string and subscription
        /// sections, 0x11 through 0x15 hold the Rack, Routing, Plugin, Playback and Core records,
        /// and 0x60 holds the delta sections.
        /// </summary>
        public const ushort StringIndex = 0x0001;
        public const ushort StringData = 0x0002;
        public const ushort SubscriptionState = 0x0003;

        public const ushort RackMeta = 0x1101;
        public const ushort RackRecord = 0x1102;
        public const ushort SlotLayoutRecord = 0x1103;
        public const ushort SlotRecord = 0x1104;
        public const ushort ParameterOverrideRecord = 0x1105;

        public const ushort RoutingMeta = 0x1201;
        public const ushort InputRouteRecord = 0x1202;
        public const ushort OutputRouteRecord = 0x1203;

        public const ushort PluginMeta = 0x1301;
        public const ushort PluginCatalogRecord = 0x1302;
        public const ushort SearchFolderRecord = 0x1303;
        public const ushort IsolationHostRecord = 0x1304;

        public const ushort PlaybackMeta = 0x1401;
        public const ushort RingLaneRecord = 0x1402;
        public const ushort VirtualInputRecord = 0x1403;
        public const ushort PlaylistRecord = 0x1404;
        public const ushort ItemRecord = 0x1405;
        public const ushort WaveformRecord = 0x1406;

        public const ushort CoreIdentityRecord = 0x1501;
        public const ushort StartupLicenseRecord = 0x1502;
        public const ushort AudioStatusRecord = 0x1503;
        public const ushort AsioStateRecord = 0x1504;
        public const ushort AsioDeviceRecord = 0x1505;
        public const ushort AsioChannelNameRef = 0x1506;
        public const ushort AsioSampleRate = 0x1507;
        public const ushort AsioBufferSize = 0x1508;
        public const ushort RecordStateRecord = 0x1509;
        public const ushort RecordChannelRecord = 0x150A;
        public const ushort RuntimeMetaRecord = 0x150B;
        public const ushort CpuCategoryRecord = 0x150C;
        public const ushort PriorityCategoryRecord = 0x150D;
        public const ushort SettingsRecord = 0x150E;
        public const ushort ConsoleTransitionRecord = 0x150F;
        public const ushort RecentConsoleRecord = 0x1510;

        public const ushort DeltaMeta = 0x6001;
        public const ushort OperationRecord = 0x6002;

        /// <summary>
        /// Null, empty or whitespace-only input is rejected up front. Otherwise everything before
        /// the first ';' is kept, trimmed and compared ordinally, ignoring case. For example, "
        /// Application/VND.livesoundrack.state ; v=1" reduces to
        /// "Application/VND.livesoundrack.state" and matches.
        /// </summary>
        public static bool IsStateContentType(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            int separator = value.IndexOf(';');
            string mediaType = (separator >= 0 ? value.Substring(0, separator) : value).Trim();
            return string.Equals(mediaType, StateContentType, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Snapshot, Delta and SnapshotRequired count as state messages. Any other kind, including
        /// those accepted by IsControlMessageKind, returns false here.
        /// </summary>
        public static bool IsStateMessageKind(LsrbMessageKind kind)
        {
            return kind == LsrbMessageKind.Snapshot ||
                   kind == LsrbMessageKind.Delta ||
                   kind == LsrbMessageKind.SnapshotRequired;
        }

        /// <summary>
        /// A kind that appears in neither this list nor IsStateMessageKind is classified as neither
        /// state nor control.
        /// </summary>
        public static bool IsControlMessageKind(LsrbMessageKind kind)
        {
            return kind == LsrbMessageKind.Subscribe ||
                   kind == LsrbMessageKind.Hello ||
                   kind == LsrbMessageKind.CommandResult ||
                   kind == LsrbMessageKind.Error;
        }

        /// <summary>
        /// The switch must list every section constant declared above. A new ID added without a
        /// matching case here would be reported as unknown.
        /// </summary>
        public static bool IsKnownSectionId(ushort id)
        {
            switch (id)
            {
                case StringIndex:
                case StringData:
                case SubscriptionState:
                case RackMeta:
                case RackRecord:
                case SlotLayoutRecord:
                case SlotRecord:
                case ParameterOverrideRecord:
                case RoutingMeta:
                case InputRouteRecord:
                case OutputRouteRecord:
                case PluginMeta:
                case PluginCatalogRecord:
                case SearchFolderRecord:
                case IsolationHostRecord:
                case PlaybackMeta:
                case RingLaneRecord:
                case VirtualInputRecord:
                case PlaylistRecord:
                case ItemRecord:
                case WaveformRecord:
                case CoreIdentityRecord:
                case StartupLicenseRecord:
                case AudioStatusRecord:
                case AsioStateRecord:
                case AsioDeviceRecord:
                case AsioChannelNameRef:
                case AsioSampleRate:
                case AsioBufferSize:
                case RecordStateRecord:
                case RecordChannelRecord:
                case RuntimeMetaRecord:
                case CpuCategoryRecord:
                case PriorityCategoryRecord:
                case SettingsRecord:
                case ConsoleTransitionRecord:
                case RecentConsoleRecord:
                case DeltaMeta:
                case OperationRecord:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Any domain other than the five state domains, including values the enum does not define,
        /// falls through to "control".
        /// </summary>
        public static string DomainName(LsrbDomainId domain)
        {
            switch (domain)
            {
                case LsrbDomainId.Rack: return "rack";
                case LsrbDomainId.Routing: return "routing";
                case LsrbDomainId.Plugin: return "plugin";
                case LsrbDomainId.Playback: return "playback";
                case LsrbDomainId.Core: return "core";
                default: return "control";
            }
        }

        /// <summary>
        /// Compares the underlying byte values, so this relies on Rack through Core forming one
        /// contiguous numeric range in LsrbDomainId. Any domain numbered inside that range would
        /// also be accepted.
        /// </summary>
        public static bool IsStateDomain(LsrbDomainId domain)
        {
            return (byte)domain >= (byte)LsrbDomainId.Rack && (byte)domain <= (byte)LsrbDomainId.Core;
        }
    }

    /// <summary>
    /// Raised by LsrbStateValidator, with a message naming the field or rule that failed.
    /// </summary>
    public sealed class LsrbFormatException : Exception
    {
        public LsrbFormatException(string message) : base(message)
        {
        }
    }
}
