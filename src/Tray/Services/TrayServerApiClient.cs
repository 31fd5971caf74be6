/*
 * Keeps a local copy of the server's core, playback and plugin state and sends commands that wait
 * until their resulting state has arrived. Each domain lives in its own store, which is first
 * seeded with a binary checkpoint fetched over HTTP and then moved forward by deltas from a
 * background event stream whose callbacks point back into this client. GetServerState checks
 * server health, fills in any missing checkpoint and joins the three domains only when they share
 * one session epoch and match the healthy session id. A change of session, seen either through the
 * health id or through the stream's epoch, clears every store, and a generation counter then
 * discards checkpoints that were fetched for the old session. Shared session fields sit behind one
 * monitor, and each domain has its own monitor that limits it to one checkpoint fetch at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using LiveSoundRack.StateProtocol;
using LiveSoundRack.Tray.State;

namespace LiveSoundRack.Tray.Services
{
    /// <summary>
    /// Runs on caller threads, on the event stream's callback threads and on Task.Run compaction
    /// workers, so every piece of shared mutable state here is read or written under either
    /// sessionSync or the matching per-domain fetch lock.
    /// </summary>
    internal sealed class TrayServerApiClient : IDisposable
    {
        /// <summary>
        /// Stored without a trailing slash or "/api" suffix, because CreateRequest appends a
        /// normalized path that begins with "/api".
        /// </summary>
        private readonly string baseAddress;
        private readonly JavaScriptSerializer serializer;
        /// <summary>
        /// Read once from the environment; when it is null or blank, no token header is sent, and
        /// the same value goes to the event stream.
        /// </summary>
        private readonly string authToken;
        private readonly TrayDomainStateStore<TrayCoreStateDto> coreStore;
        private readonly TrayDomainStateStore<PlaybackStatusDto> playbackStore;
        private readonly TrayDomainStateStore<PluginTrayStateDto> pluginStore;
        private readonly TrayStateEventStream stateStream;
        /// <summary>
        /// Guards observedSessionId, observedSessionEpoch, stateSessionGeneration and disposed, and
        /// is also held while a fetched checkpoint is checked and installed, so CaptureCursor never
        /// sees a half-finished install.
        /// </summary>
        private readonly object sessionSync = new object();
        /// <summary>
        /// One monitor per slot, indexed by the numeric domain value minus one;
        /// FetchAndInstallCheckpoint rejects any domain whose index falls outside these five slots.
        /// </summary>
        private readonly object[] checkpointFetchLocks = new object[]
        {
            new object(), new object(), new object(), new object(), new object()
        };
        /// <summary>
        /// True while one thread is fetching that slot's checkpoint; other callers wait on the
        /// slot's monitor until it is cleared and pulsed.
        /// </summary>
        private readonly bool[] checkpointFetchInFlight = new bool[5];
        /// <summary>
        /// Stops a second background compaction for the same domain from being queued while one is
        /// still pending.
        /// </summary>
        private readonly bool[] compactionScheduled = new bool[5];
        /// <summary>
        /// Earliest UTC time a failed compaction may be retried; DateTime.MinValue means no wait.
        /// </summary>
        private readonly DateTime[] compactionRetryAfterUtc = new DateTime[5];
        /// <summary>
        /// Last backoff in seconds, doubled on each failure up to 30 and reset to 0 on success.
        /// </summary>
        private readonly int[] compactionBackoffSeconds = new int[5];
        /// <summary>
        /// Session id from the last /health call; blank until the first one, which is simply
        /// recorded.
        /// </summary>
        private string observedSessionId;
        /// <summary>
        /// Zero means no epoch is known yet; the first nonzero epoch seen from the stream or from a
        /// checkpoint header is adopted.
        /// </summary>
        private ulong observedSessionEpoch;
        /// <summary>
        /// Incremented on every detected session change; a checkpoint fetch records it before the
        /// HTTP call and throws away its result if it has moved.
        /// </summary>
        private int stateSessionGeneration;
        private bool disposed;

        public TrayServerApiClient() : this("http://127.0.0.1:21011")
        {
        }

        public TrayServerApiClient(string baseAddress)
        {
            this.baseAddress = NormalizeBaseAddress(baseAddress);
            serializer = new JavaScriptSerializer();
            // Lifts the serializer's default maximum JSON length so large responses still
            // deserialize.
            serializer.MaxJsonLength = int.MaxValue;
            authToken = Environment.GetEnvironmentVariable("LIVESOUNDRACK_API_TOKEN");
            // Each store gets its domain, a decoder for LSRB checkpoint bytes and a composing
            // function from TrayDeltaProjection.
            coreStore = new TrayDomainStateStore<TrayCoreStateDto>(
                StateDomain.Core,
                bytes => TrayLsrbStateDecoder.DecodeCore(bytes),
                TrayDeltaProjection.ComposeCore);
            playbackStore = new TrayDomainStateStore<PlaybackStatusDto>(
                StateDomain.Playback,
                bytes => TrayLsrbStateDecoder.DecodePlayback(bytes),
                TrayDeltaProjection.ComposePlayback);
            pluginStore = new TrayDomainStateStore<PluginTrayStateDto>(
                StateDomain.Plugin,
                bytes => TrayLsrbStateDecoder.DecodePlugin(bytes),
                TrayDeltaProjection.ComposePlugin);
            // The stream calls back into this client to get the resume cursor, to report the
            // session epoch, to apply each delta and to recover when the server demands a fresh
            // snapshot.
            stateStream = new TrayStateEventStream(
                this.baseAddress,
                authToken,
                CaptureCursor,
                ObserveSessionEpoch,
                ApplyDelta,
                RecoverFromSnapshotRequired);
            // Started inside the constructor, so callbacks can fire before any GetServerState
            // call, while the stores still hold no checkpoint.
            stateStream.Start();
        }

        /// <summary>
        /// Throws InvalidOperationException instead of returning partial state; the health check
        /// runs first so that a changed session id clears the stores before the checkpoints are
        /// tested.
        /// </summary>
        public TrayCoreStateDto GetServerState(int timeoutMilliseconds)
        {
            ThrowIfDisposed();
            var health = GetJson<HealthResponse>("/health", timeoutMilliseconds);
            if (health == null || !health.Ok || string.IsNullOrWhiteSpace(health.SessionId))
            {
                throw new InvalidOperationException("LiveSoundRack server health is unavailable.");
            }
            // Records the id or, if it differs from the last one, resets all stores and asks the
            // stream to reconnect.
            ObserveHealthSession(health.SessionId);

            // Fetches a checkpoint only for domains that have none; domains that already hold one
            // are kept up to date by the stream.
            EnsureCheckpoint(StateDomain.Core, timeoutMilliseconds);
            EnsureCheckpoint(StateDomain.Playback, timeoutMilliseconds);
            EnsureCheckpoint(StateDomain.Plugin, timeoutMilliseconds);

            TrayCoreStateDto core = coreStore.CurrentData;
            PlaybackStatusDto playback = playbackStore.CurrentData;
            PluginTrayStateDto plugin = pluginStore.CurrentData;
            // An epoch of zero or a mismatch means a session change landed between the checkpoint
            // fetches, so the three parts cannot be joined.
            if (core == null || playback == null || plugin == null
                || coreStore.SessionEpoch == 0
                || playbackStore.SessionEpoch != coreStore.SessionEpoch
                || pluginStore.SessionEpoch != coreStore.SessionEpoch)
            {
                throw new InvalidOperationException("State domains came from different ServerCore sessions.");
            }
            // The health id is trimmed and then compared ordinally with the id held inside the
            // core checkpoint.
            if (!string.Equals(health.SessionId.Trim(), core.SessionId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("State checkpoint does not match the healthy ServerCore session.");
            }
            return TrayDeltaProjection.ComposeTrayState(core, playback, plugin);
        }

        /// <summary>
        /// The POST and the wait each get their own 10-second budget, so the call can take up to
        /// about 20 seconds; the returned status is read from the core store after the command's
        /// delta has been applied, not from the HTTP reply.
        /// </summary>
        public AudioStatusDto StartAudio()
        {
            StateCommandResponseDto response = Post<StateCommandResponseDto>("/audio/start", "{}", 10000);
            RequireAccepted(response);
            WaitForAffectedDomainRevisions(response, 10000);
            return RequireCoreState().AudioStatus;
        }

        /// <summary>
        /// Same sequence as StartAudio, against the stop endpoint.
        /// </summary>
        public AudioStatusDto StopAudio()
        {
            StateCommandResponseDto response = Post<StateCommandResponseDto>("/audio/stop", "{}", 10000);
            RequireAccepted(response);
            WaitForAffectedDomainRevisions(response, 10000);
            return RequireCoreState().AudioStatus;
        }

        /// <summary>
        /// Waits for the affected revisions, then returns the Record part of the updated core
        /// state.
        /// </summary>
        public RecordStatusDto StopRecord()
        {
            StateCommandResponseDto response = Post<StateCommandResponseDto>("/record/stop", "{}", 10000);
            RequireAccepted(response);
            WaitForAffectedDomainRevisions(response, 10000);
            return RequireCoreState().Record;
        }

        /// <summary>
        /// Reads from the playback store instead of the core store, since the playback domain
        /// carries this result.
        /// </summary>
        public PlaybackStatusDto StopPlayback()
        {
            StateCommandResponseDto response = Post<StateCommandResponseDto>("/playback/stop", "{}", 10000);
            RequireAccepted(response);
            WaitForAffectedDomainRevisions(response, 10000);
            PlaybackStatusDto playback = playbackStore.CurrentData;
            if (playback == null)
            {
                throw new InvalidOperationException("Playback state Delta was not applied.");
            }
            return playback;
        }

        /// <summary>
        /// Returns the server's raw acknowledgement without checking Accepted and without waiting
        /// on any state revision.
        /// </summary>
        public CommandAcceptedDto StopServer()
        {
            return Post<CommandAcceptedDto>("/server/stop", "{}", 10000);
        }

        /// <summary>
        /// The flag is set under sessionSync so a second call returns early; the stream is disposed
        /// outside the lock. Only GetServerState checks this flag.
        /// </summary>
        public void Dispose()
        {
            lock (sessionSync)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
            }
            stateStream.Dispose();
        }

        /// <summary>
        /// A null response or Accepted=false throws, using the server's message when it has one and
        /// a generic text otherwise.
        /// </summary>
        private static void RequireAccepted(StateCommandResponseDto response)
        {
            if (response == null || !response.Accepted)
            {
                throw new InvalidOperationException(
                    response == null || string.IsNullOrWhiteSpace(response.Message)
                        ? "Server rejected the state command."
                        : response.Message);
            }
        }

        /// <summary>
        /// All domains share one deadline: with a 10000 ms timeout, if the first wait takes 7000 ms
        /// the next gets at most 3000 ms. Unknown domain names and revision 0 are skipped, and a
        /// null or empty map returns at once.
        /// </summary>
        private void WaitForAffectedDomainRevisions(StateCommandResponseDto response, int timeoutMilliseconds)
        {
            if (response == null || response.AffectedDomains == null || response.AffectedDomains.Count == 0)
            {
                return;
            }
            Stopwatch timer = Stopwatch.StartNew();
            foreach (KeyValuePair<string, ulong> affected in response.AffectedDomains)
            {
                StateDomain domain;
                if (!StateDomainNames.TryParse(affected.Key, out domain) || affected.Value == 0L)
                {
                    continue;
                }
                // Clamping before the cast keeps a very long elapsed time from overflowing int.
                int remaining = timeoutMilliseconds - (int)Math.Min(int.MaxValue, timer.ElapsedMilliseconds);
                if (remaining <= 0 || !WaitForRevision(domain, affected.Value, remaining))
                {
                    throw new InvalidOperationException("The command state Delta was not applied before the deadline.");
                }
            }
        }

        /// <summary>
        /// Domains outside the three stores count as reached, so they never hold up a command.
        /// </summary>
        private bool WaitForRevision(StateDomain domain, ulong revision, int timeoutMilliseconds)
        {
            switch (domain)
            {
                case StateDomain.Plugin:
                    return pluginStore.WaitForRevision(revision, timeoutMilliseconds);
                case StateDomain.Playback:
                    return playbackStore.WaitForRevision(revision, timeoutMilliseconds);
                case StateDomain.Core:
                    return coreStore.WaitForRevision(revision, timeoutMilliseconds);
                default:
                    return true;
            }
        }

        private TrayCoreStateDto RequireCoreState()
        {
            TrayCoreStateDto state = coreStore.CurrentData;
            if (state == null)
            {
                throw new InvalidOperationException("Core state Delta was not applied.");
            }
            return state;
        }

        /// <summary>
        /// Target revision 1 with force set means any installed checkpoint is enough, so this only
        /// bootstraps and never refreshes.
        /// </summary>
        private void EnsureCheckpoint(StateDomain domain, int timeoutMilliseconds)
        {
            if (HasCheckpoint(domain))
            {
                return;
            }
            if (!FetchAndInstallCheckpoint(domain, 1, timeoutMilliseconds, true))
            {
                throw new InvalidOperationException(
                    "Could not bootstrap the " + StateDomainNames.ToWireName(domain) + " state checkpoint.");
            }
        }

        /// <summary>
        /// Stream callback for a snapshot-required signal. The epoch is observed first, so a new
        /// epoch clears the stores before the fetch; an epoch of 0 or an unsubscribed domain
        /// returns false with nothing fetched.
        /// </summary>
        private bool RecoverFromSnapshotRequired(
            LsrbDomainId wireDomain,
            ulong targetRevision,
            ulong sessionEpoch)
        {
            // Relies on LsrbDomainId and StateDomain sharing numeric values;
            // FetchAndInstallCheckpoint casts back the same way.
            StateDomain domain = (StateDomain)wireDomain;
            if (!IsSubscribedDomain(domain) || !ObserveSessionEpoch(sessionEpoch))
            {
                return false;
            }
            return FetchAndInstallCheckpoint(domain, targetRevision, 5000, true);
        }

        /// <summary>
        /// Returns true when the delta was applied or was a duplicate. Returns false when the
        /// session was replaced, or when a gap or other failure forced a checkpoint refetch.
        /// </summary>
        private bool ApplyDelta(LsrbDomainId wireDomain, byte[] bytes)
        {
            StateDomain domain = (StateDomain)wireDomain;
            if (!IsSubscribedDomain(domain))
            {
                return false;
            }
            DomainDeltaApplyResult result;
            switch (domain)
            {
                case StateDomain.Plugin:
                    result = pluginStore.ApplyDelta(bytes);
                    break;
                case StateDomain.Playback:
                    result = playbackStore.ApplyDelta(bytes);
                    break;
                case StateDomain.Core:
                    result = coreStore.ApplyDelta(bytes);
                    break;
                default:
                    return false;
            }

            // After a successful apply the store may report that compaction is needed, which can
            // start a background checkpoint refresh.
            if (result == DomainDeltaApplyResult.Applied)
            {
                ScheduleCompaction(domain);
                return true;
            }
            if (result == DomainDeltaApplyResult.AlreadyApplied)
            {
                return true;
            }
            // Clears the epoch and bumps the generation under the lock, so any checkpoint fetch in
            // progress for the old session is discarded when it finishes.
            if (result == DomainDeltaApplyResult.SessionReplaced)
            {
                lock (sessionSync)
                {
                    observedSessionEpoch = 0;
                    stateSessionGeneration++;
                }
                ResetStateStores();
                return false;
            }

            // If the delta header cannot be read, the target stays 1, so any checkpoint the fetch
            // installs satisfies it.
            ulong targetRevision = 1;
            try
            {
                var reader = new LsrbReader(bytes, LsrbMessageKind.Delta, wireDomain);
                targetRevision = reader.Revision;
            }
            catch
            {
            }
            // Checkpoint recovery runs on the stream's callback thread, bounded by 5 seconds; its
            // result is ignored and the delta is still reported as not applied.
            FetchAndInstallCheckpoint(domain, targetRevision, 5000, true);
            return false;
        }

        /// <summary>
        /// Reads the epoch and all revisions under sessionSync so they describe one moment. The
        /// five-slot revisions array puts plugin, playback and core in its last three positions,
        /// and the first two are always zero.
        /// </summary>
        private TrayStateCursor CaptureCursor()
        {
            lock (sessionSync)
            {
                return new TrayStateCursor
                {
                    SessionEpoch = observedSessionEpoch,
                    Revisions = new[]
                    {
                        0UL,
                        0UL,
                        pluginStore.Revision,
                        playbackStore.Revision,
                        coreStore.Revision
                    }
                };
            }
        }

        /// <summary>
        /// A blank stored id is replaced without a reset; a different nonblank id clears the epoch,
        /// bumps the generation, and then, outside the lock, clears the stores and asks the stream
        /// to reconnect.
        /// </summary>
        private void ObserveHealthSession(string sessionId)
        {
            string normalized = (sessionId ?? string.Empty).Trim();
            bool sessionChanged = false;
            lock (sessionSync)
            {
                if (string.IsNullOrWhiteSpace(observedSessionId))
                {
                    observedSessionId = normalized;
                }
                else if (!string.Equals(observedSessionId, normalized, StringComparison.Ordinal))
                {
                    observedSessionId = normalized;
                    observedSessionEpoch = 0;
                    stateSessionGeneration++;
                    sessionChanged = true;
                }
            }
            if (sessionChanged)
            {
                ResetStateStores();
                stateStream.RequestReconnect();
            }
        }

        /// <summary>
        /// Returns false only for epoch 0. The first nonzero epoch is adopted; a different one
        /// bumps the generation and clears the stores but leaves observedSessionId as it is.
        /// </summary>
        private bool ObserveSessionEpoch(ulong sessionEpoch)
        {
            if (sessionEpoch == 0)
            {
                return false;
            }
            bool replaced = false;
            lock (sessionSync)
            {
                if (observedSessionEpoch == 0)
                {
                    observedSessionEpoch = sessionEpoch;
                }
                else if (observedSessionEpoch != sessionEpoch)
                {
                    observedSessionEpoch = sessionEpoch;
                    stateSessionGeneration++;
                    replaced = true;
                }
            }
            if (replaced)
            {
                ResetStateStores();
            }
            return true;
        }

        /// <summary>
        /// Lets one thread per domain fetch at a time. Others wait on that domain's monitor and
        /// return true early once the store reaches targetRevision. Force callers need the target
        /// revision; non-force compaction callers stop as soon as compaction is no longer needed.
        /// </summary>
        private bool FetchAndInstallCheckpoint(
            StateDomain domain,
            ulong targetRevision,
            int timeoutMilliseconds,
            bool force)
        {
            int index = (int)domain - 1;
            if (index < 0 || index >= checkpointFetchLocks.Length)
            {
                return false;
            }
            // One stopwatch covers both the waiting and the HTTP call: with 5000 ms and 1200 ms
            // spent waiting, the request gets 3800 ms.
            var timer = Stopwatch.StartNew();
            int generation;
            object fetchLock = checkpointFetchLocks[index];
            lock (fetchLock)
            {
                while (checkpointFetchInFlight[index])
                {
                    int remaining = timeoutMilliseconds - (int)Math.Min(int.MaxValue, timer.ElapsedMilliseconds);
                    // Monitor.Wait returns false on timeout; a pulse from another fetch finishing
                    // or from ResetStateStores wakes the loop so it can check the flag and store
                    // again.
                    if (remaining <= 0 || !Monitor.Wait(fetchLock, remaining))
                    {
                        return false;
                    }
                    if (HasCheckpoint(domain) && Revision(domain) >= targetRevision)
                    {
                        return true;
                    }
                }
                // Compaction callers back out if another fetch has already compacted the store.
                if (!force && !NeedsCompaction(domain))
                {
                    return true;
                }
                if (force && HasCheckpoint(domain) && Revision(domain) >= targetRevision)
                {
                    return true;
                }
                // Set while the slot lock is still held, so only one thread goes on to the HTTP
                // call; the finally block clears it on every path.
                checkpointFetchInFlight[index] = true;
            }

            // The generation is captured before the network call so a session change during the
            // fetch can be detected afterwards.
            lock (sessionSync)
            {
                generation = stateSessionGeneration;
            }
            try
            {
                int remaining = timeoutMilliseconds - (int)Math.Min(int.MaxValue, timer.ElapsedMilliseconds);
                if (remaining <= 0)
                {
                    return false;
                }
                // Errors from the HTTP fetch or from the header parse propagate to the caller
                // after the finally block has released the slot.
                byte[] checkpoint = GetCheckpointBytes(domain, remaining);
                var reader = new LsrbReader(
                    checkpoint,
                    LsrbMessageKind.Snapshot,
                    (LsrbDomainId)(int)domain);
                lock (sessionSync)
                {
                    // A checkpoint fetched under an older generation, or carrying a different
                    // epoch than the one observed, is dropped rather than mixed into the new
                    // session.
                    if (generation != stateSessionGeneration
                        || (observedSessionEpoch != 0 && observedSessionEpoch != reader.SessionEpoch))
                    {
                        return false;
                    }
                    if (!InstallCheckpoint(domain, checkpoint, force))
                    {
                        return false;
                    }
                    // The first checkpoint seen sets the epoch when no stream callback has set it
                    // yet.
                    if (observedSessionEpoch == 0)
                    {
                        observedSessionEpoch = reader.SessionEpoch;
                    }
                    return observedSessionEpoch == reader.SessionEpoch;
                }
            }
            finally
            {
                // PulseAll wakes every waiter, so each one checks the store and either returns or
                // starts its own fetch.
                lock (fetchLock)
                {
                    checkpointFetchInFlight[index] = false;
                    Monitor.PulseAll(fetchLock);
                }
            }
        }

        /// <summary>
        /// Runs after each applied delta. It queues at most one background refresh per domain and
        /// does nothing while the retry time lies in the future or while the store reports no need.
        /// </summary>
        private void ScheduleCompaction(StateDomain domain)
        {
            if (!NeedsCompaction(domain))
            {
                return;
            }
            // Not bounds-checked here, because only the three subscribed domains reach this
            // through ApplyDelta.
            int index = (int)domain - 1;
            object fetchLock = checkpointFetchLocks[index];
            lock (fetchLock)
            {
                if (compactionScheduled[index] || DateTime.UtcNow < compactionRetryAfterUtc[index])
                {
                    return;
                }
                compactionScheduled[index] = true;
            }
            Task.Run(delegate
            {
                bool installed = false;
                try
                {
                    // Counts as success only when the fetch succeeded and the store no longer asks
                    // for compaction; the target is the current revision, so the new checkpoint
                    // must not be older than what is held.
                    installed = FetchAndInstallCheckpoint(
                        domain,
                        Revision(domain),
                        5000,
                        false)
                        && !NeedsCompaction(domain);
                    if (installed)
                    {
                        // After a successful compaction the stream is asked to reconnect, which
                        // makes it read a fresh cursor from CaptureCursor.
                        stateStream.RequestReconnect();
                    }
                }
                catch
                {
                }
                // Failures and swallowed exceptions share the backoff path: waits go 1, 2, 4, 8,
                // 16, 30, 30 seconds, and a success resets to no wait.
                lock (fetchLock)
                {
                    compactionScheduled[index] = false;
                    if (installed)
                    {
                        compactionBackoffSeconds[index] = 0;
                        compactionRetryAfterUtc[index] = DateTime.MinValue;
                    }
                    else
                    {
                        int currentBackoff = compactionBackoffSeconds[index];
                        int nextBackoff = currentBackoff <= 0 ? 1 : Math.Min(30, currentBackoff * 2);
                        compactionBackoffSeconds[index] = nextBackoff;
                        compactionRetryAfterUtc[index] = DateTime.UtcNow.AddSeconds(nextBackoff);
                    }
                }
            });
        }

        /// <summary>
        /// The following dispatchers map a domain to its store; domains without a store give false
        /// or 0.
        /// </summary>
        private bool HasCheckpoint(StateDomain domain)
        {
            switch (domain)
            {
                case StateDomain.Plugin:
                    return pluginStore.HasCheckpoint;
                case StateDomain.Playback:
                    return playbackStore.HasCheckpoint;
                case StateDomain.Core:
                    return coreStore.HasCheckpoint;
                default:
                    return false;
            }
        }

        private bool NeedsCompaction(StateDomain domain)
        {
            switch (domain)
            {
                case StateDomain.Plugin:
                    return pluginStore.NeedsCompaction;
                case StateDomain.Playback:
                    return playbackStore.NeedsCompaction;
                case StateDomain.Core:
                    return coreStore.NeedsCompaction;
                default:
                    return false;
            }
        }

        private ulong Revision(StateDomain domain)
        {
            switch (domain)
            {
                case StateDomain.Plugin:
                    return pluginStore.Revision;
                case StateDomain.Playback:
                    return playbackStore.Revision;
                case StateDomain.Core:
                    return coreStore.Revision;
                default:
                    return 0;
            }
        }

        private ulong SessionEpoch(StateDomain domain)
        {
            switch (domain)
            {
                case StateDomain.Plugin:
                    return pluginStore.SessionEpoch;
                case StateDomain.Playback:
                    return playbackStore.SessionEpoch;
                case StateDomain.Core:
                    return coreStore.SessionEpoch;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// The force flag is passed through to the store, which decides how it treats a checkpoint
        /// that is not newer.
        /// </summary>
        private bool InstallCheckpoint(StateDomain domain, byte[] bytes, bool force)
        {
            switch (domain)
            {
                case StateDomain.Plugin:
                    return pluginStore.InstallCheckpoint(bytes, force);
                case StateDomain.Playback:
                    return playbackStore.InstallCheckpoint(bytes, force);
                case StateDomain.Core:
                    return coreStore.InstallCheckpoint(bytes, force);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Clears all three stores, then resets compaction state in all five slots and pulses their
        /// waiters. In-flight flags are left as they are; a running fetch finishes and is rejected
        /// by the generation check.
        /// </summary>
        private void ResetStateStores()
        {
            coreStore.Reset();
            playbackStore.Reset();
            pluginStore.Reset();
            for (int index = 0; index < checkpointFetchLocks.Length; index++)
            {
                lock (checkpointFetchLocks[index])
                {
                    compactionScheduled[index] = false;
                    compactionBackoffSeconds[index] = 0;
                    compactionRetryAfterUtc[index] = DateTime.MinValue;
                    Monitor.PulseAll(checkpointFetchLocks[index]);
                }
            }
        }

        private static bool IsSubscribedDomain(StateDomain domain)
        {
            return domain == StateDomain.Plugin
                || domain == StateDomain.Playback
                || domain == StateDomain.Core;
        }

        /// <summary>
        /// GETs the domain's state path and accepts only a declared Content-Length between 1 byte
        /// and 64 MiB with an LSRB content type, so a response without a length (ContentLength -1)
        /// is rejected. Only WebException is wrapped; the InvalidDataException and
        /// EndOfStreamException raised here propagate unchanged.
        /// </summary>
        private byte[] GetCheckpointBytes(StateDomain domain, int timeoutMilliseconds)
        {
            try
            {
                string path = "/state/" + StateDomainNames.ToWireName(domain);
                var request = CreateRequest(path, "GET", timeoutMilliseconds);
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.ContentLength <= 0 || response.ContentLength > 64 * 1024 * 1024)
                    {
                        throw new InvalidDataException("The server returned an invalid LSRB Content-Length.");
                    }
                    if (!LsrbProtocol.IsStateContentType(response.ContentType))
                    {
                        throw new InvalidDataException("The server returned a non-LSRB state response.");
                    }
                    var data = new byte[(int)response.ContentLength];
                    using (var stream = response.GetResponseStream())
                    {
                        int offset = 0;
                        // Read can return fewer bytes than asked, so the loop continues until the
                        // declared length is filled, and fails if the stream ends first.
                        while (offset < data.Length)
                        {
                            int read = stream.Read(data, offset, data.Length - offset);
                            if (read <= 0)
                            {
                                throw new EndOfStreamException("The LSRB state response ended before Content-Length.");
                            }
                            offset += read;
                        }
                        // One more read must hit end of stream, which proves the body was no
                        // longer than declared.
                        if (stream.ReadByte() >= 0)
                        {
                            throw new InvalidDataException("The LSRB state response exceeded Content-Length.");
                        }
                    }
                    return data;
                }
            }
            catch (WebException exception)
            {
                throw new InvalidOperationException(
                    ReadServerErrorMessage(exception, "Could not read LiveSoundRack server response."),
                    exception);
            }
        }

        /// <summary>
        /// Only network and HTTP errors are wrapped; deserialization errors reach the caller as
        /// they are.
        /// </summary>
        private TResponse GetJson<TResponse>(string path, int timeoutMilliseconds)
        {
            try
            {
                var request = CreateRequest(path, "GET", timeoutMilliseconds);
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    return serializer.Deserialize<TResponse>(reader.ReadToEnd());
                }
            }
            catch (WebException exception)
            {
                throw new InvalidOperationException(
                    ReadServerErrorMessage(exception, "Could not read LiveSoundRack server response."),
                    exception);
            }
        }

        /// <summary>
        /// Unlike GetJson, every failure, including serializer errors, comes out as
        /// InvalidOperationException. A null body is sent as an empty one.
        /// </summary>
        private TResponse Post<TResponse>(string path, string body, int timeoutMilliseconds)
        {
            try
            {
                var request = CreateRequest(path, "POST", timeoutMilliseconds);
                var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
                request.ContentType = "application/json; charset=utf-8";
                // Setting ContentLength before writing sends the body with a fixed length instead
                // of chunked.
                request.ContentLength = bytes.Length;
                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(bytes, 0, bytes.Length);
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    return serializer.Deserialize<TResponse>(reader.ReadToEnd());
                }
            }
            catch (WebException exception)
            {
                throw new InvalidOperationException(
                    ReadServerErrorMessage(exception, "Could not send LiveSoundRack server command."),
                    exception);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Could not send LiveSoundRack server command.", exception);
            }
        }

        /// <summary>
        /// Timeout bounds getting the request stream and the response, while ReadWriteTimeout
        /// bounds each read and write on the streams.
        /// </summary>
        private HttpWebRequest CreateRequest(string path, string method, int timeoutMilliseconds)
        {
            var request = (HttpWebRequest)WebRequest.Create(baseAddress + NormalizeApiPath(path));
            request.Method = method;
            request.Timeout = timeoutMilliseconds;
            request.ReadWriteTimeout = timeoutMilliseconds;
            if (!string.IsNullOrWhiteSpace(authToken))
            {
                ((System.Collections.Specialized.NameValueCollection)request.Headers)["X-LSR-Token"] = authToken;
            }
            return request;
        }

        /// <summary>
        /// Used for HTTP error statuses: the body is parsed as a JSON object with an error field,
        /// and a missing response, empty body, parse failure or blank field falls back to the given
        /// text. The response is disposed here.
        /// </summary>
        private string ReadServerErrorMessage(WebException exception, string fallback)
        {
            var response = exception.Response as HttpWebResponse;
            if (response == null)
            {
                return fallback;
            }

            try
            {
                using (response)
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    string raw = reader.ReadToEnd();
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        var error = serializer.Deserialize<ErrorResponse>(raw);
                        if (error != null && !string.IsNullOrWhiteSpace(error.error))
                        {
                            return error.error;
                        }
                    }
                }
            }
            catch
            {
            }

            return fallback;
        }

        private static string NormalizeBaseAddress(string baseAddress)
        {
            string value = (baseAddress ?? string.Empty).TrimEnd('/');
            if (value.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring(0, value.Length - "/api".Length);
            }
            return value;
        }

        /// <summary>
        /// Examples: "health" becomes "/api/health", "/state/core" becomes "/api/state/core",
        /// "/api/x" is left as it is, and an empty path becomes "/api/".
        /// </summary>
        private static string NormalizeApiPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "/api/";
            }

            string suffix = path[0] == '/' ? path : "/" + path;
            if (suffix.Equals("/api", StringComparison.OrdinalIgnoreCase)
                || suffix.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
            {
                return suffix;
            }
            return "/api" + suffix;
        }

        /// <summary>
        /// Checks under sessionSync so it sees the flag as set by Dispose.
        /// </summary>
        private void ThrowIfDisposed()
        {
            lock (sessionSync)
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(nameof(TrayServerApiClient));
                }
            }
        }

        /// <summary>
        /// Shape of an error body; the lowercase property carries the error text read by
        /// ReadServerErrorMessage.
        /// </summary>
        private sealed class ErrorResponse
        {
            public string error { get; set; }
        }

        /// <summary>
        /// Only Ok and SessionId are read from /health; a missing id fails GetServerState.
        /// </summary>
        private sealed class HealthResponse
        {
            public bool Ok { get; set; }

            public string SessionId { get; set; }
        }
    }

    /// <summary>
    /// Decoded plugin-domain state, joined with core and playback by ComposeTrayState.
    /// </summary>
    internal sealed class PluginTrayStateDto
    {
        public bool WavesWarmupRunning { get; set; }
        public string WavesWarmupMessage { get; set; }
        public string WavesLivePrewarmState { get; set; }
        public string WavesLivePrewarmAttemptId { get; set; }
        public string WavesLivePrewarmMarkerState { get; set; }
        public int WavesLivePrewarmRestartCount { get; set; }
        public string WavesLivePrewarmFailurePhase { get; set; }
        public string WavesLivePrewarmFailureReason { get; set; }
    }

    /// <summary>
    /// Decoded core-domain state; its SessionId must match the health id before GetServerState
    /// returns.
    /// </summary>
    internal sealed class TrayCoreStateDto
    {
        public int ProcessId { get; set; }

        public string SessionId { get; set; }

        public LicenseStatusDto License { get; set; }

        public AudioStatusDto AudioStatus { get; set; }

        public RecordStatusDto Record { get; set; }

        public PlaybackStatusDto Playback { get; set; }

        public StatusLiteSettingsDto Settings { get; set; }
    }

    internal sealed class LicenseStatusDto
    {
        public bool Licensed { get; set; }

        public long DemoEndsAtUtcMs { get; set; }
    }

    /// <summary>
    /// Reply to state commands; AffectedDomains maps wire domain names to the revision each domain
    /// must reach before the command's result is read.
    /// </summary>
    internal sealed class StateCommandResponseDto
    {
        public bool Accepted { get; set; }

        public bool PublicationPending { get; set; }

        public string Message { get; set; }

        public Dictionary<string, ulong> AffectedDomains { get; set; }
    }

    /// <summary>
    /// Settings section of the core state, carried as-is into the composed tray state.
    /// </summary>
    internal sealed class StatusLiteSettingsDto
    {
        public string AsioDeviceId { get; set; }

        public string ActiveAsioDeviceId { get; set; }

        public string AsioSelectionReason { get; set; }

        public bool AsioFallbackActive { get; set; }

        public string AsioStartupFailurePhase { get; set; }

        public string AsioStartupFailureCode { get; set; }

        public string AsioStartupFailureReason { get; set; }

        public ulong AsioRequestId { get; set; }

        public ulong AsioPlanId { get; set; }

        public ulong AsioCommittedRequestId { get; set; }

        public ulong AsioCommittedPlanId { get; set; }

        public double AsioRequestedSampleRate { get; set; }

        public int AsioRequestedBufferSize { get; set; }

        public double AsioNegotiatedSampleRate { get; set; }

        public int AsioNegotiatedBufferSize { get; set; }

        public int AsioNegotiatedInputChannels { get; set; }

        public int AsioNegotiatedOutputChannels { get; set; }

        public ulong AsioDeviceSessionGeneration { get; set; }

        public ulong AudioFormatActivationPlanId { get; set; }

        public ulong AsioGraphGeneration { get; set; }

        public bool WavesWarmupRunning { get; set; }

        public string WavesWarmupMessage { get; set; }
        public string WavesLivePrewarmState { get; set; }
        public string WavesLivePrewarmAttemptId { get; set; }
        public string WavesLivePrewarmMarkerState { get; set; }
        public int WavesLivePrewarmRestartCount { get; set; }
        public string WavesLivePrewarmFailurePhase { get; set; }
        public string WavesLivePrewarmFailureReason { get; set; }
    }

    internal sealed class AudioStatusDto
    {
        public bool Running { get; set; }

        public string FailureCode { get; set; }

        public string State { get; set; }

        public string Message { get; set; }
    }

    internal sealed class RecordStatusDto
    {
        public bool Recording { get; set; }
    }

    internal sealed class PlaybackStatusDto
    {
        public bool Playing { get; set; }

        public bool Paused { get; set; }
    }

    internal sealed class CommandAcceptedDto
    {
        public bool Accepted { get; set; }

        public string Action { get; set; }
    }

    /// <summary>
    /// Generic holder pairing decoded data with its revision and session epoch.
    /// </summary>
    internal sealed class TrayLsrbEnvelope<T>
    {
        public ulong Revision { get; set; }

        public ulong SessionEpoch { get; set; }

        public T Data { get; set; }
    }
}
