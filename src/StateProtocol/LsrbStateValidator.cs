/*
 * Checks that a decoded LSRB Snapshot has exactly the record layout its domain requires. Validate
 * dispatches on the reader's domain to one routine per domain, and each routine works in the same
 * order. It checks the total section count, looks up each section by ID and stride, reads each
 * record at fixed byte offsets, and checks flag masks, reserved zeros, enum ranges and string IDs.
 * Parent records point to child records by start and count. A running cursor per child section
 * forces those slices to be back to back in owner order, and a final check makes sure no child
 * record is left over. Every failure throws LsrbFormatException, and the first violation found
 * stops validation.
 */
using System;

namespace LiveSoundRack.StateProtocol
{
    /// <summary>
    /// Checks the typed record layout carried by LSRB Snapshot messages.
    /// </summary>
    public static class LsrbStateValidator
    {
        /// <summary>
        /// Each table lists byte offsets, relative to the start of one record, where a 32-bit
        /// string ID is stored. ValidateStrings passes the value at each offset to the reader's
        /// ValidateStringId.
        /// </summary>
        private static readonly int[] RackStrings = { 16, 20, 24, 28, 32 };
        private static readonly int[] SlotStrings = { 32, 36, 40, 44, 48, 52, 56, 60, 64, 68, 72, 76, 80, 84 };
        private static readonly int[] PluginMetaStrings = { 48, 52, 56, 60, 64, 68, 72, 76, 80, 84, 88, 92, 96, 112, 116, 120, 124 };
        private static readonly int[] PluginCatalogStrings = { 4, 8, 12, 16, 20, 24, 28, 32, 36 };
        private static readonly int[] IsolationHostStrings = { 40, 44, 48, 52 };
        private static readonly int[] PlaybackMetaStrings = { 148, 152, 156, 160, 164, 168, 172, 176, 180 };
        /// <summary>
        /// The TwoStringsAt* tables are shared. Playlist and record-channel records both use
        /// offsets 8 and 12, priority categories use 4 and 8, and recent-console records use 0 and
        /// 4.
        /// </summary>
        private static readonly int[] TwoStringsAt8 = { 8, 12 };
        private static readonly int[] PlaybackItemStrings = { 32, 36, 40, 44, 48, 52 };
        private static readonly int[] CoreIdentityStrings = { 4, 8, 12 };
        private static readonly int[] StartupStrings = { 16, 20, 24, 28, 32, 36 };
        private static readonly int[] AudioStrings = { 24, 28, 32, 36, 40, 44 };
        private static readonly int[] AsioStrings = { 108, 112, 116, 120, 124, 128 };
        private static readonly int[] AsioDeviceStrings = { 24, 28, 32, 36, 40, 44, 48 };
        private static readonly int[] RecordStateStrings = { 56, 60, 64, 68, 72, 76, 80, 84 };
        private static readonly int[] TwoStringsAt4 = { 4, 8 };
        private static readonly int[] SettingsStrings = { 44, 48, 52, 56, 60, 64, 68, 88, 92 };
        private static readonly int[] TransitionStrings = { 0, 4, 8, 12, 16, 20, 24 };
        private static readonly int[] TwoStringsAt0 = { 0, 4 };

        /// <summary>
        /// Only Snapshot messages are accepted. Revision zero is handled before the domain
        /// dispatch, so an empty revision-zero snapshot passes for any domain. A nonzero revision
        /// with a domain outside the five state domains is rejected.
        /// </summary>
        public static void Validate(LsrbReader reader)
        {
            if (reader == null) throw new ArgumentNullException("reader");
            if (reader.MessageKind != LsrbMessageKind.Snapshot)
                throw new LsrbFormatException("LSRB state-shape validation requires a Snapshot message.");

            // A revision-zero snapshot may carry no sections at all, not even an empty one. It is
            // accepted without further checks.
            if (reader.Revision == 0)
            {
                if (reader.SectionCount != 0)
                    throw new LsrbFormatException("Revision-zero LSRB snapshot must be header-only.");
                return;
            }

            switch (reader.DomainId)
            {
                case LsrbDomainId.Rack: ValidateRack(reader); break;
                case LsrbDomainId.Routing: ValidateRouting(reader); break;
                case LsrbDomainId.Plugin: ValidatePlugin(reader); break;
                case LsrbDomainId.Playback: ValidatePlayback(reader); break;
                case LsrbDomainId.Core: ValidateCore(reader); break;
                default: throw new LsrbFormatException("LSRB Snapshot domain is invalid.");
            }
        }

