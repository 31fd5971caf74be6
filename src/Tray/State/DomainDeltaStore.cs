/*
 * Keeps one state domain's latest binary snapshot together with the delta operations applied on
 * top of it since that snapshot was installed. InstallCheckpoint parses and accepts a snapshot,
 * clears the overlay and builds a StableState index of the identities the snapshot contains.
 * ApplyDelta then accepts only deltas whose base revision equals the current revision. It builds
 * each one into a copied overlay and a copied StableState, and commits them only if every
 * operation passes. Overlay entries are keyed by section, target and auxiliary id, so a later
 * operation on the same key replaces the earlier one. All fields are guarded by one lock, and
 * deltas are refused with SnapshotRequired until a checkpoint is installed.
 */
using System;
using System.Collections.Generic;
using LiveSoundRack.StateProtocol;

namespace LiveSoundRack.Tray.State
{
    /// <summary>
    /// Owns a single-domain binary checkpoint plus exact revision-bearing LSRB Delta
    /// operations that have not been compacted yet.
    /// </summary>
    internal sealed class DomainDeltaStore
    {
        /// <summary>
        /// Cap on overlay entries; a delta that would push the candidate overlay past it is dropped
        /// whole with SnapshotRequired.
        /// </summary>
        private const int MaximumOverlayRecords = 4096;
        /// <summary>
        /// Cap of 8 MiB on the summed lengths of the overlay's Record arrays, not on the reader
        /// buffers those entries keep alive.
        /// </summary>
        private const int MaximumOverlayBytes = 8 * 1024 * 1024;

        /// <summary>
        /// Every mutable field below is read and written only while holding this lock, so the
        /// public properties return consistent values.
        /// </summary>
        private readonly object sync = new object();
        private StateDomain domain;
        private ulong sessionEpoch;
        /// <summary>
        /// Latest applied revision; it equals checkpointRevision right after InstallCheckpoint and
        /// moves forward with each applied delta.
        /// </summary>
        private ulong revision;
        private ulong checkpointRevision;
        private byte[] checkpoint;
        /// <summary>
        /// Sum of the record counts in the snapshot's sections for this domain, used as the
        /// yardstick in NeedsCompaction.
        /// </summary>
        private int checkpointRecordCount;
        /// <summary>
        /// Maps a key from CreateStableKey to the newest operation for that key; ordinal comparison
        /// keeps the hex keys exact.
        /// </summary>
        private Dictionary<string, OverlayEntry> overlay =
            new Dictionary<string, OverlayEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Running total of Record lengths over non-tombstone entries, adjusted as entries are
        /// replaced in ApplyDelta.
        /// </summary>
        private int overlayBytes;
        /// <summary>
        /// Null after a reset; for domains other than Rack and Playback it holds an empty index, so
        /// those domains skip parent checks.
        /// </summary>
        private StableState stableState;
        /// <summary>
        /// Counts overlay entries that were replaced by a later operation on the same key since the
        /// last checkpoint.
        /// </summary>
        private long compactedRecordCount;

        public StateDomain Domain { get { lock (sync) return domain; } }
        public ulong SessionEpoch { get { lock (sync) return sessionEpoch; } }
        public ulong Revision { get { lock (sync) return revision; } }
        public ulong CheckpointRevision { get { lock (sync) return checkpointRevision; } }
        public int OverlayRecordCount { get { lock (sync) return overlay.Count; } }
        public int OverlayByteCount { get { lock (sync) return overlayBytes; } }
        /// <summary>
        /// Reports that the overlay has grown large relative to the snapshot. With 100 checkpoint
        /// records, 26 entries give 104 &gt; 100 and return true, while 25 give 100 and do not;
        /// Math.Max keeps an empty snapshot at a divisor of 1, so any entry trips it.
        /// </summary>
        public bool NeedsCompaction
        {
            get
            {
                lock (sync)
                {
                    if (checkpoint == null || overlay.Count == 0)
                        return false;
                    // Several entries can share one reader, so each reader buffer is counted once
                    // toward retainedBytes and the 256-reader limit.
                    var retained = new HashSet<LsrbReader>();
                    long retainedBytes = 0;
                    foreach (OverlayEntry entry in overlay.Values)
                    {
                        if (entry.Reader != null && retained.Add(entry.Reader))
                            retainedBytes = checked(retainedBytes + entry.Reader.Buffer.Length);
                    }
                    return overlay.Count * 4L > Math.Max(1, checkpointRecordCount)
                        || retainedBytes * 4L > checkpoint.Length
                        || retained.Count > 256;
                }
            }
        }
        public long CompactedRecordCount { get { lock (sync) return compactedRecordCount; } }
        /// <summary>
        /// Number of distinct delta readers the overlay still refers to, found the same way as in
        /// NeedsCompaction.
        /// </summary>
        public int RetainedSegmentCount
        {
            get
            {
                lock (sync)
                {
                    var retained = new HashSet<LsrbReader>();
                    foreach (OverlayEntry entry in overlay.Values)
                    {
                        if (entry.Reader != null)
                            retained.Add(entry.Reader);
                    }
                    return retained.Count;
                }
            }
        }
        /// <summary>
        /// Total buffer length of the distinct delta readers still referenced, with each shared
        /// reader counted once.
        /// </summary>
        public long RetainedSegmentByteCount
        {
            get
            {
                lock (sync)
                {
                    var retained = new HashSet<LsrbReader>();
                    long total = 0;
                    foreach (OverlayEntry entry in overlay.Values)
                    {
                        if (entry.Reader != null && retained.Add(entry.Reader))
                            total = checked(total + entry.Reader.Buffer.Length);
                    }
                    return total;
                }
            }
        }

