/*
 * Locates, starts, stops and watches the sibling server, web and client executables, and reads and
 * writes a JSON prewarm marker under the server's data directory. The server is tracked by a
 * cached identity (process id, UTC start ticks, full path) held under serverIdentityLock.
 * RefreshServerIdentity revalidates or rebuilds that identity from the processes found by name,
 * and starting, stopping and the running check all go through it. Termination proceeds only when
 * the live process still matches a captured identity. Client processes are closed by name on a
 * best-effort basis, while web processes are captured as identities and then awaited until none is
 * current.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace LiveSoundRack.Tray.Services
{
    internal sealed class ServerProcessManager : IServerProcessController
    {
        private const uint ProcessQueryLimitedInformation = 0x1000;
        private const string ServerExecutableName = "LiveSoundRack.Server.Core.exe";
        private const string WebExecutableName = "LiveSoundRack.Server.Web.exe";
        private const string ClientExecutableName = "LiveSoundRack.Client.exe";

        /// <summary>
        /// Guards serverIdentity and lastExitedOwnedServerProcessId; RefreshServerIdentity holds it
        /// for the whole process enumeration, so concurrent refreshes run one after another.
        /// </summary>
        private readonly object serverIdentityLock = new object();
        /// <summary>
        /// Identity of the single server last found or started; null when none is known or the last
        /// lookup was stopped or ambiguous.
        /// </summary>
        private ServerProcessIdentity serverIdentity;
        /// <summary>
        /// Process id of a server this instance started that a later refresh found no longer
        /// current; stays zero until that happens.
        /// </summary>
        private int lastExitedOwnedServerProcessId;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr processHandle, int flags, StringBuilder executablePath, ref int size);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Resolved on every access, so a file that appears or disappears later changes the result.
        /// </summary>
        public string ServerExecutablePath
        {
            get { return ResolveSiblingExecutable(ServerExecutableName); }
        }

        public string ClientExecutablePath
        {
            get { return ResolveSiblingExecutable(ClientExecutableName); }
        }

        public string WebExecutablePath
        {
            get { return ResolveSiblingExecutable(WebExecutableName); }
        }

        public bool CanStartServer
        {
            get { return File.Exists(ServerExecutablePath); }
        }

        public bool CanOpenApp
        {
            get { return File.Exists(ClientExecutablePath); }
        }

        /// <summary>
        /// Only Stopped returns false, so an ambiguous lookup still counts as running; every read
        /// performs a full refresh.
        /// </summary>
        public bool IsServerProcessRunning
        {
            get { return RefreshServerIdentity().State != ServerProcessLookupState.Stopped; }
        }

        public bool IsClientProcessRunning
        {
            get { return HasAnyProcess(GetClientProcesses()); }
        }

        public bool IsWebProcessRunning
        {
            get { return HasAnyProcess(GetWebProcesses()); }
        }

        public int LastExitedOwnedServerProcessId
        {
            get
            {
                lock (serverIdentityLock)
                {
                    return lastExitedOwnedServerProcessId;
                }
            }
        }

        /// <summary>
        /// Sits under the server's data directory, so it follows whichever server path
        /// ResolveSiblingExecutable picks.
        /// </summary>
        public string WavesLivePrewarmMarkerPath
        {
            get { return Path.Combine(RuntimeDataDirectory, "Temp", "WavesLivePrewarm.json"); }
        }

        public bool IsWavesLivePrewarmMarkerPresent
        {
            get { return File.Exists(WavesLivePrewarmMarkerPath); }
        }

        /// <summary>
        /// Returns true only for a record with schema 1 and a non-blank attemptId. A missing file,
        /// invalid UTF-8 (the decoder is set to throw on bad bytes), malformed JSON or any IO error
        /// gives false with marker set to null.
        /// </summary>
        public bool TryReadWavesLivePrewarmMarker(out WavesLivePrewarmMarkerRecord marker)
        {
            marker = null;
            try
            {
                if (!File.Exists(WavesLivePrewarmMarkerPath))
                {
                    return false;
                }

                string text = File.ReadAllText(WavesLivePrewarmMarkerPath, new UTF8Encoding(false, true));
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                marker = serializer.Deserialize<WavesLivePrewarmMarkerRecord>(text);
                // A record that parses but has another schema or no attemptId returns false yet
                // leaves marker holding the parsed object.
                return marker != null
                    && marker.schema == 1
                    && !string.IsNullOrWhiteSpace(marker.attemptId);
            }
            catch
            {
                marker = null;
                return false;
            }
        }

        /// <summary>
        /// Stamps updatedAtUtc on the caller's own object, then writes to a per-process temp file
        /// and swaps that file into place, so the marker file itself is never written to directly.
        /// </summary>
        public void WriteWavesLivePrewarmMarker(WavesLivePrewarmMarkerRecord marker)
        {
            if (marker == null)
            {
                throw new ArgumentNullException("marker");
            }

            string path = WavesLivePrewarmMarkerPath;
            // Creates the Temp folder under the data directory when it is absent.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            marker.updatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
            // The temp name carries this process id, e.g. WavesLivePrewarm.json.tray.4120.tmp,
            // which keeps writers from different processes apart.
            string tempPath = path + ".tray." + Process.GetCurrentProcess().Id + ".tmp";
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string text = serializer.Serialize(marker);
            File.WriteAllText(tempPath, text, new UTF8Encoding(false));
            // File.Replace needs an existing destination and File.Move fails when one exists,
            // hence the branch.
            if (File.Exists(path))
            {
                File.Replace(tempPath, path, null);
            }
            else
            {
                File.Move(tempPath, path);
            }
        }

        /// <summary>
        /// Normal launch without the startup-tray argument.
        /// </summary>
        public ServerProcessIdentity StartServerHidden()
        {
            return StartServerHidden(false);
        }

        /// <summary>
        /// Returns an already running exact match instead of starting a second server, and refuses
        /// when several match. A newly launched server gets an identity marked as started by this
        /// instance, which becomes the cached identity.
        /// </summary>
        public ServerProcessIdentity StartServerHidden(bool launchedByWindowsStartupTray)
        {
            string serverExecutablePath = ServerExecutablePath;
            if (!File.Exists(serverExecutablePath))
            {
                throw new FileNotFoundException("Server.Core executable was not found.", serverExecutablePath);
            }

            ServerProcessLookupResult existing = RefreshServerIdentity();
            if (existing.State == ServerProcessLookupState.Found)
            {
                return existing.Identity;
            }

            if (existing.State == ServerProcessLookupState.Ambiguous)
            {
                throw new InvalidOperationException("Multiple Server.Core processes match the expected executable path.");
            }

            // Launched directly with no window; the startup flag is passed only when requested,
            // otherwise the argument string is empty.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = serverExecutablePath,
                WorkingDirectory = Path.GetDirectoryName(serverExecutablePath),
                Arguments = launchedByWindowsStartupTray ? "--launched-by-windows-startup-tray" : string.Empty,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            // The Process object is disposed on return; only the captured identity survives, and
            // later checks look the process up again by id.
            using (Process process = Process.Start(startInfo))
            {
                ServerProcessIdentity identity;
                // The identity uses the expected path instead of querying the image name. If Start
                // returned null or the process already exited, this throws even though a launch
                // was attempted.
                if (process == null || !TryCaptureStartedIdentity(process, serverExecutablePath, out identity))
                {
                    throw new InvalidOperationException("Server.Core started, but its exact process identity could not be captured.");
                }

                lock (serverIdentityLock)
                {
                    serverIdentity = identity;
                }

                return identity;
            }
        }

        /// <summary>
        /// Does nothing when no server matches and refuses when several do. Otherwise it kills the
        /// single match, waiting up to 3000 ms for it to exit before reporting failure.
        /// </summary>
        public void StopServer()
        {
            ServerProcessLookupResult lookup = RefreshServerIdentity();
            if (lookup.State == ServerProcessLookupState.Stopped)
            {
                return;
            }

            if (lookup.State == ServerProcessLookupState.Ambiguous)
            {
                throw new InvalidOperationException("Server.Core termination was refused because process identity is ambiguous.");
            }

            if (!TryTerminateExact(lookup.Identity, 3000))
            {
                throw new InvalidOperationException("Server.Core exact termination failed or its process identity changed.");
            }
        }

        /// <summary>
        /// Polls every 100 ms until the deadline, with a negative timeout treated as zero, and the
        /// final return still checks once more. Each poll runs a full refresh, and success clears
        /// the cached identity.
        /// </summary>
        public bool WaitForServerExit(int timeoutMilliseconds)
        {
            DateTime deadlineUtc = DateTime.UtcNow.AddMilliseconds(Math.Max(0, timeoutMilliseconds));
            while (DateTime.UtcNow <= deadlineUtc)
            {
                if (!IsServerProcessRunning)
                {
                    lock (serverIdentityLock)
                    {
                        serverIdentity = null;
                    }

                    return true;
                }

                Thread.Sleep(100);
            }

            return !IsServerProcessRunning;
        }

        /// <summary>
        /// Keeps the cached identity while it still matches a live process. Otherwise it clears the
        /// cache, captures identities for every process named like the server and lets the policy
        /// pick a single path match. The cache ends up holding the Found identity or null.
        /// </summary>
        public ServerProcessLookupResult RefreshServerIdentity()
        {
            lock (serverIdentityLock)
            {
                if (serverIdentity != null && IsIdentityCurrent(serverIdentity))
                {
                    return new ServerProcessLookupResult(ServerProcessLookupState.Found, serverIdentity);
                }

                // Remembers the pid of an owned server that is no longer current, for
                // LastExitedOwnedServerProcessId.
                if (serverIdentity != null && serverIdentity.StartedByCurrentServer)
                {
                    lastExitedOwnedServerProcessId = serverIdentity.ProcessId;
                }

                serverIdentity = null;
                Process[] processes = GetServerProcesses();
                List<ServerProcessIdentity> identities = new List<ServerProcessIdentity>();

                try
                {
                    foreach (Process process in processes)
                    {
                        ServerProcessIdentity identity;
                        // Captured as not started by this instance even when it is the same
                        // process, so ownership lasts only while the cached identity stays
                        // current.
                        if (TryCaptureIdentity(process, false, out identity))
                        {
                            identities.Add(identity);
                        }
                    }
                }
                finally
                {
                    // Every Process from the enumeration is disposed, including ones whose capture
                    // failed.
                    foreach (Process process in processes)
                    {
                        process.Dispose();
                    }
                }

                ServerProcessLookupResult result = ServerProcessIdentityPolicy.SelectSingleExact(
                    ServerExecutablePath,
                    identities);
                serverIdentity = result.Identity;
                return result;
            }
        }

        /// <summary>
        /// Kills only when the identity's path is the expected server path and a fresh capture of
        /// the same pid matches it in id, start time and path. Any mismatch, timeout or exception
        /// returns false. The cache is cleared only after a confirmed exit.
        /// </summary>
        public bool TryTerminateExact(ServerProcessIdentity identity, int timeoutMilliseconds)
        {
            if (identity == null || !ServerProcessIdentityPolicy.PathsEqual(identity.ExecutablePath, ServerExecutablePath))
            {
                return false;
            }

            try
            {
                using (Process process = Process.GetProcessById(identity.ProcessId))
                {
                    ServerProcessIdentity currentIdentity;
                    if (!TryCaptureIdentity(process, identity.StartedByCurrentServer, out currentIdentity)
                        || !ServerProcessIdentityPolicy.IdentitiesEqual(identity, currentIdentity))
                    {
                        return false;
                    }

                    // Kill is followed by a bounded wait; a process still alive at the timeout
                    // yields false and the cached identity is kept.
                    process.Kill();
                    if (!process.WaitForExit(Math.Max(0, timeoutMilliseconds)))
                    {
                        return false;
                    }
                }

                // Cleared only if the cache still refers to the terminated identity, so a
                // different server cached in the meantime is left in place.
                lock (serverIdentityLock)
                {
                    if (serverIdentity != null
                        && ServerProcessIdentityPolicy.IdentitiesEqual(serverIdentity, identity))
                    {
                        serverIdentity = null;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Launched through the shell and not tracked; there is no check for a client that is
        /// already running.
        /// </summary>
        public void OpenApp()
        {
            string clientExecutablePath = ClientExecutablePath;
            if (!File.Exists(clientExecutablePath))
            {
                throw new FileNotFoundException("LiveSoundRack Client executable was not found.", clientExecutablePath);
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = clientExecutablePath,
                WorkingDirectory = Path.GetDirectoryName(clientExecutablePath),
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Asks each client to close its main window and waits 3000 ms. When the close request is
        /// not delivered or the client does not exit in time, it falls back to Kill with another
        /// 3000 ms wait.
        /// </summary>
        public void StopClient()
        {
            Process[] processes = GetClientProcesses();
            foreach (Process process in processes)
            {
                try
                {
                    if (!process.CloseMainWindow() || !process.WaitForExit(3000))
                    {
                        process.Kill();
                        process.WaitForExit(3000);
                    }
                }
                catch
                {
                    // Closing another process is best-effort.
                }
                finally
                {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Name matching alone is not relied on: only processes whose queried image path equals the
        /// sibling web executable path are returned, as identities not owned by this instance.
        /// </summary>
        public ServerProcessIdentity[] CaptureWebProcessIdentities()
        {
            Process[] processes = GetWebProcesses();
            List<ServerProcessIdentity> identities = new List<ServerProcessIdentity>();
            try
            {
                foreach (Process process in processes)
                {
                    ServerProcessIdentity identity;
                    if (TryCaptureIdentity(process, false, out identity)
                        && ServerProcessIdentityPolicy.PathsEqual(identity.ExecutablePath, WebExecutablePath))
                    {
                        identities.Add(identity);
                    }
                }
            }
            finally
            {
                foreach (Process process in processes)
                {
                    process.Dispose();
                }
            }

            return identities.ToArray();
        }

        /// <summary>
        /// Returns true once none of the given identities is still current, checking every 100 ms;
        /// a null or empty array is true at once. The do-while checks at least once even with a
        /// zero timeout.
        /// </summary>
        public bool WaitForWebProcessesExit(ServerProcessIdentity[] identities, int timeoutMilliseconds)
        {
            if (identities == null || identities.Length == 0)
            {
                return true;
            }

            DateTime deadlineUtc = DateTime.UtcNow.AddMilliseconds(Math.Max(0, timeoutMilliseconds));
            do
            {
                bool anyCurrent = false;
                foreach (ServerProcessIdentity identity in identities)
                {
                    if (identity != null && IsIdentityCurrent(identity))
                    {
                        anyCurrent = true;
                        break;
                    }
                }

                if (!anyCurrent)
                {
                    return true;
                }

                Thread.Sleep(100);
            }
            while (DateTime.UtcNow <= deadlineUtc);

            return false;
        }

        /// <summary>
        /// Reads the image path through the native query and records the start time as UTC ticks,
        /// so comparisons do not depend on the local time zone. Exited or inaccessible processes
        /// and any exception give false.
        /// </summary>
        private static bool TryCaptureIdentity(
            Process process,
            bool startedByCurrentServer,
            out ServerProcessIdentity identity)
        {
            identity = null;
            try
            {
                if (process.HasExited)
                {
                    return false;
                }

                string executablePath;
                if (!TryGetProcessExecutablePath(process.Id, out executablePath))
                {
                    return false;
                }

                string fullPath = Path.GetFullPath(executablePath);
                identity = new ServerProcessIdentity(
                    process.Id,
                    process.StartTime.ToUniversalTime().Ticks,
                    fullPath,
                    startedByCurrentServer);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the path it just launched instead of querying the process, so the identity can be
        /// formed even if the image-path query would fail; it is marked as started by this
        /// instance.
        /// </summary>
        private static bool TryCaptureStartedIdentity(
            Process process,
            string expectedExecutablePath,
            out ServerProcessIdentity identity)
        {
            identity = null;
            try
            {
                if (process.HasExited)
                {
                    return false;
                }

                identity = new ServerProcessIdentity(
                    process.Id,
                    process.StartTime.ToUniversalTime().Ticks,
                    Path.GetFullPath(expectedExecutablePath),
                    true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Opens the process with limited query rights and reads its full image path, and the
        /// handle is closed in every case. capacity goes in as the buffer size and comes back as
        /// the length written, so a failed call or zero length means no path.
        /// </summary>
        private static bool TryGetProcessExecutablePath(int processId, out string executablePath)
        {
            executablePath = null;
            IntPtr handle = OpenProcess(ProcessQueryLimitedInformation, false, processId);
            if (handle == IntPtr.Zero)
            {
                return false;
            }

            try
            {
                int capacity = 32768;
                StringBuilder builder = new StringBuilder(capacity);
                if (!QueryFullProcessImageName(handle, 0, builder, ref capacity) || capacity <= 0)
                {
                    return false;
                }

                executablePath = builder.ToString();
                return !string.IsNullOrWhiteSpace(executablePath);
            }
            finally
            {
                CloseHandle(handle);
            }
        }

        /// <summary>
        /// For an owned identity, a live process with the same pid and start ticks is accepted
        /// without re-reading the path. Otherwise the identity is recaptured and compared in full.
        /// An unknown pid makes GetProcessById throw, which yields false.
        /// </summary>
        private static bool IsIdentityCurrent(ServerProcessIdentity identity)
        {
            try
            {
                using (Process process = Process.GetProcessById(identity.ProcessId))
                {
                    if (identity.StartedByCurrentServer
                        && !process.HasExited
                        && process.StartTime.ToUniversalTime().Ticks == identity.StartTimeUtcTicks)
                    {
                        return true;
                    }

                    ServerProcessIdentity current;
                    return TryCaptureIdentity(process, identity.StartedByCurrentServer, out current)
                        && ServerProcessIdentityPolicy.IdentitiesEqual(identity, current);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Names omit the .exe extension, as GetProcessesByName expects; unrelated processes with
        /// the same name can appear, and the server and web paths filter them by executable path.
        /// </summary>
        private static Process[] GetServerProcesses()
        {
            return Process.GetProcessesByName("LiveSoundRack.Server.Core");
        }

        private static Process[] GetWebProcesses()
        {
            return Process.GetProcessesByName("LiveSoundRack.Server.Web");
        }

        private static Process[] GetClientProcesses()
        {
            return Process.GetProcessesByName("LiveSoundRack.Client");
        }

        /// <summary>
        /// Disposes every Process whether or not any exist; the result reflects name matches only,
        /// without a path check.
        /// </summary>
        private static bool HasAnyProcess(Process[] processes)
        {
            try
            {
                return processes.Length > 0;
            }
            finally
            {
                foreach (Process process in processes)
                {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Prefers the tray's own directory, then the current directory. When neither holds the
        /// file, the tray-directory path is returned anyway, and CanStartServer and the not-found
        /// exceptions then refer to that path.
        /// </summary>
        private static string ResolveSiblingExecutable(string executableName)
        {
            string trayDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string[] paths =
            {
                Path.Combine(trayDirectory, executableName),
                Path.Combine(Environment.CurrentDirectory, executableName)
            };

            foreach (string path in paths)
            {
                if (File.Exists(path))
                {
                    return Path.GetFullPath(path);
                }
            }

            return Path.GetFullPath(paths[0]);
        }

        /// <summary>
        /// LiveSoundRackData folder beside the server executable, falling back to the tray's base
        /// directory when the path yields no directory.
        /// </summary>
        private string RuntimeDataDirectory
        {
            get
            {
                string serverDirectory = Path.GetDirectoryName(ServerExecutablePath);
                if (string.IsNullOrEmpty(serverDirectory))
                {
                    serverDirectory = AppDomain.CurrentDomain.BaseDirectory;
                }

                return Path.Combine(serverDirectory, "LiveSoundRackData");
            }
        }

        /// <summary>
        /// JSON shape of the prewarm marker; the serializer uses these lowercase property names as
        /// the keys in the file.
        /// </summary>
        internal sealed class WavesLivePrewarmMarkerRecord
        {
            public int schema { get; set; }
            public string state { get; set; }
            public string attemptId { get; set; }
            public string serverSessionId { get; set; }
            public int processId { get; set; }
            public string pluginId { get; set; }
            public string pluginName { get; set; }
            public string width { get; set; }
            public int restartCount { get; set; }
            public string reason { get; set; }
            public string updatedAtUtc { get; set; }
        }
    }
}
