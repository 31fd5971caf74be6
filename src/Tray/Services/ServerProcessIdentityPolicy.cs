/*
 * Decides which running process counts as the expected server by comparing normalized executable
 * paths. A list of candidates is reduced to a stopped, found or ambiguous result. Two captured
 * identities count as equal only when process id, start time and path all agree.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LiveSoundRack.Tray.Services
{
    internal static class ServerProcessIdentityPolicy
    {
        /// <summary>
        /// Counts every candidate whose path matches and ignores null entries, treating a null list
        /// as empty. Zero matches give Stopped, exactly one gives Found with that candidate, and
        /// two or more give Ambiguous with no identity, so no caller acts on a guessed process.
        /// </summary>
        public static ServerProcessLookupResult SelectSingleExact(
            string expectedExecutablePath,
            IEnumerable<ServerProcessIdentity> candidates)
        {
            ServerProcessIdentity match = null;
            int exactMatchCount = 0;

            if (candidates != null)
            {
                foreach (ServerProcessIdentity candidate in candidates)
                {
                    if (candidate == null || !PathsEqual(candidate.ExecutablePath, expectedExecutablePath))
                    {
                        continue;
                    }

                    exactMatchCount++;
                    match = candidate;
                }
            }

            if (exactMatchCount == 0)
            {
                return new ServerProcessLookupResult(ServerProcessLookupState.Stopped, null);
            }

            return exactMatchCount == 1
                ? new ServerProcessLookupResult(ServerProcessLookupState.Found, match)
                : new ServerProcessLookupResult(ServerProcessLookupState.Ambiguous, null);
        }

        public static bool IdentitiesEqual(ServerProcessIdentity left, ServerProcessIdentity right)
        {
            // Process ids can be reused by the OS, so the start-time ticks pin down one specific
            // process instance.
            return left != null
                && right != null
                && left.ProcessId == right.ProcessId
                && left.StartTimeUtcTicks == right.StartTimeUtcTicks
                && PathsEqual(left.ExecutablePath, right.ExecutablePath);
        }

        public static bool PathsEqual(string left, string right)
        {
            try
            {
                // Null becomes the empty string, GetFullPath resolves relative segments, a
                // trailing separator is trimmed and case is ignored, so C:\App\x.exe equals
                // c:\app\.\x.exe. Any exception from an invalid path means unequal.
                string normalizedLeft = Path.GetFullPath(left ?? string.Empty)
                    .TrimEnd(Path.DirectorySeparatorChar);
                string normalizedRight = Path.GetFullPath(right ?? string.Empty)
                    .TrimEnd(Path.DirectorySeparatorChar);
                return string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