        /// <summary>
        /// The order of work is: check the section set, check the single RackMeta record and its
        /// counts, then walk the racks. Each rack owns a slice of layouts and of slots, and each
        /// slot owns a slice of parameter overrides. The owner IDs stored in every child record
        /// must repeat its parent's IDs.
        /// </summary>
        private static void ValidateRack(LsrbReader reader)
        {
            // Seven sections are required, while five are looked up by ID below. The same
            // two-section gap appears for Plugin, Playback and Core, but not for Routing.
            RequireSectionCount(reader, 7, "Rack");
            LsrbSection meta = RequireSingleton(reader, LsrbProtocol.RackMeta, LsrbStride.RackMeta, "RackMeta");
            LsrbSection racks = reader.RequireSection(LsrbProtocol.RackRecord, LsrbStride.RackRecord);
            LsrbSection layouts = reader.RequireSection(LsrbProtocol.SlotLayoutRecord, LsrbStride.SlotLayoutRecord);
            LsrbSection slots = reader.RequireSection(LsrbProtocol.SlotRecord, LsrbStride.SlotRecord);
            LsrbSection parameters = reader.RequireSection(LsrbProtocol.ParameterOverrideRecord, LsrbStride.ParameterOverrideRecord);

            int metaRecord = reader.RecordOffset(meta, 0);
            RequireFlags(reader.ReadUInt32(metaRecord), 0x1u, "RackMeta flags");
            ValidateString(reader, metaRecord + 24);
            RequireZero(reader.ReadUInt32(metaRecord + 44), "RackMeta reserved");
            // Each count stored in RackMeta must equal the record count of its section. Count
            // rejects any value above Int32.MaxValue before the comparison.
            if (Count(reader.ReadUInt32(metaRecord + 28), "rack count") != racks.RecordCount ||
                Count(reader.ReadUInt32(metaRecord + 32), "layout count") != layouts.RecordCount ||
                Count(reader.ReadUInt32(metaRecord + 36), "slot count") != slots.RecordCount ||
                Count(reader.ReadUInt32(metaRecord + 40), "parameter count") != parameters.RecordCount)
                throw new LsrbFormatException("RackMeta record counts do not match their sections.");

            // Cursors hold the index where the next owner's slice must start. They persist across
            // all racks, and for parameters across all slots of all racks.
            int layoutCursor = 0, slotCursor = 0, parameterCursor = 0;
            for (int i = 0; i < racks.RecordCount; i++)
            {
                int r = reader.RecordOffset(racks, i);
                ulong rackId = reader.ReadUInt64(r);
                // Zero is not accepted as a rack ID. Layout, slot and parameter records compare
                // their owner field against this value.
                if (rackId == 0) throw new LsrbFormatException("Rack record has a zero stable ID.");
                ValidateStrings(reader, r, RackStrings);
                RequireFlags(reader.ReadUInt32(r + 36), 0x1Fu, "Rack flags");
                RequireZero(reader.ReadUInt64(r + 88), "Rack reserved");

                int layoutStart = Count(reader.ReadUInt32(r + 72), "layout start");
                int layoutCount = Count(reader.ReadUInt32(r + 76), "layout count");
                int slotStart = Count(reader.ReadUInt32(r + 80), "slot start");
                int slotCount = Count(reader.ReadUInt32(r + 84), "slot count");
                // For example, with five layouts, rack 0 claiming start 0 and count 2 moves the
                // cursor to 2. Rack 1 must then claim start 2, and a count of 3 brings the cursor
                // to 5.
                RequireContiguousSlice(layouts, layoutStart, layoutCount, ref layoutCursor, "Rack layout");
                RequireContiguousSlice(slots, slotStart, slotCount, ref slotCursor, "Rack slot");

                for (int offset = 0; offset < layoutCount; offset++)
                {
                    int l = reader.RecordOffset(layouts, layoutStart + offset);
                    if (reader.ReadUInt64(l) != rackId) throw new LsrbFormatException("Slot-layout owner Rack ID is invalid.");
                    // The field at +8 must be at least 1 and the field at +12 at least 0. The
                    // field at +16 must be at least -1, so -1 is the only negative value allowed
                    // there.
                    if (reader.ReadInt32(l + 8) <= 0 || reader.ReadInt32(l + 12) < 0 || reader.ReadInt32(l + 16) < -1)
                        throw new LsrbFormatException("Slot-layout identity or index is invalid.");
                    RequireZero(reader.ReadUInt32(l + 20), "Slot-layout flags");
                }
                for (int offset = 0; offset < slotCount; offset++)
                {
                    int s = reader.RecordOffset(slots, slotStart + offset);
                    ulong slotId = reader.ReadUInt64(s + 8);
                    if (reader.ReadUInt64(s) != rackId || slotId == 0) throw new LsrbFormatException("Slot owner/stable identity is invalid.");
                    RequireFlags(reader.ReadUInt32(s + 28), 0x0001FFFFu, "Slot flags");
                    ValidateStrings(reader, s, SlotStrings);
                    // The 16-bit field at +160 accepts 0 through 2, and the byte at +162 accepts 0
                    // or 1.
                    if (reader.ReadUInt16(s + 160) > 2 || reader.ReadByte(s + 162) > 1) throw new LsrbFormatException("Slot enum value is invalid.");
                    RequireZero(reader.ReadByte(s + 163), "Slot reserved8");
                    RequireZero(reader.ReadUInt32(s + 164), "Slot reserved32");
                    RequireZero(reader.ReadUInt64(s + 168), "Slot reserved64");
                    int parameterStart = Count(reader.ReadUInt32(s + 152), "parameter start");
                    int parameterCount = Count(reader.ReadUInt32(s + 156), "parameter count");
                    RequireContiguousSlice(parameters, parameterStart, parameterCount, ref parameterCursor, "Slot parameter");
                    // Each override must carry both the rack ID and the slot ID of the slot that
                    // owns its slice.
                    for (int p = 0; p < parameterCount; p++)
                    {
                        int pr = reader.RecordOffset(parameters, parameterStart + p);
                        if (reader.ReadUInt64(pr) != rackId || reader.ReadUInt64(pr + 8) != slotId)
                            throw new LsrbFormatException("Parameter override owner identity is invalid.");
                        RequireZero(reader.ReadUInt32(pr + 20), "Parameter reserved");
                        double value = reader.ReadDouble(pr + 24);
                        // The IsNaN check is needed because NaN fails both range comparisons and
                        // would otherwise pass. Accepted values lie in [0.0, 1.0].
                        if (double.IsNaN(value) || double.IsInfinity(value) || value < 0.0 || value > 1.0)
                            throw new LsrbFormatException("Parameter normalized value is invalid.");
                    }
                }
            }
            // A cursor short of the record count means trailing records that no rack or slot
            // claimed.
            RequireFullyConsumed(layouts, layoutCursor, "Rack layout");
            RequireFullyConsumed(slots, slotCursor, "Rack slot");
            RequireFullyConsumed(parameters, parameterCursor, "Rack parameter");
        }

