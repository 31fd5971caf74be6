/*
 * Handles "open" links in the LiveSoundRack-Editor scheme and opens the plugin editor they point
 * to. A link is parsed and its server checked against the page that holds it. Then either a local
 * server is asked to open the editor itself, or a separate EditorHost process is launched and then
 * watched. Each launch is keyed by a session key built from the canonical server identity, rack
 * index, slot index and slot instance id. A hash of that key names the cross-process launch mutex,
 * the focus pipe and the per-attempt ready event, so a second request for the same slot focuses
 * the running host instead of starting another. A small HTTP client sends the token from an
 * environment variable and tells transport failures apart from HTTP errors, while a supervisor
 * loop polls the server's /health identity and relaunches the host when the server session
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace LiveSoundRack.Client
{
    /// <summary>
    /// Starts the Client-side Original Editor helper from the LiveSoundRack-Editor:// protocol.
    /// </summary>
    internal static class OriginalEditorCoordinator
    {
        /// <summary>
        /// Shared by every JSON read in this class; MaxJsonLength set to int.MaxValue lifts the
        /// serializer's default length cap, so large server responses still deserialize.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer
        {
            MaxJsonLength = int.MaxValue
        };

        /// <summary>
        /// Compared case-insensitively by both IsEditorUri and ParseProtocolUrl.
        /// </summary>
        private const string ProtocolScheme = "LiveSoundRack-Editor";
        private const int DefaultGatewayPort = 21011;
        /// <summary>
        /// Bounds both the wait for the launch mutex and the wait for the host's ready signal; the
        /// error texts say "30 seconds", so they must change with this value.
        /// </summary>
        private const int EditorHostStartupTimeoutMilliseconds = 30000;
        /// <summary>
        /// The supervisor's poll delay starts here and is reset here after every successful probe.
        /// </summary>
        private const int StandaloneSupervisorMinimumDelayMilliseconds = 500;
        /// <summary>
        /// Upper limit of the doubling back-off; the same value is also passed as the HTTP timeout
        /// for target lookups, the server identity read and the open command.
        /// </summary>
        private const int StandaloneSupervisorMaximumDelayMilliseconds = 5000;
        /// <summary>
        /// After the host process is seen to have exited, the supervisor keeps probing this long
        /// before treating the exit as final while the server session is unchanged.
        /// </summary>
        private const int StandaloneSupervisorExitClassificationMilliseconds = 10000;
        /// <summary>
        /// Once the server has been unreachable or unresolvable for this long, the supervisor stops
        /// the host and ends.
        /// </summary>
        private const int StandaloneSupervisorRecoveryTimeoutMilliseconds = 120000;

        /// <summary>
        /// Only the absolute form and the scheme are checked here; the action and query values are
        /// validated later by ParseProtocolUrl.
        /// </summary>
        public static bool IsEditorUri(string value)
        {
            return Uri.TryCreate(value, UriKind.Absolute, out Uri uri)
                && string.Equals(uri.Scheme, ProtocolScheme, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// pageAddress is the page that holds the link; only the server that served it is contacted.
        /// </summary>
        public static void Open(string protocolUri, string pageAddress, Action<string> reportFailure)
        {
            // Checked before the thread starts so a malformed link throws to the caller instead of
            // arriving through reportFailure.
            if (!IsEditorUri(protocolUri))
            {
                throw new InvalidOperationException("The Original Editor request is invalid.");
            }

            // The work can block for a long time (mutex waits, the startup wait and a supervision
            // loop that lasts as long as the host), so it runs on its own thread and every
            // exception becomes a message for reportFailure.
            Thread thread = new Thread(() =>
            {
                try
                {
                    LaunchFromProtocolUrl(protocolUri, pageAddress);
                }
                catch (Exception ex)
                {
                    // An exception escaping a thread would end the process, so anything thrown by
                    // the callback itself is dropped.
                    try
                    {
                        reportFailure?.Invoke(ex.Message);
                    }
                    catch
                    {
                    }
                }
            })
            {
                // A background thread does not keep the process alive, so the supervision loop
                // ends when the application exits.
                IsBackground = true,
                Name = "LiveSoundRack Original Editor"
            };

            // SetApartmentState must come before Start; it throws once the thread is running.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Runs the whole request: parse, page check, server-owned attempt, focus of an existing
        /// host, then the gated launch and supervision.
        /// </summary>
        private static void LaunchFromProtocolUrl(string rawUrl, string pageAddress)
        {
            ProtocolRequest request = ParseProtocolUrl(rawUrl);
            // The API token and the editor host go only to the server whose page holds the link.
            if (!Uri.TryCreate(pageAddress, UriKind.Absolute, out Uri page)
                || !string.Equals(
                    CanonicalizeServerIdentity(request.ServerAddress),
                    CanonicalizeServerIdentity(page.Scheme + "://" + page.Host + ":" + page.Port.ToString(CultureInfo.InvariantCulture)),
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The editor link names another server than the page it is on.");
            }

            // mode=standalone skips the server-owned path; otherwise a local server that opens the
            // editor ends the request here.
            if (!request.ForceStandalone && TryOpenServerOwnedEditor(request))
            {
                return;
            }

            // Resolves the stable ids and plugin over HTTP and records the server session id that
            // the supervisor later compares against.
            EditorLaunchIdentity identity = CreateEditorLaunchIdentity(request);
            // StartEditorHost and StartSupervisedEditorHostSingleFlight build the same key from
            // the same fields; all of them must agree, or the mutex, pipe and ready-event names
            // drift apart.
            string sessionKey = CreateSessionKey(
                identity.ServerAddress,
                identity.RackIndex,
                identity.SlotIndex,
                identity.SlotInstanceId,
                0);

            // Fast path without the mutex: a host already serving this key that answers
            // ReadyFocused ends the request. Any other answer, including Starting or Unavailable,
            // falls through to the gated launch.
            if (TryFocusEditorHost(sessionKey) == EditorFocusResult.ReadyFocused)
            {
                return;
            }

            RunSingleFlightLaunch(identity, sessionKey);
        }

        /// <summary>
        /// Double-checked launch: take the per-key mutex, ask the focus pipe again, and only then
        /// start a host. The focus is checked again because another launcher may have finished
        /// while this one waited.
        /// </summary>
        private static void RunSingleFlightLaunch(EditorLaunchIdentity identity, string sessionKey)
        {
            // The "Local\" prefix puts the mutex in the current session's namespace, so only
            // launchers in the same logon session share the gate.
            using (Mutex launchGate = new Mutex(false, "Local\\LiveSoundRack.EditorHost.Launch." + StableSessionHash(sessionKey)))
            {
                bool ownsGate = false;
                Process initialHostProcess = null;
                try
                {
                    try
                    {
                        // False after 30 seconds means another launcher still holds the gate.
                        ownsGate = launchGate.WaitOne(EditorHostStartupTimeoutMilliseconds);
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex is still acquired by this wait, so it counts as owned
                        // and is released in the finally block.
                        ownsGate = true;
                    }

                    if (!ownsGate)
                    {
                        throw new InvalidOperationException(
                            "Another EditorHost launch did not finish within 30 seconds.");
                    }

                    if (TryFocusEditorHost(sessionKey) == EditorFocusResult.ReadyFocused)
                    {
                        return;
                    }

                    // Returns only after the host signalled ready, or throws. The gate is held
                    // until then, so a waiting launcher finds the ready host through the focus
                    // pipe instead of starting a second one.
                    initialHostProcess = StartEditorHost(identity);
                }
                catch (Exception ex) when (
                    ex is UnauthorizedAccessException
                    || ex is WaitHandleCannotBeOpenedException
                    || ex is System.Security.SecurityException)
                {
                    // Permission and handle errors of these types are rewrapped with this message;
                    // other failures propagate unchanged.
                    throw new InvalidOperationException(
                        "Could not initialize the EditorHost launch gate.", ex);
                }
                finally
                {
                    // ReleaseMutex throws when the calling thread does not own the mutex, so it is
                    // called only after a successful wait.
                    if (ownsGate)
                    {
                        launchGate.ReleaseMutex();
                    }
                }

                // Runs after the gate is released so other launches are not blocked, and takes
                // over the process handle, which the supervisor disposes. The early return on a
                // focused host skips this line.
                SuperviseStandaloneEditorHost(identity, initialHostProcess);
            }
        }

        /// <summary>
        /// Returns false only for a non-local server or a transport failure
        /// (ServerCommunicationException). An identity mismatch, an empty slot or an HTTP error
        /// from the server throws InvalidOperationException and ends the whole request.
        /// </summary>
        private static bool TryOpenServerOwnedEditor(ProtocolRequest request)
        {
            // The server can open the Original Editor itself when the advertised server is this machine.
            if (!IsServerAddressLocal(request.ServerAddress))
            {
                // A server that is not on this machine leads to the standalone EditorHost path.
                return false;
            }

            try
            {
                EditorServerClient client = new EditorServerClient(request.ServerAddress);
                RackEditorTarget target = RequireRequestedEditorTarget(
                    client,
                    request,
                    StandaloneSupervisorMaximumDelayMilliseconds);
                // The response body is ignored; any non-error HTTP status counts as opened.
                client.OpenRackPluginEditor(
                    request.RackIndex,
                    target.RackId,
                    request.SlotIndex,
                    target.SlotId,
                    target.PluginId,
                    target.SlotInstanceId);
                return true;
            }
            catch (ServerCommunicationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Makes two HTTP calls, the target lookup and then /health. The indexes come from the link
        /// and the ids and plugin from the server.
        /// </summary>
        private static EditorLaunchIdentity CreateEditorLaunchIdentity(ProtocolRequest request)
        {
            EditorServerClient client = new EditorServerClient(request.ServerAddress);
            RackEditorTarget target = RequireRequestedEditorTarget(
                client,
                request,
                StandaloneSupervisorMaximumDelayMilliseconds);
            return new EditorLaunchIdentity
            {
                ServerAddress = request.ServerAddress,
                RackIndex = request.RackIndex,
                RackId = target.RackId,
                SlotIndex = request.SlotIndex,
                SlotId = target.SlotId,
                SlotInstanceId = target.SlotInstanceId,
                PluginId = target.PluginId,
                InputChannels = target.InputChannels,
                OutputChannels = target.OutputChannels,
                ServerSessionId = client.GetServerIdentity(StandaloneSupervisorMaximumDelayMilliseconds)
            };
        }

        /// <summary>
        /// Checks that the server still maps the link's indexes to the same rack and slot, that the
        /// slot holds a plugin, and, when the request names one, the same slot instance.
        /// </summary>
        private static RackEditorTarget RequireRequestedEditorTarget(
            EditorServerClient client,
            ProtocolRequest request,
            int timeoutMilliseconds)
        {
            if (client == null)
            {
                throw new ArgumentNullException(nameof(client));
            }

            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            RackEditorTarget target = client.GetRackTarget(request, timeoutMilliseconds);
            // The server resolved the request to different stable ids than the link carries, so
            // the link no longer describes the slot it was made for.
            if (target.RackId != request.RackId || target.SlotId != request.SlotId)
            {
                throw new InvalidOperationException(
                    "The selected Rack or slot identity changed. Open the plugin editor again.");
            }

            if (string.IsNullOrWhiteSpace(target.PluginId))
            {
                throw new InvalidOperationException(
                    "There is no plugin in this slot. Add a plugin before opening the editor.");
            }

            // A zero SlotInstanceId skips this check; ParseProtocolUrl rejects zero, so requests
            // built from links are always checked.
            if (request.SlotInstanceId != 0
                && target.SlotInstanceId != request.SlotInstanceId)
            {
                throw new InvalidOperationException(
                    "The selected Rack slot changed. Open the plugin editor again.");
            }

            return target;
        }

        /// <summary>
        /// Validates the identity, builds the host command line, creates a ready event unique to
        /// this attempt, starts the host and waits for it to become ready. The returned process is
        /// owned by the caller.
        /// </summary>
        private static Process StartEditorHost(EditorLaunchIdentity identity)
        {
            // Same ranges that ParseProtocolUrl enforces, checked again because supervisor
            // replacements carry ids taken from the server.
            if (identity == null
                || string.IsNullOrWhiteSpace(identity.ServerAddress)
                || identity.RackIndex < 0
                || identity.RackId == 0
                || identity.SlotIndex < 0
                || identity.SlotId <= 0
                || identity.SlotInstanceId == 0)
            {
                throw new InvalidOperationException("EditorHost launch identity is incomplete or invalid.");
            }

            // The host executable must sit in this application's base directory.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string exePath = Path.Combine(baseDir, "LiveSoundRack.Client.EditorHost.exe");
            if (!File.Exists(exePath))
            {
                throw new FileNotFoundException("LiveSoundRack.Client.EditorHost.exe was not found next to LiveSoundRack.Client.exe.", exePath);
            }

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments =
                    "--server " + QuoteArgument(identity.ServerAddress)
                    + " --rack " + identity.RackIndex.ToString(CultureInfo.InvariantCulture)
                    + " --rack-id " + identity.RackId.ToString(CultureInfo.InvariantCulture)
                    + " --slot " + identity.SlotIndex.ToString(CultureInfo.InvariantCulture)
                    + " --slot-id " + identity.SlotId.ToString(CultureInfo.InvariantCulture)
                    + " --slot-instance-id " + identity.SlotInstanceId.ToString(CultureInfo.InvariantCulture),
                UseShellExecute = false,
                WorkingDirectory = baseDir
            };

            string sessionKey = CreateSessionKey(
                identity.ServerAddress,
                identity.RackIndex,
                identity.SlotIndex,
                identity.SlotInstanceId,
                0);
            // A fresh GUID in "N" form (32 hex digits, no hyphens) gives every attempt its own
            // ready-event name, so a signal meant for an earlier attempt cannot end this wait. The
            // host receives the id as --launch-attempt-id.
            string launchAttemptId = Guid.NewGuid().ToString("N");
            psi.Arguments += " --launch-attempt-id " + launchAttemptId;

            EventWaitHandle readySignal = null;
            try
            {
                // The event is created before Process.Start, so it already exists when the host
                // tries to signal it; manual reset keeps it signalled once set.
                readySignal = new EventWaitHandle(
                    false,
                    EventResetMode.ManualReset,
                    EditorHostReadyEventName(sessionKey, launchAttemptId));
            }
            catch (Exception ex) when (
                ex is UnauthorizedAccessException
                || ex is IOException
                || ex is WaitHandleCannotBeOpenedException
                || ex is System.Security.SecurityException)
            {
                // The constructor threw, so readySignal is still null here and the
                // null-conditional call does nothing.
                readySignal?.Dispose();
                throw new InvalidOperationException(
                    "Could not initialize the EditorHost startup-ready signal.", ex);
            }

            // The event is disposed when this method leaves, but the process handle is returned
            // undisposed.
            using (readySignal)
            {
                Process process;
                try
                {
                    process = Process.Start(psi);
                }
                catch (Exception ex) when (
                    ex is InvalidOperationException
                    || ex is System.ComponentModel.Win32Exception
                    || ex is System.Security.SecurityException
                    || ex is UnauthorizedAccessException)
                {
                    throw new InvalidOperationException("Could not start LiveSoundRack.Client.EditorHost.exe.", ex);
                }

                // A null result is treated as a failed start.
                if (process == null)
                {
                    throw new InvalidOperationException("LiveSoundRack.Client.EditorHost.exe did not return a process instance.");
                }

                try
                {
                    // On any startup failure the host is killed if it still runs and its handle
                    // disposed before the exception is rethrown.
                    WaitForEditorHostStartup(process, readySignal, sessionKey);
                    return process;
                }
                catch
                {
                    StopFailedEditorHostStartup(process);
                    process.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Keep only a disposable standalone launcher alive. Every recovery re-resolves the stable rackId,
        /// slotId, and slotInstanceId chosen by the user against the newly discovered server identity.
        /// </summary>
        private static void SuperviseStandaloneEditorHost(
            EditorLaunchIdentity initialIdentity,
            Process initialProcess)
        {
            // Loop state: identity is the current target and server session, hostProcess the
            // current host, processExitAge the time since the host was first seen exited, and
            // unavailableAge the time since the server first looked different or unreachable.
            EditorLaunchIdentity identity = initialIdentity;
            Process hostProcess = initialProcess;
            int delayMilliseconds = StandaloneSupervisorMinimumDelayMilliseconds;
            Stopwatch processExitAge = null;
            Stopwatch unavailableAge = null;

            try
            {
                while (true)
                {
                    // Sleeps before every probe, so the first check comes 500 ms after the launch.
                    Thread.Sleep(delayMilliseconds);
                    bool hostHasExited = hostProcess == null || hostProcess.HasExited;
                    if (hostHasExited && processExitAge == null)
                    {
                        processExitAge = Stopwatch.StartNew();
                    }

                    try
                    {
                        EditorServerClient client = new EditorServerClient(identity.ServerAddress);
                        string currentSessionId = client.GetServerIdentity(2000);
                        // Same session id means the server has not restarted.
                        if (string.Equals(currentSessionId, identity.ServerSessionId, StringComparison.Ordinal))
                        {
                            unavailableAge = null;
                            if (hostHasExited)
                            {
                                // With the host gone but the session unchanged, probing continues
                                // every 500 ms for 10 s; a server restart seen in that window
                                // still leads to a relaunch, and after it supervision ends.
                                if (processExitAge.ElapsedMilliseconds < StandaloneSupervisorExitClassificationMilliseconds)
                                {
                                    delayMilliseconds = StandaloneSupervisorMinimumDelayMilliseconds;
                                    continue;
                                }

                                return;
                            }

                            // Host alive and server unchanged: clear the exit timer and return to
                            // the shortest delay.
                            processExitAge = null;
                            delayMilliseconds = StandaloneSupervisorMinimumDelayMilliseconds;
                            continue;
                        }

                        // The session differs; the timer starts at the first sighting and survives
                        // failed relaunch attempts, so the 120 s limit counts from here.
                        if (unavailableAge == null)
                        {
                            unavailableAge = Stopwatch.StartNew();
                        }

                        // Resolves the old indexes and stable ids against the new server session.
                        RackEditorTarget target = client.GetRackTarget(
                            identity,
                            StandaloneSupervisorMaximumDelayMilliseconds);
                        // A different or missing plugin throws into the catch below, which counts
                        // toward the 120 s limit like an unreachable server.
                        if (string.IsNullOrWhiteSpace(target.PluginId)
                            || !string.Equals(
                                target.PluginId,
                                identity.PluginId,
                                StringComparison.Ordinal))
                        {
                            throw new InvalidOperationException(
                                "The supervised plugin identity is not available in the new server session.");
                        }

                        // Indexes stay from the old identity; ids, channels and session come from
                        // the new server.
                        EditorLaunchIdentity replacementIdentity = new EditorLaunchIdentity
                        {
                            ServerAddress = identity.ServerAddress,
                            RackIndex = identity.RackIndex,
                            RackId = target.RackId,
                            SlotIndex = identity.SlotIndex,
                            SlotId = target.SlotId,
                            SlotInstanceId = target.SlotInstanceId,
                            PluginId = target.PluginId,
                            InputChannels = target.InputChannels,
                            OutputChannels = target.OutputChannels,
                            ServerSessionId = currentSessionId
                        };

                        // The old host is asked to close, killed if needed and its handle disposed
                        // before the replacement is started.
                        StopSupervisedEditorHost(hostProcess);
                        if (hostProcess != null)
                        {
                            hostProcess.Dispose();
                            hostProcess = null;
                        }

                        // Null means a host for the replacement key already answered ReadyFocused,
                        // and supervision ends.
                        hostProcess = StartSupervisedEditorHostSingleFlight(replacementIdentity);
                        if (hostProcess == null)
                        {
                            return;
                        }

                        // The replacement becomes the supervised host; timers and delay reset.
                        identity = replacementIdentity;
                        processExitAge = null;
                        unavailableAge = null;
                        delayMilliseconds = StandaloneSupervisorMinimumDelayMilliseconds;
                    }
                    catch (Exception ex) when (ex is InvalidOperationException || ex is ServerCommunicationException)
                    {
                        // GetServerIdentity turns unreachable servers into
                        // InvalidOperationException, so they land here. While the host still runs
                        // and no session change was seen, the timer stays unset and probing never
                        // times out, only backs off.
                        if (unavailableAge == null && hostHasExited)
                        {
                            unavailableAge = Stopwatch.StartNew();
                        }

                        // After 120 s without a usable server, the host is stopped and supervision
                        // ends.
                        if (unavailableAge != null
                            && unavailableAge.ElapsedMilliseconds >= StandaloneSupervisorRecoveryTimeoutMilliseconds)
                        {
                            StopSupervisedEditorHost(hostProcess);
                            return;
                        }

                        // Back off up to one probe every five seconds.
                        delayMilliseconds = Math.Min(
                            StandaloneSupervisorMaximumDelayMilliseconds,
                            delayMilliseconds * 2);
                    }
                }
            }
            finally
            {
                // Only the handle is released here; the host itself is left running unless a
                // branch above stopped it.
                if (hostProcess != null)
                {
                    hostProcess.Dispose();
                }
            }
        }

        /// <summary>
        /// Same gate and double check as RunSingleFlightLaunch, but exceptions pass through
        /// unwrapped and an already focused host yields null.
        /// </summary>
        private static Process StartSupervisedEditorHostSingleFlight(
            EditorLaunchIdentity identity)
        {
            string sessionKey = CreateSessionKey(
                identity.ServerAddress,
                identity.RackIndex,
                identity.SlotIndex,
                identity.SlotInstanceId,
                0);
            using (Mutex launchGate = new Mutex(
                false,
                "Local\\LiveSoundRack.EditorHost.Launch." + StableSessionHash(sessionKey)))
            {
                bool ownsGate = false;
                try
                {
                    try
                    {
                        ownsGate = launchGate.WaitOne(EditorHostStartupTimeoutMilliseconds);
                    }
                    catch (AbandonedMutexException)
                    {
                        ownsGate = true;
                    }

                    if (!ownsGate)
                    {
                        throw new InvalidOperationException(
                            "Another EditorHost launch did not finish within 30 seconds.");
                    }

                    // Another launcher may have started a host for this key while the gate was
                    // held.
                    if (TryFocusEditorHost(sessionKey) == EditorFocusResult.ReadyFocused)
                    {
                        return null;
                    }

                    return StartEditorHost(identity);
                }
                finally
                {
                    if (ownsGate)
                    {
                        launchGate.ReleaseMutex();
                    }
                }
            }
        }

        private static void StopSupervisedEditorHost(Process process)
        {
            if (process == null)
            {
                return;
            }

            // HasExited and CloseMainWindow can throw InvalidOperationException or Win32Exception;
            // both are swallowed, so stopping is best effort.
            try
            {
                if (process.HasExited)
                {
                    return;
                }

                // A missing main window falls through to Kill; otherwise avoid forcibly terminating an unsaved native editor.
                process.CloseMainWindow();
                // Gives the host 2 s to close after the request, then kills it and waits up to 2 s
                // more.
                if (!process.WaitForExit(2000))
                {
                    process.Kill();
                    process.WaitForExit(2000);
                }
            }
            catch (InvalidOperationException)
            {
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
        }

        /// <summary>
        /// Polls in 50 ms slices so it notices both the ready signal and an early exit, within 30 s
        /// in total.
        /// </summary>
        private static void WaitForEditorHostStartup(
            Process process,
            EventWaitHandle readySignal,
            string sessionKey)
        {
            Stopwatch timeout = Stopwatch.StartNew();

            while (timeout.ElapsedMilliseconds < EditorHostStartupTimeoutMilliseconds)
            {
                // Ready was signalled; if the host has also already exited, its exit code decides,
                // so an exit code of 0 can still succeed through focus and any other code throws.
                if (readySignal.WaitOne(50))
                {
                    if (process.HasExited)
                    {
                        HandleEditorHostStartupExit(process.ExitCode, sessionKey);
                        return;
                    }

                    return;
                }

                // HandleEditorHostStartupExit either returns true or throws, so an exited host
                // always ends the wait here.
                if (process.HasExited && HandleEditorHostStartupExit(process.ExitCode, sessionKey))
                {
                    return;
                }
            }

            throw new InvalidOperationException("EditorHost did not finish startup within 30 seconds.");
        }

        /// <summary>
        /// Returns true only for exit code 0 when focusing an existing host succeeds. Every other
        /// path throws; exit code 0 without a focused host reaches the default case, "exited during
        /// startup with code 0".
        /// </summary>
        private static bool HandleEditorHostStartupExit(int exitCode, string sessionKey)
        {
            if (exitCode == 0)
            {
                // A concurrent launch may have become ready while this process was exiting.
                if (TryFocusEditorHost(sessionKey) == EditorFocusResult.ReadyFocused)
                {
                    return true;
                }
            }

            switch (exitCode)
            {
                // Exit codes 10 to 19 map to these messages; any other code is reported by number.
                case 10:
                    throw new InvalidOperationException("EditorHost rejected the launch identity.");
                case 11:
                    throw new InvalidOperationException("EditorHost could not initialize its session IPC.");
                case 12:
                    throw new InvalidOperationException("EditorHost could not reach the LiveSoundRack server during startup.");
                case 13:
                    throw new InvalidOperationException("EditorHost received an invalid Rack response from the server.");
                case 14:
                    throw new InvalidOperationException("The selected Rack or plugin slot is no longer available.");
                case 15:
                    throw new InvalidOperationException("The selected Rack slot changed. Open the plugin editor again.");
                case 16:
                    throw new InvalidOperationException("The matching plugin is not installed on this computer or could not be loaded. Install the same plugin version using the manufacturer's installer. If it is distributed as a standalone plugin, place it in the VST3 or CLAP folder next to LiveSoundRack.Client.exe.");
                case 17:
                    throw new InvalidOperationException("The plugin does not provide an available Original Editor window.");
                case 18:
                    throw new InvalidOperationException("The LiveSoundRack server rejected the EditorHost API token.");
                case 19:
                    throw new InvalidOperationException("The existing EditorHost session is still starting or could not focus its window.");
                default:
                    throw new InvalidOperationException("EditorHost exited during startup with code " + exitCode.ToString(CultureInfo.InvariantCulture) + ".");
            }
        }

        /// <summary>
        /// Startup already failed, so the host is killed directly without a close request; errors
        /// are swallowed.
        /// </summary>
        private static void StopFailedEditorHostStartup(Process process)
        {
            try
            {
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(2000);
                }
            }
            catch (InvalidOperationException)
            {
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
        }

        private static ProtocolRequest ParseProtocolUrl(string rawUrl)
        {
            if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out Uri uri)
                || !string.Equals(uri.Scheme, ProtocolScheme, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Invalid LiveSoundRack editor URL.");
            }

            string action = !string.IsNullOrWhiteSpace(uri.Host) ? uri.Host : (uri.AbsolutePath ?? string.Empty).Trim('/');
            if (!string.Equals(action, "open", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Unsupported LiveSoundRack editor URL action.");
            }

            // HttpUtility decodes percent-escapes. A missing key reads as null, which the TryParse
            // calls below reject.
            NameValueCollection query = HttpUtility.ParseQueryString(uri.Query);
            string server = NormalizeServerAddress(query["server"]);
            // Only "standalone" in any case sets the flag; other mode values are ignored.
            bool forceStandalone = string.Equals(query["mode"], "standalone", StringComparison.OrdinalIgnoreCase);

            // Required ranges: rack and slot at least 0, slotId at least 1, rackId and
            // slotInstanceId nonzero. Any failure gives the same error.
            if (!int.TryParse(query["rack"], out int rackIndex) || rackIndex < 0
                || !ulong.TryParse(query["rackId"], out ulong rackId) || rackId == 0
                || !int.TryParse(query["slot"], out int slotIndex) || slotIndex < 0
                || !int.TryParse(query["slotId"], out int slotId) || slotId <= 0
                || !ulong.TryParse(query["slotInstanceId"], out ulong slotInstanceId) || slotInstanceId == 0)
            {
                throw new InvalidOperationException("Invalid stable Rack or slot identity in editor URL.");
            }

            return new ProtocolRequest
            {
                ServerAddress = server,
                RackIndex = rackIndex,
                RackId = rackId,
                SlotIndex = slotIndex,
                SlotId = slotId,
                SlotInstanceId = slotInstanceId,
                ForceStandalone = forceStandalone
            };
        }

        private static string NormalizeServerAddress(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException("Missing server address in editor URL.");
            }

            value = value.Trim();
            if (value.IndexOf("://", StringComparison.Ordinal) < 0)
            {
                value = "http://" + PrepareBareAuthority(value);
            }
            else
            {
                value = BracketUnbracketedIpv6Authority(value);
            }

            bool hasExplicitPort = HasExplicitPort(value);
            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || string.IsNullOrWhiteSpace(uri.Host))
            {
                throw new InvalidOperationException("Invalid server address in editor URL.");
            }

            int port = hasExplicitPort ? uri.Port : DefaultGatewayPort;
            // Keeps only ports 1 to 65535.
            if (port <= 0 || port > 65535)
            {
                throw new InvalidOperationException("Invalid server port in editor URL.");
            }

            return uri.Scheme.ToLowerInvariant() + "://" + FormatAuthorityHost(uri.Host) + ":" + port.ToString(CultureInfo.InvariantCulture);
        }

        private static string CanonicalizeServerIdentity(string serverAddress)
        {
            if (!Uri.TryCreate(NormalizeServerAddress(serverAddress), UriKind.Absolute, out Uri uri))
            {
                throw new InvalidOperationException("Invalid server address in editor session identity.");
            }

            string host = IsCanonicalLocalServerHost(uri) ? "local" : FormatAuthorityHost(uri.Host);
            return uri.Scheme.ToLowerInvariant()
                + "://"
                + host.ToLowerInvariant()
                + ":"
                + uri.Port.ToString(CultureInfo.InvariantCulture);
        }

        private static bool IsCanonicalLocalServerHost(Uri uri)
        {
            return uri != null
                && (uri.IsLoopback
                    || StringComparer.OrdinalIgnoreCase.Equals(
                        NormalizeHostName(uri.Host),
                        NormalizeHostName(Environment.MachineName)));
        }

        /// <summary>
        /// Adds the gateway port to an authority given without a scheme. E.g. "[fe80::1]" gives
        /// "[fe80::1]:21011", "studio" gives "studio:21011" and "studio:9000/x" stays unchanged;
        /// any path, query or fragment suffix is kept.
        /// </summary>
        private static string PrepareBareAuthority(string value)
        {
            int terminator = IndexOfAuthorityTerminator(value);
            string authority = terminator >= 0 ? value.Substring(0, terminator) : value;
            string suffix = terminator >= 0 ? value.Substring(terminator) : string.Empty;

            // Bare bracketed IPv6 is the only valid bracketed bare form.
            if (authority.StartsWith("[", StringComparison.Ordinal))
            {
                // The closing bracket is the last character, so no port follows; "[::1]:9000" is
                // left as it is.
                if (authority.IndexOf(']') == authority.Length - 1)
                {
                    authority += ":" + DefaultGatewayPort.ToString(CultureInfo.InvariantCulture);
                }

                return authority + suffix;
            }

            if (IPAddress.TryParse(authority, out IPAddress parsed))
            {
                return FormatAuthorityHost(parsed.ToString())
                    + ":"
                    + DefaultGatewayPort.ToString(CultureInfo.InvariantCulture)
                    + suffix;
            }

            if (!HasExplicitPort("http://" + authority))
            {
                authority += ":" + DefaultGatewayPort.ToString(CultureInfo.InvariantCulture);
            }

            return authority + suffix;
        }

        private static string BracketUnbracketedIpv6Authority(string value)
        {
            int schemeTerminator = value.IndexOf("://", StringComparison.Ordinal);
            if (schemeTerminator < 0)
            {
                return value;
            }

            int authorityStart = schemeTerminator + 3;
            int suffixIndex = IndexOfAuthorityTerminator(value.Substring(authorityStart));
            int authorityEnd = suffixIndex < 0 ? value.Length : authorityStart + suffixIndex;
            string authority = value.Substring(authorityStart, authorityEnd - authorityStart);

            // Never double-bracket an already valid URL, and never misread host:port as an IPv6 literal.
            if (authority.StartsWith("[", StringComparison.Ordinal))
            {
                return value;
            }

            // Only an authority that parses as IPv6 is rewritten, so "studio:9000" stays as it is.
            if (!IPAddress.TryParse(authority, out IPAddress parsed)
                || parsed.AddressFamily != AddressFamily.InterNetworkV6)
            {
                return value;
            }

            return value.Substring(0, authorityStart)
                + FormatAuthorityHost(parsed.ToString())
                + value.Substring(authorityEnd);
        }

        private static bool HasExplicitPort(string value)
        {
            int schemeTerminator = value.IndexOf("://", StringComparison.Ordinal);
            int authorityStart = schemeTerminator >= 0 ? schemeTerminator + 3 : 0;
            int suffixIndex = IndexOfAuthorityTerminator(value.Substring(authorityStart));
            string authority = suffixIndex >= 0
                ? value.Substring(authorityStart, suffixIndex)
                : value.Substring(authorityStart);

            if (authority.StartsWith("[", StringComparison.Ordinal))
            {
                int close = authority.IndexOf(']');
                return close >= 0 && close + 1 < authority.Length && authority[close + 1] == ':'
                    && IsValidPortText(authority.Substring(close + 2));
            }

            int colon = authority.LastIndexOf(':');
            return colon > 0
                && authority.IndexOf(':') == colon
                && IsValidPortText(authority.Substring(colon + 1));
        }

        private static bool IsValidPortText(string value)
        {
            return int.TryParse(value, out int port) && port > 0 && port <= 65535;
        }

        /// <summary>
        /// Returns the earliest '/', '?' or '#' in the string, or -1 when none occurs.
        /// </summary>
        private static int IndexOfAuthorityTerminator(string value)
        {
            int slash = value.IndexOf('/');
            int question = value.IndexOf('?');
            int hash = value.IndexOf('#');
            int index = -1;
            foreach (int candidate in new[] { slash, question, hash })
            {
                if (candidate >= 0 && (index < 0 || candidate < index))
                {
                    index = candidate;
                }
            }

            return index;
        }

        /// <summary>
        /// Strips brackets and a trailing dot and lowercases the host. IP literals are rewritten in
        /// IPAddress form and IPv6 ones bracketed, e.g. "[::0001]" gives "[::1]"; any other host
        /// containing a colon is bracketed too.
        /// </summary>
        private static string FormatAuthorityHost(string host)
        {
            host = NormalizeHostName(host);
            if (IPAddress.TryParse(host, out IPAddress parsed))
            {
                host = parsed.ToString().ToLowerInvariant();
                return parsed.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + host + "]" : host;
            }

            if (host.IndexOf(':') < 0)
            {
                return host.ToLowerInvariant();
            }

            return "[" + host.ToLowerInvariant() + "]";
        }

        /// <summary>
        /// Broader than IsCanonicalLocalServerHost: it also accepts any address of an active
        /// interface and DNS names resolving to one. It only decides whether the server-owned
        /// editor path is tried, and the DNS lookup can block.
        /// </summary>
        private static bool IsServerAddressLocal(string serverAddress)
        {
            if (!Uri.TryCreate(serverAddress, UriKind.Absolute, out Uri uri) || string.IsNullOrWhiteSpace(uri.Host))
            {
                return false;
            }

            // Uri.Host keeps brackets around IPv6 literals; they are removed so IPAddress.TryParse
            // accepts the host.
            string rawHost = uri.Host.Trim('[', ']');
            if (string.IsNullOrWhiteSpace(rawHost))
            {
                return false;
            }

            // Accept the local machine's own host names.
            if (HostMatchesLocalMachineName(rawHost))
            {
                return true;
            }

            if (IPAddress.TryParse(rawHost, out IPAddress address))
            {
                return IsLocalAddress(address);
            }

            try
            {
                // A single local result is enough; a DNS failure is swallowed and leads to false.
                foreach (IPAddress resolved in Dns.GetHostAddresses(rawHost))
                {
                    if (IsLocalAddress(resolved))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Compares against the machine name, the DNS host name and the full name from the host
        /// entry; each lookup failure is ignored.
        /// </summary>
        private static bool HostMatchesLocalMachineName(string host)
        {
            string normalized = NormalizeHostName(host);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            if (StringComparer.OrdinalIgnoreCase.Equals(normalized, NormalizeHostName(Environment.MachineName)))
            {
                return true;
            }

            try
            {
                if (StringComparer.OrdinalIgnoreCase.Equals(normalized, NormalizeHostName(Dns.GetHostName())))
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                IPHostEntry hostEntry = Dns.GetHostEntry(Dns.GetHostName());
                if (hostEntry != null
                    && StringComparer.OrdinalIgnoreCase.Equals(normalized, NormalizeHostName(hostEntry.HostName)))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// "[::1]" gives "::1" and "Studio." gives "Studio"; null gives an empty string.
        /// </summary>
        private static string NormalizeHostName(string host)
        {
            return (host ?? string.Empty).Trim().Trim('[', ']').TrimEnd('.');
        }

        /// <summary>
        /// Loopback, or equal to any unicast address of an interface that is up.
        /// </summary>
        private static bool IsLocalAddress(IPAddress address)
        {
            if (address == null)
            {
                return false;
            }

            if (IPAddress.IsLoopback(address))
            {
                return true;
            }

            foreach (IPAddress localAddress in GetLocalAddresses())
            {
                if (AreSameAddress(localAddress, address))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilt on every call from interfaces that are up, IPv4 and IPv6 only; an enumeration
        /// error leaves a partial or empty list.
        /// </summary>
        private static List<IPAddress> GetLocalAddresses()
        {
            List<IPAddress> addresses = new List<IPAddress>();
            try
            {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface networkInterface in interfaces)
                {
                    if (networkInterface == null || networkInterface.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }

                    IPInterfaceProperties properties = networkInterface.GetIPProperties();
                    if (properties == null)
                    {
                        continue;
                    }

                    foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
                    {
                        if (unicast != null && unicast.Address != null
                            && (unicast.Address.AddressFamily == AddressFamily.InterNetwork
                                || unicast.Address.AddressFamily == AddressFamily.InterNetworkV6))
                        {
                            addresses.Add(unicast.Address);
                        }
                    }
                }
            }
            catch
            {
            }

            return addresses;
        }

        private static bool AreSameAddress(IPAddress left, IPAddress right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            if (left.Equals(right))
            {
                return true;
            }

            byte[] leftBytes = NormalizeAddressBytes(left);
            byte[] rightBytes = NormalizeAddressBytes(right);
            if (leftBytes.Length != rightBytes.Length)
            {
                return false;
            }

            for (int index = 0; index < leftBytes.Length; index++)
            {
                if (leftBytes[index] != rightBytes[index])
                {
                    return false;
                }
            }

            // Two empty byte arrays do not count as the same address.
            return leftBytes.Length > 0;
        }

        private static byte[] NormalizeAddressBytes(IPAddress address)
        {
            if (address == null)
            {
                return new byte[0];
            }

            if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.IsIPv4MappedToIPv6)
            {
                return address.MapToIPv4().GetAddressBytes();
            }

            return address.GetAddressBytes();
        }

        private static string CreateSessionKey(
            string serverAddress,
            int rackIndex,
            int slotIndex,
            ulong slotInstanceId,
            int parentProcessId)
        {
            // The legacy parent-process component is always zero. Every dimension is stable, decimal, and non-negative.
            return CanonicalizeServerIdentity(serverAddress)
                + "|" + rackIndex.ToString(CultureInfo.InvariantCulture)
                + "|" + slotIndex.ToString(CultureInfo.InvariantCulture)
                + "|" + slotInstanceId.ToString(CultureInfo.InvariantCulture)
                + "|parent=" + parentProcessId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// FNV-1a 64-bit over the UTF-8 bytes, written as 16 lowercase hex digits. Unlike
        /// string.GetHashCode the result does not vary between processes, so every launcher derives
        /// the same mutex, pipe and event names.
        /// </summary>
        private static string StableSessionHash(string sessionKey)
        {
            const ulong offset = 14695981039346656037;
            const ulong prime = 1099511628211;

            ulong hash = offset;
            foreach (byte value in Encoding.UTF8.GetBytes(sessionKey ?? string.Empty))
            {
                hash ^= value;
                hash *= prime;
            }

            return hash.ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// No "Local\" prefix here; named pipes use their own namespace.
        /// </summary>
        private static string EditorHostPipeName(string sessionKey)
        {
            return "LiveSoundRack.EditorHost." + StableSessionHash(sessionKey);
        }

        /// <summary>
        /// Hashing the attempt id together with the session key gives each launch attempt a
        /// separate event name.
        /// </summary>
        private static string EditorHostReadyEventName(string sessionKey, string launchAttemptId)
        {
            return "Local\\LiveSoundRack.EditorHost.Ready."
                + StableSessionHash(sessionKey + "|attempt=" + launchAttemptId);
        }

        /// <summary>
        /// Sends one line "focus" and reads one reply line parsed case-insensitively as an
        /// EditorFocusResult name; a numeric reply such as "2" also parses. An unknown reply counts
        /// as Failed, and no listener within 250 ms or a pipe error counts as Unavailable.
        /// </summary>
        private static EditorFocusResult TryFocusEditorHost(string sessionKey)
        {
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(
                    ".",
                    EditorHostPipeName(sessionKey),
                    PipeDirection.InOut,
                    PipeOptions.None))
                {
                    client.Connect(250);
                    byte[] request = Encoding.UTF8.GetBytes("focus\n");
                    client.Write(request, 0, request.Length);
                    client.Flush();

                    // leaveOpen is true so the pipe is disposed only by its own using block.
                    using (StreamReader reader = new StreamReader(client, Encoding.UTF8, false, 256, true))
                    {
                        string response = (reader.ReadLine() ?? string.Empty).Trim();
                        return Enum.TryParse(response, true, out EditorFocusResult result)
                            ? result
                            : EditorFocusResult.Failed;
                    }
                }
            }
            catch (TimeoutException)
            {
                return EditorFocusResult.Unavailable;
            }
            catch (IOException)
            {
                return EditorFocusResult.Unavailable;
            }
            catch (UnauthorizedAccessException)
            {
                return EditorFocusResult.Unavailable;
            }
            catch (System.Security.SecurityException)
            {
                return EditorFocusResult.Unavailable;
            }
        }

        /// <summary>
        /// Wraps the value in quotes and escapes inner quotes with a backslash: ab"c becomes
        /// "ab\"c".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Values parsed from a link; SlotInstanceId and the ids are nonzero once ParseProtocolUrl
        /// returns.
        /// </summary>
        private sealed class ProtocolRequest
        {
            public string ServerAddress { get; set; }
            public int RackIndex { get; set; }
            public ulong RackId { get; set; }
            public int SlotIndex { get; set; }
            public int SlotId { get; set; }
            public ulong SlotInstanceId { get; set; }
            public bool ForceStandalone { get; set; }
        }

        /// <summary>
        /// Created per use. The token is read from LIVESOUNDRACK_API_TOKEN when the client is built
        /// and sent as a header on every request; base addresses lose a trailing "/api" and request
        /// paths gain one.
        /// </summary>
        private sealed class EditorServerClient
        {
            private readonly string baseAddress;
            private readonly string authToken;

            public EditorServerClient(string baseAddress)
            {
                this.baseAddress = NormalizeBaseAddress(baseAddress);
                authToken = Environment.GetEnvironmentVariable("LIVESOUNDRACK_API_TOKEN");
            }

            public RackEditorTarget GetRackTarget(ProtocolRequest request, int timeoutMilliseconds)
            {
                if (request == null)
                {
                    throw new ArgumentNullException(nameof(request));
                }

                return GetRackTarget(
                    request.RackIndex,
                    request.RackId,
                    request.SlotIndex,
                    request.SlotId,
                    request.SlotInstanceId,
                    timeoutMilliseconds);
            }

            public RackEditorTarget GetRackTarget(
                EditorLaunchIdentity identity,
                int timeoutMilliseconds)
            {
                if (identity == null)
                {
                    throw new ArgumentNullException(nameof(identity));
                }

                return GetRackTarget(
                    identity.RackIndex,
                    identity.RackId,
                    identity.SlotIndex,
                    identity.SlotId,
                    identity.SlotInstanceId,
                    timeoutMilliseconds);
            }

            /// <summary>
            /// The rack index travels as the "channel" query value. The server's JSON maps onto
            /// RackEditorTarget.
            /// </summary>
            private RackEditorTarget GetRackTarget(
                int rackIndex,
                ulong rackId,
                int slotIndex,
                int slotId,
                ulong slotInstanceId,
                int timeoutMilliseconds)
            {
                string path = "/rack/editor/target?channel=" + rackIndex
                    + "&rackId=" + rackId.ToString(CultureInfo.InvariantCulture)
                    + "&slot=" + slotIndex
                    + "&slotId=" + slotId.ToString(CultureInfo.InvariantCulture)
                    + "&slotInstanceId=" + slotInstanceId.ToString(CultureInfo.InvariantCulture);
                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)CreateRequest(path, "GET", timeoutMilliseconds).GetResponse())
                    using (Stream stream = response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        return Serializer.Deserialize<RackEditorTarget>(reader.ReadToEnd());
                    }
                }
                catch (WebException ex)
                {
                    // No response means a transport failure and becomes
                    // ServerCommunicationException, which lets TryOpenServerOwnedEditor fall back;
                    // an HTTP error becomes InvalidOperationException carrying the server's
                    // message. Other exceptions, such as a JSON error, propagate unwrapped.
                    if (ex.Response == null)
                    {
                        throw new ServerCommunicationException(
                            "Could not reach LiveSoundRack Rack editor target.",
                            ex);
                    }

                    throw new InvalidOperationException(
                        ReadServerErrorMessage(ex, "Could not resolve LiveSoundRack Rack editor target."),
                        ex);
                }
            }

            /// <summary>
            /// Prefers the trimmed sessionId and falls back to processId as decimal text; with
            /// neither it throws. A change in this string is what makes the supervisor relaunch.
            /// </summary>
            public string GetServerIdentity(int timeoutMilliseconds)
            {
                HealthDto health = GetJson<HealthDto>(
                    "/health",
                    timeoutMilliseconds);
                if (health == null)
                {
                    throw new InvalidOperationException(
                        "Could not read LiveSoundRack server identity.");
                }

                if (!string.IsNullOrWhiteSpace(health.sessionId))
                {
                    return health.sessionId.Trim();
                }

                if (health.processId != 0)
                {
                    return health.processId.ToString(CultureInfo.InvariantCulture);
                }

                throw new InvalidOperationException(
                    "LiveSoundRack server identity is unavailable.");
            }

            /// <summary>
            /// pluginId is percent-escaped; the raw response body is returned.
            /// </summary>
            public string OpenRackPluginEditor(
                int channelIndex,
                ulong rackId,
                int slotIndex,
                int slotId,
                string pluginId,
                ulong slotInstanceId)
            {
                string path = "/rack/editor/open?channel=" + channelIndex
                    + "&rackId=" + rackId.ToString(CultureInfo.InvariantCulture)
                    + "&slot=" + slotIndex
                    + "&slotId=" + slotId.ToString(CultureInfo.InvariantCulture)
                    + "&pluginId=" + Uri.EscapeDataString(pluginId ?? string.Empty)
                    + "&slotInstanceId=" + slotInstanceId.ToString(CultureInfo.InvariantCulture);
                return PostRaw(path, "{}", StandaloneSupervisorMaximumDelayMilliseconds);
            }

            /// <summary>
            /// Every failure, transport or HTTP, becomes InvalidOperationException, so callers
            /// cannot tell an unreachable server from an error reply.
            /// </summary>
            private TResponse GetJson<TResponse>(string path, int timeoutMilliseconds)
            {
                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)CreateRequest(path, "GET", timeoutMilliseconds).GetResponse())
                    using (Stream stream = response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        return Serializer.Deserialize<TResponse>(reader.ReadToEnd());
                    }
                }
                catch (WebException ex)
                {
                    throw new InvalidOperationException(ReadServerErrorMessage(ex, "Could not read LiveSoundRack server response."), ex);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("Could not read LiveSoundRack server response.", ex);
                }
            }

            /// <summary>
            /// Transport and stream failures become ServerCommunicationException; HTTP errors and
            /// everything else become InvalidOperationException.
            /// </summary>
            private string PostRaw(string path, string body, int timeoutMilliseconds)
            {
                try
                {
                    HttpWebRequest httpRequest = CreateRequest(path, "POST", timeoutMilliseconds);
                    byte[] data = Encoding.UTF8.GetBytes(body ?? string.Empty);
                    httpRequest.ContentType = "application/json; charset=utf-8";
                    httpRequest.ContentLength = data.Length;

                    using (Stream stream = httpRequest.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }

                    using (HttpWebResponse response = (HttpWebResponse)httpRequest.GetResponse())
                    using (Stream stream = response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
                catch (ServerCommunicationException)
                {
                    // Rethrown unchanged so the catch-all at the end does not rewrap it as
                    // InvalidOperationException.
                    throw;
                }
                catch (WebException ex)
                {
                    if (ex.Response == null)
                    {
                        // Transport failures only; HTTP-error WebExceptions take the branch below.
                        throw new ServerCommunicationException(
                            "Could not reach the LiveSoundRack server command endpoint.",
                            ex);
                    }

                    throw new InvalidOperationException(ReadServerErrorMessage(ex, "Could not send LiveSoundRack server command."), ex);
                }
                catch (EndOfStreamException ex)
                {
                    // EndOfStreamException derives from IOException, so it must be caught before
                    // the IOException handler to keep its own message.
                    throw new ServerCommunicationException(
                        "The LiveSoundRack command response ended unexpectedly.",
                        ex);
                }
                catch (IOException ex)
                {
                    throw new ServerCommunicationException(
                        "Could not transfer the LiveSoundRack command response.",
                        ex);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("Could not send LiveSoundRack server command.", ex);
                }
            }

            /// <summary>
            /// Timeout covers getting the response and the request stream; ReadWriteTimeout covers
            /// reads and writes on those streams.
            /// </summary>
            private HttpWebRequest CreateRequest(string path, string method, int timeoutMilliseconds)
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(baseAddress + NormalizeApiPath(path));
                request.Method = method;
                request.Timeout = timeoutMilliseconds;
                request.ReadWriteTimeout = timeoutMilliseconds;
                if (!string.IsNullOrWhiteSpace(authToken))
                {
                    request.Headers["X-LSR-Token"] = authToken;
                }

                return request;
            }

            /// <summary>
            /// Expects a JSON body such as {"error":"..."} and disposes the error response. An
            /// empty body, other JSON or any read failure gives the fallback text.
            /// </summary>
            private string ReadServerErrorMessage(WebException exception, string fallback)
            {
                HttpWebResponse response = exception.Response as HttpWebResponse;
                if (response == null)
                {
                    return fallback;
                }

                try
                {
                    using (response)
                    using (Stream stream = response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string text = reader.ReadToEnd();
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            ErrorResponse error = Serializer.Deserialize<ErrorResponse>(text);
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
            /// "/health" becomes "/api/health", "api/x" becomes "/api/x" and an empty path becomes
            /// "/api/".
            /// </summary>
            private static string NormalizeApiPath(string path)
            {
                if (string.IsNullOrEmpty(path))
                {
                    return "/api/";
                }

                string normalized = path[0] == '/' ? path : "/" + path;
                if (normalized.Equals("/api", StringComparison.OrdinalIgnoreCase)
                    || normalized.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
                {
                    return normalized;
                }

                return "/api" + normalized;
            }
        }

        /// <summary>
        /// Filled from the target lookup JSON; the supervisor compares PluginId and copies the rest
        /// into its replacement identity.
        /// </summary>
        private sealed class RackEditorTarget
        {
            public ulong RackId { get; set; }
            public int InputChannels { get; set; }
            public int OutputChannels { get; set; }
            public int SlotId { get; set; }
            public ulong SlotInstanceId { get; set; }
            public string PluginId { get; set; }
        }

        /// <summary>
        /// Raised only when no HTTP response arrived or the response stream broke, as opposed to an
        /// error reply from the server.
        /// </summary>
        private sealed class ServerCommunicationException : Exception
        {
            public ServerCommunicationException(string message, Exception innerException)
                : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// The lowercase property name matches the JSON key of error replies.
        /// </summary>
        private sealed class ErrorResponse
        {
            public string error { get; set; }
        }

        /// <summary>
        /// Lowercase names match the /health JSON keys.
        /// </summary>
        private sealed class HealthDto
        {
            public int processId { get; set; }
            public string sessionId { get; set; }
        }

        /// <summary>
        /// Everything needed to launch or relaunch a host, plus the server session it was resolved
        /// against.
        /// </summary>
        private sealed class EditorLaunchIdentity
        {
            public string ServerAddress { get; set; }
            public int RackIndex { get; set; }
            public ulong RackId { get; set; }
            public int SlotIndex { get; set; }
            public int SlotId { get; set; }
            public ulong SlotInstanceId { get; set; }
            public string PluginId { get; set; }
            public int InputChannels { get; set; }
            public int OutputChannels { get; set; }
            public string ServerSessionId { get; set; }
        }

        /// <summary>
        /// Parsed from the focus pipe reply; only ReadyFocused ends a launch, and every other value
        /// leads to a new launch attempt.
        /// </summary>
        private enum EditorFocusResult
        {
            Unavailable = 0,
            Starting = 1,
            ReadyFocused = 2,
            ReadyFocusFailed = 3,
            Failed = 4
        }
    }
}
