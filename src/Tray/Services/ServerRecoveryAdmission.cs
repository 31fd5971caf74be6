/*
 * Plain data holders for server recovery: one describes the current recovery operation, and the
 * other is the answer to a request to begin one.
 */
using System;

namespace LiveSoundRack.Tray.Services
{
    internal sealed class ServerRecoveryOperationSnapshot
    {
        public string OperationId { get; set; }
        public string Kind { get; set; }
        public string State { get; set; }
        public DateTime? StartedAtUtc { get; set; }
        public DateTime? UpdatedAtUtc { get; set; }
        public string Message { get; set; }
        public string ErrorCode { get; set; }

        public ServerRecoveryOperationSnapshot Clone()
        {
            // A shallow copy is enough here because every property is a string or a nullable
            // DateTime, so the copy shares no mutable state with the original.
            return (ServerRecoveryOperationSnapshot)MemberwiseClone();
        }
    }

    internal sealed class ServerRecoveryAdmission
    {
        public bool Accepted { get; set; }
        public string OperationId { get; set; }
        public string Kind { get; set; }
        public string State { get; set; }
        public string Code { get; set; }
        public string Error { get; set; }
    }
}