        /// <summary>
        /// Parses the snapshot before taking the lock, so only the bookkeeping runs under it; a
        /// malformed or overflowing snapshot returns false and changes nothing.
        /// </summary>
        public bool InstallCheckpoint(StateDomain expectedDomain, byte[] bytes)
        {
            if (bytes == null)
                return false;

            LsrbReader reader;
            StableState installedState;
            try
            {
                // The reader is told the expected kind and domain id, so a delta or another
                // domain's snapshot fails here as a format error.
                reader = new LsrbReader(
                    bytes,
                    LsrbMessageKind.Snapshot,
                    (LsrbDomainId)(byte)expectedDomain);
                installedState = StableState.FromCheckpoint(expectedDomain, reader);
            }
            catch (Exception ex) when (ex is LsrbFormatException || ex is OverflowException)
            {
                return false;
            }
            // Zero revision or epoch is what ResetLocked leaves behind, so accepting it would be
            // indistinguishable from having no snapshot.
            if (reader.Revision == 0uL || reader.SessionEpoch == 0uL)
                return false;

            lock (sync)
            {
                // With a snapshot already present, a snapshot for another domain or session epoch
                // is refused; only Reset, or a delta from a new epoch, clears the way for it.
                if (checkpoint != null)
                {
                    if (domain != expectedDomain || sessionEpoch != reader.SessionEpoch)
                        return false;
                    // A late snapshot of the same server lifetime must never roll
                    // the per-domain overlay back. Equal snapshots are harmless
                    // retransmissions, while older snapshots are ignored.
                    if (reader.Revision < revision)
                        return true;
                }

                // Equal or newer snapshots replace everything, discarding the overlay because its
                // operations are already folded into the new revision. The caller's array is
                // stored as is, not copied.
                domain = expectedDomain;
                sessionEpoch = reader.SessionEpoch;
                revision = reader.Revision;
                checkpointRevision = reader.Revision;
                checkpoint = bytes;
                checkpointRecordCount = CountCheckpointRecords(expectedDomain, reader);
                overlay = new Dictionary<string, OverlayEntry>(StringComparer.Ordinal);
                overlayBytes = 0;
                stableState = installedState;
                compactedRecordCount = 0;
                return true;
            }
        }

        /// <summary>
        /// Applies a delta with no extra check on the resulting overlay.
        /// </summary>
        public DomainDeltaApplyResult ApplyDelta(byte[] bytes)
        {
            return ApplyDelta(bytes, null);
        }

