/*
 * Runs every start, stop, restart and crash recovery of the server's Core process, one at a time,
 * and publishes the progress of the latest one as a single shared operation record. Each request
 * first reserves that record under operationLock in TryReserveOperation, and is rejected if
 * another operation is still active, the coordinator is stopping, or the remote cooldown has not
 * run out. Local requests then run on the caller's thread and throw on failure. Remote recovery
 * runs on the thread pool and reports failure only through the record. Both paths then take
 * lifecycleGate for the actual work and set lifecycleIdle when they finish.
 * SupervisorCoreControlClient provides the HTTP side, a graceful stop request and health polling
 * of Core and Web, which the recovery sequence uses to check that the replacement is the exact
 * process it started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LiveSoundRack.Tray.Services
{
    /// <summary>
    /// Callers reserve the single operation slot first, then run the work under lifecycleGate.
    /// Shutdown flips the stopping flag, which both admission and the running steps check.
    /// </summary>
    internal sealed class ServerRecoveryCoordinator : IServerRecoveryAdmissionController, IDisposable
    {
        private readonly IServerProcessController processManager;
        private readonly ISupervisorCoreControl coreControlClient;
        private readonly ServerRecoveryTimeouts timeouts;
        /// <summary>
        /// Serializes the body of local and remote operations. A new operation can be admitted once
        /// the previous state is terminal but before that operation's finally block runs, and this
        /// gate makes the new one wait until the old one has released.
        /// </summary>
        private readonly SemaphoreSlim lifecycleGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Signalled when no reserved operation is still running. TryReserveOperation resets it,
        /// and each operation's finally block sets it again, so WaitForLifecycleIdle blocks while
        /// an admitted operation is pending or executing.
        /// </summary>
        private readonly ManualResetEventSlim lifecycleIdle = new ManualResetEventSlim(true);
        /// <summary>
        /// Cancelled by MarkStopping. Its token is passed to the Core and Web health polls so that
        /// a shutdown ends those waits early instead of running out their full timeouts.
        /// </summary>
        private readonly CancellationTokenSource shutdownCancellation = new CancellationTokenSource();
        /// <summary>
        /// Guards operation, cooldownUntilUtc, activeRecoveryTask and stopping. Every read and
        /// write of the operation record happens inside this lock.
        /// </summary>
        private readonly object operationLock = new object();
        /// <summary>
        /// The one current or most recent operation. It is replaced on admission and mutated in
        /// place by Update and Complete, and only while its OperationId matches the id they were
        /// given.
        /// </summary>
        private ServerRecoveryOperationSnapshot operation = IdleSnapshot();
        /// <summary>
        /// Set three seconds after any operation completes or fails. Only remote recovery
        /// admissions compare against it, so local operations are never held back by it.
        /// </summary>
        private DateTime cooldownUntilUtc;
        /// <summary>
        /// The thread-pool task of the latest remote recovery, read by shutdown so that a finished
        /// task's outcome can be observed.
        /// </summary>
        private Task activeRecoveryTask;
        /// <summary>
        /// Incremented atomically for each admitted operation and combined with the process id to
        /// form operation ids.
        /// </summary>
        private int operationSequence;
        /// <summary>
        /// Set to 1 by ShutdownAndWait so that Dispose skips a second shutdown wait.
        /// </summary>
        private int shutdownWaitInvoked;
        /// <summary>
        /// Once true it stays true. New admissions are rejected, and running recoveries stop or
        /// wrap up at their next check.
        /// </summary>
        private bool stopping;

        public ServerRecoveryCoordinator(ServerProcessManager processManager, SupervisorCoreControlClient coreControlClient)
            : this(processManager, coreControlClient, ServerRecoveryTimeouts.Production())
        {
        }

        /// <summary>
        /// Rejects null collaborators up front, because every operation path calls both controllers
        /// and reads the timeouts.
        /// </summary>
        internal ServerRecoveryCoordinator(IServerProcessController processManager, ISupervisorCoreControl coreControlClient, ServerRecoveryTimeouts timeouts)
        {
            if (processManager == null) throw new ArgumentNullException("processManager");
            if (coreControlClient == null) throw new ArgumentNullException("coreControlClient");
            if (timeouts == null) throw new ArgumentNullException("timeouts");

            this.processManager = processManager;
            this.coreControlClient = coreControlClient;
            this.timeouts = timeouts;
        }

        public ServerRecoveryOperationSnapshot GetOperationSnapshot()
        {
            // Taking the lock keeps the read from interleaving with Update or Complete, which
            // change several fields of the same record.
            lock (operationLock)
            {
                return operation.Clone();
            }
        }

        public ServerRecoveryAdmission TryBeginRecovery(ServerRecoveryKind kind)
        {
            ServerRecoveryOperationSnapshot accepted;
            ServerRecoveryOperationSnapshot previousRemoteTerminal;
            // ForceRestart maps to "force-restart" and every other kind maps to "restart". These
            // are the two names IsRemoteKind recognises, and passing true makes the admission
            // check the cooldown.
            ServerRecoveryAdmission admission = TryReserveOperation(kind == ServerRecoveryKind.ForceRestart ? "force-restart" : "restart", "Server recovery operation accepted.", true, out accepted, out previousRemoteTerminal);
            if (!admission.Accepted)
            {
                return admission;
            }

            // The recovery runs asynchronously. The admission returned to the caller only says
            // that it was accepted, and its outcome is read later through GetOperationSnapshot.
            Task task = Task.Run(delegate { ExecuteRecovery(accepted.OperationId, kind); });
            // The task is stored under the lock so that ShutdownAndWaitCore reads a consistent
            // reference. It may already be running by the time it is stored.
            lock (operationLock)
            {
                activeRecoveryTask = task;
            }
            return admission;
        }

        public void StartLocalServer(bool launchedByWindowsStartup)
        {
            // The operation kind records whether the start came from Windows startup ("startup")
            // or from a local request ("local-start").
            ExecuteLocal(
                launchedByWindowsStartup ? "startup" : "local-start",
                "Starting Server.Core.",
                delegate
                {
                    ServerProcessLookupResult lookup = processManager.RefreshServerIdentity();
                    // A Core that is already running counts as success. The operation still
                    // completes as "completed" without launching anything.
                    if (lookup.State == ServerProcessLookupState.Found)
                    {
                        return;
                    }

                    // More than one matching process means the code cannot tell which one is
                    // owned, so it refuses to start another. The exception turns into a failed
                    // operation in ExecuteLocal.
                    if (lookup.State == ServerProcessLookupState.Ambiguous)
                    {
                        throw new InvalidOperationException("Multiple Server.Core processes match the expected executable path.");
                    }

                    // Any previous Web processes must be gone before the new Core starts. The wait
                    // throws TimeoutException after WebExitMilliseconds.
                    ServerProcessIdentity[] oldWebProcesses = processManager.CaptureWebProcessIdentities();
                    WaitForOldWebProcessesOrThrow(oldWebProcesses);
                    processManager.StartServerHidden(launchedByWindowsStartup);
                });
        }

        public void StopLocalServer(Action gracefulStop, int timeoutMilliseconds)
        {
            if (gracefulStop == null) throw new ArgumentNullException("gracefulStop");

            ExecuteLocal(
                "local-stop",
                "Stopping Server.Core.",
                delegate
                {
                    // The Web identities are captured before the stop, so only the processes that
                    // existed beforehand are waited on.
                    ServerProcessIdentity[] oldWebProcesses = processManager.CaptureWebProcessIdentities();
                    gracefulStop();
                    // The graceful stop delegate only asks the Core to stop. Exit is confirmed
                    // here against the caller's timeout, not the configured CoreExitMilliseconds.
                    if (!processManager.WaitForServerExit(timeoutMilliseconds))
                    {
                        throw new TimeoutException("Server.Core accepted the graceful stop command, but did not exit in time.");
                    }

                    WaitForOldWebProcessesOrThrow(oldWebProcesses);
                });
        }

        public void RestartForPrewarm(Action gracefulStop, int timeoutMilliseconds)
        {
            if (gracefulStop == null) throw new ArgumentNullException("gracefulStop");

            ExecuteLocal(
                "prewarm-restart",
                "Restarting Server.Core for Waves prewarm.",
                delegate
                {
                    // The same stop-and-wait sequence as StopLocalServer, with the difference that
                    // a replacement Core is started once the old Web processes are gone.
                    ServerProcessIdentity[] oldWebProcesses = processManager.CaptureWebProcessIdentities();
                    gracefulStop();
                    if (!processManager.WaitForServerExit(timeoutMilliseconds))
                    {
                        throw new TimeoutException("Server.Core did not complete the scheduled prewarm restart handoff.");
                    }

                    WaitForOldWebProcessesOrThrow(oldWebProcesses);
                    // The parameterless overload is used here, while StartLocalServer passes its
                    // startup flag.
                    processManager.StartServerHidden();
                });
        }

        /// <summary>
        /// Retries the prewarm restart at most once, and only when the first try was rejected
        /// because another operation was in progress. Any other rejection, and any failure of the
        /// restart itself, propagates unchanged.
        /// </summary>
        public void RestartForPrewarmWhenIdle(Action gracefulStop, int timeoutMilliseconds, int admissionWaitTimeoutMilliseconds)
        {
            try
            {
                RestartForPrewarm(gracefulStop, timeoutMilliseconds);
            }
            catch (ServerLifecycleAdmissionException ex)
            {
                // The admission codes are matched ordinally. For example,
                // "supervisor-tray-stopping" is rethrown at once rather than waited out.
                if (!string.Equals(ex.Code, "supervisor-operation-in-progress", StringComparison.Ordinal))
                {
                    throw;
                }

                // A negative admission wait behaves like 0, which checks the idle signal once
                // without blocking.
                if (!WaitForLifecycleIdle(admissionWaitTimeoutMilliseconds))
                {
                    throw new TimeoutException("Timed out waiting to retry the scheduled Waves prewarm restart.");
                }

                // The second attempt can still be rejected if another operation was admitted
                // between the idle signal and this call. That exception is not caught.
                RestartForPrewarm(gracefulStop, timeoutMilliseconds);
            }
        }

        public void MarkStopping()
        {
            lock (operationLock)
            {
                // The flag is set under the lock so that a TryReserveOperation running at the same
                // time either sees it or completes its admission before it.
                stopping = true;
            }
            // Cancelling after the flag is set means that a health poll which sees the
            // cancellation also sees stopping, which sends it down the shutdown branches.
            shutdownCancellation.Cancel();
        }

        public bool WaitForLifecycleIdle(int timeoutMilliseconds)
        {
            // Clamping turns negative values, including -1, into an immediate check instead of an
            // infinite wait.
            return lifecycleIdle.Wait(Math.Max(0, timeoutMilliseconds));
        }

        public ServerRecoveryShutdownSnapshot ShutdownAndWait(int timeoutMilliseconds)
        {
            // Recording the call first means that Dispose, which checks this flag, does not start
            // a second shutdown wait.
            Interlocked.Exchange(ref shutdownWaitInvoked, 1);
            return ShutdownAndWaitCore(timeoutMilliseconds);
        }

        private ServerRecoveryShutdownSnapshot ShutdownAndWaitCore(int timeoutMilliseconds)
        {
            MarkStopping();
            // The wait is bounded. If it times out, lifecycleCompleted is false and the snapshot
            // reports whatever state the operation had reached.
            bool lifecycleCompleted = WaitForLifecycleIdle(timeoutMilliseconds);
            Task activeTask;
            lock (operationLock)
            {
                activeTask = activeRecoveryTask;
            }
            if (lifecycleCompleted && activeTask != null && activeTask.IsCompleted)
            {
                // The task is only touched when it has already completed, so Wait(0) does not
                // block. Any exception it carries is observed and discarded.
                try { activeTask.Wait(0); } catch { }
            }
            // The process lookup is taken after the wait, so the snapshot reports whether a Core
            // is left running after shutdown.
            ServerProcessLookupResult lookup = processManager.RefreshServerIdentity();
            ServerRecoveryOperationSnapshot snapshot = GetOperationSnapshot();
            return new ServerRecoveryShutdownSnapshot
            {
                LifecycleCompleted = lifecycleCompleted,
                ProcessState = lookup.State,
                ProcessId = lookup.Identity != null ? lookup.Identity.ProcessId : 0,
                OperationId = snapshot.OperationId ?? string.Empty,
                OperationState = snapshot.State ?? "idle"
            };
        }

        public ServerRecoveryShutdownSnapshot ShutdownAndWait()
        {
            return ShutdownAndWait(timeouts.ShutdownWaitMilliseconds);
        }

        public void Dispose()
        {
            // CompareExchange runs the shutdown wait only when ShutdownAndWait has never been
            // called, and it also prevents two Dispose calls from both waiting.
            if (Interlocked.CompareExchange(ref shutdownWaitInvoked, 1, 0) == 0)
            {
                ShutdownAndWaitCore(timeouts.ShutdownWaitMilliseconds);
            }
        }

        /// <summary>
        /// Runs a local lifecycle action synchronously. Rejection surfaces as
        /// ServerLifecycleAdmissionException carrying the admission code, and any failure inside
        /// the action is recorded as a failed operation and then rethrown to the caller.
        /// </summary>
        private void ExecuteLocal(string kind, string message, Action action)
        {
            ServerRecoveryOperationSnapshot accepted;
            ServerRecoveryOperationSnapshot previousRemoteTerminal;
            // Passing false skips the cooldown and captures a finished remote operation, so that
            // it can be restored afterwards.
            ServerRecoveryAdmission admission = TryReserveOperation(kind, message, false, out accepted, out previousRemoteTerminal);
            if (!admission.Accepted)
            {
                throw new ServerLifecycleAdmissionException(admission.Code, admission.Error);
            }

            // Blocks without a timeout until any operation still finishing its finally block has
            // released the gate.
            lifecycleGate.Wait();
            try
            {
                lock (operationLock)
                {
                    // Shutdown may begin between admission and this point. Throwing here goes
                    // through the catch, so the operation is still marked failed.
                    if (stopping) throw new InvalidOperationException("LiveSoundRack Server is stopping.");
                }
                Update(accepted.OperationId, "running", message);
                action();
                Complete(accepted.OperationId, "completed", "Local server lifecycle operation completed.", string.Empty);
                // Runs only on success, so a failed local operation stays visible in the snapshot
                // rather than being replaced by the earlier remote result.
                RestoreRemoteTerminalAfterLocal(accepted.OperationId, previousRemoteTerminal);
            }
            catch (Exception ex)
            {
                // Every exception from the action, including timeouts and the stopping check, is
                // recorded under the one code "supervisor-local-operation-failed".
                Fail(accepted.OperationId, "supervisor-local-operation-failed", ex.Message);
                throw;
            }
            finally
            {
                lifecycleGate.Release();
                // The gate is released before the idle event is set, so a waiter woken by the
                // event can take the gate right away.
                lifecycleIdle.Set();
            }
        }

        /// <summary>
        /// Replaces the Core process through fixed stages: probe, stop (graceful or forced), wait
        /// for old Web, start, verify identity, Core health, Web health. Each stage is written to
        /// the record first. Every exit ends in Complete or Fail, and no exception leaves the
        /// method.
        /// </summary>
        private void ExecuteRecovery(string operationId, ServerRecoveryKind kind)
        {
            // The gate is taken on the thread-pool thread, after the admission has already marked
            // this operation active.
            lifecycleGate.Wait();
            try
            {
                lock (operationLock)
                {
                    if (stopping)
                    {
                        Fail(operationId, "supervisor-tray-stopping", "LiveSoundRack Server is stopping.");
                        return;
                    }
                }
                // Each Update is ignored if a different operation has since taken over the record.
                Update(operationId, "probing", "Checking the current Server.Core process identity.");

                ServerProcessLookupResult current = processManager.RefreshServerIdentity();
                if (current.State == ServerProcessLookupState.Ambiguous)
                {
                    Fail(operationId, "supervisor-process-ambiguous", "Multiple Server.Core processes match the expected executable path.");
                    return;
                }
                // Shutdown is checked before any process is touched, so an early cancellation
                // leaves the running Core alone.
                if (IsStoppingRequested())
                {
                    CancelBeforeMutation(operationId);
                    return;
                }

                // The Web process identities are captured before the old Core is stopped, so the
                // later wait covers only the Web processes from before the restart.
                ServerProcessIdentity[] oldWebProcesses = processManager.CaptureWebProcessIdentities();
                bool oldCoreConfirmedStopped = false;
                bool coreStopWasNotCommitted = false;

                if (current.State == ServerProcessLookupState.Found)
                {
                    // A forced restart skips the graceful request and terminates the exact process
                    // that the probe identified.
                    if (kind == ServerRecoveryKind.ForceRestart)
                    {
                        if (IsStoppingRequested())
                        {
                            CancelBeforeMutation(operationId);
                            return;
                        }
                        // On failure, ForceTerminate has already recorded the error, so this
                        // method only returns.
                        if (!ForceTerminate(operationId, current.Identity)) return;
                        oldCoreConfirmedStopped = true;
                    }
                    else
                    {
                        if (IsStoppingRequested())
                        {
                            CancelBeforeMutation(operationId);
                            return;
                        }
                        Update(operationId, "requesting-graceful-stop", "Requesting Server.Core graceful preparation and stop.");
                        string prepareError;
                        // The request can take up to 90 seconds. Rejected ends the operation, and
                        // both Accepted and Unreachable continue toward a confirmed stop.
                        SupervisorStopResult stopResult = coreControlClient.RequestSupervisorStop(out prepareError);
                        if (stopResult == SupervisorStopResult.Rejected)
                        {
                            Fail(operationId, "supervisor-core-prepare-rejected", string.IsNullOrWhiteSpace(prepareError) ? "Server.Core rejected graceful restart preparation." : prepareError);
                            return;
                        }

                        // The flag is true for Accepted and Unreachable, the two outcomes where
                        // the stop may already be under way. It lets the later stopping check
                        // continue instead of cancelling.
                        coreStopWasNotCommitted = stopResult == SupervisorStopResult.Accepted || stopResult == SupervisorStopResult.Unreachable;

                        if (stopResult == SupervisorStopResult.Accepted)
                        {
                            Update(operationId, "waiting-for-exit", "Waiting for Server.Core to exit.");
                            // When the Core exits within CoreExitMilliseconds no forced
                            // termination is needed. Otherwise the exact process is terminated.
                            if (processManager.WaitForServerExit(timeouts.CoreExitMilliseconds))
                            {
                                oldCoreConfirmedStopped = true;
                            }
                            else
                            {
                                // The Core accepted the stop but is still running, so it is
                                // terminated. The lookup fallback also covers a process that
                                // exited in the meantime.
                                if (!CompleteCommittedCoreStop(operationId, current.Identity)) return;
                                oldCoreConfirmedStopped = true;
                            }
                        }
                        else
                        {
                            // Unreachable also goes through termination, because a stop request
                            // that timed out may still have reached the Core.
                            if (!CompleteCommittedCoreStop(operationId, current.Identity)) return;
                            oldCoreConfirmedStopped = true;
                        }
                    }
                }

                // When the probe found no Core, neither flag is set, so a shutdown at this point
                // cancels before anything is started. On the Found path the old Core was already
                // confirmed stopped, so the sequence carries on.
                if (IsStoppingRequested() && !oldCoreConfirmedStopped && !coreStopWasNotCommitted)
                {
                    CancelBeforeMutation(operationId);
                    return;
                }

                Update(operationId, "waiting-for-web-exit", "Waiting for the old Server.Web process to exit.");
                // Starting while an old Web process is still alive is refused, and the operation
                // fails without a replacement Core.
                if (!processManager.WaitForWebProcessesExit(oldWebProcesses, timeouts.WebExitMilliseconds))
                {
                    Fail(operationId, "supervisor-old-web-exit-timeout", "The old Server.Web process did not exit before replacement startup.");
                    return;
                }

                Update(operationId, "starting", "Starting Server.Core.");
                ServerProcessIdentity replacement;
                try
                {
                    // A launch exception is recorded through Fail instead of reaching the outer
                    // catch, so it keeps the specific "supervisor-start-failed" code.
                    replacement = processManager.StartServerHidden();
                }
                catch (Exception ex)
                {
                    Fail(operationId, "supervisor-start-failed", ex.Message);
                    return;
                }
                // Only a process that the manager itself launched counts as the replacement, so a
                // Core found by path alone is not accepted.
                if (replacement == null || !replacement.StartedByCurrentServer)
                {
                    Fail(operationId, "supervisor-start-identity-not-owned", "Replacement Server.Core exact launch identity was not captured.");
                    return;
                }
                // A second lookup checks that the Core now matched on disk is the same process
                // that was just launched, before health is trusted.
                ServerProcessLookupResult currentReplacement = processManager.RefreshServerIdentity();
                if (currentReplacement.State != ServerProcessLookupState.Found ||
                    !ServerProcessIdentityPolicy.IdentitiesEqual(replacement, currentReplacement.Identity))
                {
                    Fail(operationId, "supervisor-start-identity-mismatch", "Replacement Server.Core identity changed before health verification.");
                    return;
                }
                // Once a replacement is running, shutdown no longer cancels the operation. It
                // completes with a warning so that the record shows a Core was left started.
                if (IsStoppingRequested())
                {
                    CompleteReplacementForShutdown(operationId);
                    return;
                }

                Update(operationId, "waiting-for-core-health", "Waiting for the exact Server.Core health check.");
                long coreResponseMilliseconds;
                CoreHealthSnapshot coreSnapshot;
                // The poll requires the health endpoint to report the replacement's process id. It
                // can end early when shutdown cancels the token.
                if (!coreControlClient.WaitForCoreHealth(replacement, timeouts.CoreHealthMilliseconds, shutdownCancellation.Token, out coreResponseMilliseconds, out coreSnapshot))
                {
                    if (IsStoppingRequested())
                    {
                        CompleteReplacementForShutdown(operationId);
                        return;
                    }
                    Fail(operationId, "supervisor-core-health-timeout", "The exact replacement Server.Core did not become healthy in time.");
                    return;
                }
                if (IsStoppingRequested())
                {
                    CompleteReplacementForShutdown(operationId);
                    return;
                }

                Update(operationId, "waiting-for-web-health", "Waiting for Server.Web to report the replacement Core session.");
                long webResponseMilliseconds;
                // Passing the Core session id makes Web health succeed only once Web reports that
                // exact session.
                if (!coreControlClient.WaitForWebHealth(replacement, coreSnapshot.SessionId, timeouts.WebHealthMilliseconds, shutdownCancellation.Token, out webResponseMilliseconds))
                {
                    if (IsStoppingRequested())
                    {
                        CompleteReplacementForShutdown(operationId);
                        return;
                    }
                    // A running, healthy Core is still treated as recovered, so a Web timeout
                    // gives "completed-with-warning" rather than a failure.
                    Complete(operationId, "completed-with-warning", "Server.Core recovered, but Server.Web did not report the replacement Core session.", "supervisor-web-health-timeout");
                    return;
                }

                Complete(operationId, "completed", "LiveSoundRack Server recovery completed.", string.Empty);
            }
            catch (Exception ex)
            {
                // Any unexpected exception, for example from a process lookup, becomes a failure
                // here, because the method runs unobserved on the thread pool.
                Fail(operationId, "supervisor-operation-failed", ex.Message);
            }
            finally
            {
                lifecycleGate.Release();
                lifecycleIdle.Set();
            }
        }

        /// <summary>
        /// Returns false after recording the failure, so callers can just return.
        /// </summary>
        private bool ForceTerminate(string operationId, ServerProcessIdentity identity)
        {
            Update(operationId, "force-terminating", "Terminating the exact Server.Core process.");
            if (!processManager.TryTerminateExact(identity, timeouts.ForceExitMilliseconds))
            {
                Fail(operationId, "supervisor-force-terminate-failed", "Server.Core exact termination failed or its identity changed.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Used when a stop request may have been committed without a confirmed exit. It counts
        /// success either as a confirmed exact termination or as a later lookup that finds no Core
        /// at all.
        /// </summary>
        private bool CompleteCommittedCoreStop(string operationId, ServerProcessIdentity identity)
        {
            Update(operationId, "force-terminating", "Terminating the exact Server.Core process after a potentially committed stop request.");
            if (processManager.TryTerminateExact(identity, timeouts.ForceExitMilliseconds)) return true;

            // Stopped means no process is left. Found or Ambiguous here means a process may still be
            // running that this code could not terminate.
            if (processManager.RefreshServerIdentity().State == ServerProcessLookupState.Stopped) return true;

            Fail(operationId, "supervisor-force-terminate-failed", "Server.Core exact termination failed or its identity changed after the stop request may have been committed.");
            return false;
        }

        private bool IsStoppingRequested()
        {
            lock (operationLock)
            {
                return stopping;
            }
        }

        /// <summary>
        /// Used only before any process has been stopped or started, so the running Core is
        /// unchanged when this code is recorded.
        /// </summary>
        private void CancelBeforeMutation(string operationId)
        {
            Fail(operationId, "supervisor-shutdown-cancelled", "Server recovery was cancelled before changing the running Core.");
        }

        /// <summary>
        /// The replacement is left running, and the warning code lets callers tell this outcome
        /// apart from a normal completion.
        /// </summary>
        private void CompleteReplacementForShutdown(string operationId)
        {
            Complete(operationId, "completed-with-warning", "Replacement Server.Core was started before Supervisor shutdown.", "supervisor-shutdown-after-replacement");
        }

        /// <summary>
        /// Local counterpart of the recovery-stage Web wait: it throws instead of recording, and
        /// ExecuteLocal turns the exception into a failed operation.
        /// </summary>
        private void WaitForOldWebProcessesOrThrow(ServerProcessIdentity[] oldWebProcesses)
        {
            if (!processManager.WaitForWebProcessesExit(oldWebProcesses, timeouts.WebExitMilliseconds))
            {
                throw new TimeoutException("The old Server.Web process did not exit before the server lifecycle operation continued.");
            }
        }

        /// <summary>
        /// Admits at most one operation at a time. All checks and the switch to the new record
        /// happen under a single lock, so two callers cannot both be accepted.
        /// </summary>
        private ServerRecoveryAdmission TryReserveOperation(string kind, string message, bool enforceCooldown, out ServerRecoveryOperationSnapshot accepted, out ServerRecoveryOperationSnapshot previousRemoteTerminal)
        {
            accepted = null;
            previousRemoteTerminal = null;
            lock (operationLock)
            {
                // Order of rejection: stopping first, then an active operation, then the cooldown
                // (remote only). For example, a restart requested two seconds after a completion
                // gets "supervisor-cooldown-active", while a local start is admitted.
                if (stopping) return Rejected("supervisor-tray-stopping", "LiveSoundRack Server is stopping.");
                if (IsActive(operation.State)) return Rejected("supervisor-operation-in-progress", "A server lifecycle operation is already in progress.");
                if (enforceCooldown && DateTime.UtcNow < cooldownUntilUtc) return Rejected("supervisor-cooldown-active", "The server recovery cooldown is active.");

                DateTime now = DateTime.UtcNow;
                // A local admission keeps the finished remote record, so it can be put back once
                // the local operation succeeds.
                if (!enforceCooldown && !IsActive(operation.State) && IsRemoteKind(operation.Kind))
                {
                    previousRemoteTerminal = operation.Clone();
                }
                // The id is the current process id, a dash and the sequence number, for example
                // "4120-7" for the seventh admission in process 4120.
                accepted = new ServerRecoveryOperationSnapshot
                {
                    OperationId = Process.GetCurrentProcess().Id + "-" + Interlocked.Increment(ref operationSequence),
                    Kind = kind,
                    State = "accepted",
                    StartedAtUtc = now,
                    UpdatedAtUtc = now,
                    Message = message,
                    ErrorCode = string.Empty
                };
                // The reset happens inside the lock before the new record is published, so
                // WaitForLifecycleIdle cannot return between admission and the start of execution.
                lifecycleIdle.Reset();
                operation = accepted;
                return new ServerRecoveryAdmission
                {
                    Accepted = true,
                    OperationId = accepted.OperationId,
                    Kind = accepted.Kind,
                    State = accepted.State
                };
            }
        }

        /// <summary>
        /// After a successful local operation, the previous remote operation's terminal record is
        /// restored, so the snapshot again shows the last remote restart result. This is skipped
        /// when another operation has since taken over or is active.
        /// </summary>
        private void RestoreRemoteTerminalAfterLocal(string localOperationId, ServerRecoveryOperationSnapshot previousRemoteTerminal)
        {
            if (previousRemoteTerminal == null) return;
            lock (operationLock)
            {
                if (string.Equals(operation.OperationId, localOperationId, StringComparison.Ordinal) && !IsActive(operation.State))
                {
                    operation = previousRemoteTerminal;
                }
            }
        }

        private void Update(string operationId, string state, string message)
        {
            lock (operationLock)
            {
                // Writes for an operation that has been replaced are silently dropped, so a late
                // recovery step cannot overwrite a newer operation.
                if (!string.Equals(operation.OperationId, operationId, StringComparison.Ordinal)) return;
                operation.State = state;
                operation.Message = message;
                operation.UpdatedAtUtc = DateTime.UtcNow;
            }
        }

        private void Fail(string operationId, string code, string message)
        {
            Complete(operationId, "failed", message, code);
        }

        /// <summary>
        /// Writes the terminal state and, through the same id check, starts the three-second
        /// cooldown. A null code is stored as empty.
        /// </summary>
        private void Complete(string operationId, string state, string message, string code)
        {
            lock (operationLock)
            {
                if (!string.Equals(operation.OperationId, operationId, StringComparison.Ordinal)) return;
                operation.State = state;
                operation.Message = message;
                operation.ErrorCode = code ?? string.Empty;
                operation.UpdatedAtUtc = DateTime.UtcNow;
                cooldownUntilUtc = DateTime.UtcNow.AddSeconds(3);
            }
        }

        /// <summary>
        /// Everything other than the four terminal names counts as active, including "accepted" and
        /// any intermediate stage name. "rejected" is never stored in the record.
        /// </summary>
        private static bool IsActive(string state)
        {
            return !string.Equals(state, "idle", StringComparison.Ordinal)
                && !string.Equals(state, "completed", StringComparison.Ordinal)
                && !string.Equals(state, "completed-with-warning", StringComparison.Ordinal)
                && !string.Equals(state, "failed", StringComparison.Ordinal);
        }

        /// <summary>
        /// Only the two kinds produced by TryBeginRecovery count as remote, and every local kind
        /// string differs from both.
        /// </summary>
        private static bool IsRemoteKind(string kind)
        {
            return string.Equals(kind, "restart", StringComparison.Ordinal)
                || string.Equals(kind, "force-restart", StringComparison.Ordinal);
        }

        /// <summary>
        /// A rejection carries no operation id, and the coordinator's state is left untouched.
        /// </summary>
        private static ServerRecoveryAdmission Rejected(string code, string error)
        {
            return new ServerRecoveryAdmission
            {
                Accepted = false,
                Code = code,
                Error = error,
                State = "rejected"
            };
        }

        /// <summary>
        /// Initial record with no operation id. The shutdown snapshot maps that null id to an empty
        /// string.
        /// </summary>
        private static ServerRecoveryOperationSnapshot IdleSnapshot()
        {
            return new ServerRecoveryOperationSnapshot
            {
                Kind = string.Empty,
                State = "idle",
                Message = string.Empty,
                ErrorCode = string.Empty
            };
        }
    }

    /// <summary>
    /// Talks to the Core and Web processes over local HTTP. It sends the graceful stop request and
    /// polls the health endpoints until they report the expected process and session.
    /// </summary>
    internal sealed class SupervisorCoreControlClient : ISupervisorCoreControl
    {
        private const string DefaultCoreBaseAddress = "http://127.0.0.1:21012";
        private const string DefaultWebBaseAddress = "http://127.0.0.1:21011";
        private readonly string coreBaseAddress;
        private readonly string webBaseAddress;
        /// <summary>
        /// Sent in a request header only when it is non-blank. A null token becomes empty.
        /// </summary>
        private readonly string apiToken;
        private readonly int retryDelayMilliseconds;

        /// <summary>
        /// Uses the fixed local base addresses, a token read from an environment variable, and a
        /// 250 ms retry delay.
        /// </summary>
        public SupervisorCoreControlClient()
            : this(DefaultCoreBaseAddress, DefaultWebBaseAddress, Environment.GetEnvironmentVariable("LIVESOUNDRACK_API_TOKEN"), 250)
        {
        }

        internal SupervisorCoreControlClient(string coreBaseAddress, string webBaseAddress, string apiToken, int retryDelayMilliseconds)
        {
            this.coreBaseAddress = NormalizeBaseAddress(coreBaseAddress);
            this.webBaseAddress = NormalizeBaseAddress(webBaseAddress);
            this.apiToken = apiToken ?? string.Empty;
            // A negative delay becomes 0, which turns off sleeping between health attempts.
            this.retryDelayMilliseconds = Math.Max(0, retryDelayMilliseconds);
        }

        /// <summary>
        /// Sorts the outcome into three cases. Accepted means the server answered 202. Rejected
        /// covers any other HTTP answer or an unexpected error, with the status and body in error.
        /// Unreachable covers a connection-level failure, timeout included.
        /// </summary>
        public SupervisorStopResult RequestSupervisorStop(out string error)
        {
            error = string.Empty;
            try
            {
                HttpWebRequest request = CreateRequest(coreBaseAddress + "/server/supervisor-stop", "POST", 90000);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // A success code other than 202, such as 200, still counts as Rejected and is
                    // described like an error response.
                    if (response.StatusCode == HttpStatusCode.Accepted) return SupervisorStopResult.Accepted;
                    error = DescribeHttpRejection(response);
                    return SupervisorStopResult.Rejected;
                }
            }
            catch (WebException ex)
            {
                // GetResponse throws WebException for non-success status codes. An attached
                // response means the Core answered, so the result is a rejection rather than
                // unreachable.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    using (response)
                    {
                        error = DescribeHttpRejection(response);
                    }
                    return SupervisorStopResult.Rejected;
                }

                error = ex.Message;
                // Without a response, only the transport statuses listed in IsTransportUnavailable
                // count as Unreachable. Anything else, for example a protocol error with no
                // response, is treated as Rejected.
                return IsTransportUnavailable(ex.Status) ? SupervisorStopResult.Unreachable : SupervisorStopResult.Rejected;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return SupervisorStopResult.Rejected;
            }
        }

        public bool WaitForCoreHealth(ServerProcessIdentity expectedIdentity, int timeoutMilliseconds, CancellationToken cancellationToken, out long responseMilliseconds, out CoreHealthSnapshot snapshot)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(0, timeoutMilliseconds));
            // The do-while makes at least one attempt even with a zero timeout. Each attempt has
            // its own 500 ms request timeout, so the total time can run slightly past the
            // deadline.
            do
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    responseMilliseconds = -1;
                    snapshot = null;
                    return false;
                }
                if (TryGetCoreHealth(expectedIdentity, 500, out responseMilliseconds, out snapshot)) return true;
                // The retry pause returns early when the token is cancelled, and the cancellation
                // check at the top of the loop then ends the poll.
                SleepBeforeRetry(deadline, cancellationToken);
            }
            while (DateTime.UtcNow <= deadline);
            responseMilliseconds = -1;
            snapshot = null;
            return false;
        }

        public bool WaitForWebHealth(ServerProcessIdentity expectedIdentity, string expectedSessionId, int timeoutMilliseconds, CancellationToken cancellationToken, out long responseMilliseconds)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(0, timeoutMilliseconds));
            do
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    responseMilliseconds = -1;
                    return false;
                }
                // Web health uses the same reader as Core health but also requires the session id,
                // and the parsed snapshot is thrown away.
                if (TryReadHealth(webBaseAddress + "/api/health", expectedIdentity, expectedSessionId, 500, out responseMilliseconds, out _)) return true;
                SleepBeforeRetry(deadline, cancellationToken);
            }
            while (DateTime.UtcNow <= deadline);
            responseMilliseconds = -1;
            return false;
        }

        public bool TryGetCoreHealth(ServerProcessIdentity expectedIdentity, int timeoutMilliseconds, out long responseMilliseconds, out CoreHealthSnapshot snapshot)
        {
            return TryReadHealth(coreBaseAddress + "/health", expectedIdentity, null, timeoutMilliseconds, out responseMilliseconds, out snapshot);
        }

        /// <summary>
        /// Succeeds only when the JSON has a positive processId equal to the expected identity's
        /// and a non-blank sessionId, and, if a session is expected, that same session. Any
        /// exception, including an HTTP error or bad JSON, yields false.
        /// </summary>
        private bool TryReadHealth(string url, ServerProcessIdentity expectedIdentity, string expectedSessionId, int timeoutMilliseconds, out long responseMilliseconds, out CoreHealthSnapshot snapshot)
        {
            snapshot = null;
            responseMilliseconds = -1;
            // With no identity to compare against, nothing can match, so no request is sent.
            if (expectedIdentity == null) return false;

            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                HttpWebRequest request = CreateRequest(url, "GET", Math.Max(1, timeoutMilliseconds));
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                    Dictionary<string, object> json = new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
                    int processId;
                    string sessionId;
                    // For example, {"processId":4120,"sessionId":"a1"} matches identity 4120 with
                    // no expected session, but fails when the expected session is "b2" or the
                    // processId is 0.
                    if (json == null
                        || !TryInt(json, "processId", out processId)
                        || !TryString(json, "sessionId", out sessionId)
                        || processId != expectedIdentity.ProcessId
                        || string.IsNullOrWhiteSpace(sessionId)
                        || (!string.IsNullOrEmpty(expectedSessionId) && !string.Equals(sessionId, expectedSessionId, StringComparison.Ordinal)))
                    {
                        return false;
                    }

                    // The status flags default to false when their objects or fields are missing.
                    // Playback counts as active when it is either playing or paused.
                    snapshot = new CoreHealthSnapshot
                    {
                        ProcessId = processId,
                        SessionId = sessionId,
                        AudioRunning = NestedBool(json, "audioStatus", "running"),
                        Recording = NestedBool(json, "record", "recording"),
                        PlaybackActive = NestedBool(json, "playback", "playing") || NestedBool(json, "playback", "paused")
                    };
                    // The elapsed time covers the request plus reading and parsing the body, and
                    // it is reported only on success.
                    sw.Stop();
                    responseMilliseconds = sw.ElapsedMilliseconds;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        private HttpWebRequest CreateRequest(string url, string method, int timeoutMilliseconds)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Timeout = Math.Max(1, timeoutMilliseconds);
            request.ReadWriteTimeout = Math.Max(1, timeoutMilliseconds);
            // Each request uses a fresh connection, and ContentLength 0 makes the POST send an
            // empty body.
            request.KeepAlive = false;
            request.ContentLength = 0;
            if (!string.IsNullOrWhiteSpace(apiToken))
            {
                request.Headers["X-LSR-Token"] = apiToken;
            }
            return request;
        }

        private void SleepBeforeRetry(DateTime deadline, CancellationToken cancellationToken = default(CancellationToken))
        {
            // No pause when retrying is disabled or the deadline has already passed, so the loop
            // then ends on its condition.
            if (retryDelayMilliseconds <= 0 || DateTime.UtcNow > deadline) return;
            // Waiting on the token's handle instead of sleeping lets cancellation cut the pause
            // short.
            cancellationToken.WaitHandle.WaitOne(retryDelayMilliseconds);
        }

        /// <summary>
        /// For example, a 409 with body "busy" becomes "HTTP 409 Conflict: busy". With an empty
        /// body, no colon part is added.
        /// </summary>
        private static string DescribeHttpRejection(HttpWebResponse response)
        {
            string body = ReadResponse(response);
            string detail = "HTTP " + ((int)response.StatusCode).ToString() + " " + response.StatusDescription;
            if (!string.IsNullOrWhiteSpace(body)) detail += ": " + body;
            return detail;
        }

        /// <summary>
        /// These are the failures where the Core's state is unknown. Timeout is included, so a stop
        /// request that may have been delivered still counts as Unreachable.
        /// </summary>
        private static bool IsTransportUnavailable(WebExceptionStatus status)
        {
            return status == WebExceptionStatus.ConnectFailure
                || status == WebExceptionStatus.ConnectionClosed
                || status == WebExceptionStatus.KeepAliveFailure
                || status == WebExceptionStatus.NameResolutionFailure
                || status == WebExceptionStatus.ProxyNameResolutionFailure
                || status == WebExceptionStatus.ReceiveFailure
                || status == WebExceptionStatus.SendFailure
                || status == WebExceptionStatus.Timeout;
        }

        /// <summary>
        /// Reading the body is best effort. Any failure yields an empty string, so the rejection
        /// text keeps only the status line.
        /// </summary>
        private static string ReadResponse(HttpWebResponse response)
        {
            try
            {
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Only a real JSON boolean true counts. A string "true", a number, or a missing object all
        /// give false.
        /// </summary>
        private static bool NestedBool(Dictionary<string, object> root, string objectName, string valueName)
        {
            object rawObject;
            Dictionary<string, object> nested = root.TryGetValue(objectName, out rawObject) ? rawObject as Dictionary<string, object> : null;
            object rawValue;
            return nested != null && nested.TryGetValue(valueName, out rawValue) && rawValue is bool && (bool)rawValue;
        }

        private static bool TryInt(Dictionary<string, object> root, string name, out int value)
        {
            value = 0;
            object raw;
            if (!root.TryGetValue(name, out raw) || raw == null) return false;
            try
            {
                value = Convert.ToInt32(raw);
                // Convert accepts any numeric JSON value and numeric strings, for example "4120".
                // Values that overflow or cannot convert fail through the catch, and zero or
                // negative ids are rejected.
                return value > 0;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryString(Dictionary<string, object> root, string name, out string value)
        {
            value = null;
            object raw;
            if (!root.TryGetValue(name, out raw) || raw == null) return false;
            // A non-string value, such as a number, is treated as missing.
            value = raw as string;
            return value != null;
        }

        private static string NormalizeBaseAddress(string address)
        {
            // Trailing slashes are trimmed so that joining with paths that start with a slash does
            // not produce a double slash. A blank address is rejected at construction.
            if (string.IsNullOrWhiteSpace(address)) throw new ArgumentException("Base address is required.", "address");
            return address.TrimEnd('/');
        }
    }

    /// <summary>
    /// Health data parsed from the Core's health response. Only ProcessId and SessionId are
    /// required for a response to count as healthy.
    /// </summary>
    internal sealed class CoreHealthSnapshot
    {
        public int ProcessId { get; set; }
        public string SessionId { get; set; }
        public bool AudioRunning { get; set; }
        public bool Recording { get; set; }
        public bool PlaybackActive { get; set; }
    }

    internal sealed class ServerRecoveryTimeouts
    {
        /// <summary>
        /// Production limits in milliseconds: 10 s each for Core exit, old Web exit and forced
        /// termination, 20 s for Core health, 15 s for Web health, and 150 s for the shutdown wait.
        /// </summary>
        public static ServerRecoveryTimeouts Production()
        {
            return new ServerRecoveryTimeouts
            {
                CoreExitMilliseconds = 10000,
                WebExitMilliseconds = 10000,
                ForceExitMilliseconds = 10000,
                CoreHealthMilliseconds = 20000,
                WebHealthMilliseconds = 15000,
                ShutdownWaitMilliseconds = 150000
            };
        }

        public int CoreExitMilliseconds { get; set; }
        public int WebExitMilliseconds { get; set; }
        public int ForceExitMilliseconds { get; set; }
        public int CoreHealthMilliseconds { get; set; }
        public int WebHealthMilliseconds { get; set; }
        public int ShutdownWaitMilliseconds { get; set; }
    }

    /// <summary>
    /// Result of a shutdown wait. ProcessId is 0 when the lookup gave no identity, and
    /// OperationState falls back to "idle" when no state is set.
    /// </summary>
    internal sealed class ServerRecoveryShutdownSnapshot
    {
        public bool LifecycleCompleted { get; set; }
        public ServerProcessLookupState ProcessState { get; set; }
        public int ProcessId { get; set; }
        public string OperationId { get; set; }
        public string OperationState { get; set; }
    }

    /// <summary>
    /// Carries the admission rejection code, so callers such as RestartForPrewarmWhenIdle can
    /// branch on it. A null code is stored as empty.
    /// </summary>
    internal sealed class ServerLifecycleAdmissionException : InvalidOperationException
    {
        public ServerLifecycleAdmissionException(string code, string message)
            : base(message)
        {
            Code = code ?? string.Empty;
        }

        public string Code { get; private set; }
    }
}
