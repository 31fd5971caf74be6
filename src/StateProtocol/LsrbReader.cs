/*
 * Validates a little-endian LSRB binary message in the constructor and then serves read-only
 * access to it. Any deviation from the expected layout throws LsrbFormatException. Construction
 * runs in a fixed order: header fields, the header contract for the message kind, the section
 * directory, the layout and padding walk, the string table, and then checks that depend on the
 * kind (control payload, snapshot validator, or delta contracts). A finished reader keeps the
 * caller's array by reference and offers section lookup, bounds-checked reads, lazily decoded
 * strings and decoded delta operations. Its only mutable state is the per-ID string cache.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace LiveSoundRack.StateProtocol
{
    /// <summary>
    /// One validated directory entry. It can only be built inside this assembly, and its values
    /// never change after construction.
    /// </summary>
    public sealed class LsrbSection
    {
        /// <summary>
        /// Called only after the reader has checked the entry's version, flags, aux, alignment,
        /// range and record shape, so every instance describes a section that lies inside the
        /// buffer.
        /// </summary>
        internal LsrbSection(
            ushort id,
            ushort version,
            ushort stride,
            ushort flags,
            int offset,
            int length,
            int count,
            uint aux)
        {
            Id = id;
            Version = version;
            RecordStride = stride;
            Flags = flags;
            Offset = offset;
            Length = length;
            RecordCount = count;
            Aux = aux;
        }

        public ushort Id { get; private set; }
        public ushort Version { get; private set; }
        public ushort RecordStride { get; private set; }
        public ushort Flags { get; private set; }
        /// <summary>
        /// Byte offset from the start of the whole message buffer, not from the end of the
        /// directory. It is always a multiple of 8.
        /// </summary>
        public int Offset { get; private set; }
        public int Length { get; private set; }
        /// <summary>
        /// For fixed-record sections this is Length / RecordStride. For raw sections (stride 0) it
        /// equals Length in bytes.
        /// </summary>
        public int RecordCount { get; private set; }
        public uint Aux { get; private set; }
    }

    /// <summary>
    /// One decoded entry of the Delta OperationRecord section, filled in by ReadDeltaOperations.
    /// Setters are internal, so consumers outside the assembly see it as read-only.
    /// </summary>
    public sealed class LsrbDeltaOperation
    {
        public LsrbDeltaOperationType Type { get; internal set; }
        public LsrbDeltaOperationFlags Flags { get; internal set; }
        public ulong Target { get; internal set; }
        public ulong AuxiliaryId { get; internal set; }
        public ushort PayloadSectionId { get; internal set; }
        public uint PayloadRecordIndex { get; internal set; }
        /// <summary>
        /// Null unless the operation names a payload and carries the TargetKeyInPayload flag. For
        /// item records the key is prefixed with the owning playlist key.
        /// </summary>
        public string PayloadTargetKey { get; internal set; }
        /// <summary>
        /// A separate copy of exactly one payload record (RecordStride bytes), so changes to it do
        /// not touch the reader's buffer.
        /// </summary>
        public byte[] PayloadRecord { get; internal set; }
        /// <summary>
        /// Set to the reader that produced the operation whenever a payload section is named.
        /// Together with PayloadRecordOffset, this lets consumers read string IDs from the record
        /// in place.
        /// </summary>
        public LsrbReader PayloadReader { get; internal set; }
        public int PayloadRecordOffset { get; internal set; }
    }

    /// <summary>
    /// Strict validator/reader for native Live Sound Rack binary messages.
    /// This class never mutates application state.
    /// </summary>
    public sealed class LsrbReader
    {
        /// <summary>
        /// The caller's array, held by reference and never written. Buffer returns this same array.
        /// </summary>
        private readonly byte[] buffer;
        /// <summary>
        /// Keyed by section ID. The directory loop rejects duplicate IDs before Add, so Add cannot
        /// throw for a duplicate.
        /// </summary>
        private readonly Dictionary<ushort, LsrbSection> sections;
        /// <summary>
        /// Lazily filled cache, one slot per string ID. Slot 0 is preset to the empty string; other
        /// slots stay null until ReadString decodes them.
        /// </summary>
        private readonly string[] decodedStrings;
        private readonly LsrbSection stringIndex;
        private readonly LsrbSection stringData;
        /// <summary>
        /// The first argument turns off byte-order-mark emission. The second makes decoding throw
        /// DecoderFallbackException on malformed bytes instead of substituting replacement
        /// characters.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Validates without requiring any particular kind or domain.
        /// </summary>
        public LsrbReader(byte[] bytes)
            : this(bytes, null, null)
        {
        }

        /// <summary>
        /// Every structural check happens here, so a reader that exists at all has passed full
        /// validation. Passing expectedKind or expectedDomain adds an exact-match requirement on
        /// top of the format checks.
        /// </summary>
        public LsrbReader(byte[] bytes, LsrbMessageKind? expectedKind, LsrbDomainId? expectedDomain)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            // Guarantees the fixed header bytes exist, which is why the raw reads below can skip
            // per-read bounds checks.
            if (bytes.Length < LsrbProtocol.HeaderSize) throw new LsrbFormatException("LSRB message is truncated.");

            if (bytes.Length > LsrbProtocol.MaximumSnapshotBytes)
                throw new LsrbFormatException("LSRB message exceeds the configured maximum.");

            // Must be assigned before any ReadUInt*Raw call, because those helpers read from this
            // field.
            buffer = bytes;

            // Header layout: bytes 0-3 magic "LSRB", 4 major, 6 minor, 8 header size, 10 kind, 11
            // domain, 12 flags, 16 total size, 20 schema version, 24 revision, 32 base revision,
            // 40 session epoch, 48 transaction ID, 56 section count, 58 reserved, 60 directory
            // offset.
            if (bytes[0] != 'L' || bytes[1] != 'S' || bytes[2] != 'R' || bytes[3] != 'B')
                throw new LsrbFormatException("LSRB magic is invalid.");
            if (ReadUInt16Raw(4) != LsrbProtocol.ProtocolMajor || ReadUInt16Raw(6) != LsrbProtocol.ProtocolMinor)
                throw new LsrbFormatException("LSRB protocol version is unsupported.");
            if (ReadUInt16Raw(8) != LsrbProtocol.HeaderSize)
                throw new LsrbFormatException("LSRB header size is invalid.");

            MessageKind = (LsrbMessageKind)bytes[10];
            DomainId = (LsrbDomainId)bytes[11];
            // Only kind bytes 1 through 8 are accepted, and 3 is excluded even though it is inside
            // that range.
            if ((byte)MessageKind < 1 ||
                (byte)MessageKind > 8 ||
                (byte)MessageKind == 3)
                throw new LsrbFormatException("LSRB message kind is invalid.");
            if ((byte)DomainId > 5)
                throw new LsrbFormatException("LSRB domain ID is invalid.");
            // The optional expectations are compared after the range checks, so an out-of-range
            // byte reports as invalid rather than unexpected.
            if (expectedKind.HasValue && MessageKind != expectedKind.Value)
                throw new LsrbFormatException("Unexpected LSRB message kind.");
            if (expectedDomain.HasValue && DomainId != expectedDomain.Value)
                throw new LsrbFormatException("Unexpected LSRB domain.");

            Flags = ReadUInt32Raw(12);
            if (Flags != 0)
                throw new LsrbFormatException("LSRB header flags are nonzero.");
            // The declared size must equal the array length exactly, so the array holds one whole
            // message with nothing before or after it.
            TotalSize = CheckedInt(ReadUInt32Raw(16), "LSRB total size");
            if (TotalSize != bytes.Length)
                throw new LsrbFormatException("LSRB total size does not match the body length.");
            SchemaVersion = ReadUInt32Raw(20);
            if (SchemaVersion != LsrbProtocol.SchemaVersion)
                throw new LsrbFormatException("LSRB schema version is unsupported.");
            Revision = ReadUInt64Raw(24);
            BaseRevision = ReadUInt64Raw(32);
            SessionEpoch = ReadUInt64Raw(40);
            TransactionId = ReadUInt64Raw(48);

            // The count is a 16-bit field, so it is at most 65535 before the structural limit is
            // applied.
            int count = ReadUInt16Raw(56);
            SectionCount = count;
            if (count > LsrbProtocol.MaximumSectionCount)
                throw new LsrbFormatException("LSRB section count exceeds the structural limit.");
            if (ReadUInt16Raw(58) != 0)
                throw new LsrbFormatException("LSRB reserved header field is nonzero.");
            int directoryOffset = CheckedInt(ReadUInt32Raw(60), "LSRB directory offset");
            if (directoryOffset != LsrbProtocol.HeaderSize)
                throw new LsrbFormatException("LSRB directory offset is invalid.");
            // Runs only after the kind, domain, revisions, epoch, transaction ID, section count
            // and total size are all assigned. Calling it earlier would test default zero values.
            ValidateHeaderContract();
            // Checked so a huge count times the entry size throws instead of wrapping. The next
            // line then confirms the whole directory fits in the buffer.
            int directoryLength = checked(count * LsrbProtocol.DirectoryEntrySize);
            RequireRange(directoryOffset, directoryLength, "LSRB directory");

            sections = new Dictionary<ushort, LsrbSection>();
            List<LsrbSection> ordered = new List<LsrbSection>();
            ushort lastId = 0;
            // Directory entry layout: 0 ID, 2 version, 4 stride, 6 flags, 8 offset, 12 length, 16
            // record count, 20 aux, 24-31 reserved. Raw reads are safe here because the directory
            // range was checked above.
            for (int index = 0; index < count; index++)
            {
                int entry = directoryOffset + index * LsrbProtocol.DirectoryEntrySize;
                ushort id = ReadUInt16Raw(entry);
                ushort version = ReadUInt16Raw(entry + 2);
                ushort stride = ReadUInt16Raw(entry + 4);
                ushort flags = ReadUInt16Raw(entry + 6);
                int offset = CheckedInt(ReadUInt32Raw(entry + 8), "LSRB section offset");
                int length = CheckedInt(ReadUInt32Raw(entry + 12), "LSRB section length");
                int recordCount = CheckedInt(ReadUInt32Raw(entry + 16), "LSRB record count");
                uint aux = ReadUInt32Raw(entry + 20);
                if (ReadUInt64Raw(entry + 24) != 0)
                    throw new LsrbFormatException("LSRB directory reserved field is nonzero.");
                // Requiring each ID to be greater than the previous one rejects duplicates and
                // enforces ascending order in one comparison. Examples: IDs 2, 5, 5 fail on the
                // third entry, and 5, 2 fails on the second.
                if (id == 0 || !LsrbProtocol.IsKnownSectionId(id) || (index > 0 && id <= lastId))
                    throw new LsrbFormatException("LSRB sections are unknown, zero, duplicated, or not strictly ordered.");
                lastId = id;
                if (version != 1)
                    throw new LsrbFormatException("LSRB section version is unsupported.");
                if (flags != 0 || aux != 0)
                    throw new LsrbFormatException("LSRB section flags/aux are nonzero.");
                // offset & 7 is zero only for multiples of 8. For example, 64 passes and 68 fails.
                if ((offset & 7) != 0)
                    throw new LsrbFormatException("LSRB section is not 8-byte aligned.");
                RequireRange(offset, length, "LSRB section");

                // Stride 0 marks a raw byte section, where the record count doubles as the byte
                // length.
                if (stride == 0)
                {
                    if (recordCount != length)
                        throw new LsrbFormatException("Raw LSRB section count must equal its byte length.");
                }
                else
                {
                    if (recordCount > LsrbProtocol.MaximumFixedRecordCount)
                        throw new LsrbFormatException("LSRB fixed-record count exceeds the structural limit.");
                    // The product is computed in long so a large stride times count cannot
                    // overflow. For example, stride 24 with 3 records must have length exactly 72.
                    if ((long)stride * recordCount != length)
                        throw new LsrbFormatException("LSRB fixed section length does not exactly match its record shape.");
                }

                LsrbSection section = new LsrbSection(id, version, stride, flags, offset, length, recordCount, aux);
                sections.Add(id, section);
                ordered.Add(section);
            }

            // The layout walk below needs sections in byte order. Ties on offset put the shorter
            // section first, so a zero-length section at the same offset as a real one does not
            // count as an overlap.
            ordered.Sort(delegate(LsrbSection left, LsrbSection right)
            {
                int offsetOrder = left.Offset.CompareTo(right.Offset);
                if (offsetOrder == 0)
                    return left.Length.CompareTo(right.Length);
                return offsetOrder;
            });

            // Starting the cursor right after the directory means any section placed inside the
            // directory fails the overlap test.
            int cursor = directoryOffset + directoryLength;
            foreach (LsrbSection section in ordered)
            {
                // Worked case: the directory ends at 200 and a section spans 208 to 240. The check
                // passes, bytes 200-207 must be zero, and the cursor moves to 240. A following
                // section at offset 232 would then throw.
                if (section.Offset < cursor)
                    throw new LsrbFormatException("LSRB sections overlap the directory or each other.");
                RequireZeroRange(cursor, section.Offset - cursor, "LSRB alignment padding");
                cursor = checked(section.Offset + section.Length);
            }
            // Everything after the last section must be zero padding. With no sections at all,
            // this covers every byte after the directory.
            RequireZeroRange(cursor, buffer.Length - cursor, "LSRB trailing padding");

            LsrbSection sidecarIndex;
            LsrbSection sidecarData;
            sections.TryGetValue(LsrbProtocol.StringIndex, out sidecarIndex);
            sections.TryGetValue(LsrbProtocol.StringData, out sidecarData);
            stringIndex = sidecarIndex;
            stringData = sidecarData;
            // StringIndex and StringData must appear together or not at all.
            if ((stringIndex == null) != (stringData == null))
                throw new LsrbFormatException("LSRB string table is incomplete.");
            if (stringIndex != null)
            {
                // StringData must be raw, and the index must have at least one entry because ID 0
                // is reserved. Each index entry is a 32-bit offset followed by a 32-bit length,
                // both relative to the start of StringData.
                if (stringIndex.RecordStride != LsrbStride.StringIndex ||
                    stringIndex.RecordCount < 1 ||
                    stringIndex.RecordCount > LsrbProtocol.MaximumStringCount ||
                    stringData.RecordStride != 0 ||
                    stringData.RecordCount != stringData.Length)
                    throw new LsrbFormatException("LSRB string table section shape is invalid.");

                // Strings are only checked here, not stored. Slots other than 0 are decoded later
                // by ReadString on demand.
                decodedStrings = new string[stringIndex.RecordCount];
                decodedStrings[0] = String.Empty;
                // Entry 0 must be offset 0 and length 0, matching the empty string preset in slot
                // 0.
                if (ReadUInt32Raw(stringIndex.Offset) != 0 || ReadUInt32Raw(stringIndex.Offset + 4) != 0)
                    throw new LsrbFormatException("LSRB string ID zero is invalid.");
                for (int index = 0; index < stringIndex.RecordCount; index++)
                {
                    int entry = stringIndex.Offset + index * LsrbStride.StringIndex;
                    int stringOffset = CheckedInt(ReadUInt32Raw(entry), "LSRB string offset");
                    int stringLength = CheckedInt(ReadUInt32Raw(entry + 4), "LSRB string length");
                    // Computed in long so offset plus length cannot wrap. For example, offset 10
                    // and length 5 need StringData to be at least 15 bytes long.
                    if ((long)stringOffset + stringLength > stringData.Length)
                        throw new LsrbFormatException("LSRB string range exceeds StringData.");
                    try
                    {
                        // GetCharCount runs the strict decoder without allocating a string. Every
                        // string is therefore known to be valid UTF-8 at construction, and
                        // ReadString's later decode should not fail.
                        StrictUtf8.GetCharCount(buffer, stringData.Offset + stringOffset, stringLength);
                    }
                    catch (DecoderFallbackException exception)
                    {
                        throw new LsrbFormatException("LSRB string table contains invalid UTF-8: " + exception.Message);
                    }
                }
            }
            else
            {
                decodedStrings = new string[0];
            }

            // Subscribe and Hello carry exactly one SubscriptionState record and nothing else, and
            // the section length must equal one stride.
            if (MessageKind == LsrbMessageKind.Subscribe || MessageKind == LsrbMessageKind.Hello)
            {
                LsrbSection control = RequireSection(LsrbProtocol.SubscriptionState, LsrbStride.SubscriptionState);
                if (sections.Count != 1 || control.RecordCount != 1 || control.Length != LsrbStride.SubscriptionState)
                    throw new LsrbFormatException("LSRB subscription control payload shape is invalid.");
                uint controlFlags = ReadUInt32(control.Offset);
                uint controlOptions = ReadUInt32(control.Offset + 4);
                // The control flags may only use state-domain bits, the options may only use bit
                // 0, and the 64-bit field at record offset 48 must be zero.
                if ((controlFlags & ~LsrbProtocol.AllStateDomainMask) != 0 ||
                    (controlOptions & ~1u) != 0 ||
                    ReadUInt64(control.Offset + 48) != 0)
                    throw new LsrbFormatException("LSRB subscription control payload contains unknown bits or reserved data.");
            }
            else if (MessageKind == LsrbMessageKind.SnapshotRequired && sections.Count != 0)
            {
                throw new LsrbFormatException("LSRB header-only state control contains sections.");
            }

            // Snapshot content rules are delegated to LsrbStateValidator, which receives this
            // reader after all fields are assigned. Delta rules are checked by ValidateDelta in
            // this class. Other kinds get no further content checks here.
            if (MessageKind == LsrbMessageKind.Snapshot)
            {
                LsrbStateValidator.Validate(this);
            }
            else if (MessageKind == LsrbMessageKind.Delta)
            {
                ValidateDelta();
            }
        }

        /// <summary>
        /// Returns the caller's original array, not a copy.
        /// </summary>
        public byte[] Buffer { get { return buffer; } }
        public LsrbMessageKind MessageKind { get; private set; }
        public LsrbDomainId DomainId { get; private set; }
        public uint Flags { get; private set; }
        public int TotalSize { get; private set; }
        public uint SchemaVersion { get; private set; }
        public ulong Revision { get; private set; }
        public ulong BaseRevision { get; private set; }
        public ulong SessionEpoch { get; private set; }
        public ulong TransactionId { get; private set; }
        public int SectionCount { get; private set; }

        /// <summary>
        /// Throws if the section is absent or if its stride differs from expectedStride. Pass 0 as
        /// expectedStride to require a raw section.
        /// </summary>
        public LsrbSection RequireSection(ushort id, ushort expectedStride)
        {
            LsrbSection section;
            if (!sections.TryGetValue(id, out section))
                throw new LsrbFormatException("Required LSRB section is missing: 0x" + id.ToString("X4") + ".");
            if (section.RecordStride != expectedStride)
                throw new LsrbFormatException("LSRB section stride is invalid: 0x" + id.ToString("X4") + ".");
            return section;
        }

        /// <summary>
        /// Same as RequireSection, except an absent section returns null. A present section with
        /// the wrong stride still throws.
        /// </summary>
        public LsrbSection OptionalSection(ushort id, ushort expectedStride)
        {
            LsrbSection section;
            if (!sections.TryGetValue(id, out section))
                return null;
            if (section.RecordStride != expectedStride)
                throw new LsrbFormatException("LSRB section stride is invalid: 0x" + id.ToString("X4") + ".");
            return section;
        }

        /// <summary>
        /// Example: a section at offset 256 with stride 48 gives 352 for index 2. Index 3 in a
        /// three-record section throws before any arithmetic is done.
        /// </summary>
        public int RecordOffset(LsrbSection section, int index)
        {
            if (section == null) throw new ArgumentNullException("section");
            if (index < 0 || index >= section.RecordCount)
                throw new LsrbFormatException("LSRB record index is out of range.");
            return checked(section.Offset + index * section.RecordStride);
        }

        /// <summary>
        /// Relies on the constructor's ValidateDelta pass, which has already checked each
        /// operation's type, domain, flags, target and payload reference. This method only decodes
        /// them in record order.
        /// </summary>
        public IList<LsrbDeltaOperation> ReadDeltaOperations()
        {
            if (MessageKind != LsrbMessageKind.Delta)
                throw new LsrbFormatException("LSRB message is not a Delta.");
            LsrbSection section = RequireSection(LsrbProtocol.OperationRecord, LsrbStride.OperationRecord);
            List<LsrbDeltaOperation> operations = new List<LsrbDeltaOperation>(section.RecordCount);
            for (int index = 0; index < section.RecordCount; index++)
            {
                int offset = RecordOffset(section, index);
                LsrbDeltaOperationFlags flags =
                    (LsrbDeltaOperationFlags)ReadUInt32(offset + 4);
                // The checked narrowing would throw OverflowException above 65535. ValidateDelta
                // has already limited this field to 0 or a 16-bit contract section ID.
                ushort payloadSection = checked((ushort)ReadUInt32(offset + 16));
                uint payloadIndex = ReadUInt32(offset + 20);
                byte[] payloadRecord = null;
                string payloadTargetKey = null;
                int payloadOffset = 0;
                if (payloadSection != 0)
                {
                    LsrbSection referenced;
                    if (!sections.TryGetValue(payloadSection, out referenced) ||
                        payloadIndex >= (uint)referenced.RecordCount)
                        throw new LsrbFormatException("LSRB Delta payload record is unavailable.");
                    payloadOffset = RecordOffset(referenced, checked((int)payloadIndex));
                    // The copy is exactly one stride long, taken from the referenced record's
                    // validated offset.
                    payloadRecord = new byte[referenced.RecordStride];
                    System.Buffer.BlockCopy(buffer, payloadOffset, payloadRecord, 0, payloadRecord.Length);
                    if ((flags & LsrbDeltaOperationFlags.TargetKeyInPayload) != 0)
                    {
                        // The target key is read through a 32-bit string ID stored at a fixed
                        // position inside the payload record, and that position depends on the
                        // section. DeltaTargetStringOffset throws for sections that do not carry
                        // one.
                        payloadTargetKey = ReadString(
                            ReadUInt32(payloadOffset + DeltaTargetStringOffset(payloadSection)));
                        // For item records, the first 32-bit field of the payload is an index into
                        // the PlaylistRecord section. The string ID at offset 8 of that playlist
                        // record supplies the playlist key.
                        if (payloadSection == LsrbProtocol.ItemRecord)
                        {
                            LsrbSection playlists = RequireSection(LsrbProtocol.PlaylistRecord, LsrbStride.PlaylistRecord);
                            int playlistIndex = CheckedInt(ReadUInt32(payloadOffset), "LSRB Delta item playlist index");
                            int playlistOffset = RecordOffset(playlists, playlistIndex);
                            string playlistKey = ReadString(ReadUInt32(playlistOffset + 8));
                            if (String.IsNullOrEmpty(playlistKey))
                                throw new LsrbFormatException("LSRB Delta item playlist key is empty.");
                            payloadTargetKey = playlistKey + "\u001F" + payloadTargetKey;
                        }
                    }
                }
                // Operations without a payload get a null PayloadReader, and their
                // PayloadRecordOffset stays 0.
                operations.Add(new LsrbDeltaOperation {
                    Type = (LsrbDeltaOperationType)ReadUInt16(offset),
                    Flags = flags,
                    Target = ReadUInt64(offset + 8),
                    AuxiliaryId = ReadUInt64(offset + 24),
                    PayloadSectionId = payloadSection,
                    PayloadRecordIndex = payloadIndex,
                    PayloadTargetKey = payloadTargetKey,
                    PayloadRecord = payloadRecord,
                    PayloadReader = payloadSection == 0 ? null : this,
                    PayloadRecordOffset = payloadOffset
                });
            }
            return operations;
        }

        /// <summary>
        /// These public readers check only that the bytes lie inside the whole buffer, not inside
        /// any particular section. All values are little-endian.
        /// </summary>
        public byte ReadByte(int offset) { RequireRange(offset, 1, "byte"); return buffer[offset]; }
        public ushort ReadUInt16(int offset) { RequireRange(offset, 2, "uint16"); return ReadUInt16Raw(offset); }
        public uint ReadUInt32(int offset) { RequireRange(offset, 4, "uint32"); return ReadUInt32Raw(offset); }
        /// <summary>
        /// Reinterprets the 32 bits as signed, so 0xFFFFFFFF reads as -1.
        /// </summary>
        public int ReadInt32(int offset) { return unchecked((int)ReadUInt32(offset)); }
        public ulong ReadUInt64(int offset) { RequireRange(offset, 8, "uint64"); return ReadUInt64Raw(offset); }
        public long ReadInt64(int offset) { return unchecked((long)ReadUInt64(offset)); }
        /// <summary>
        /// Reinterprets the 64 bits as an IEEE 754 double without any numeric conversion.
        /// </summary>
        public double ReadDouble(int offset) { return BitConverter.Int64BitsToDouble(unchecked((long)ReadUInt64(offset))); }

        /// <summary>
        /// Gives the byte position of the target-key string ID within a payload record. Its cases
        /// cover the same six sections whose delta contracts set StringTarget.
        /// </summary>
        private static int DeltaTargetStringOffset(ushort sectionId)
        {
            switch (sectionId)
            {
                case LsrbProtocol.PluginCatalogRecord: return 4;
                case LsrbProtocol.SearchFolderRecord: return 4;
                case LsrbProtocol.IsolationHostRecord: return 44;
                case LsrbProtocol.PlaylistRecord: return 8;
                case LsrbProtocol.ItemRecord: return 32;
                case LsrbProtocol.WaveformRecord: return 4;
                default: throw new LsrbFormatException("LSRB Delta string target section is invalid.");
            }
        }

        /// <summary>
        /// Decodes on first request and caches the result, so later calls for the same ID return
        /// the same instance. ID 0 always yields the empty string.
        /// </summary>
        public string ReadString(uint id)
        {
            if (stringIndex == null || stringData == null)
                throw new LsrbFormatException("LSRB message has no string table.");
            if (id >= (uint)stringIndex.RecordCount)
                throw new LsrbFormatException("LSRB string ID is out of range.");
            int intId = unchecked((int)id);
            string value = decodedStrings[intId];
            // A cache hit skips the bounds and UTF-8 work entirely.
            if (value != null) return value;
            int entry = stringIndex.Offset + intId * LsrbStride.StringIndex;
            int offset = CheckedInt(ReadUInt32Raw(entry), "LSRB string offset");
            int length = CheckedInt(ReadUInt32Raw(entry + 4), "LSRB string length");
            try
            {
                value = StrictUtf8.GetString(buffer, stringData.Offset + offset, length);
            }
            catch (DecoderFallbackException exception)
            {
                throw new LsrbFormatException("LSRB string is not valid UTF-8: " + exception.Message);
            }
            // Only the first writer fills the slot. If two threads decode the same ID at once,
            // both return whichever string was stored first.
            Interlocked.CompareExchange(ref decodedStrings[intId], value, null);
            return decodedStrings[intId];
        }

        /// <summary>
        /// Performs the same table and range checks as ReadString but decodes nothing.
        /// </summary>
        public void ValidateStringId(uint id)
        {
            if (stringIndex == null || stringData == null)
                throw new LsrbFormatException("LSRB message has no string table.");
            if (id >= (uint)stringIndex.RecordCount)
                throw new LsrbFormatException("LSRB string ID is out of range.");
        }

        /// <summary>
        /// Rules for one delta operation type: the required domain, the payload section it must
        /// reference, whether that payload may be omitted, and how the target must be encoded.
        /// </summary>
        private sealed class DeltaContract
        {
            public LsrbDomainId Domain;
            public ushort Payload;
            public bool PayloadOptional;
            public bool SingletonTarget;
            public bool StringTarget;
        }

        private static DeltaContract Contract(
            LsrbDomainId domain,
            ushort payload,
            bool optional,
            bool singleton,
            bool stringTarget)
        {
            return new DeltaContract {
                Domain = domain,
                Payload = payload,
                PayloadOptional = optional,
                SingletonTarget = singleton,
                StringTarget = stringTarget
            };
        }

        /// <summary>
        /// Maps each operation type to its contract, and unknown types throw. Replace operations
        /// are singletons, the plugin and playback list entries use string targets, and the rest
        /// use numeric targets.
        /// </summary>
        private static DeltaContract GetDeltaContract(ushort type)
        {
            switch ((LsrbDeltaOperationType)type)
            {
                case LsrbDeltaOperationType.RackMetaReplace: return Contract(LsrbDomainId.Rack, LsrbProtocol.RackMeta, false, true, false);
                case LsrbDeltaOperationType.RackUpsert: return Contract(LsrbDomainId.Rack, LsrbProtocol.RackRecord, false, false, false);
                // Numeric-target removes are the only contracts with PayloadOptional, so they may
                // omit the payload record and identify the entry by target alone.
                case LsrbDeltaOperationType.RackRemove: return Contract(LsrbDomainId.Rack, LsrbProtocol.RackRecord, true, false, false);
                case LsrbDeltaOperationType.SlotLayoutUpsert: return Contract(LsrbDomainId.Rack, LsrbProtocol.SlotLayoutRecord, false, false, false);
                case LsrbDeltaOperationType.SlotLayoutRemove: return Contract(LsrbDomainId.Rack, LsrbProtocol.SlotLayoutRecord, true, false, false);
                case LsrbDeltaOperationType.SlotUpsert: return Contract(LsrbDomainId.Rack, LsrbProtocol.SlotRecord, false, false, false);
                case LsrbDeltaOperationType.SlotRemove: return Contract(LsrbDomainId.Rack, LsrbProtocol.SlotRecord, true, false, false);
                case LsrbDeltaOperationType.ParameterOverrideUpsert: return Contract(LsrbDomainId.Rack, LsrbProtocol.ParameterOverrideRecord, false, false, false);
                case LsrbDeltaOperationType.ParameterOverrideRemove: return Contract(LsrbDomainId.Rack, LsrbProtocol.ParameterOverrideRecord, true, false, false);
                case LsrbDeltaOperationType.RoutingMetaReplace: return Contract(LsrbDomainId.Routing, LsrbProtocol.RoutingMeta, false, true, false);
                case LsrbDeltaOperationType.InputRouteUpsert: return Contract(LsrbDomainId.Routing, LsrbProtocol.InputRouteRecord, false, false, false);
                case LsrbDeltaOperationType.InputRouteRemove: return Contract(LsrbDomainId.Routing, LsrbProtocol.InputRouteRecord, true, false, false);
                case LsrbDeltaOperationType.OutputRouteUpsert: return Contract(LsrbDomainId.Routing, LsrbProtocol.OutputRouteRecord, false, false, false);
                case LsrbDeltaOperationType.OutputRouteRemove: return Contract(LsrbDomainId.Routing, LsrbProtocol.OutputRouteRecord, true, false, false);
                case LsrbDeltaOperationType.PluginMetaReplace: return Contract(LsrbDomainId.Plugin, LsrbProtocol.PluginMeta, false, true, false);
                // For string-target types, both upsert and remove must carry a payload, because
                // the key is read from the payload record.
                case LsrbDeltaOperationType.PluginCatalogUpsert: return Contract(LsrbDomainId.Plugin, LsrbProtocol.PluginCatalogRecord, false, false, true);
                case LsrbDeltaOperationType.PluginCatalogRemove: return Contract(LsrbDomainId.Plugin, LsrbProtocol.PluginCatalogRecord, false, false, true);
                case LsrbDeltaOperationType.SearchFolderUpsert: return Contract(LsrbDomainId.Plugin, LsrbProtocol.SearchFolderRecord, false, false, true);
                case LsrbDeltaOperationType.SearchFolderRemove: return Contract(LsrbDomainId.Plugin, LsrbProtocol.SearchFolderRecord, false, false, true);
                case LsrbDeltaOperationType.IsolationHostUpsert: return Contract(LsrbDomainId.Plugin, LsrbProtocol.IsolationHostRecord, false, false, true);
                case LsrbDeltaOperationType.IsolationHostRemove: return Contract(LsrbDomainId.Plugin, LsrbProtocol.IsolationHostRecord, false, false, true);
                case LsrbDeltaOperationType.PlaybackMetaReplace: return Contract(LsrbDomainId.Playback, LsrbProtocol.PlaybackMeta, false, true, false);
                case LsrbDeltaOperationType.RingLaneUpsert: return Contract(LsrbDomainId.Playback, LsrbProtocol.RingLaneRecord, false, false, false);
                case LsrbDeltaOperationType.VirtualInputUpsert: return Contract(LsrbDomainId.Playback, LsrbProtocol.VirtualInputRecord, false, false, false);
                case LsrbDeltaOperationType.VirtualInputRemove: return Contract(LsrbDomainId.Playback, LsrbProtocol.VirtualInputRecord, true, false, false);
                case LsrbDeltaOperationType.PlaylistUpsert: return Contract(LsrbDomainId.Playback, LsrbProtocol.PlaylistRecord, false, false, true);
                case LsrbDeltaOperationType.PlaylistRemove: return Contract(LsrbDomainId.Playback, LsrbProtocol.PlaylistRecord, false, false, true);
                case LsrbDeltaOperationType.ItemUpsert: return Contract(LsrbDomainId.Playback, LsrbProtocol.ItemRecord, false, false, true);
                case LsrbDeltaOperationType.ItemRemove: return Contract(LsrbDomainId.Playback, LsrbProtocol.ItemRecord, false, false, true);
                case LsrbDeltaOperationType.WaveformUpsert: return Contract(LsrbDomainId.Playback, LsrbProtocol.WaveformRecord, false, false, true);
                case LsrbDeltaOperationType.WaveformRemove: return Contract(LsrbDomainId.Playback, LsrbProtocol.WaveformRecord, false, false, true);
                case LsrbDeltaOperationType.CoreIdentityReplace: return Contract(LsrbDomainId.Core, LsrbProtocol.CoreIdentityRecord, false, true, false);
                case LsrbDeltaOperationType.StartupLicenseReplace: return Contract(LsrbDomainId.Core, LsrbProtocol.StartupLicenseRecord, false, true, false);
                case LsrbDeltaOperationType.AudioStatusReplace: return Contract(LsrbDomainId.Core, LsrbProtocol.AudioStatusRecord, false, true, false);
                case LsrbDeltaOperationType.AsioStateReplace: return Contract(LsrbDomainId.Core, LsrbProtocol.AsioStateRecord, false, true, false);
                case LsrbDeltaOperationType.RecordStateReplace: return Contract(LsrbDomainId.Core, LsrbProtocol.RecordStateRecord, false, true, false);
                case LsrbDeltaOperationType.RuntimeReplace: return Contract(LsrbDomainId.Core, LsrbProtocol.RuntimeMetaRecord, false, true, false);
                case LsrbDeltaOperationType.SettingsReplace: return Contract(LsrbDomainId.Core, LsrbProtocol.SettingsRecord, false, true, false);
                case LsrbDeltaOperationType.ConsoleTransitionReplace: return Contract(LsrbDomainId.Core, LsrbProtocol.ConsoleTransitionRecord, false, true, false);
                case LsrbDeltaOperationType.RecentConsoleReplace: return Contract(LsrbDomainId.Core, LsrbProtocol.RecentConsoleRecord, false, true, false);
                default: throw new LsrbFormatException("LSRB Delta operation type is unknown.");
            }
        }

        /// <summary>
        /// Returns the required stride for each section that may appear in a Delta. Returning 0
        /// marks an ID as not allowed. Some listed sections are named by no contract, so they may
        /// only appear as extra sections alongside the operations.
        /// </summary>
        private static ushort ExpectedDeltaPayloadStride(ushort id)
        {
            switch (id)
            {
                case LsrbProtocol.RackMeta: return LsrbStride.RackMeta;
                case LsrbProtocol.RackRecord: return LsrbStride.RackRecord;
                case LsrbProtocol.SlotLayoutRecord: return LsrbStride.SlotLayoutRecord;
                case LsrbProtocol.SlotRecord: return LsrbStride.SlotRecord;
                case LsrbProtocol.ParameterOverrideRecord: return LsrbStride.ParameterOverrideRecord;
                case LsrbProtocol.RoutingMeta: return LsrbStride.RoutingMeta;
                case LsrbProtocol.InputRouteRecord: return LsrbStride.InputRouteRecord;
                case LsrbProtocol.OutputRouteRecord: return LsrbStride.OutputRouteRecord;
                case LsrbProtocol.PluginMeta: return LsrbStride.PluginMeta;
                case LsrbProtocol.PluginCatalogRecord: return LsrbStride.PluginCatalogRecord;
                case LsrbProtocol.SearchFolderRecord: return LsrbStride.SearchFolderRecord;
                case LsrbProtocol.IsolationHostRecord: return LsrbStride.IsolationHostRecord;
                case LsrbProtocol.PlaybackMeta: return LsrbStride.PlaybackMeta;
                case LsrbProtocol.RingLaneRecord: return LsrbStride.RingLaneRecord;
                case LsrbProtocol.VirtualInputRecord: return LsrbStride.VirtualInputRecord;
                case LsrbProtocol.PlaylistRecord: return LsrbStride.PlaylistRecord;
                case LsrbProtocol.ItemRecord: return LsrbStride.ItemRecord;
                case LsrbProtocol.WaveformRecord: return LsrbStride.WaveformRecord;
                case LsrbProtocol.CoreIdentityRecord: return LsrbStride.CoreIdentityRecord;
                case LsrbProtocol.StartupLicenseRecord: return LsrbStride.StartupLicenseRecord;
                case LsrbProtocol.AudioStatusRecord: return LsrbStride.AudioStatusRecord;
                case LsrbProtocol.AsioStateRecord: return LsrbStride.AsioStateRecord;
                case LsrbProtocol.AsioDeviceRecord: return LsrbStride.AsioDeviceRecord;
                case LsrbProtocol.AsioChannelNameRef: return LsrbStride.AsioChannelNameRef;
                case LsrbProtocol.AsioSampleRate: return LsrbStride.AsioSampleRate;
                case LsrbProtocol.AsioBufferSize: return LsrbStride.AsioBufferSize;
                case LsrbProtocol.RecordStateRecord: return LsrbStride.RecordStateRecord;
                case LsrbProtocol.RecordChannelRecord: return LsrbStride.RecordChannelRecord;
                case LsrbProtocol.RuntimeMetaRecord: return LsrbStride.RuntimeMetaRecord;
                case LsrbProtocol.CpuCategoryRecord: return LsrbStride.CpuCategoryRecord;
                case LsrbProtocol.PriorityCategoryRecord: return LsrbStride.PriorityCategoryRecord;
                case LsrbProtocol.SettingsRecord: return LsrbStride.SettingsRecord;
                case LsrbProtocol.ConsoleTransitionRecord: return LsrbStride.ConsoleTransitionRecord;
                case LsrbProtocol.RecentConsoleRecord: return LsrbStride.RecentConsoleRecord;
                default: return 0;
            }
        }

        /// <summary>
        /// Accepts any ID between the domain's first and last section constants, inclusive. The
        /// check therefore depends on each domain's section IDs being numerically contiguous.
        /// </summary>
        private bool IsDeltaPayloadSectionAllowed(ushort id)
        {
            if (DomainId == LsrbDomainId.Rack)
                return id >= LsrbProtocol.RackMeta && id <= LsrbProtocol.ParameterOverrideRecord;
            if (DomainId == LsrbDomainId.Routing)
                return id >= LsrbProtocol.RoutingMeta && id <= LsrbProtocol.OutputRouteRecord;
            if (DomainId == LsrbDomainId.Plugin)
                return id >= LsrbProtocol.PluginMeta && id <= LsrbProtocol.IsolationHostRecord;
            if (DomainId == LsrbDomainId.Playback)
                return id >= LsrbProtocol.PlaybackMeta && id <= LsrbProtocol.WaveformRecord;
            return DomainId == LsrbDomainId.Core &&
                   id >= LsrbProtocol.CoreIdentityRecord && id <= LsrbProtocol.RecentConsoleRecord;
        }

        /// <summary>
        /// Runs during construction for Delta messages, after the directory and string table are
        /// validated. It checks the control sections, then every other section, then each operation
        /// record against its contract.
        /// </summary>
        private void ValidateDelta()
        {
            // A Delta has a tighter size cap than the general message limit applied earlier.
            if (buffer.Length > LsrbProtocol.MaximumDeltaBytes)
                throw new LsrbFormatException("LSRB Delta exceeds the configured maximum.");
            LsrbSection meta = RequireSection(LsrbProtocol.DeltaMeta, LsrbStride.DeltaMeta);
            LsrbSection operations = RequireSection(LsrbProtocol.OperationRecord, LsrbStride.OperationRecord);
            if (meta.RecordCount != 1 || operations.RecordCount == 0)
                throw new LsrbFormatException("LSRB Delta control sections are malformed.");
            int meta0 = RecordOffset(meta, 0);
            // DeltaMeta layout: 0 format version, 2 operation record version, 4 flags, 8 operation
            // count, 24 reserved 64-bit zero. The stated count must match the OperationRecord
            // section, and at least one operation is required.
            if (ReadUInt16(meta0) != LsrbProtocol.DeltaFormatVersion || ReadUInt16(meta0 + 2) != LsrbProtocol.DeltaOperationRecordVersion ||
                (ReadUInt32(meta0 + 4) & ~LsrbProtocol.KnownDeltaFlags) != 0 ||
                unchecked((int)ReadUInt32(meta0 + 8)) != operations.RecordCount ||
                ReadUInt64(meta0 + 24) != 0)
                throw new LsrbFormatException("LSRB DeltaMeta is malformed.");
            // Every section other than the string table and the two control sections must belong
            // to the message's domain and have its expected stride.
            foreach (KeyValuePair<ushort, LsrbSection> entry in sections)
            {
                ushort id = entry.Key;
                if (id == LsrbProtocol.StringIndex ||
                    id == LsrbProtocol.StringData ||
                    id == LsrbProtocol.DeltaMeta ||
                    id == LsrbProtocol.OperationRecord)
                    continue;
                ushort expected = ExpectedDeltaPayloadStride(id);
                if (!IsDeltaPayloadSectionAllowed(id) || expected == 0 || entry.Value.RecordStride != expected)
                    throw new LsrbFormatException("LSRB Delta contains an invalid payload section.");
            }
            // Operation record layout: 0 type, 2 record version, 4 flags, 8 target, 16 payload
            // section ID (32-bit), 20 payload index, 24 auxiliary ID.
            for (int index = 0; index < operations.RecordCount; index++)
            {
                int offset = RecordOffset(operations, index);
                DeltaContract contract = GetDeltaContract(ReadUInt16(offset));
                uint operationFlags = ReadUInt32(offset + 4);
                ulong target = ReadUInt64(offset + 8);
                uint payloadSection = ReadUInt32(offset + 16);
                uint payloadIndex = ReadUInt32(offset + 20);
                bool hasTarget = (operationFlags & 4) != 0;
                // Each operation's domain must match the header domain, and an operation with both
                // of its two low flag bits set is rejected.
                if (contract.Domain != DomainId || ReadUInt16(offset + 2) != LsrbProtocol.DeltaOperationRecordVersion ||
                    (operationFlags & ~LsrbProtocol.KnownDeltaOperationFlags) != 0 || (operationFlags & 3) == 3)
                    throw new LsrbFormatException("LSRB Delta operation version, domain, or flags are invalid.");
                // String targets need target 0 with flag bit 4 set. Singletons need target 0 with
                // the flag clear. All others need a nonzero target with the flag clear.
                if (contract.StringTarget ? (target != 0 || !hasTarget) :
                    (contract.SingletonTarget ? (target != 0 || hasTarget) : (target == 0 || hasTarget)))
                    throw new LsrbFormatException("LSRB Delta operation target is malformed.");
                // With no payload, the index must be 0 and the flag with value 16 must be clear.
                // This is only allowed when the contract makes the payload optional.
                if (payloadSection == 0)
                {
                    if (!contract.PayloadOptional || payloadIndex != 0 || (operationFlags & 16) != 0)
                        throw new LsrbFormatException("LSRB Delta operation payload is missing.");
                }
                else
                {
                    // The referenced section must be exactly the contract's section, must exist
                    // with the expected stride, and must hold the referenced index.
                    if (payloadSection != contract.Payload)
                        throw new LsrbFormatException("LSRB Delta operation payload section is invalid.");
                    LsrbSection referenced;
                    if (!sections.TryGetValue(contract.Payload, out referenced) ||
                        referenced.RecordStride != ExpectedDeltaPayloadStride(contract.Payload) ||
                        payloadIndex >= referenced.RecordCount)
                        throw new LsrbFormatException("LSRB Delta operation payload index is out of range.");
                }
            }
        }

        /// <summary>
        /// Checks that the kind and domain agree (state kinds use state domains, control kinds use
        /// Control) and that the revision fields match the kind.
        /// </summary>
        private void ValidateHeaderContract()
        {
            if (LsrbProtocol.IsStateMessageKind(MessageKind))
            {
                if (!LsrbProtocol.IsStateDomain(DomainId))
                    throw new LsrbFormatException("LSRB state message domain is invalid.");
            }
            else if (!LsrbProtocol.IsControlMessageKind(MessageKind) || DomainId != LsrbDomainId.Control)
            {
                throw new LsrbFormatException("LSRB control message domain is invalid.");
            }

            // Kinds not listed here have no extra header invariants at this step.
            switch (MessageKind)
            {
                case LsrbMessageKind.Snapshot:
                    if (BaseRevision != 0 || SessionEpoch == 0 || TransactionId != 0)
                        throw new LsrbFormatException("LSRB Snapshot header invariant is invalid.");
                    break;
                case LsrbMessageKind.Delta:
                    // Base revision must be nonzero and revision strictly greater. For example,
                    // base 7 with revision 8 passes, while base 7 with revision 7 fails.
                    if (BaseRevision == 0 || Revision <= BaseRevision || SessionEpoch == 0)
                        throw new LsrbFormatException("LSRB Delta header invariant is invalid.");
                    break;
                case LsrbMessageKind.Subscribe:
                    if (Revision != 0 || BaseRevision != 0 || TransactionId != 0 ||
                        SectionCount != 1)
                        throw new LsrbFormatException("LSRB Subscribe header invariant is invalid.");
                    break;
                case LsrbMessageKind.Hello:
                    if (Revision != 0 || BaseRevision != 0 || SessionEpoch == 0 ||
                        TransactionId != 0 || SectionCount != 1)
                        throw new LsrbFormatException("LSRB Hello header invariant is invalid.");
                    break;
                // SnapshotRequired is header-only: no sections, and the total size equals the
                // header size.
                case LsrbMessageKind.SnapshotRequired:
                    if (BaseRevision != 0 || SessionEpoch == 0 || TransactionId != 0 ||
                        SectionCount != 0 || TotalSize != LsrbProtocol.HeaderSize)
                        throw new LsrbFormatException("LSRB SnapshotRequired header invariant is invalid.");
                    break;
            }
        }

        /// <summary>
        /// The raw readers skip bounds checks, so callers use them only on ranges already proven
        /// inside the buffer.
        /// </summary>
        private ushort ReadUInt16Raw(int offset)
        {
            // Little-endian: bytes 0x34, 0x12 read as 0x1234.
            return unchecked((ushort)(buffer[offset] | (buffer[offset + 1] << 8)));
        }

        private uint ReadUInt32Raw(int offset)
        {
            return buffer[offset] | ((uint)buffer[offset + 1] << 8) | ((uint)buffer[offset + 2] << 16) | ((uint)buffer[offset + 3] << 24);
        }

        /// <summary>
        /// The lower four bytes form the low word. For example, bytes 01 00 00 00 00 00 00 00 read
        /// as 1.
        /// </summary>
        private ulong ReadUInt64Raw(int offset)
        {
            uint low = ReadUInt32Raw(offset);
            uint high = ReadUInt32Raw(offset + 4);
            return low | ((ulong)high << 32);
        }

        /// <summary>
        /// Checks the range first, then throws on the first nonzero byte. A length of 0 passes
        /// immediately.
        /// </summary>
        private void RequireZeroRange(int offset, int length, string description)
        {
            RequireRange(offset, length, description);
            for (int index = 0; index < length; index++)
                if (buffer[offset + index] != 0)
                    throw new LsrbFormatException(description + " contains nonzero bytes.");
        }

        /// <summary>
        /// The sum is computed in long so large values cannot wrap. For example, offset 2147483640
        /// with length 16 is rejected rather than appearing negative.
        /// </summary>
        private void RequireRange(int offset, int length, string description)
        {
            if (offset < 0 || length < 0 || (long)offset + length > buffer.Length)
                throw new LsrbFormatException(description + " range is out of bounds.");
        }

        /// <summary>
        /// Rejects 32-bit unsigned values above Int32.MaxValue so that offsets, lengths and counts
        /// never become negative ints.
        /// </summary>
        private static int CheckedInt(uint value, string description)
        {
            if (value > Int32.MaxValue)
                throw new LsrbFormatException(description + " exceeds Int32 range.");
            return unchecked((int)value);
        }
    }
}
