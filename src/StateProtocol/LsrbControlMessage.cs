using System;

namespace LiveSoundRack.StateProtocol
{
    /// <summary>
    /// Builds and reads the control messages of the state stream. Every message read here goes
    /// through LsrbReader, so the same header and payload rules apply as for any other message.
    /// </summary>
    public static class LsrbControlMessage
    {
        /// <summary>
        /// A Subscribe is the 64-byte header, one directory entry and one 56-byte record in
        /// section 3: the domain mask, the options, one revision per state domain and eight
        /// reserved zero bytes.
        /// </summary>
        public static byte[] CreateSubscribe(uint domainMask, bool resumeFromRevisions, ulong sessionEpoch, ulong[] revisions)
        {
            if ((domainMask & ~LsrbProtocol.AllStateDomainMask) != 0) throw new ArgumentOutOfRangeException("domainMask");
            if (revisions == null || revisions.Length != 5) throw new ArgumentException("One revision is required for each of the five state domains.", "revisions");
            int recordOffset = LsrbProtocol.HeaderSize + LsrbProtocol.DirectoryEntrySize;
            var bytes = new byte[recordOffset + LsrbStride.SubscriptionState];
            bytes[0] = (byte)'L';
            bytes[1] = (byte)'S';
            bytes[2] = (byte)'R';
            bytes[3] = (byte)'B';
            Write(bytes, 4, LsrbProtocol.ProtocolMajor, 2);
            Write(bytes, 6, LsrbProtocol.ProtocolMinor, 2);
            Write(bytes, 8, LsrbProtocol.HeaderSize, 2);
            bytes[10] = (byte)LsrbMessageKind.Subscribe;
            bytes[11] = (byte)LsrbDomainId.Control;
            Write(bytes, 16, (ulong)bytes.Length, 4);
            Write(bytes, 20, LsrbProtocol.SchemaVersion, 4);
            Write(bytes, 40, sessionEpoch, 8);
            Write(bytes, 56, 1, 2);
            Write(bytes, 60, LsrbProtocol.HeaderSize, 4);
            int entry = LsrbProtocol.HeaderSize;
            Write(bytes, entry, LsrbProtocol.SubscriptionState, 2);
            Write(bytes, entry + 2, 1, 2);
            Write(bytes, entry + 4, LsrbStride.SubscriptionState, 2);
            Write(bytes, entry + 8, (ulong)recordOffset, 4);
            Write(bytes, entry + 12, LsrbStride.SubscriptionState, 4);
            Write(bytes, entry + 16, 1, 4);
            Write(bytes, recordOffset, domainMask, 4);
            Write(bytes, recordOffset + 4, resumeFromRevisions ? 1u : 0u, 4);
            for (int index = 0; index < revisions.Length; index++)
            {
                Write(bytes, recordOffset + 8 + index * 8, revisions[index], 8);
            }
            return bytes;
        }

        public static void ParseHello(byte[] bytes, out ulong sessionEpoch)
        {
            var reader = new LsrbReader(bytes, LsrbMessageKind.Hello, LsrbDomainId.Control);
            sessionEpoch = reader.SessionEpoch;
        }

        public static void ParseSnapshotRequired(byte[] bytes, out LsrbDomainId domain, out ulong sessionEpoch, out ulong revision)
        {
            var reader = new LsrbReader(bytes, LsrbMessageKind.SnapshotRequired, null);
            domain = reader.DomainId;
            sessionEpoch = reader.SessionEpoch;
            revision = reader.Revision;
        }

        /// <summary>
        /// Writes the low byteCount bytes of value, little-endian.
        /// </summary>
        private static void Write(byte[] bytes, int offset, ulong value, int byteCount)
        {
            for (int index = 0; index < byteCount; index++)
            {
                bytes[offset + index] = (byte)(value >> (8 * index));
            }
        }
    }
}