        /// <summary>
        /// Routing has no child slices. Only the meta counts, nonzero route IDs, the input source
        /// kind and the zero fields are checked.
        /// </summary>
        private static void ValidateRouting(LsrbReader reader)
        {
            RequireSectionCount(reader, 3, "Routing");
            LsrbSection meta = RequireSingleton(reader, LsrbProtocol.RoutingMeta, LsrbStride.RoutingMeta, "RoutingMeta");
            LsrbSection inputs = reader.RequireSection(LsrbProtocol.InputRouteRecord, LsrbStride.InputRouteRecord);
            LsrbSection outputs = reader.RequireSection(LsrbProtocol.OutputRouteRecord, LsrbStride.OutputRouteRecord);
            int record = reader.RecordOffset(meta, 0);
            RequireZero(reader.ReadUInt64(record + 16), "RoutingMeta reserved");
            if (Count(reader.ReadUInt32(record + 8), "input count") != inputs.RecordCount ||
                Count(reader.ReadUInt32(record + 12), "output count") != outputs.RecordCount)
                throw new LsrbFormatException("RoutingMeta record counts do not match their sections.");
            for (int i = 0; i < inputs.RecordCount; i++)
            {
                int r = reader.RecordOffset(inputs, i);
                // An input route needs a nonzero ID and a source kind from 0 to 2.
                if (reader.ReadUInt64(r) == 0 || reader.ReadUInt16(r + 8) > 2) throw new LsrbFormatException("Input route identity/source kind is invalid.");
                RequireZero(reader.ReadUInt16(r + 10), "Input route flags");
                RequireZero(reader.ReadUInt64(r + 24), "Input route reserved");
            }
            for (int i = 0; i < outputs.RecordCount; i++)
            {
                int r = reader.RecordOffset(outputs, i);
                if (reader.ReadUInt64(r) == 0) throw new LsrbFormatException("Output route identity is invalid.");
                RequireZero(reader.ReadUInt32(r + 20), "Output route flags");
                RequireZero(reader.ReadUInt64(r + 24), "Output route reserved");
            }
        }

