/*
 * Decodes binary LSRB state snapshots into the tray's DTOs and keeps one live copy of each state
 * domain. TrayLsrbStateDecoder turns a published snapshot into an envelope carrying its revision
 * and session epoch. TrayDomainStateStore installs that envelope as a checkpoint. For each delta,
 * the store gets overlay records from its DomainDeltaStore, and a TrayDeltaProjection Compose
 * method lays them over a copy of the checkpoint to produce the current data. TrayStateEventStream
 * runs a background WebSocket loop that subscribes with a cursor of known revisions and passes
 * hello, delta and snapshot-required messages to callbacks supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using LiveSoundRack.StateProtocol;
using LiveSoundRack.Tray.State;

namespace LiveSoundRack.Tray.Services
{
    /// <summary>
    /// Each decoder builds an LsrbReader for the snapshot kind and one domain, refuses an
    /// unpublished snapshot, and then reads record 0 of every section it needs. Any exception from
    /// the reader reaches the caller, and TrayDomainStateStore.InstallCheckpoint turns it into a
    /// false result.
    /// </summary>
    internal static class TrayLsrbStateDecoder
    {
        public static TrayLsrbEnvelope<TrayCoreStateDto> DecodeCore(byte[] bytes)
        {
            var reader = new LsrbReader(bytes, LsrbMessageKind.Snapshot, LsrbDomainId.Core);
            RequirePublished(reader);
            // All six record offsets are resolved before any field is read. Only the first record
            // of each section counts.
            var coreOffset = reader.RecordOffset(reader.RequireSection(LsrbProtocol.CoreIdentityRecord, LsrbStride.CoreIdentityRecord), 0);
            var licenseOffset = reader.RecordOffset(reader.RequireSection(LsrbProtocol.StartupLicenseRecord, LsrbStride.StartupLicenseRecord), 0);
            var audioOffset = reader.RecordOffset(reader.RequireSection(LsrbProtocol.AudioStatusRecord, LsrbStride.AudioStatusRecord), 0);
            var asioOffset = reader.RecordOffset(reader.RequireSection(LsrbProtocol.AsioStateRecord, LsrbStride.AsioStateRecord), 0);
            var recordOffset = reader.RecordOffset(reader.RequireSection(LsrbProtocol.RecordStateRecord, LsrbStride.RecordStateRecord), 0);
            var settingsOffset = reader.RecordOffset(reader.RequireSection(LsrbProtocol.SettingsRecord, LsrbStride.SettingsRecord), 0);
            // ProcessId uses a checked cast, so a stored value above int.MaxValue throws
            // OverflowException instead of wrapping to a negative number. SessionId is a string
            // reference at byte 12 of the identity record. Settings come from the ASIO record, and
            // its plugin fields stay at their defaults until ComposeTrayState fills them.
            var core = new TrayCoreStateDto
            {
                ProcessId = checked((int)reader.ReadUInt32(coreOffset)),
                SessionId = reader.ReadString(reader.ReadUInt32(coreOffset + 12)),
                License = TrayDeltaProjection.ReadLicense(reader, licenseOffset),
                AudioStatus = TrayDeltaProjection.ReadAudio(reader, audioOffset),
                Record = TrayDeltaProjection.ReadRecord(reader, recordOffset),
                Settings = TrayDeltaProjection.ReadAsio(reader, asioOffset)
            };
            // The settings record is read and then discarded. This still makes a short or
            // truncated settings record fail the decode.
            reader.ReadUInt64(settingsOffset);
            return Envelope(reader, core);
        }

        /// <summary>
        /// Follows the same pattern for the playback domain: only the PlaybackMeta section is
        /// required, and its first record supplies the two playback flags.
        /// </summary>
        public static TrayLsrbEnvelope<PlaybackStatusDto> DecodePlayback(byte[] bytes)
        {
            var reader = new LsrbReader(bytes, LsrbMessageKind.Snapshot, LsrbDomainId.Playback);
            RequirePublished(reader);
            var offset = reader.RecordOffset(reader.RequireSection(LsrbProtocol.PlaybackMeta, LsrbStride.PlaybackMeta), 0);
            return Envelope(reader, TrayDeltaProjection.ReadPlayback(reader, offset));
        }

        /// <summary>
        /// For the plugin domain, only PluginMeta is required, and its first record supplies the
        /// Waves warmup and prewarm fields.
        /// </summary>
        public static TrayLsrbEnvelope<PluginTrayStateDto> DecodePlugin(byte[] bytes)
        {
            var reader = new LsrbReader(bytes, LsrbMessageKind.Snapshot, LsrbDomainId.Plugin);
            RequirePublished(reader);
            var offset = reader.RecordOffset(reader.RequireSection(LsrbProtocol.PluginMeta, LsrbStride.PluginMeta), 0);
            return Envelope(reader, TrayDeltaProjection.ReadPlugin(reader, offset));
        }

        /// <summary>
        /// Revision and epoch come from the reader's header rather than from the decoded data, so
        /// every envelope carries the version of the snapshot it was read from.
        /// </summary>
        private static TrayLsrbEnvelope<T> Envelope<T>(LsrbReader reader, T data)
        {
            return new TrayLsrbEnvelope<T> { Revision = reader.Revision, SessionEpoch = reader.SessionEpoch, Data = data };
        }

        /// <summary>
        /// A zero in either field marks a snapshot that was never published. InstallCheckpoint and
        /// HasCheckpoint also treat zero as "no state".
        /// </summary>
        private static void RequirePublished(LsrbReader reader)
        {
            if (reader.Revision == 0 || reader.SessionEpoch == 0) throw new LsrbFormatException("Published state snapshot has no revision or session epoch.");
        }
    }

    /// <summary>
    /// Rebuilds a domain's current value from its checkpoint plus the overlay records of applied
    /// deltas. Each Compose method copies the checkpoint first, so the stored checkpoint object is
    /// not written to. Records are applied in list order, so when the same record is replaced
    /// twice, the later replacement wins.
    /// </summary>
    internal static class TrayDeltaProjection
    {
        public static TrayCoreStateDto ComposeCore(TrayCoreStateDto checkpoint, IList<DomainDeltaStore.OverlayRecord> records)
        {
            if (checkpoint == null) throw new ArgumentNullException("checkpoint");
            var core = CloneCore(checkpoint);
            // Record types not handled by the switch are skipped, and the fields they would touch
            // keep their checkpoint values.
            foreach (var record in records)
            {
                var reader = record.Reader;
                var offset = record.RecordOffset;
                switch (record.Type)
                {
                    // Uses the same layout as DecodeCore: the process id is at the start of the
                    // record and the session-id string reference is at byte 12.
                    case LsrbDeltaOperationType.CoreIdentityReplace:
                        core.ProcessId = checked((int)reader.ReadUInt32(offset));
                        core.SessionId = reader.ReadString(reader.ReadUInt32(offset + 12));
                        break;
                    case LsrbDeltaOperationType.StartupLicenseReplace:
                        core.License = ReadLicense(reader, offset);
                        break;
                    case LsrbDeltaOperationType.AudioStatusReplace:
                        core.AudioStatus = ReadAudio(reader, offset);
                        break;
                    case LsrbDeltaOperationType.AsioStateReplace:
                        core.Settings = ReadAsio(reader, offset);
                        break;
                    case LsrbDeltaOperationType.RecordStateReplace:
                        core.Record = ReadRecord(reader, offset);
                        break;
                }
            }
            return core;
        }

        public static PlaybackStatusDto ComposePlayback(PlaybackStatusDto checkpoint, IList<DomainDeltaStore.OverlayRecord> records)
        {
            if (checkpoint == null) throw new ArgumentNullException("checkpoint");
            // Playback holds only two flags, so building a new object is the whole copy. With no
            // PlaybackMetaReplace record, the result equals the checkpoint. With several, only the
            // last one read survives.
            var value = new PlaybackStatusDto { Playing = checkpoint.Playing, Paused = checkpoint.Paused };
            foreach (var record in records) if (record.Type == LsrbDeltaOperationType.PlaybackMetaReplace) value = ReadPlayback(record.Reader, record.RecordOffset);
            return value;
        }

        public static PluginTrayStateDto ComposePlugin(PluginTrayStateDto checkpoint, IList<DomainDeltaStore.OverlayRecord> records)
        {
            if (checkpoint == null) throw new ArgumentNullException("checkpoint");
            // The plugin record is replaced whole, never merged field by field, so a replace
            // overwrites every Waves field at once.
            var value = ClonePlugin(checkpoint);
            foreach (var record in records) if (record.Type == LsrbDeltaOperationType.PluginMetaReplace) value = ReadPlugin(record.Reader, record.RecordOffset);
            return value;
        }

        /// <summary>
        /// core must not be null, since CloneCore reads its members directly. playback and plugin
        /// may be null.
        /// </summary>
        public static TrayCoreStateDto ComposeTrayState(TrayCoreStateDto core, PlaybackStatusDto playback, PluginTrayStateDto plugin)
        {
            var value = CloneCore(core);
            // Playback is copied rather than shared, so the result does not alias the playback
            // store's object.
            value.Playback = playback == null ? null : new PlaybackStatusDto { Playing = playback.Playing, Paused = playback.Paused };
            // Settings is created when it is missing so the plugin fields have somewhere to go. A
            // null plugin leaves the Waves fields as the core settings already had them.
            if (value.Settings == null) value.Settings = new StatusLiteSettingsDto();
            if (plugin != null)
            {
                value.Settings.WavesWarmupRunning = plugin.WavesWarmupRunning;
                value.Settings.WavesWarmupMessage = plugin.WavesWarmupMessage;
                value.Settings.WavesLivePrewarmState = plugin.WavesLivePrewarmState;
                value.Settings.WavesLivePrewarmAttemptId = plugin.WavesLivePrewarmAttemptId;
                value.Settings.WavesLivePrewarmMarkerState = plugin.WavesLivePrewarmMarkerState;
                value.Settings.WavesLivePrewarmRestartCount = plugin.WavesLivePrewarmRestartCount;
                value.Settings.WavesLivePrewarmFailurePhase = plugin.WavesLivePrewarmFailurePhase;
                value.Settings.WavesLivePrewarmFailureReason = plugin.WavesLivePrewarmFailureReason;
            }
            return value;
        }

        /// <summary>
        /// Bit 0 of the leading 64-bit flags word is the licensed flag. The demo end time at byte 8
        /// passes through a checked cast, so a value above long.MaxValue throws OverflowException.
        /// </summary>
        internal static LicenseStatusDto ReadLicense(LsrbReader reader, int offset)
        {
            var flags = reader.ReadUInt64(offset);
            return new LicenseStatusDto { Licensed = Flag(flags, 0), DemoEndsAtUtcMs = checked((long)reader.ReadUInt64(offset + 8)) };
        }

        /// <summary>
        /// Bit 0 of the flags word is Running. State, Message and FailureCode are string references
        /// at bytes 28, 32 and 36, each resolved through ReadString.
        /// </summary>
        internal static AudioStatusDto ReadAudio(LsrbReader reader, int offset)
        {
            var flags = reader.ReadUInt64(offset);
            return new AudioStatusDto
            {
                Running = Flag(flags, 0),
                State = reader.ReadString(reader.ReadUInt32(offset + 28)),
                Message = reader.ReadString(reader.ReadUInt32(offset + 32)),
                FailureCode = reader.ReadString(reader.ReadUInt32(offset + 36))
            };
        }

        /// <summary>
        /// Record layout as read here: flags at byte 0 (bit 0 is the fallback flag), six 64-bit ids
        /// and generations at bytes 8 to 56, two doubles at 64 and 72, four 32-bit ints at 88 to
        /// 100, and six string references at 108 to 128. The initializer order does not follow byte
        /// order, so check offsets, not position, when adding a field.
        /// </summary>
        internal static StatusLiteSettingsDto ReadAsio(LsrbReader reader, int offset)
        {
            var flags = reader.ReadUInt64(offset);
            return new StatusLiteSettingsDto
            {
                AsioDeviceId = reader.ReadString(reader.ReadUInt32(offset + 108)),
                ActiveAsioDeviceId = reader.ReadString(reader.ReadUInt32(offset + 112)),
                AsioSelectionReason = reader.ReadString(reader.ReadUInt32(offset + 116)),
                AsioFallbackActive = Flag(flags, 0),
                AsioStartupFailurePhase = reader.ReadString(reader.ReadUInt32(offset + 120)),
                AsioStartupFailureCode = reader.ReadString(reader.ReadUInt32(offset + 124)),
                AsioStartupFailureReason = reader.ReadString(reader.ReadUInt32(offset + 128)),
                AsioRequestId = reader.ReadUInt64(offset + 8),
                AsioPlanId = reader.ReadUInt64(offset + 16),
                AsioCommittedRequestId = reader.ReadUInt64(offset + 24),
                AsioCommittedPlanId = reader.ReadUInt64(offset + 32),
                AsioRequestedSampleRate = reader.ReadDouble(offset + 64),
                AsioRequestedBufferSize = reader.ReadInt32(offset + 88),
                AsioNegotiatedSampleRate = reader.ReadDouble(offset + 72),
                AsioNegotiatedBufferSize = reader.ReadInt32(offset + 92),
                AsioNegotiatedInputChannels = reader.ReadInt32(offset + 96),
                AsioNegotiatedOutputChannels = reader.ReadInt32(offset + 100),
                AsioDeviceSessionGeneration = reader.ReadUInt64(offset + 40),
                AudioFormatActivationPlanId = reader.ReadUInt64(offset + 48),
                AsioGraphGeneration = reader.ReadUInt64(offset + 56)
            };
        }

        /// <summary>
        /// Only bit 2 of the flags word at byte 48 is read, and the rest of the record is ignored.
        /// </summary>
        internal static RecordStatusDto ReadRecord(LsrbReader reader, int offset)
        {
            return new RecordStatusDto { Recording = Flag(reader.ReadUInt64(offset + 48), 2) };
        }

        /// <summary>
        /// Bit 2 of the leading flags word is WavesWarmupRunning. The restart count is a 32-bit int
        /// at byte 44, and the text fields are string references between bytes 52 and 96.
        /// </summary>
        internal static PluginTrayStateDto ReadPlugin(LsrbReader reader, int offset)
        {
            var flags = reader.ReadUInt64(offset);
            return new PluginTrayStateDto
            {
                WavesWarmupRunning = Flag(flags, 2),
                WavesWarmupMessage = reader.ReadString(reader.ReadUInt32(offset + 52)),
                WavesLivePrewarmState = reader.ReadString(reader.ReadUInt32(offset + 72)),
                WavesLivePrewarmAttemptId = reader.ReadString(reader.ReadUInt32(offset + 76)),
                WavesLivePrewarmMarkerState = reader.ReadString(reader.ReadUInt32(offset + 88)),
                WavesLivePrewarmRestartCount = reader.ReadInt32(offset + 44),
                WavesLivePrewarmFailurePhase = reader.ReadString(reader.ReadUInt32(offset + 92)),
                WavesLivePrewarmFailureReason = reader.ReadString(reader.ReadUInt32(offset + 96))
            };
        }

        /// <summary>
        /// The flags word sits at byte 104 of the playback record. Bit 3 is Playing and bit 4 is
        /// Paused, read independently, so both can come back true.
        /// </summary>
        internal static PlaybackStatusDto ReadPlayback(LsrbReader reader, int offset)
        {
            var flags = reader.ReadUInt64(offset + 104);
            return new PlaybackStatusDto { Playing = Flag(flags, 3), Paused = Flag(flags, 4) };
        }

        /// <summary>
        /// Copies every nested DTO and keeps a null child null, so later composing never writes
        /// into the source object.
        /// </summary>
        private static TrayCoreStateDto CloneCore(TrayCoreStateDto source)
        {
            var value = new TrayCoreStateDto
            {
                ProcessId = source.ProcessId,
                SessionId = source.SessionId,
                License = source.License == null ? null : new LicenseStatusDto { Licensed = source.License.Licensed, DemoEndsAtUtcMs = source.License.DemoEndsAtUtcMs },
                AudioStatus = source.AudioStatus == null ? null : new AudioStatusDto { Running = source.AudioStatus.Running, FailureCode = source.AudioStatus.FailureCode, State = source.AudioStatus.State, Message = source.AudioStatus.Message },
                Record = source.Record == null ? null : new RecordStatusDto { Recording = source.Record.Recording },
                Playback = source.Playback == null ? null : new PlaybackStatusDto { Playing = source.Playback.Playing, Paused = source.Playback.Paused }
            };
            value.Settings = CloneSettings(source.Settings);
            return value;
        }

        /// <summary>
        /// Copies every settings field, including the Waves fields that ComposeTrayState
        /// overwrites, so writing to the copy leaves the source as it was. A null source stays
        /// null.
        /// </summary>
        private static StatusLiteSettingsDto CloneSettings(StatusLiteSettingsDto source)
        {
            if (source == null) return null;
            return new StatusLiteSettingsDto
            {
                AsioDeviceId = source.AsioDeviceId,
                ActiveAsioDeviceId = source.ActiveAsioDeviceId,
                AsioSelectionReason = source.AsioSelectionReason,
                AsioFallbackActive = source.AsioFallbackActive,
                AsioStartupFailurePhase = source.AsioStartupFailurePhase,
                AsioStartupFailureCode = source.AsioStartupFailureCode,
                AsioStartupFailureReason = source.AsioStartupFailureReason,
                AsioRequestId = source.AsioRequestId,
                AsioPlanId = source.AsioPlanId,
                AsioCommittedRequestId = source.AsioCommittedRequestId,
                AsioCommittedPlanId = source.AsioCommittedPlanId,
                AsioRequestedSampleRate = source.AsioRequestedSampleRate,
                AsioRequestedBufferSize = source.AsioRequestedBufferSize,
                AsioNegotiatedSampleRate = source.AsioNegotiatedSampleRate,
                AsioNegotiatedBufferSize = source.AsioNegotiatedBufferSize,
                AsioNegotiatedInputChannels = source.AsioNegotiatedInputChannels,
                AsioNegotiatedOutputChannels = source.AsioNegotiatedOutputChannels,
                AsioDeviceSessionGeneration = source.AsioDeviceSessionGeneration,
                AudioFormatActivationPlanId = source.AudioFormatActivationPlanId,
                AsioGraphGeneration = source.AsioGraphGeneration,
                WavesWarmupRunning = source.WavesWarmupRunning,
                WavesWarmupMessage = source.WavesWarmupMessage,
                WavesLivePrewarmState = source.WavesLivePrewarmState,
                WavesLivePrewarmAttemptId = source.WavesLivePrewarmAttemptId,
                WavesLivePrewarmMarkerState = source.WavesLivePrewarmMarkerState,
                WavesLivePrewarmRestartCount = source.WavesLivePrewarmRestartCount,
                WavesLivePrewarmFailurePhase = source.WavesLivePrewarmFailurePhase,
                WavesLivePrewarmFailureReason = source.WavesLivePrewarmFailureReason
            };
        }

        /// <summary>
        /// source must not be null. ComposePlugin checks its checkpoint before calling.
        /// </summary>
        private static PluginTrayStateDto ClonePlugin(PluginTrayStateDto source)
        {
            return new PluginTrayStateDto
            {
                WavesWarmupRunning = source.WavesWarmupRunning,
                WavesWarmupMessage = source.WavesWarmupMessage,
                WavesLivePrewarmState = source.WavesLivePrewarmState,
                WavesLivePrewarmAttemptId = source.WavesLivePrewarmAttemptId,
                WavesLivePrewarmMarkerState = source.WavesLivePrewarmMarkerState,
                WavesLivePrewarmRestartCount = source.WavesLivePrewarmRestartCount,
                WavesLivePrewarmFailurePhase = source.WavesLivePrewarmFailurePhase,
                WavesLivePrewarmFailureReason = source.WavesLivePrewarmFailureReason
            };
        }

        /// <summary>
        /// Tests one bit of a 64-bit word. For example, 0x18 has bits 3 and 4 set, so Flag(0x18, 3)
        /// and Flag(0x18, 4) are true and Flag(0x18, 2) is false.
        /// </summary>
        private static bool Flag(ulong value, int bit)
        {
            return (value & (1UL << bit)) != 0;
        }
    }

    /// <summary>
    /// Holds one domain's state. The DomainDeltaStore tracks revision, epoch and overlay records,
    /// checkpointData is the decoded base, and currentData is the checkpoint projected with the
    /// applied deltas. Every read and write takes sync, and every change to the data pulses it so
    /// waiting WaitForRevision callers check again.
    /// </summary>
    internal sealed class TrayDomainStateStore<T>
    {
        private readonly StateDomain domain;
        private readonly Func<byte[], TrayLsrbEnvelope<T>> checkpointDecoder;
        private readonly Func<T, IList<DomainDeltaStore.OverlayRecord>, T> projector;
        private readonly object sync = new object();
        private readonly DomainDeltaStore deltaStore = new DomainDeltaStore();
        /// <summary>
        /// ApplyDelta always projects from this value, never from currentData, together with the
        /// record list the delta store supplies.
        /// </summary>
        private T checkpointData;
        private T currentData;

        public TrayDomainStateStore(StateDomain domain, Func<byte[], TrayLsrbEnvelope<T>> checkpointDecoder, Func<T, IList<DomainDeltaStore.OverlayRecord>, T> projector)
        {
            this.domain = domain;
            this.checkpointDecoder = checkpointDecoder ?? throw new ArgumentNullException("checkpointDecoder");
            this.projector = projector ?? throw new ArgumentNullException("projector");
        }

        public StateDomain Domain { get { return domain; } }
        /// <summary>
        /// Each property reads under sync, so a single read reflects one consistent state of the
        /// delta store.
        /// </summary>
        public ulong Revision { get { lock (sync) return deltaStore.Revision; } }
        public ulong SessionEpoch { get { lock (sync) return deltaStore.SessionEpoch; } }
        public ulong CheckpointRevision { get { lock (sync) return deltaStore.CheckpointRevision; } }
        /// <summary>
        /// True only when the delta store has a non-zero revision and epoch and data has been set.
        /// After Reset or SessionReplaced, currentData is cleared and this reads false.
        /// </summary>
        public bool HasCheckpoint { get { lock (sync) return deltaStore.Revision != 0 && deltaStore.SessionEpoch != 0 && currentData != null; } }
        public bool NeedsCompaction { get { lock (sync) return deltaStore.NeedsCompaction; } }
        public T CurrentData { get { lock (sync) return currentData; } }

        /// <summary>
        /// Decoding happens before taking the lock, so a slow or failing decode does not block
        /// readers. Any decode exception, or an envelope with zero revision, zero epoch or no data,
        /// returns false.
        /// </summary>
        public bool InstallCheckpoint(byte[] bytes, bool force)
        {
            TrayLsrbEnvelope<T> envelope;
            try { envelope = checkpointDecoder(bytes); }
            catch { return false; }
            if (envelope == null || envelope.Revision == 0 || envelope.SessionEpoch == 0 || envelope.Data == null) return false;
            lock (sync)
            {
                // The displayed revision is captured first because a forced Reset clears it.
                var displayedRevision = deltaStore.Revision;
                if (force) deltaStore.Reset();
                // When the delta store refuses the checkpoint, the method returns false. In the
                // forced case, the store has already been reset by then while the data fields keep
                // their earlier values.
                if (!deltaStore.InstallCheckpoint(domain, bytes)) return false;
                // Without force, a checkpoint older than the displayed revision still goes into
                // the delta store, but both data fields stay unchanged, no pulse is sent, and true
                // is returned. For example, with revision 40 displayed, a checkpoint at 35 keeps
                // the revision 40 view.
                if (!force && envelope.Revision < displayedRevision) return true;
                checkpointData = envelope.Data;
                currentData = envelope.Data;
                Monitor.PulseAll(sync);
                return true;
            }
        }

        public DomainDeltaApplyResult ApplyDelta(byte[] bytes)
        {
            lock (sync)
            {
                T candidate = default(T);
                // The projector runs inside the delta store's callback while sync is held. The
                // callback reports whether projection produced a value, and candidate holds that
                // value until the result is known.
                var result = deltaStore.ApplyDelta(bytes, delegate(IList<DomainDeltaStore.OverlayRecord> records)
                {
                    candidate = projector(checkpointData, records);
                    return candidate != null;
                });
                // SessionReplaced drops both the checkpoint and the current data, so HasCheckpoint
                // turns false until a new checkpoint is installed.
                if (result == DomainDeltaApplyResult.SessionReplaced)
                {
                    checkpointData = default(T);
                    currentData = default(T);
                    Monitor.PulseAll(sync);
                    return result;
                }
                // Any other result that is not Applied leaves both data fields as they were and
                // sends no pulse.
                if (result != DomainDeltaApplyResult.Applied) return result;
                currentData = candidate;
                Monitor.PulseAll(sync);
                return result;
            }
        }

        /// <summary>
        /// Blocks until the delta store's revision reaches targetRevision or the timeout runs out.
        /// Each pulse wakes it to check again. The remaining time is recomputed every pass: with a
        /// 500 ms timeout and 320 ms elapsed, it waits at most 180 ms more. A zero or negative
        /// timeout returns false unless the target is already reached.
        /// </summary>
        public bool WaitForRevision(ulong targetRevision, int timeoutMilliseconds)
        {
            var watch = Stopwatch.StartNew();
            lock (sync)
            {
                while (deltaStore.Revision < targetRevision)
                {
                    // Elapsed time is clamped to int.MaxValue before the cast, so a very long wait
                    // cannot wrap into a negative value.
                    var remaining = timeoutMilliseconds - (int)Math.Min(int.MaxValue, watch.ElapsedMilliseconds);
                    if (remaining <= 0 || !Monitor.Wait(sync, remaining)) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Clears the delta store and both data fields together under the lock, then wakes all
        /// waiters so they see the new revision.
        /// </summary>
        public void Reset()
        {
            lock (sync)
            {
                deltaStore.Reset();
                checkpointData = default(T);
                currentData = default(T);
                Monitor.PulseAll(sync);
            }
        }
    }

    /// <summary>
    /// The resume point sent in each subscribe message: the session epoch plus one revision per
    /// domain slot. RunConnectionAsync replaces a null or wrongly sized array with five zeros.
    /// </summary>
    internal sealed class TrayStateCursor
    {
        public ulong SessionEpoch { get; set; }
        public ulong[] Revisions { get; set; }
    }

    internal sealed class TrayStateEventStream : IDisposable
    {
        /// <summary>
        /// Sent unchanged as the domain mask of every subscribe message.
        /// </summary>
        private const uint StateDomainMask = 28u;
        private readonly string serverAddress;
        private readonly string authToken;
        private readonly Func<TrayStateCursor> cursorProvider;
        private readonly Func<ulong, bool> helloObserver;
        private readonly Func<LsrbDomainId, byte[], bool> deltaHandler;
        private readonly Func<LsrbDomainId, ulong, ulong, bool> recoveryHandler;
        /// <summary>
        /// Cancelled once, in Dispose. It ends the reconnect loop and any pending connect, send,
        /// receive or delay.
        /// </summary>
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly object lifecycleSync = new object();
        /// <summary>
        /// The current connection's socket, published under lifecycleSync so RequestReconnect and
        /// Dispose can abort it from another thread. It is cleared when that connection ends.
        /// </summary>
        private ClientWebSocket activeSocket;
        private Task worker;
        private bool disposed;

        public TrayStateEventStream(string serverAddress, string authToken, Func<TrayStateCursor> cursorProvider, Func<ulong, bool> helloObserver, Func<LsrbDomainId, byte[], bool> deltaHandler, Func<LsrbDomainId, ulong, ulong, bool> recoveryHandler)
        {
            this.serverAddress = serverAddress;
            this.authToken = authToken;
            this.cursorProvider = cursorProvider ?? throw new ArgumentNullException("cursorProvider");
            this.helloObserver = helloObserver ?? throw new ArgumentNullException("helloObserver");
            this.deltaHandler = deltaHandler ?? throw new ArgumentNullException("deltaHandler");
            this.recoveryHandler = recoveryHandler ?? throw new ArgumentNullException("recoveryHandler");
        }

        /// <summary>
        /// Starts the background loop at most once. A second Start, or a Start after Dispose, does
        /// nothing.
        /// </summary>
        public void Start()
        {
            lock (lifecycleSync)
            {
                if (disposed || worker != null) return;
                // The async loop runs on a pool thread through Task.Run, and Dispose waits on this
                // task.
                worker = Task.Run(function: delegate { return RunLoopAsync(cancellation.Token); });
            }
        }

        /// <summary>
        /// Aborting the live socket makes its pending operation throw. RunLoopAsync swallows the
        /// exception, waits a second and connects again with a freshly read cursor. Nothing happens
        /// when no connection is active.
        /// </summary>
        public void RequestReconnect()
        {
            ClientWebSocket socket;
            lock (lifecycleSync) { socket = activeSocket; }
            if (socket == null) return;
            try { socket.Abort(); }
            catch { }
        }

        /// <summary>
        /// Sets disposed and cancels under the lock so no new worker or socket is registered
        /// afterwards. It then aborts the socket outside the lock and waits up to two seconds for
        /// the loop. If the loop takes longer it is left running, and any error from it is ignored.
        /// </summary>
        public void Dispose()
        {
            Task active;
            lock (lifecycleSync)
            {
                if (disposed) return;
                disposed = true;
                cancellation.Cancel();
                active = worker;
            }
            RequestReconnect();
            if (active != null)
            {
                try { active.Wait(2000); }
                catch { }
            }
            cancellation.Dispose();
        }

        private async Task RunLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // Any failure other than cancellation of the stream, including the abort that
                // RequestReconnect causes, is swallowed so the loop keeps reconnecting.
                try { await RunConnectionAsync(token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                catch { }
                // The one-second pause also follows a clean return, which limits reconnect
                // attempts to about one per second. Cancellation during the pause ends the loop.
                try { await Task.Delay(1000, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        private async Task RunConnectionAsync(CancellationToken token)
        {
            using (var socket = new ClientWebSocket())
            {
                // The token header is added only when a token is configured, and it has to be set
                // before ConnectAsync.
                if (!string.IsNullOrWhiteSpace(authToken)) socket.Options.SetRequestHeader("X-LSR-Token", authToken);
                // The disposed check and the registration share the lock with Dispose, so a socket
                // created after Dispose is never registered or connected.
                lock (lifecycleSync)
                {
                    if (disposed) return;
                    activeSocket = socket;
                }
                try
                {
                    await socket.ConnectAsync(new Uri(BuildWebSocketAddress(serverAddress)), token).ConfigureAwait(false);
                    // The cursor is read after the connection opens, so each reconnect resumes
                    // from the latest revisions the caller knows. A null cursor means epoch 0 and
                    // all-zero revisions.
                    var cursor = cursorProvider() ?? new TrayStateCursor();
                    var revisions = cursor.Revisions;
                    // The subscribe message takes exactly five revisions. Any other length is
                    // replaced by all zeros, not padded or trimmed.
                    if (revisions == null || revisions.Length != 5) revisions = new ulong[5];
                    var subscribe = LsrbControlMessage.CreateSubscribe(StateDomainMask, true, cursor.SessionEpoch, revisions);
                    await socket.SendAsync(new ArraySegment<byte>(subscribe), WebSocketMessageType.Binary, true, token).ConfigureAwait(false);
                    // Returning from this loop closes this connection and the outer loop
                    // reconnects. A close frame or an oversize message gives null, and a binary
                    // message the handlers reject also returns. Text messages are read and
                    // ignored.
                    while (!token.IsCancellationRequested && socket.State == WebSocketState.Open)
                    {
                        var message = await ReceiveMessageAsync(socket, token).ConfigureAwait(false);
                        if (message == null) return;
                        if (message.Type == WebSocketMessageType.Binary && !DispatchBinary(message.Bytes)) return;
                    }
                }
                finally
                {
                    // The field is cleared only if it still holds this socket, so a later
                    // connection's socket is never cleared by mistake.
                    lock (lifecycleSync) { if (ReferenceEquals(activeSocket, socket)) activeSocket = null; }
                }
            }
        }

        /// <summary>
        /// Returns true to keep the connection open. Any exception, a payload shorter than 64
        /// bytes, an unknown kind and every snapshot-required message return false, which makes the
        /// caller drop the connection and resubscribe with a new cursor.
        /// </summary>
        private bool DispatchBinary(byte[] payload)
        {
            try
            {
                if (payload == null || payload.Length < 64) return false;
                // The length check above keeps this read of byte 10 in range.
                var kind = (LsrbMessageKind)payload[10];
                if (kind == LsrbMessageKind.Hello)
                {
                    ulong sessionEpoch;
                    LsrbControlMessage.ParseHello(payload, out sessionEpoch);
                    return helloObserver(sessionEpoch);
                }
                if (kind == LsrbMessageKind.Delta)
                {
                    // The delta's domain is taken from the payload itself, since the reader is
                    // built with no expected domain. The raw payload bytes, not the reader, go to
                    // the handler.
                    var reader = new LsrbReader(payload, LsrbMessageKind.Delta, null);
                    return deltaHandler(reader.DomainId, payload);
                }
                if (kind == LsrbMessageKind.SnapshotRequired)
                {
                    LsrbDomainId domain;
                    ulong sessionEpoch;
                    ulong revision;
                    // After parsing, the recovery handler is told the domain, revision and epoch.
                    // Its return value is ignored, and the connection is always dropped.
                    LsrbControlMessage.ParseSnapshotRequired(payload, out domain, out sessionEpoch, out revision);
                    recoveryHandler(domain, revision, sessionEpoch);
                    return false;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Gathers frames into one message through a 4096-byte buffer until EndOfMessage. A close
        /// frame returns null, and so does a body over 16 MiB for binary or 1 MiB for other types,
        /// which makes the caller drop the connection. Both the type and the limit follow the
        /// latest frame.
        /// </summary>
        private static async Task<ReceivedMessage> ReceiveMessageAsync(ClientWebSocket socket, CancellationToken token)
        {
            var buffer = new byte[4096];
            using (var body = new MemoryStream())
            {
                WebSocketMessageType type = WebSocketMessageType.Binary;
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close) return null;
                    type = result.MessageType;
                    if (result.Count > 0) body.Write(buffer, 0, result.Count);
                    var limit = type == WebSocketMessageType.Binary ? 16 * 1024 * 1024 : 1024 * 1024;
                    if (body.Length > limit) return null;
                } while (!result.EndOfMessage);
                return new ReceivedMessage { Type = type, Bytes = body.ToArray() };
            }
        }

        private static string BuildWebSocketAddress(string address)
        {
            var value = (address ?? string.Empty).TrimEnd('/');
            if (value.EndsWith("/api", StringComparison.OrdinalIgnoreCase)) value = value.Substring(0, value.Length - 4);
            if (value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return "wss://" + value.Substring(8) + "/ws";
            if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return "ws://" + value.Substring(7) + "/ws";
            return value + "/ws";
        }

        /// <summary>
        /// Holds one fully assembled message, together with the type reported by its last frame.
        /// </summary>
        private sealed class ReceivedMessage
        {
            public WebSocketMessageType Type { get; set; }
            public byte[] Bytes { get; set; }
        }
    }
}