        /// <summary>
        /// Returns one outcome per delta and changes the store only on Applied or SessionReplaced.
        /// The optional validator sees the full candidate overlay before it is committed.
        /// </summary>
        internal DomainDeltaApplyResult ApplyDelta(
            byte[] bytes,
            Func<IList<OverlayRecord>, bool> candidateValidator)
        {
            LsrbReader reader;
            IList<LsrbDeltaOperation> operations;
            try
            {
                // The domain is not given to the reader here; it is compared against the stored
                // domain after the lock is taken.
                reader = new LsrbReader(bytes, LsrbMessageKind.Delta, null);
                operations = reader.ReadDeltaOperations();
            }
            catch (Exception ex)
            {
                // Only parse-related exceptions turn into Invalid; anything else is rethrown with
                // the store untouched.
                if (ex is LsrbFormatException || ex is OverflowException || ex is ArgumentException)
                    return DomainDeltaApplyResult.Invalid;
                throw;
            }

            lock (sync)
            {
                if (checkpoint == null || revision == 0uL)
                    return DomainDeltaApplyResult.SnapshotRequired;
                // A different epoch means the server lifetime changed, so the whole store is wiped
                // and the caller must install a fresh snapshot. This runs before the domain check,
                // so any delta with a new epoch resets the store.
                if (reader.SessionEpoch != sessionEpoch)
                {
                    ResetLocked();
                    return DomainDeltaApplyResult.SessionReplaced;
                }
                if ((byte)reader.DomainId != (byte)domain)
                    return DomainDeltaApplyResult.Invalid;
                // With revision 10, a delta at revision 10 or lower is a duplicate and is ignored;
                // base 10 to revision 12 applies, while base 9 to revision 11 leaves a gap and
                // asks for a snapshot.
                if (reader.Revision <= revision)
                    return DomainDeltaApplyResult.AlreadyApplied;
                if (reader.BaseRevision != revision)
                    return DomainDeltaApplyResult.SnapshotRequired;

                // Work happens on copies of the overlay, byte count, compaction count and stable
                // index, so any early return below leaves the committed state exactly as it was.
                var candidate = new Dictionary<string, OverlayEntry>(overlay, StringComparer.Ordinal);
                int candidateBytes = overlayBytes;
                long candidateCompacted = compactedRecordCount;
                StableState candidateStable = stableState == null ? null : stableState.Clone();
                var seenInDelta = new HashSet<string>(StringComparer.Ordinal);
                foreach (LsrbDeltaOperation operation in operations)
                {
                    string key;
                    try
                    {
                        // CreateStableKey throws for an empty payload key or an operation type
                        // with no section family; either makes the whole delta Invalid.
                        key = CreateStableKey(operation);
                    }
                    catch (LsrbFormatException)
                    {
                        return DomainDeltaApplyResult.Invalid;
                    }
                    // Two operations on the same key within one delta are rejected, since their
                    // relative effect would be ambiguous.
                    if (!seenInDelta.Add(key))
                        return DomainDeltaApplyResult.Invalid;
                    // The stable index rejects references to missing parents or removals of absent
                    // identities, for example a slot upsert for a rack the snapshot and earlier
                    // deltas never added.
                    if (candidateStable != null && !candidateStable.Apply(operation))
                        return DomainDeltaApplyResult.Invalid;
                    OverlayEntry removed;
                    // Replacing an existing key subtracts the old record's length and counts one
                    // compacted record. An old 40-byte record replaced by a 48-byte one raises
                    // candidateBytes by 8 in total.
                    if (candidate.TryGetValue(key, out removed))
                    {
                        if (removed.Record != null)
                            candidateBytes -= removed.Record.Length;
                        candidateCompacted++;
                    }

                    // Removals become tombstones with no Record, so the key still shadows the
                    // snapshot's entry for that target.
                    var removal = IsRemoval(operation.Type);
                    var entry = new OverlayEntry
                    {
                        Type = operation.Type,
                        Flags = operation.Flags,
                        Tombstone = removal,
                        Record = removal ? null : operation.PayloadRecord,
                        Reader = operation.PayloadReader,
                        RecordOffset = operation.PayloadRecordOffset,
                        SectionId = operation.PayloadSectionId != 0
                            ? operation.PayloadSectionId
                            : SectionForOperation(operation.Type),
                        Target = operation.Target,
                        AuxiliaryId = operation.AuxiliaryId,
                        StableTargetKey = operation.PayloadTargetKey,
                        PayloadRecordIndex = operation.PayloadRecordIndex,
                        Revision = reader.Revision
                    };
                    // A non-removal operation must carry a payload record; without one there is
                    // nothing to overlay.
                    if (!removal && entry.Record == null)
                        return DomainDeltaApplyResult.Invalid;
                    if (entry.Record != null)
                        candidateBytes = checked(candidateBytes + entry.Record.Length);
                    candidate[key] = entry;
                    // Limits are checked after each operation, so an oversized delta stops at the
                    // first operation that crosses a cap.
                    if (candidate.Count > MaximumOverlayRecords
                        || candidateBytes > MaximumOverlayBytes)
                    {
                        return DomainDeltaApplyResult.SnapshotRequired;
                    }
                }
                // The validator gets the candidate entries already sorted; a false result or any
                // exception it throws rejects the delta without committing.
                if (candidateValidator != null)
                {
                    try
                    {
                        if (!candidateValidator(CreateOverlayRecords(candidate)))
                            return DomainDeltaApplyResult.Invalid;
                    }
                    catch
                    {
                        return DomainDeltaApplyResult.Invalid;
                    }
                }

                // Commit point: all candidate values replace the stored ones together, still under
                // the lock.
                overlay = candidate;
                overlayBytes = candidateBytes;
                stableState = candidateStable;
                compactedRecordCount = candidateCompacted;
                revision = reader.Revision;
                return DomainDeltaApplyResult.Applied;
            }
        }

        /// <summary>
        /// Looks up only numeric-keyed entries, so operations keyed by a payload string target are
        /// never found here. The section id must be the same one used when the key was built. A hit
        /// on a removal returns true with tombstone set and a null record.
        /// </summary>
        public bool TryGetOverlayRecord(
            ushort sectionId,
            ulong target,
            out byte[] record,
            out bool tombstone,
            ulong auxiliaryId = 0)
        {
            lock (sync)
            {
                OverlayEntry entry;
                if (!overlay.TryGetValue(NumericKey(sectionId, target, auxiliaryId), out entry))
                {
                    record = null;
                    tombstone = false;
                    return false;
                }
                record = entry.Record;
                tombstone = entry.Tombstone;
                return true;
            }
        }

        /// <summary>
        /// Clears the store under the lock; afterwards deltas return SnapshotRequired until a
        /// snapshot is installed.
        /// </summary>
        public void Reset()
        {
            lock (sync)
            {
                ResetLocked();
            }
        }