        /// <summary>
        /// Three record sections hang off PluginMeta. Catalog entries and isolation hosts are
        /// checked one by one, while search folders must also appear in index order.
        /// </summary>
        private static void ValidatePlugin(LsrbReader reader)
        {
            RequireSectionCount(reader, 6, "Plugin");
            LsrbSection meta = RequireSingleton(reader, LsrbProtocol.PluginMeta, LsrbStride.PluginMeta, "PluginMeta");
            LsrbSection entries = reader.RequireSection(LsrbProtocol.PluginCatalogRecord, LsrbStride.PluginCatalogRecord);
            LsrbSection folders = reader.RequireSection(LsrbProtocol.SearchFolderRecord, LsrbStride.SearchFolderRecord);
            LsrbSection hosts = reader.RequireSection(LsrbProtocol.IsolationHostRecord, LsrbStride.IsolationHostRecord);
            int m = reader.RecordOffset(meta, 0);
            RequireFlags(reader.ReadUInt64(m), 0x07FF, "PluginMeta flags");
            ValidateStrings(reader, m, PluginMetaStrings);
            if (Count(reader.ReadUInt32(m + 100), "plugin count") != entries.RecordCount ||
                Count(reader.ReadUInt32(m + 104), "folder count") != folders.RecordCount ||
                Count(reader.ReadUInt32(m + 108), "host count") != hosts.RecordCount)
                throw new LsrbFormatException("PluginMeta record counts do not match their sections.");
            // Bytes 128 through 143 of PluginMeta must all be zero.
            RequireZeroBytes(reader, m + 128, 16, "PluginMeta reserved");
            for (int i = 0; i < entries.RecordCount; i++)
            {
                int r = reader.RecordOffset(entries, i);
                if (reader.ReadUInt16(r) > 2) throw new LsrbFormatException("Plugin format is invalid.");
                RequireFlags(reader.ReadUInt16(r + 2), 0x0003, "Plugin record flags");
                ValidateStrings(reader, r, PluginCatalogStrings);
                RequireZero(reader.ReadUInt64(r + 40), "Plugin record reserved");
            }
            for (int i = 0; i < folders.RecordCount; i++)
            {
                int r = reader.RecordOffset(folders, i);
                // The first field of each search folder must equal its position in the section, so
                // folders are stored as 0, 1, 2 and so on with no gaps.
                if (unchecked((int)reader.ReadUInt32(r)) != i) throw new LsrbFormatException("Search-folder order is invalid.");
                ValidateString(reader, r + 4);
            }
            for (int i = 0; i < hosts.RecordCount; i++)
            {
                int r = reader.RecordOffset(hosts, i);
                RequireFlags(reader.ReadUInt64(r + 8), 0x3F, "Isolation-host flags");
                ValidateStrings(reader, r, IsolationHostStrings);
                RequireZeroBytes(reader, r + 56, 24, "Isolation-host reserved");
            }
        }

