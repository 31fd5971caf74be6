/*
 * Turns command-line arguments into an execution mode: no arguments means Automatic, "--remote" in
 * any letter case selects ForcedRemote, and any other argument fails with an error naming it. A
 * null array counts as empty.
 */
using System;

namespace LiveSoundRack.Client
{
    internal sealed class ClientLaunchOptions
    {
        private ClientLaunchOptions(ClientExecutionMode executionMode)
        {
            ExecutionMode = executionMode;
        }

        public ClientExecutionMode ExecutionMode { get; private set; }

        public static bool TryParse(string[] args, out ClientLaunchOptions options, out string error)
        {
            ClientExecutionMode executionMode = ClientExecutionMode.Automatic;
            foreach (string argument in args ?? new string[0])
            {
                if (string.Equals(argument, "--remote", StringComparison.OrdinalIgnoreCase))
                {
                    executionMode = ClientExecutionMode.ForcedRemote;
                    continue;
                }

                options = null;
                error = "Unsupported command-line option: " + (argument ?? string.Empty);
                return false;
            }

            options = new ClientLaunchOptions(executionMode);
            error = null;
            return true;
        }
    }
}