        /// <summary>
        /// Returns a new list built under the lock; the records still share their LsrbReader
        /// objects with the overlay.
        /// </summary>
        internal IList<OverlayRecord> GetOverlayRecords()
        {
            lock (sync)
                return CreateOverlayRecords(overlay);
        }

        /// <summary>
        /// Copy of an overlay entry handed to callers and validators. It carries no Record array,
        /// so payload bytes are reached through Reader and RecordOffset.
        /// </summary>
        internal sealed class OverlayRecord
        {
            public LsrbDeltaOperationType Type { get; set; }
            public LsrbDeltaOperationFlags Flags { get; set; }
            public bool Tombstone { get; set; }
            public LsrbReader Reader { get; set; }
            public int RecordOffset { get; set; }
            public ushort SectionId { get; set; }
            public ulong Target { get; set; }
            public ulong AuxiliaryId { get; set; }
            public string StableTargetKey { get; set; }
            public uint PayloadRecordIndex { get; set; }
            public ulong Revision { get; set; }
        }

        /// <summary>
        /// Copies entries into new records and orders them by section id, then revision. List.Sort
        /// is not stable, so entries with the same section and revision keep no guaranteed order.
        /// </summary>
        private static IList<OverlayRecord> CreateOverlayRecords(
            Dictionary<string, OverlayEntry> source)
        {
            var result = new List<OverlayRecord>(source.Count);
            foreach (OverlayEntry entry in source.Values)
            {
                result.Add(new OverlayRecord
                {
                    Type = entry.Type,
                    Flags = entry.Flags,
                    Tombstone = entry.Tombstone,
                    Reader = entry.Reader,
                    RecordOffset = entry.RecordOffset,
                    SectionId = entry.SectionId,
                    Target = entry.Target,
                    AuxiliaryId = entry.AuxiliaryId,
                    StableTargetKey = entry.StableTargetKey,
                    PayloadRecordIndex = entry.PayloadRecordIndex,
                    Revision = entry.Revision
                });
            }
            result.Sort((left, right) =>
            {
                int byFamily = left.SectionId.CompareTo(right.SectionId);
                return byFamily != 0 ? byFamily : left.Revision.CompareTo(right.Revision);
            });
            return result;
        }

        /// <summary>
        /// Builds the overlay key. Payload string targets use ":s:" and numeric targets use ":n:",
        /// so the two forms cannot collide. The string form uses PayloadSectionId as given, with no
        /// fallback when it is zero.
        /// </summary>
        private static string CreateStableKey(LsrbDeltaOperation operation)
        {
            if ((operation.Flags & LsrbDeltaOperationFlags.TargetKeyInPayload) != 0)
            {
                if (String.IsNullOrEmpty(operation.PayloadTargetKey))
                    throw new LsrbFormatException("LSRB Delta payload target key is empty.");
                return operation.PayloadSectionId.ToString("X4")
                    + ":s:" + operation.PayloadTargetKey
                    + ":a:" + operation.AuxiliaryId.ToString("X16");
            }
            return NumericKey(
                operation.PayloadSectionId != 0
                    ? operation.PayloadSectionId
                    : SectionForOperation(operation.Type),
                operation.Target,
                operation.AuxiliaryId);
        }

        /// <summary>
        /// Fixed-width hex makes each triple give one distinct key; section 0x12, target 5 and aux
        /// 0 give "0012:n:0000000000000005:a:0000000000000000".
        /// </summary>
        private static string NumericKey(ushort sectionId, ulong target, ulong auxiliaryId)
        {
            return sectionId.ToString("X4")
                + ":n:" + target.ToString("X16")
                + ":a:" + auxiliaryId.ToString("X16");
        }