        /// <summary>
        /// Lanes and waveforms have a fixed count of two and are identified by position. Playlists
        /// own contiguous slices of the item section in playlist order.
        /// </summary>
        private static void ValidatePlayback(LsrbReader reader)
        {
            RequireSectionCount(reader, 8, "Playback");
            LsrbSection meta = RequireSingleton(reader, LsrbProtocol.PlaybackMeta, LsrbStride.PlaybackMeta, "PlaybackMeta");
            LsrbSection lanes = reader.RequireSection(LsrbProtocol.RingLaneRecord, LsrbStride.RingLaneRecord);
            LsrbSection inputs = reader.RequireSection(LsrbProtocol.VirtualInputRecord, LsrbStride.VirtualInputRecord);
            LsrbSection playlists = reader.RequireSection(LsrbProtocol.PlaylistRecord, LsrbStride.PlaylistRecord);
            LsrbSection items = reader.RequireSection(LsrbProtocol.ItemRecord, LsrbStride.ItemRecord);
            LsrbSection waveforms = reader.RequireSection(LsrbProtocol.WaveformRecord, LsrbStride.WaveformRecord);
            // Exactly two lanes and two waveforms are required, regardless of what PlaybackMeta
            // says.
            if (lanes.RecordCount != 2 || waveforms.RecordCount != 2) throw new LsrbFormatException("Playback fixed lane/waveform cardinality is invalid.");
            int m = reader.RecordOffset(meta, 0);
            RequireFlags(reader.ReadUInt64(m + 104), 0x0FFF, "PlaybackMeta flags");
            ValidateStrings(reader, m, PlaybackMetaStrings);
            if (Count(reader.ReadUInt32(m + 184), "virtual input count") != inputs.RecordCount ||
                Count(reader.ReadUInt32(m + 188), "playlist count") != playlists.RecordCount)
                throw new LsrbFormatException("PlaybackMeta record counts do not match their sections.");
            for (int i = 0; i < lanes.RecordCount; i++)
            {
                int r = reader.RecordOffset(lanes, i);
                RequireFlags(reader.ReadUInt32(r + 64), 0x07, "Playback lane flags");
                // Lane i must carry kind i, so the first lane has kind 0 and the second has kind
                // 1.
                if (reader.ReadUInt16(r + 68) != i) throw new LsrbFormatException("Playback lane kind is invalid.");
                RequireZero(reader.ReadUInt16(r + 70), "Playback lane reserved");
            }
            for (int i = 0; i < inputs.RecordCount; i++)
            {
                int r = reader.RecordOffset(inputs, i);
                ValidateString(reader, r + 4);
                RequireZero(reader.ReadUInt64(r + 8), "Virtual-input reserved");
            }
            // With playlists of 2 and 3 items, the first must claim items 0–1 and the second items
            // 2–4, leaving the cursor at 5.
            int itemCursor = 0;
            for (int i = 0; i < playlists.RecordCount; i++)
            {
                int r = reader.RecordOffset(playlists, i);
                RequireFlags(reader.ReadUInt32(r + 4), 0x1u, "Playlist flags");
                ValidateStrings(reader, r, TwoStringsAt8);
                int itemStart = Count(reader.ReadUInt32(r + 16), "item start");
                int itemCount = Count(reader.ReadUInt32(r + 20), "item count");
                RequireContiguousSlice(items, itemStart, itemCount, ref itemCursor, "Playlist item");
                RequireZeroBytes(reader, r + 24, 16, "Playlist reserved");
                for (int offset = 0; offset < itemCount; offset++)
                {
                    int item = reader.RecordOffset(items, itemStart + offset);
                    // Each item stores the index of its owning playlist, which must equal the loop
                    // index of the playlist whose slice contains it.
                    if (unchecked((int)reader.ReadUInt32(item)) != i) throw new LsrbFormatException("Playback item owner playlist is invalid.");
                    RequireFlags(reader.ReadUInt32(item + 8), 0x3F, "Playback item flags");
                    ValidateStrings(reader, item, PlaybackItemStrings);
                    RequireZeroBytes(reader, item + 72, 24, "Playback item reserved");
                }
            }
            RequireFullyConsumed(items, itemCursor, "Playback item");
            for (int i = 0; i < waveforms.RecordCount; i++)
            {
                int r = reader.RecordOffset(waveforms, i);
                // As with lanes, waveform i must carry kind i.
                if (reader.ReadUInt16(r) != i) throw new LsrbFormatException("Waveform kind is invalid.");
                RequireFlags(reader.ReadUInt16(r + 2), 0x0007, "Waveform flags");
                ValidateString(reader, r + 4);
                RequireZeroBytes(reader, r + 20, 12, "Waveform reserved");
            }
        }

