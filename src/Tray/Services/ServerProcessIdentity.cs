/*
 * Holds the identity of a server process and the result of looking one up. The identity
 * constructor rejects a process id or start time of zero or less, and a blank executable path, so
 * any instance it builds carries usable values. The lookup result pairs a state with an identity
 * and checks neither.
 */
using System;

namespace LiveSoundRack.Tray.Services
{
    internal sealed class ServerProcessIdentity
    {
        public ServerProcessIdentity(int processId, long startTimeUtcTicks, string executablePath, bool startedByCurrentServer)
        {
            if (processId <= 0) throw new ArgumentOutOfRangeException("processId");
            if (startTimeUtcTicks <= 0) throw new ArgumentOutOfRangeException("startTimeUtcTicks");
            if (string.IsNullOrWhiteSpace(executablePath)) throw new ArgumentException("Executable path is required.", "executablePath");
            ProcessId = processId;
            StartTimeUtcTicks = startTimeUtcTicks;
            ExecutablePath = executablePath;
            StartedByCurrentServer = startedByCurrentServer;
        }

        public int ProcessId { get; private set; }

        public long StartTimeUtcTicks { get; private set; }

        public string ExecutablePath { get; private set; }

        public bool StartedByCurrentServer { get; private set; }

        public string SessionId
        {
            // Joins the process id and the start ticks with a dot, so process 4120 started at
            // ticks 600 gives "4120.600". A later process that reuses id 4120 gets a different
            // value because its start time differs.
            get { return ProcessId.ToString() + "." + StartTimeUtcTicks.ToString(); }
        }
    }

    internal sealed class ServerProcessLookupResult
    {
        public ServerProcessLookupResult(ServerProcessLookupState state, ServerProcessIdentity identity)
        {
            State = state;
            Identity = identity;
        }

        public ServerProcessLookupState State { get; private set; }

        public ServerProcessIdentity Identity { get; private set; }
    }

}