        /// <summary>
        /// Adds up the record counts of every section the domain's snapshot can hold, with a
        /// missing section counting zero. An unknown domain throws ArgumentOutOfRangeException.
        /// </summary>
        private static int CountCheckpointRecords(StateDomain expectedDomain, LsrbReader reader)
        {
            int count = 0;
            if (expectedDomain == StateDomain.Rack)
            {
                count += CountSection(reader, LsrbProtocol.RackMeta, LsrbStride.RackMeta);
                count += CountSection(reader, LsrbProtocol.RackRecord, LsrbStride.RackRecord);
                count += CountSection(reader, LsrbProtocol.SlotLayoutRecord, LsrbStride.SlotLayoutRecord);
                count += CountSection(reader, LsrbProtocol.SlotRecord, LsrbStride.SlotRecord);
                count += CountSection(reader, LsrbProtocol.ParameterOverrideRecord, LsrbStride.ParameterOverrideRecord);
            }
            else if (expectedDomain == StateDomain.Routing)
            {
                count += CountSection(reader, LsrbProtocol.RoutingMeta, LsrbStride.RoutingMeta);
                count += CountSection(reader, LsrbProtocol.InputRouteRecord, LsrbStride.InputRouteRecord);
                count += CountSection(reader, LsrbProtocol.OutputRouteRecord, LsrbStride.OutputRouteRecord);
            }
            else if (expectedDomain == StateDomain.Plugin)
            {
                count += CountSection(reader, LsrbProtocol.PluginMeta, LsrbStride.PluginMeta);
                count += CountSection(reader, LsrbProtocol.PluginCatalogRecord, LsrbStride.PluginCatalogRecord);
                count += CountSection(reader, LsrbProtocol.SearchFolderRecord, LsrbStride.SearchFolderRecord);
                count += CountSection(reader, LsrbProtocol.IsolationHostRecord, LsrbStride.IsolationHostRecord);
            }
            else if (expectedDomain == StateDomain.Playback)
            {
                count += CountSection(reader, LsrbProtocol.PlaybackMeta, LsrbStride.PlaybackMeta);
                count += CountSection(reader, LsrbProtocol.RingLaneRecord, LsrbStride.RingLaneRecord);
                count += CountSection(reader, LsrbProtocol.VirtualInputRecord, LsrbStride.VirtualInputRecord);
                count += CountSection(reader, LsrbProtocol.PlaylistRecord, LsrbStride.PlaylistRecord);
                count += CountSection(reader, LsrbProtocol.ItemRecord, LsrbStride.ItemRecord);
                count += CountSection(reader, LsrbProtocol.WaveformRecord, LsrbStride.WaveformRecord);
            }
            else if (expectedDomain == StateDomain.Core)
            {
                count += CountSection(reader, LsrbProtocol.CoreIdentityRecord, LsrbStride.CoreIdentityRecord);
                count += CountSection(reader, LsrbProtocol.StartupLicenseRecord, LsrbStride.StartupLicenseRecord);
                count += CountSection(reader, LsrbProtocol.AudioStatusRecord, LsrbStride.AudioStatusRecord);
                count += CountSection(reader, LsrbProtocol.AsioStateRecord, LsrbStride.AsioStateRecord);
                count += CountSection(reader, LsrbProtocol.RecordStateRecord, LsrbStride.RecordStateRecord);
                count += CountSection(reader, LsrbProtocol.RuntimeMetaRecord, LsrbStride.RuntimeMetaRecord);
                count += CountSection(reader, LsrbProtocol.SettingsRecord, LsrbStride.SettingsRecord);
                count += CountSection(reader, LsrbProtocol.ConsoleTransitionRecord, LsrbStride.ConsoleTransitionRecord);
                count += CountSection(reader, LsrbProtocol.RecentConsoleRecord, LsrbStride.RecentConsoleRecord);
            }
            else
            {
                throw new ArgumentOutOfRangeException("expectedDomain");
            }
            return count;
        }

        /// <summary>
        /// Absent sections return null from OptionalSection and count as zero records.
        /// </summary>
        private static int CountSection(LsrbReader reader, ushort sectionId, ushort stride)
        {
            LsrbSection section = reader.OptionalSection(sectionId, stride);
            return section == null ? 0 : section.RecordCount;
        }