        /// <summary>
        /// Sixteen sections are looked up. Seven of them must hold exactly one record, and the rest
        /// are lists whose sizes come from parent counts or slices.
        /// </summary>
        private static void ValidateCore(LsrbReader reader)
        {
            RequireSectionCount(reader, 18, "Core");
            LsrbSection identity = RequireSingleton(reader, LsrbProtocol.CoreIdentityRecord, LsrbStride.CoreIdentityRecord, "CoreIdentity");
            LsrbSection startup = RequireSingleton(reader, LsrbProtocol.StartupLicenseRecord, LsrbStride.StartupLicenseRecord, "StartupLicense");
            LsrbSection audio = RequireSingleton(reader, LsrbProtocol.AudioStatusRecord, LsrbStride.AudioStatusRecord, "AudioStatus");
            LsrbSection asio = RequireSingleton(reader, LsrbProtocol.AsioStateRecord, LsrbStride.AsioStateRecord, "AsioState");
            LsrbSection devices = reader.RequireSection(LsrbProtocol.AsioDeviceRecord, LsrbStride.AsioDeviceRecord);
            LsrbSection channelNames = reader.RequireSection(LsrbProtocol.AsioChannelNameRef, LsrbStride.AsioChannelNameRef);
            LsrbSection sampleRates = reader.RequireSection(LsrbProtocol.AsioSampleRate, LsrbStride.AsioSampleRate);
            LsrbSection bufferSizes = reader.RequireSection(LsrbProtocol.AsioBufferSize, LsrbStride.AsioBufferSize);
            LsrbSection record = RequireSingleton(reader, LsrbProtocol.RecordStateRecord, LsrbStride.RecordStateRecord, "RecordState");
            LsrbSection recordChannels = reader.RequireSection(LsrbProtocol.RecordChannelRecord, LsrbStride.RecordChannelRecord);
            LsrbSection runtime = RequireSingleton(reader, LsrbProtocol.RuntimeMetaRecord, LsrbStride.RuntimeMetaRecord, "RuntimeMeta");
            LsrbSection cpuCategories = reader.RequireSection(LsrbProtocol.CpuCategoryRecord, LsrbStride.CpuCategoryRecord);
            LsrbSection priorities = reader.RequireSection(LsrbProtocol.PriorityCategoryRecord, LsrbStride.PriorityCategoryRecord);
            LsrbSection settings = RequireSingleton(reader, LsrbProtocol.SettingsRecord, LsrbStride.SettingsRecord, "Settings");
            LsrbSection transition = RequireSingleton(reader, LsrbProtocol.ConsoleTransitionRecord, LsrbStride.ConsoleTransitionRecord, "ConsoleTransition");
            LsrbSection recent = reader.RequireSection(LsrbProtocol.RecentConsoleRecord, LsrbStride.RecentConsoleRecord);

            int p = reader.RecordOffset(identity, 0);
            ValidateStrings(reader, p, CoreIdentityStrings);
            RequireZeroBytes(reader, p + 16, 32, "CoreIdentity reserved");

            int s = reader.RecordOffset(startup, 0);
            RequireFlags(reader.ReadUInt64(s), 0x07, "Startup flags");
            ValidateStrings(reader, s, StartupStrings);
            RequireZeroBytes(reader, s + 56, 24, "Startup reserved");

            int a = reader.RecordOffset(audio, 0);
            RequireFlags(reader.ReadUInt64(a), 0x3F, "Audio flags");
            ValidateStrings(reader, a, AudioStrings);
            RequireZeroBytes(reader, a + 48, 32, "Audio reserved");

            int t = reader.RecordOffset(asio, 0);
            RequireFlags(reader.ReadUInt64(t), 0x03, "ASIO flags");
            ValidateStrings(reader, t, AsioStrings);
            if (Count(reader.ReadUInt32(t + 132), "ASIO device count") != devices.RecordCount)
                throw new LsrbFormatException("ASIO device count does not match its section.");
            RequireZeroBytes(reader, t + 136, 24, "ASIO reserved");
            // Each ASIO device claims four slices. nameCursor is shared by input and output names,
            // so each device's input names come first, followed directly by its output names.
            int nameCursor = 0, rateCursor = 0, sizeCursor = 0;
            for (int i = 0; i < devices.RecordCount; i++)
            {
                int d = reader.RecordOffset(devices, i);
                RequireFlags(reader.ReadUInt32(d), 0x01, "ASIO device flags");
                ValidateStrings(reader, d, AsioDeviceStrings);
                int inputNameStart = Count(reader.ReadUInt32(d + 52), "ASIO input-name start");
                int inputNameCount = Count(reader.ReadUInt32(d + 56), "ASIO input-name count");
                int outputNameStart = Count(reader.ReadUInt32(d + 60), "ASIO output-name start");
                int outputNameCount = Count(reader.ReadUInt32(d + 64), "ASIO output-name count");
                int rateStart = Count(reader.ReadUInt32(d + 68), "ASIO rate start");
                int rateCount = Count(reader.ReadUInt32(d + 72), "ASIO rate count");
                int sizeStart = Count(reader.ReadUInt32(d + 76), "ASIO size start");
                int sizeCount = Count(reader.ReadUInt32(d + 80), "ASIO size count");
                // For example, device 0 with 2 inputs and 2 outputs takes names 0–1 and then 2–3.
                // Device 1 must then start its inputs at 4.
                RequireContiguousSlice(channelNames, inputNameStart, inputNameCount, ref nameCursor, "ASIO input name");
                RequireContiguousSlice(channelNames, outputNameStart, outputNameCount, ref nameCursor, "ASIO output name");
                RequireContiguousSlice(sampleRates, rateStart, rateCount, ref rateCursor, "ASIO sample rate");
                RequireContiguousSlice(bufferSizes, sizeStart, sizeCount, ref sizeCursor, "ASIO buffer size");
                RequireZero(reader.ReadUInt32(d + 84), "ASIO device reserved");
                // Only finiteness is checked here. Zero or negative rates are not rejected.
                RequireFinite(reader.ReadDouble(d + 88), "ASIO device sample rate");
            }
            RequireFullyConsumed(channelNames, nameCursor, "ASIO channel name");
            RequireFullyConsumed(sampleRates, rateCursor, "ASIO sample rate");
            RequireFullyConsumed(bufferSizes, sizeCursor, "ASIO buffer size");
            // Channel-name, sample-rate and buffer-size records are checked only after every
            // device has claimed its slices.
            for (int i = 0; i < channelNames.RecordCount; i++)
            {
                int r = reader.RecordOffset(channelNames, i);
                ValidateString(reader, r);
                RequireZero(reader.ReadUInt32(r + 4), "Channel-name reserved");
            }
            for (int i = 0; i < sampleRates.RecordCount; i++) RequireFinite(reader.ReadDouble(reader.RecordOffset(sampleRates, i)), "Supported sample rate");
            for (int i = 0; i < bufferSizes.RecordCount; i++) RequireZero(reader.ReadUInt32(reader.RecordOffset(bufferSizes, i) + 4), "Buffer-size reserved");

            int rs = reader.RecordOffset(record, 0);
            RequireFlags(reader.ReadUInt64(rs + 48), 0x0F, "Record flags");
            ValidateStrings(reader, rs, RecordStateStrings);
            int inputStart = Count(reader.ReadUInt32(rs + 88), "record input start");
            int inputCount = Count(reader.ReadUInt32(rs + 92), "record input count");
            int outputStart = Count(reader.ReadUInt32(rs + 96), "record output start");
            int outputCount = Count(reader.ReadUInt32(rs + 100), "record output count");
            // Record channels are split into inputs starting at 0, followed by outputs. For
            // example, inputCount 2 and outputCount 3 require outputStart 2 and a section of
            // exactly 5 records.
            if (inputStart != 0 || outputStart != inputCount || inputCount + outputCount != recordChannels.RecordCount)
                throw new LsrbFormatException("Record channel ranges are not contiguous.");
            RequireZeroBytes(reader, rs + 104, 24, "Record-state reserved");
            for (int i = 0; i < recordChannels.RecordCount; i++)
            {
                // Positions at or after inputCount are outputs. The direction byte must be 1 for
                // them and 0 for inputs, and the byte at +1 may only be 0 or 1.
                int r = reader.RecordOffset(recordChannels, i); bool output = i >= inputCount;
                if (reader.ReadByte(r) != (output ? 1 : 0) || reader.ReadByte(r + 1) > 1) throw new LsrbFormatException("Record channel direction/enabled flag is invalid.");
                RequireZero(reader.ReadUInt16(r + 2), "Record-channel reserved16");
                ValidateStrings(reader, r, TwoStringsAt8);
                RequireZero(reader.ReadUInt64(r + 16), "Record-channel reserved64");
            }

            int rt = reader.RecordOffset(runtime, 0);
            ValidateString(reader, rt + 4);
            if (Count(reader.ReadUInt32(rt + 8), "CPU category count") != cpuCategories.RecordCount ||
                Count(reader.ReadUInt32(rt + 12), "priority category count") != priorities.RecordCount)
                throw new LsrbFormatException("RuntimeMeta counts do not match their sections.");
            for (int i = 0; i < cpuCategories.RecordCount; i++)
            {
                int r = reader.RecordOffset(cpuCategories, i);
                // Categories must appear in order, with record i carrying value i in its first
                // field.
                if (reader.ReadUInt16(r) != i) throw new LsrbFormatException("CPU category order is invalid.");
                RequireZero(reader.ReadUInt16(r + 2), "CPU category reserved16");
                ValidateString(reader, r + 4);
                RequireZero(reader.ReadUInt64(r + 24), "CPU category reserved64");
            }
            for (int i = 0; i < priorities.RecordCount; i++)
            {
                int r = reader.RecordOffset(priorities, i);
                if (reader.ReadUInt16(r) != i) throw new LsrbFormatException("Priority category order is invalid.");
                RequireZero(reader.ReadUInt16(r + 2), "Priority category reserved16");
                ValidateStrings(reader, r, TwoStringsAt4);
                RequireZero(reader.ReadUInt32(r + 12), "Priority category reserved32");
            }

            int sr = reader.RecordOffset(settings, 0);
            ulong flags = reader.ReadUInt64(sr);
            RequireFlags(flags, 0x3FFFFul, "Settings flags");
            ValidateStrings(reader, sr, SettingsStrings);
            // Bits 12–13 and bits 14–15 each hold a two-bit value that may only be 0, 1 or 2. For
            // example, flags 0x3000 give (flags >> 12) & 3 = 3 and are rejected, even though the
            // mask 0x3FFFF allows those bits.
            if (((flags >> 12) & 0x3) > 2 ||
                ((flags >> 14) & 0x3) > 2)
                throw new LsrbFormatException("Settings client prompt values are invalid.");

            int tr = reader.RecordOffset(transition, 0);
            ValidateStrings(reader, tr, TransitionStrings);
            RequireZeroBytes(reader, tr + 52, 12, "Console-transition reserved");
            // The number of recent-console records is not tied to any stored count. Each record
            // only needs valid strings and a zero reserved field.
            for (int i = 0; i < recent.RecordCount; i++)
            {
                int r = reader.RecordOffset(recent, i);
                ValidateStrings(reader, r, TwoStringsAt0);
                RequireZero(reader.ReadUInt64(r + 8), "Recent-console reserved");
            }
        }

