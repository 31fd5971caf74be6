// Part of the stand-ins for LiveSoundRack.Server.Core.exe and LiveSoundRack.Server.Web.exe (see
// stubs/ServerCore and stubs/ServerWeb): writes the LSRB messages they serve, laid out as
// LiveSoundRack.StateProtocol's LsrbReader reads them.
using System.Collections.Generic;
using System.Text;
using LiveSoundRack.StateProtocol;

namespace LiveSoundRack.Stubs
{
    internal sealed class LsrbMessageBuilder
    {
        private readonly LsrbMessageKind kind;
        private readonly LsrbDomainId domain;
        private readonly ulong revision;
        private readonly ulong baseRevision;
        private readonly ulong sessionEpoch;
        private readonly SortedDictionary<ushort, Section> sections = new SortedDictionary<ushort, Section>();
        private readonly List<byte[]> strings = new List<byte[]> { new byte[0] };

        /// <summary>
        /// Snapshots and Deltas carry a string table; the control messages carry none.
        /// </summary>
        public LsrbMessageBuilder(LsrbMessageKind kind, LsrbDomainId domain, ulong revision, ulong baseRevision, ulong sessionEpoch)
        {
            this.kind = kind;
            this.domain = domain;
            this.revision = revision;
            this.baseRevision = baseRevision;
            this.sessionEpoch = sessionEpoch;
        }

        /// <summary>
        /// String ID zero is the empty string.
        /// </summary>
        public uint AddString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return 0;
            }
            strings.Add(Encoding.UTF8.GetBytes(value));
            return (uint)(strings.Count - 1);
        }

        /// <summary>
        /// Returns the zeroed records of the new section for the caller to fill.
        /// </summary>
        public byte[] AddSection(ushort id, ushort stride, int count)
        {
            var records = new byte[stride * count];
            sections[id] = new Section { Stride = stride, Count = count, Data = records };
            return records;
        }

        /// <summary>
        /// Adds one singleton Replace operation with its payload record, and returns that record.
        /// </summary>
        public byte[] AddReplace(LsrbDeltaOperationType type, ushort payloadSection, ushort stride)
        {
            byte[] payload = AddSection(payloadSection, stride, 1);
            byte[] meta = AddSection(LsrbProtocol.DeltaMeta, LsrbStride.DeltaMeta, 1);
            Put(meta, 0, LsrbProtocol.DeltaFormatVersion, 2);
            Put(meta, 2, LsrbProtocol.DeltaOperationRecordVersion, 2);
            Put(meta, 8, 1, 4);
            byte[] operation = AddSection(LsrbProtocol.OperationRecord, LsrbStride.OperationRecord, 1);
            Put(operation, 0, (ushort)type, 2);
            Put(operation, 2, LsrbProtocol.DeltaOperationRecordVersion, 2);
            Put(operation, 16, payloadSection, 4);
            return payload;
        }

        public byte[] Build()
        {
            if (kind == LsrbMessageKind.Snapshot || kind == LsrbMessageKind.Delta)
            {
                var data = new List<byte>();
                byte[] index = AddSection(LsrbProtocol.StringIndex, LsrbStride.StringIndex, strings.Count);
                for (int id = 0; id < strings.Count; id++)
                {
                    Put(index, id * 8, (ulong)data.Count, 4);
                    Put(index, id * 8 + 4, (ulong)strings[id].Length, 4);
                    data.AddRange(strings[id]);
                }
                sections[LsrbProtocol.StringData] = new Section { Stride = 0, Count = data.Count, Data = data.ToArray() };
            }

            int offset = LsrbProtocol.HeaderSize + sections.Count * LsrbProtocol.DirectoryEntrySize;
            foreach (Section section in sections.Values)
            {
                section.Offset = offset;
                offset = Align(offset + section.Data.Length);
            }
            var bytes = new byte[offset];
            bytes[0] = (byte)'L';
            bytes[1] = (byte)'S';
            bytes[2] = (byte)'R';
            bytes[3] = (byte)'B';
            Put(bytes, 4, LsrbProtocol.ProtocolMajor, 2);
            Put(bytes, 6, LsrbProtocol.ProtocolMinor, 2);
            Put(bytes, 8, LsrbProtocol.HeaderSize, 2);
            bytes[10] = (byte)kind;
            bytes[11] = (byte)domain;
            Put(bytes, 16, (ulong)bytes.Length, 4);
            Put(bytes, 20, LsrbProtocol.SchemaVersion, 4);
            Put(bytes, 24, revision, 8);
            Put(bytes, 32, baseRevision, 8);
            Put(bytes, 40, sessionEpoch, 8);
            Put(bytes, 56, (ulong)sections.Count, 2);
            Put(bytes, 60, LsrbProtocol.HeaderSize, 4);
            int entry = LsrbProtocol.HeaderSize;
            foreach (KeyValuePair<ushort, Section> pair in sections)
            {
                Section section = pair.Value;
                Put(bytes, entry, pair.Key, 2);
                Put(bytes, entry + 2, 1, 2);
                Put(bytes, entry + 4, section.Stride, 2);
                Put(bytes, entry + 8, (ulong)section.Offset, 4);
                Put(bytes, entry + 12, (ulong)section.Data.Length, 4);
                Put(bytes, entry + 16, (ulong)section.Count, 4);
                System.Buffer.BlockCopy(section.Data, 0, bytes, section.Offset, section.Data.Length);
                entry += LsrbProtocol.DirectoryEntrySize;
            }
            return bytes;
        }

        /// <summary>
        /// Writes the low byteCount bytes of value, little-endian.
        /// </summary>
        public static void Put(byte[] bytes, int offset, ulong value, int byteCount)
        {
            for (int index = 0; index < byteCount; index++)
            {
                bytes[offset + index] = (byte)(value >> (8 * index));
            }
        }

        private static int Align(int value)
        {
            return (value + 7) & ~7;
        }

        private sealed class Section
        {
            public ushort Stride;
            public int Count;
            public byte[] Data;
            public int Offset;
        }
    }
}
