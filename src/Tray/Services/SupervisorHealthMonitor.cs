/*
 * Keeps a current health report for the supervisor, the server core process and its web host,
 * refreshed by a background thread about once a second. Each pass looks up the server process and
 * probes core health. Only if the core answers does it then probe web health, using the session id
 * from the core reply. The results are combined with the recovery coordinator's operation state
 * into a nested dictionary. That dictionary is swapped in whole under a lock, and GetSnapshot
 * hands out copies, so readers never see a half-built report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace LiveSoundRack.Tray.Services
{
    internal sealed class SupervisorHealthMonitor : ISupervisorStatusProvider, IDisposable
    {
        private readonly IServerProcessController processManager;
        private readonly ISupervisorCoreControl coreClient;
        private readonly ServerRecoveryCoordinator coordinator;
        private readonly Thread thread;
        private volatile bool stopping;
        private readonly object snapshotLock = new object();
        /// <summary>
        /// The report is replaced as a whole under snapshotLock and is never edited in place after
        /// it is published.
        /// </summary>
        private Dictionary<string, object> snapshot;
        private readonly DateTime startedAtUtc = DateTime.UtcNow;
        /// <summary>
        /// These are set only when a probe succeeds, so they keep the time of the last success
        /// across failed passes.
        /// </summary>
        private DateTime? lastCoreHealthUtc;
        private DateTime? lastWebHealthUtc;

        public SupervisorHealthMonitor(IServerProcessController processManager, ISupervisorCoreControl coreClient, ServerRecoveryCoordinator coordinator)
        {
            this.processManager = processManager;
            this.coreClient = coreClient;
            this.coordinator = coordinator;
            // Built here so that GetSnapshot has a report before Start is called; it is marked
            // unreachable, with -1 response times.
            snapshot = CreateSnapshot(processManager.RefreshServerIdentity(), false, -1, null, false, -1);
            thread = new Thread(Run) { IsBackground = true, Name = "LiveSoundRack Supervisor Health" };
        }

        public void Start()
        {
            thread.Start();
        }

        public Dictionary<string, object> GetSnapshot()
        {
            lock (snapshotLock)
            {
                // Copies only the outer dictionary. The nested section dictionaries are shared,
                // which holds because a published report is never changed.
                return new Dictionary<string, object>(snapshot);
            }
        }

        public void Dispose()
        {
            stopping = true;
            if (thread.IsAlive)
            {
                thread.Join(2000);
            }
        }

        private void Run()
        {
            while (!stopping)
            {
                long coreMs = -1;
                long webMs = -1;
                CoreHealthSnapshot health = null;
                // The identity is looked up again on each pass, so a restarted server with a new
                // process id is followed.
                ServerProcessLookupResult lookup = processManager.RefreshServerIdentity();
                // This short-circuits: the core is probed, with a 500 ms timeout, only when the
                // lookup state is Found.
                bool coreReachable = lookup.State == ServerProcessLookupState.Found
                    && coreClient.TryGetCoreHealth(lookup.Identity, 500, out coreMs, out health);
                if (!coreReachable)
                {
                    // Forces -1 so that a failed probe never reports a time that the health call
                    // may have written to its out value.
                    coreMs = -1;
                }

                // The web probe needs the core's session id, so it runs only after a successful
                // core probe. While the core is down, the web host reads as unreachable for that
                // pass.
                bool webReachable = coreReachable
                    && coreClient.WaitForWebHealth(lookup.Identity, health.SessionId, 500, CancellationToken.None, out webMs);
                if (!webReachable)
                {
                    webMs = -1;
                }

                if (coreReachable)
                {
                    lastCoreHealthUtc = DateTime.UtcNow;
                }
                if (webReachable)
                {
                    lastWebHealthUtc = DateTime.UtcNow;
                }

                // Built outside the lock, so the lock guards only the reference swap.
                Dictionary<string, object> next = CreateSnapshot(lookup, coreReachable, coreMs, health, webReachable, webMs);
                lock (snapshotLock)
                {
                    snapshot = next;
                }

                // Gives about 1 s between passes on top of probe time, which can reach 500 ms per
                // probe. The stopping flag is checked every 100 ms.
                for (int slept = 0; slept < 1000 && !stopping; slept += 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// The core state is chosen in order: an ambiguous lookup comes first, then stopped when
        /// the process was not found, and otherwise running or not-responding depending on the
        /// probe. For example, a found process whose health call timed out reads "not-responding".
        /// For the web state, reachable gives running; otherwise the process flag picks
        /// not-responding or stopped.
        /// </summary>
        private Dictionary<string, object> CreateSnapshot(ServerProcessLookupResult lookup, bool coreReachable, long coreMs, CoreHealthSnapshot coreHealth, bool webReachable, long webMs)
        {
            ServerProcessIdentity identity = lookup.Identity;
            bool coreProcessRunning = lookup.State == ServerProcessLookupState.Found;
            bool webProcessRunning = processManager.IsWebProcessRunning;
            ServerRecoveryOperationSnapshot operation = coordinator.GetOperationSnapshot();
            // Audio, recording and playback values are null unless the core answered. Core uptime
            // is clamped at 0, so a start time later than now never gives a negative value. A
            // missing operation state reads as idle.
            return new Dictionary<string, object>
            {
                { "schemaVersion", 1 },
                {
                    "supervisor",
                    new Dictionary<string, object>
                    {
                        { "state", "online" },
                        { "processId", Process.GetCurrentProcess().Id },
                        { "version", typeof(SupervisorHealthMonitor).Assembly.GetName().Version.ToString() },
                        { "startedAtUtc", Utc(startedAtUtc) },
                        { "uptimeMs", (long)(DateTime.UtcNow - startedAtUtc).TotalMilliseconds }
                    }
                },
                {
                    "serverCore",
                    new Dictionary<string, object>
                    {
                        { "state", lookup.State == ServerProcessLookupState.Ambiguous ? "ambiguous" : !coreProcessRunning ? "stopped" : (coreReachable ? "running" : "not-responding") },
                        { "processRunning", coreProcessRunning },
                        { "apiReachable", coreReachable },
                        { "processId", identity == null ? 0 : identity.ProcessId },
                        { "processStartTimeUtc", identity == null ? "" : Utc(new DateTime(identity.StartTimeUtcTicks, DateTimeKind.Utc)) },
                        { "sessionId", coreReachable && coreHealth != null ? coreHealth.SessionId : "" },
                        { "uptimeMs", identity == null ? 0 : Math.Max(0, (long)(DateTime.UtcNow - new DateTime(identity.StartTimeUtcTicks, DateTimeKind.Utc)).TotalMilliseconds) },
                        { "lastResponseMs", coreMs },
                        { "lastSuccessfulHealthUtc", lastCoreHealthUtc.HasValue ? Utc(lastCoreHealthUtc.Value) : "" },
                        { "audioRunning", coreReachable && coreHealth != null ? coreHealth.AudioRunning : (object)null },
                        { "recording", coreReachable && coreHealth != null ? coreHealth.Recording : (object)null },
                        { "playbackActive", coreReachable && coreHealth != null ? coreHealth.PlaybackActive : (object)null }
                    }
                },
                {
                    "webHost",
                    new Dictionary<string, object>
                    {
                        { "state", webReachable ? "running" : webProcessRunning ? "not-responding" : "stopped" },
                        { "processRunning", webProcessRunning },
                        { "httpReachable", webReachable },
                        { "lastResponseMs", webMs },
                        { "lastSuccessfulHealthUtc", lastWebHealthUtc.HasValue ? Utc(lastWebHealthUtc.Value) : "" }
                    }
                },
                {
                    "operation",
                    new Dictionary<string, object>
                    {
                        { "operationId", operation.OperationId ?? "" },
                        { "kind", operation.Kind ?? "" },
                        { "state", operation.State ?? "idle" },
                        { "startedAtUtc", operation.StartedAtUtc.HasValue ? Utc(operation.StartedAtUtc.Value) : "" },
                        { "updatedAtUtc", operation.UpdatedAtUtc.HasValue ? Utc(operation.UpdatedAtUtc.Value) : "" },
                        { "message", operation.Message ?? "" },
                        { "errorCode", operation.ErrorCode ?? "" }
                    }
                }
            };
        }

        /// <summary>
        /// Converts to UTC first, which leaves values that are already UTC unchanged, then formats
        /// with the invariant culture as millisecond ISO 8601 text ending in Z.
        /// </summary>
        private static string Utc(DateTime value)
        {
            return value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
