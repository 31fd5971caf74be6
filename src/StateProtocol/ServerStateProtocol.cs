/*
 * Defines the numbers the server state protocol is built from: byte- and ushort-backed ids for
 * state domains, message kinds and delta operations, two sets of bit flags, and a stride constant
 * for each fixed-size record kind. Nothing here runs. Encoders and decoders on both ends must
 * agree on these values, so changing any of them changes the format itself.
 */
using System;

namespace LiveSoundRack.StateProtocol
{
    /// <summary>
    /// Each domain id fits one byte. Control has no delta operation codes below.
    /// </summary>
    public enum LsrbDomainId : byte
    {
        Control = 0,
        Rack = 1,
        Routing = 2,
        Plugin = 3,
        Playback = 4,
        Core = 5
    }

    /// <summary>
    /// Each message kind fits one byte.
    /// </summary>
    public enum LsrbMessageKind : byte
    {
        Snapshot = 1,
        Delta = 2,
        Subscribe = 4,
        Hello = 5,
        SnapshotRequired = 6,
        CommandResult = 7,
        Error = 8
    }

    /// <summary>
    /// Codes are grouped by domain. The high byte is 0x10 plus the LsrbDomainId value with the
    /// matching name, and the low byte counts up from 0x01 within that domain. For example,
    /// InputRouteUpsert is 0x1202: its high byte is 0x12, and Routing is 2.
    /// </summary>
    public enum LsrbDeltaOperationType : ushort
    {
        RackMetaReplace = 0x1101,
        RackUpsert = 0x1102,
        RackRemove = 0x1103,
        SlotLayoutUpsert = 0x1104,
        SlotLayoutRemove = 0x1105,
        SlotUpsert = 0x1106,
        SlotRemove = 0x1107,
        ParameterOverrideUpsert = 0x1108,
        ParameterOverrideRemove = 0x1109,
        RoutingMetaReplace = 0x1201,
        InputRouteUpsert = 0x1202,
        InputRouteRemove = 0x1203,
        OutputRouteUpsert = 0x1204,
        OutputRouteRemove = 0x1205,
        PluginMetaReplace = 0x1301,
        PluginCatalogUpsert = 0x1302,
        PluginCatalogRemove = 0x1303,
        SearchFolderUpsert = 0x1304,
        SearchFolderRemove = 0x1305,
        IsolationHostUpsert = 0x1306,
        IsolationHostRemove = 0x1307,
        PlaybackMetaReplace = 0x1401,
        RingLaneUpsert = 0x1402,
        VirtualInputUpsert = 0x1403,
        VirtualInputRemove = 0x1404,
        PlaylistUpsert = 0x1405,
        PlaylistRemove = 0x1406,
        ItemUpsert = 0x1407,
        ItemRemove = 0x1408,
        WaveformUpsert = 0x1409,
        WaveformRemove = 0x140A,
        CoreIdentityReplace = 0x1501,
        StartupLicenseReplace = 0x1502,
        AudioStatusReplace = 0x1503,
        AsioStateReplace = 0x1504,
        RecordStateReplace = 0x1505,
        RuntimeReplace = 0x1506,
        SettingsReplace = 0x1507,
        ConsoleTransitionReplace = 0x1508,
        RecentConsoleReplace = 0x1509
    }

    /// <summary>
    /// Each member is a single bit, so one operation can carry several at once; TargetKeyInPayload
    /// | AffectsOrder is 0x4 | 0x8 = 0xC.
    /// </summary>
    [Flags]
    public enum LsrbDeltaOperationFlags : uint
    {
        None = 0,
        ScalarOnly = 1u << 0,
        ReplaceOwnedChildren = 1u << 1,
        TargetKeyInPayload = 1u << 2,
        AffectsOrder = 1u << 3,
        TombstonePayload = 1u << 4,
        Bulk = 1u << 5
    }

    /// <summary>
    /// The bits differ from LsrbDeltaOperationFlags: Bulk is bit 0 here but bit 5 there, so a value
    /// from one enum cannot be cast to the other.
    /// </summary>
    [Flags]
    public enum LsrbDeltaFlags : uint
    {
        None = 0,
        Bulk = 1u << 0,
        RecommendCompaction = 1u << 1,
        ContainsOrderedLifecycle = 1u << 2
    }

    /// <summary>
    /// There is one stride value per record kind, and every one is a multiple of 8, ranging from 8
    /// up to 192 for PlaybackMeta.
    /// </summary>
    public static class LsrbStride
    {
        public const ushort StringIndex = 8;
        public const ushort SubscriptionState = 56;
        public const ushort RackMeta = 48;
        public const ushort RackRecord = 96;
        public const ushort SlotLayoutRecord = 24;
        public const ushort SlotRecord = 176;
        public const ushort ParameterOverrideRecord = 32;
        public const ushort RoutingMeta = 24;
        public const ushort InputRouteRecord = 32;
        public const ushort OutputRouteRecord = 32;
        public const ushort PluginMeta = 144;
        public const ushort PluginCatalogRecord = 48;
        public const ushort SearchFolderRecord = 8;
        public const ushort IsolationHostRecord = 80;
        public const ushort PlaybackMeta = 192;
        public const ushort RingLaneRecord = 72;
        public const ushort VirtualInputRecord = 16;
        public const ushort PlaylistRecord = 40;
        public const ushort ItemRecord = 96;
        public const ushort WaveformRecord = 32;
        public const ushort CoreIdentityRecord = 48;
        public const ushort StartupLicenseRecord = 80;
        public const ushort AudioStatusRecord = 80;
        public const ushort AsioStateRecord = 160;
        public const ushort AsioDeviceRecord = 96;
        public const ushort AsioChannelNameRef = 8;
        public const ushort AsioSampleRate = 8;
        public const ushort AsioBufferSize = 8;
        public const ushort RecordStateRecord = 128;
        public const ushort RecordChannelRecord = 24;
        public const ushort RuntimeMetaRecord = 16;
        public const ushort CpuCategoryRecord = 32;
        public const ushort PriorityCategoryRecord = 16;
        public const ushort SettingsRecord = 96;
        public const ushort ConsoleTransitionRecord = 64;
        public const ushort RecentConsoleRecord = 16;
        public const ushort DeltaMeta = 32;
        public const ushort OperationRecord = 32;
    }
}