        /// <summary>
        /// Looks the section up through the reader and rejects it unless it holds one record,
        /// whether zero or several.
        /// </summary>
        private static LsrbSection RequireSingleton(LsrbReader reader, ushort id, ushort stride, string name)
        {
            LsrbSection section = reader.RequireSection(id, stride);
            if (section.RecordCount != 1) throw new LsrbFormatException(name + " must contain exactly one record.");
            return section;
        }

        /// <summary>
        /// Compares only the total number of sections. Which sections are present is established by
        /// the RequireSection calls that follow.
        /// </summary>
        private static void RequireSectionCount(LsrbReader reader, int expected, string domain)
        {
            if (reader.SectionCount != expected) throw new LsrbFormatException(domain + " snapshot contains an unexpected section set.");
        }

        /// <summary>
        /// Offsets are relative to the record start, so the same table serves every record of a
        /// section.
        /// </summary>
        private static void ValidateStrings(LsrbReader reader, int record, int[] offsets)
        {
            for (int i = 0; i < offsets.Length; i++) ValidateString(reader, record + offsets[i]);
        }

        private static void ValidateString(LsrbReader reader, int offset)
        {
            reader.ValidateStringId(reader.ReadUInt32(offset));
        }

        /// <summary>
        /// Both the start and the end are checked. The start must equal the running cursor, and
        /// start + count, computed in long to avoid wrapping, must not pass the section's record
        /// count. On success the cursor moves to the slice end, so the next owner must begin there.
        /// </summary>
        private static void RequireContiguousSlice(LsrbSection section, int start, int count, ref int expectedStart, string description)
        {
            if (start != expectedStart || count < 0 || (long)start + count > section.RecordCount)
                throw new LsrbFormatException(description + " slice is not contiguous or is out of range.");
            expectedStart = checked(start + count);
        }