        /// <summary>
        /// Only these types make tombstones; Replace operations and RingLaneUpsert always carry a
        /// payload.
        /// </summary>
        private static bool IsRemoval(LsrbDeltaOperationType type)
        {
            switch (type)
            {
                case LsrbDeltaOperationType.RackRemove:
                case LsrbDeltaOperationType.SlotLayoutRemove:
                case LsrbDeltaOperationType.SlotRemove:
                case LsrbDeltaOperationType.ParameterOverrideRemove:
                case LsrbDeltaOperationType.InputRouteRemove:
                case LsrbDeltaOperationType.OutputRouteRemove:
                case LsrbDeltaOperationType.PluginCatalogRemove:
                case LsrbDeltaOperationType.SearchFolderRemove:
                case LsrbDeltaOperationType.IsolationHostRemove:
                case LsrbDeltaOperationType.VirtualInputRemove:
                case LsrbDeltaOperationType.PlaylistRemove:
                case LsrbDeltaOperationType.ItemRemove:
                case LsrbDeltaOperationType.WaveformRemove:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps an operation type to its section when the payload names none. Types without a
        /// family throw, which ApplyDelta turns into Invalid.
        /// </summary>
        private static ushort SectionForOperation(LsrbDeltaOperationType type)
        {
            switch (type)
            {
                case LsrbDeltaOperationType.RackMetaReplace: return LsrbProtocol.RackMeta;
                case LsrbDeltaOperationType.RackUpsert:
                case LsrbDeltaOperationType.RackRemove: return LsrbProtocol.RackRecord;
                case LsrbDeltaOperationType.SlotLayoutUpsert:
                case LsrbDeltaOperationType.SlotLayoutRemove: return LsrbProtocol.SlotLayoutRecord;
                case LsrbDeltaOperationType.SlotUpsert:
                case LsrbDeltaOperationType.SlotRemove: return LsrbProtocol.SlotRecord;
                case LsrbDeltaOperationType.ParameterOverrideUpsert:
                case LsrbDeltaOperationType.ParameterOverrideRemove: return LsrbProtocol.ParameterOverrideRecord;
                case LsrbDeltaOperationType.RoutingMetaReplace: return LsrbProtocol.RoutingMeta;
                case LsrbDeltaOperationType.InputRouteUpsert:
                case LsrbDeltaOperationType.InputRouteRemove: return LsrbProtocol.InputRouteRecord;
                case LsrbDeltaOperationType.OutputRouteUpsert:
                case LsrbDeltaOperationType.OutputRouteRemove: return LsrbProtocol.OutputRouteRecord;
                case LsrbDeltaOperationType.PluginMetaReplace: return LsrbProtocol.PluginMeta;
                case LsrbDeltaOperationType.PluginCatalogUpsert:
                case LsrbDeltaOperationType.PluginCatalogRemove: return LsrbProtocol.PluginCatalogRecord;
                case LsrbDeltaOperationType.SearchFolderUpsert:
                case LsrbDeltaOperationType.SearchFolderRemove: return LsrbProtocol.SearchFolderRecord;
                case LsrbDeltaOperationType.IsolationHostUpsert:
                case LsrbDeltaOperationType.IsolationHostRemove: return LsrbProtocol.IsolationHostRecord;
                case LsrbDeltaOperationType.PlaybackMetaReplace: return LsrbProtocol.PlaybackMeta;
                case LsrbDeltaOperationType.RingLaneUpsert: return LsrbProtocol.RingLaneRecord;
                case LsrbDeltaOperationType.VirtualInputUpsert:
                case LsrbDeltaOperationType.VirtualInputRemove: return LsrbProtocol.VirtualInputRecord;
                case LsrbDeltaOperationType.PlaylistUpsert:
                case LsrbDeltaOperationType.PlaylistRemove: return LsrbProtocol.PlaylistRecord;
                case LsrbDeltaOperationType.ItemUpsert:
                case LsrbDeltaOperationType.ItemRemove: return LsrbProtocol.ItemRecord;
                case LsrbDeltaOperationType.WaveformUpsert:
                case LsrbDeltaOperationType.WaveformRemove: return LsrbProtocol.WaveformRecord;
                case LsrbDeltaOperationType.CoreIdentityReplace: return LsrbProtocol.CoreIdentityRecord;
                case LsrbDeltaOperationType.StartupLicenseReplace: return LsrbProtocol.StartupLicenseRecord;
                case LsrbDeltaOperationType.AudioStatusReplace: return LsrbProtocol.AudioStatusRecord;
                case LsrbDeltaOperationType.AsioStateReplace: return LsrbProtocol.AsioStateRecord;
                case LsrbDeltaOperationType.RecordStateReplace: return LsrbProtocol.RecordStateRecord;
                case LsrbDeltaOperationType.RuntimeReplace: return LsrbProtocol.RuntimeMetaRecord;
                case LsrbDeltaOperationType.SettingsReplace: return LsrbProtocol.SettingsRecord;
                case LsrbDeltaOperationType.ConsoleTransitionReplace: return LsrbProtocol.ConsoleTransitionRecord;
                case LsrbDeltaOperationType.RecentConsoleReplace: return LsrbProtocol.RecentConsoleRecord;
                default: throw new LsrbFormatException("LSRB Delta operation has no stable section family.");
            }
        }

        /// <summary>
        /// Index of the identities that exist after the snapshot and applied deltas, used only to
        /// reject operations whose parent is missing or whose removal target is absent. Only the
        /// Rack and Playback domains fill it.
        /// </summary>
        private sealed class StableState
        {
            private readonly HashSet<ulong> racks = new HashSet<ulong>();
            private readonly HashSet<ulong> slots = new HashSet<ulong>();
            private readonly HashSet<string> layouts = new HashSet<string>(StringComparer.Ordinal);
            private readonly HashSet<string> parameters = new HashSet<string>(StringComparer.Ordinal);
            private readonly HashSet<string> playlists = new HashSet<string>(StringComparer.Ordinal);
            private readonly HashSet<string> items = new HashSet<string>(StringComparer.Ordinal);

            /// <summary>
            /// Copies each set into a fresh instance; the elements are ulongs and strings, so
            /// changes to the clone never reach the source.
            /// </summary>
            public StableState Clone()
            {
                return new StableState(this);
            }

            /// <summary>
            /// Reads the identity columns straight from the snapshot records. Any read or format
            /// failure propagates to InstallCheckpoint, which then rejects the snapshot.
            /// </summary>
            public static StableState FromCheckpoint(StateDomain domain, LsrbReader reader)
            {
                var state = new StableState();
                if (domain == StateDomain.Rack)
                {
                    LsrbSection rack = reader.OptionalSection(LsrbProtocol.RackRecord, LsrbStride.RackRecord);
                    LsrbSection layout = reader.OptionalSection(LsrbProtocol.SlotLayoutRecord, LsrbStride.SlotLayoutRecord);
                    LsrbSection slot = reader.OptionalSection(LsrbProtocol.SlotRecord, LsrbStride.SlotRecord);
                    LsrbSection parameter = reader.OptionalSection(LsrbProtocol.ParameterOverrideRecord, LsrbStride.ParameterOverrideRecord);
                    AddRackCheckpoint(state, reader, rack, layout, slot, parameter);
                }
                else if (domain == StateDomain.Playback)
                {
                    LsrbSection playlist = reader.OptionalSection(LsrbProtocol.PlaylistRecord, LsrbStride.PlaylistRecord);
                    LsrbSection item = reader.OptionalSection(LsrbProtocol.ItemRecord, LsrbStride.ItemRecord);
                    AddPlaybackCheckpoint(state, reader, playlist, item);
                }
                return state;
            }

            private StableState()
            {
            }

            private StableState(StableState source)
            {
                racks.UnionWith(source.racks);
                slots.UnionWith(source.slots);
                layouts.UnionWith(source.layouts);
                parameters.UnionWith(source.parameters);
                playlists.UnionWith(source.playlists);
                items.UnionWith(source.items);
            }

            /// <summary>
            /// Returns false to reject the operation. ScalarOnly upserts must find the target
            /// already present, and removals must find it present. Types not listed here pass
            /// unchecked.
            /// </summary>
            public bool Apply(LsrbDeltaOperation operation)
            {
                switch (operation.Type)
                {
                    case LsrbDeltaOperationType.RackUpsert:
                        if (HasFlag(operation.Flags, LsrbDeltaOperationFlags.ScalarOnly)
                            && !racks.Contains(operation.Target))
                        {
                            return false;
                        }
                        racks.Add(operation.Target);
                        return true;
                    case LsrbDeltaOperationType.RackRemove:
                        return racks.Remove(operation.Target);
                    case LsrbDeltaOperationType.SlotLayoutUpsert:
                        // For layouts the rack id travels in AuxiliaryId and the layout id in
                        // Target; the composite is built in that order to match the checkpoint
                        // reader.
                        if (!racks.Contains(operation.AuxiliaryId))
                            return false;
                        layouts.Add(Composite(operation.AuxiliaryId, operation.Target));
                        return true;
                    case LsrbDeltaOperationType.SlotLayoutRemove:
                        return layouts.Remove(Composite(operation.AuxiliaryId, operation.Target));
                    case LsrbDeltaOperationType.SlotUpsert:
                        if (!racks.Contains(operation.AuxiliaryId))
                            return false;
                        if (HasFlag(operation.Flags, LsrbDeltaOperationFlags.ScalarOnly)
                            && !slots.Contains(operation.Target))
                        {
                            return false;
                        }
                        slots.Add(operation.Target);
                        return true;
                    case LsrbDeltaOperationType.SlotRemove:
                        return slots.Remove(operation.Target);
                    case LsrbDeltaOperationType.ParameterOverrideUpsert:
                        // Parameter overrides hang off a slot: Target is the slot id and
                        // AuxiliaryId is the parameter id.
                        if (!slots.Contains(operation.Target))
                            return false;
                        parameters.Add(Composite(operation.Target, operation.AuxiliaryId));
                        return true;
                    case LsrbDeltaOperationType.ParameterOverrideRemove:
                        return parameters.Remove(Composite(operation.Target, operation.AuxiliaryId));
                    case LsrbDeltaOperationType.PlaylistUpsert:
                        if (String.IsNullOrEmpty(operation.PayloadTargetKey))
                            return false;
                        playlists.Add(operation.PayloadTargetKey);
                        return true;
                    case LsrbDeltaOperationType.PlaylistRemove:
                        return !String.IsNullOrEmpty(operation.PayloadTargetKey)
                            && playlists.Remove(operation.PayloadTargetKey);
                    case LsrbDeltaOperationType.ItemUpsert:
                        return ApplyItem(operation, false);
                    case LsrbDeltaOperationType.ItemRemove:
                        return ApplyItem(operation, true);
                    default:
                        return true;
                }
            }

            private bool ApplyItem(LsrbDeltaOperation operation, bool removal)
            {
                string key = operation.PayloadTargetKey;
                int separator = String.IsNullOrEmpty(key) ? -1 : key.IndexOf('\u001F');
                if (separator <= 0 || separator == key.Length - 1)
                    return false;
                string playlistKey = key.Substring(0, separator);
                if (!playlists.Contains(playlistKey))
                    return false;
                // Upserts succeed whether the item is new or already present; only removals
                // require the item to exist.
                if (!removal)
                    return items.Add(key) || items.Contains(key);
                return items.Remove(key);
            }

            /// <summary>
            /// Fills rack, layout, slot and parameter identities from fixed offsets in each record,
            /// using the same composite orderings that Apply uses.
            /// </summary>
            private static void AddRackCheckpoint(
                StableState target,
                LsrbReader reader,
                LsrbSection rackSection,
                LsrbSection layoutSection,
                LsrbSection slotSection,
                LsrbSection parameterSection)
            {
                if (rackSection != null)
                {
                    for (int index = 0; index < rackSection.RecordCount; index++)
                        target.racks.Add(reader.ReadUInt64(reader.RecordOffset(rackSection, index)));
                }
                if (layoutSection != null)
                {
                    for (int index = 0; index < layoutSection.RecordCount; index++)
                    {
                        int offset = reader.RecordOffset(layoutSection, index);
                        // The layout record holds the rack id at offset 0 and the layout id at
                        // offset 8, giving the same composite that SlotLayoutUpsert builds from
                        // AuxiliaryId and Target.
                        target.layouts.Add(Composite(reader.ReadUInt64(offset), reader.ReadUInt32(offset + 8)));
                    }
                }
                if (slotSection != null)
                {
                    for (int index = 0; index < slotSection.RecordCount; index++)
                    {
                        int offset = reader.RecordOffset(slotSection, index);
                        target.slots.Add(reader.ReadUInt64(offset + 8));
                    }
                }
                if (parameterSection != null)
                {
                    for (int index = 0; index < parameterSection.RecordCount; index++)
                    {
                        int offset = reader.RecordOffset(parameterSection, index);
                        // The slot id at offset 8 and the parameter id at offset 16 form the
                        // composite that ParameterOverrideUpsert builds from Target and
                        // AuxiliaryId.
                        target.parameters.Add(Composite(reader.ReadUInt64(offset + 8), reader.ReadUInt32(offset + 16)));
                    }
                }
            }

            /// <summary>
            /// Playlists are read first into an array indexed by record position, because item
            /// records name their parent by that index. If the snapshot has no playlist section,
            /// any item records are not read.
            /// </summary>
            private static void AddPlaybackCheckpoint(
                StableState target,
                LsrbReader reader,
                LsrbSection playlistSection,
                LsrbSection itemSection)
            {
                if (playlistSection == null)
                    return;
                string[] playlistByIndex = new string[playlistSection.RecordCount];
                for (int index = 0; index < playlistSection.RecordCount; index++)
                {
                    int offset = reader.RecordOffset(playlistSection, index);
                    // The uint32 at offset 8 is passed to ReadString to get the playlist's key
                    // string.
                    string key = reader.ReadString(reader.ReadUInt32(offset + 8));
                    playlistByIndex[index] = key;
                    target.playlists.Add(key);
                }
                if (itemSection == null)
                    return;
                for (int index = 0; index < itemSection.RecordCount; index++)
                {
                    int offset = reader.RecordOffset(itemSection, index);
                    // checked makes an index above int.MaxValue throw OverflowException, and any
                    // index outside the playlist array throws a format error; InstallCheckpoint
                    // treats both as a rejected snapshot.
                    int playlistIndex = checked((int)reader.ReadUInt32(offset));
                    if (playlistIndex < 0 || playlistIndex >= playlistByIndex.Length)
                        throw new LsrbFormatException("Playback checkpoint item parent is invalid.");
                    string itemId = reader.ReadString(reader.ReadUInt32(offset + 32));
                    // Item ids are read from the string reference at offset 32 and joined with the
                    // parent key as in ApplyItem.
                    target.items.Add(playlistByIndex[playlistIndex] + "\u001F" + itemId);
                }
            }

            /// <summary>
            /// Fixed-width hex on both halves keeps every pair distinct, so a colon in the middle
            /// is enough to join them.
            /// </summary>
            private static string Composite(ulong left, ulong right)
            {
                return left.ToString("X16") + ":" + right.ToString("X16");
            }

            /// <summary>
            /// True only when every bit of expected is set in value.
            /// </summary>
            private static bool HasFlag(LsrbDeltaOperationFlags value, LsrbDeltaOperationFlags expected)
            {
                return (value & expected) == expected;
            }
        }

        /// <summary>
        /// Mutable record of the newest operation for one key. Record is kept for byte accounting
        /// and TryGetOverlayRecord, and Reader keeps the delta buffer that RecordOffset points
        /// into.
        /// </summary>
        private sealed class OverlayEntry
        {
            public LsrbDeltaOperationType Type;
            public LsrbDeltaOperationFlags Flags;
            public bool Tombstone;
            public byte[] Record;
            public LsrbReader Reader;
            public int RecordOffset;
            public ushort SectionId;
            public ulong Target;
            public ulong AuxiliaryId;
            public string StableTargetKey;
            public uint PayloadRecordIndex;
            public ulong Revision;
        }

        /// <summary>
        /// Callers must already hold sync. Zeroing revision is what makes ApplyDelta answer
        /// SnapshotRequired until the next InstallCheckpoint.
        /// </summary>
        private void ResetLocked()
        {
            domain = 0;
            sessionEpoch = 0;
            revision = 0;
            checkpointRevision = 0;
            checkpoint = null;
            checkpointRecordCount = 0;
            overlay = new Dictionary<string, OverlayEntry>(StringComparer.Ordinal);
            overlayBytes = 0;
            stableState = null;
            compactedRecordCount = 0;
        }
    }
}