        /// <summary>
        /// Called after every owner has claimed its slice. A cursor below the record count means
        /// trailing records that no owner claimed.
        /// </summary>
        private static void RequireFullyConsumed(LsrbSection section, int cursor, string description)
        {
            if (cursor != section.RecordCount) throw new LsrbFormatException(description + " records are unowned or missing.");
        }

        /// <summary>
        /// Any set bit outside allowed is an error. For example, allowed 0x1 rejects a value of
        /// 0x2.
        /// </summary>
        private static void RequireFlags(uint value, uint allowed, string description)
        {
            if ((value & ~allowed) != 0) throw new LsrbFormatException(description + " contain unknown bits.");
        }

        private static void RequireFlags(ulong value, ulong allowed, string description)
        {
            if ((value & ~allowed) != 0) throw new LsrbFormatException(description + " contain unknown bits.");
        }

        /// <summary>
        /// ~ on a ushort yields an int, so the mask is cut back to 16 bits. For example, allowed
        /// 0x0003 becomes the mask 0xFFFC.
        /// </summary>
        private static void RequireFlags(ushort value, ushort allowed, string description)
        {
            if ((value & unchecked((ushort)~allowed)) != 0) throw new LsrbFormatException(description + " contain unknown bits.");
        }

        private static void RequireZero(byte value, string description) { if (value != 0) throw new LsrbFormatException(description + " is nonzero."); }
        private static void RequireZero(ushort value, string description) { if (value != 0) throw new LsrbFormatException(description + " is nonzero."); }
        private static void RequireZero(uint value, string description) { if (value != 0) throw new LsrbFormatException(description + " is nonzero."); }
        private static void RequireZero(ulong value, string description) { if (value != 0) throw new LsrbFormatException(description + " is nonzero."); }
        /// <summary>
        /// Checks count bytes one at a time and stops at the first nonzero byte.
        /// </summary>
        private static void RequireZeroBytes(LsrbReader reader, int offset, int count, string description)
        {
            for (int i = 0; i < count; i++) if (reader.ReadByte(offset + i) != 0) throw new LsrbFormatException(description + " contain nonzero bytes.");
        }
        /// <summary>
        /// Rejects NaN and both infinities. Any finite value, including zero and negatives, passes.
        /// </summary>
        private static void RequireFinite(double value, string description)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) throw new LsrbFormatException(description + " is not finite.");
        }

        /// <summary>
        /// Converts a stored unsigned count or start to int for indexing and comparison. For
        /// example, 0x80000000 is rejected instead of becoming a negative int.
        /// </summary>
        private static int Count(uint value, string description)
        {
            if (value > int.MaxValue) throw new LsrbFormatException(description + " exceeds Int32 range.");
            return unchecked((int)value);
        }
    }
}
