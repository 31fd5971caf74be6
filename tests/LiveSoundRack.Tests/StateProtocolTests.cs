/*
 * Exercises the binary state protocol from both ends. Messages are built with LsrbMessageBuilder
 * or LsrbControlMessage, then read back through LsrbReader, the control-message parsers or
 * DomainDeltaStore. The helpers at the end supply a valid Hello, a one-operation core delta, a
 * keyed playback remove delta and a core snapshot. The tests alter these to check that
 * well-formed, in-sequence messages are accepted and malformed or out-of-order ones are refused.
 */
using System;
using LiveSoundRack.StateProtocol;
using LiveSoundRack.Stubs;
using LiveSoundRack.Tray.State;
using Xunit;

namespace LiveSoundRack.Tests
{
    public sealed class StateProtocolTests
    {
        [Fact]
        public void SubscribeIsAcceptedWithMaskFlagEpochAndRevisionsInPlace()
        {
            // Five revisions are passed. The reads below find entry 2 at record offset 24 and
            // entry 4 at offset 40, so the entries are eight bytes apart starting at offset 8.
            byte[] subscribe = LsrbControlMessage.CreateSubscribe(28, true, 77, new ulong[] { 0, 0, 3, 4, 5 });

            var reader = new LsrbReader(subscribe, LsrbMessageKind.Subscribe, LsrbDomainId.Control);
            // RequireSection looks up the subscription section by id and stride, and RecordOffset
            // gives the byte position of its record 0 inside the message.
            int record = reader.RecordOffset(reader.RequireSection(LsrbProtocol.SubscriptionState, LsrbStride.SubscriptionState), 0);
            Assert.Equal(77UL, reader.SessionEpoch);
            Assert.Equal(28U, reader.ReadUInt32(record));
            Assert.Equal(1U, reader.ReadUInt32(record + 4));
            Assert.Equal(3UL, reader.ReadUInt64(record + 24));
            Assert.Equal(5UL, reader.ReadUInt64(record + 40));
            // A first argument of 32 is out of range while 28 is accepted, and a revision array of
            // four entries instead of five is refused as a bad argument.
            Assert.Throws<ArgumentOutOfRangeException>(() => LsrbControlMessage.CreateSubscribe(32, false, 0, new ulong[5]));
            Assert.Throws<ArgumentException>(() => LsrbControlMessage.CreateSubscribe(1, false, 0, new ulong[4]));
        }

        [Fact]
        public void HelloAndSnapshotRequiredParseAndMalformedOnesAreRefused()
        {
            ulong epoch;
            LsrbControlMessage.ParseHello(Hello(9), out epoch);
            Assert.Equal(9UL, epoch);
            // A Hello built with epoch 0 is refused.
            Assert.Throws<LsrbFormatException>(() => LsrbControlMessage.ParseHello(Hello(0), out epoch));

            LsrbDomainId domain;
            ulong revision;
            // The builder arguments are kind, domain, revision, base revision and epoch, so this
            // message carries revision 6 and epoch 9 for the Playback domain.
            LsrbControlMessage.ParseSnapshotRequired(new LsrbMessageBuilder(LsrbMessageKind.SnapshotRequired, LsrbDomainId.Playback, 6, 0, 9).Build(), out domain, out epoch, out revision);
            Assert.Equal(LsrbDomainId.Playback, domain);
            Assert.Equal(9UL, epoch);
            Assert.Equal(6UL, revision);
            // The parser refuses a message of another kind, and also a SnapshotRequired that names
            // the Control domain.
            Assert.Throws<LsrbFormatException>(() => LsrbControlMessage.ParseSnapshotRequired(Hello(9), out domain, out epoch, out revision));
            Assert.Throws<LsrbFormatException>(() => LsrbControlMessage.ParseSnapshotRequired(new LsrbMessageBuilder(LsrbMessageKind.SnapshotRequired, LsrbDomainId.Control, 6, 0, 9).Build(), out domain, out epoch, out revision));
        }

        [Theory]
        [InlineData(0, (byte)'X')]
        [InlineData(4, (byte)2)]
        [InlineData(10, (byte)3)]
        [InlineData(11, (byte)6)]
        [InlineData(12, (byte)1)]
        [InlineData(16, (byte)65)]
        [InlineData(58, (byte)1)]
        public void ReaderRefusesABadHeader(int offset, byte value)
        {
            // Each case overwrites one byte of an otherwise valid Hello, and the reader
            // constructor must reject the result.
            byte[] message = Hello(9);
            message[offset] = value;

            Assert.Throws<LsrbFormatException>(() => new LsrbReader(message));
        }

        [Fact]
        public void DeltaStoreAppliesTheNextRevisionOnly()
        {
            var store = new DomainDeltaStore();
            // With no checkpoint installed, the store cannot apply a delta for either domain and
            // asks for a snapshot.
            Assert.Equal(DomainDeltaApplyResult.SnapshotRequired, store.ApplyDelta(AudioDelta(2, 1, 9)));
            Assert.Equal(DomainDeltaApplyResult.SnapshotRequired, store.ApplyDelta(VirtualInputRemoveDelta()));
            Assert.True(store.InstallCheckpoint(StateDomain.Core, CoreSnapshot(1, 9)));

            // After the core checkpoint at revision 1, revision 2 on base 1 applies. Replaying it
            // is reported as already applied, and revision 5 on base 4 leaves a gap, so a snapshot
            // is needed again.
            Assert.Equal(DomainDeltaApplyResult.Applied, store.ApplyDelta(AudioDelta(2, 1, 9)));
            Assert.Equal(DomainDeltaApplyResult.AlreadyApplied, store.ApplyDelta(AudioDelta(2, 1, 9)));
            Assert.Equal(DomainDeltaApplyResult.SnapshotRequired, store.ApplyDelta(AudioDelta(5, 4, 9)));
            // Sixty-four zero bytes do not parse and leave the store at revision 2.
            Assert.Equal(DomainDeltaApplyResult.Invalid, store.ApplyDelta(new byte[64]));
            Assert.Equal(2UL, store.Revision);
            // A delta from epoch 10 starts a new session: it resets the revision to 0 instead of
            // being applied.
            Assert.Equal(DomainDeltaApplyResult.SessionReplaced, store.ApplyDelta(AudioDelta(3, 2, 10)));
            Assert.Equal(0UL, store.Revision);
        }

        internal static byte[] Hello(ulong epoch)
        {
            // One subscription-state section with one record is enough for the reader to accept
            // this Hello.
            var builder = new LsrbMessageBuilder(LsrbMessageKind.Hello, LsrbDomainId.Control, 0, 0, epoch);
            builder.AddSection(LsrbProtocol.SubscriptionState, LsrbStride.SubscriptionState, 1);
            return builder.Build();
        }

        private static byte[] AudioDelta(ulong revision, ulong baseRevision, ulong epoch)
        {
            var builder = new LsrbMessageBuilder(LsrbMessageKind.Delta, LsrbDomainId.Core, revision, baseRevision, epoch);
            // AddReplace returns the buffer of one audio-status record. Put writes 1 at its offset
            // 0, with 8 in the position where the other calls pass the field width.
            LsrbMessageBuilder.Put(builder.AddReplace(LsrbDeltaOperationType.AudioStatusReplace, LsrbProtocol.AudioStatusRecord, LsrbStride.AudioStatusRecord), 0, 1, 8);
            return builder.Build();
        }

        /// <summary>
        /// A keyed remove of virtual input 7 that carries no payload section.
        /// </summary>
        private static byte[] VirtualInputRemoveDelta()
        {
            // Revision 2 on base 1 in epoch 9 would follow a checkpoint at revision 1, so only the
            // missing checkpoint makes the store refuse it.
            var builder = new LsrbMessageBuilder(LsrbMessageKind.Delta, LsrbDomainId.Playback, 2, 1, 9);
            byte[] meta = builder.AddSection(LsrbProtocol.DeltaMeta, LsrbStride.DeltaMeta, 1);
            LsrbMessageBuilder.Put(meta, 0, LsrbProtocol.DeltaFormatVersion, 2);
            LsrbMessageBuilder.Put(meta, 2, LsrbProtocol.DeltaOperationRecordVersion, 2);
            LsrbMessageBuilder.Put(meta, 8, 1, 4);
            byte[] operation = builder.AddSection(LsrbProtocol.OperationRecord, LsrbStride.OperationRecord, 1);
            LsrbMessageBuilder.Put(operation, 0, (ushort)LsrbDeltaOperationType.VirtualInputRemove, 2);
            LsrbMessageBuilder.Put(operation, 2, LsrbProtocol.DeltaOperationRecordVersion, 2);
            // The eight-byte field at offset 8 carries the key 7 of the removed input.
            LsrbMessageBuilder.Put(operation, 8, 7, 8);
            return builder.Build();
        }

        /// <summary>
        /// The core snapshot's sections as LsrbStateValidator requires them: id, stride, records.
        /// </summary>
        private static byte[] CoreSnapshot(ulong revision, ulong epoch)
        {
            var builder = new LsrbMessageBuilder(LsrbMessageKind.Snapshot, LsrbDomainId.Core, revision, 0, epoch);
            // Each row is section id, stride and record count; rows with a count of 0 add sections
            // that hold no records.
            int[,] sections =
            {
                { 0x1501, 48, 1 }, { 0x1502, 80, 1 }, { 0x1503, 80, 1 }, { 0x1504, 160, 1 }, { 0x1505, 96, 0 }, { 0x1506, 8, 0 },
                { 0x1507, 8, 0 }, { 0x1508, 8, 0 }, { 0x1509, 128, 1 }, { 0x150A, 24, 0 }, { 0x150B, 16, 1 }, { 0x150C, 32, 0 },
                { 0x150D, 16, 0 }, { 0x150E, 96, 1 }, { 0x150F, 64, 1 }, { 0x1510, 16, 0 }
            };
            for (int index = 0; index < sections.GetLength(0); index++)
            {
                builder.AddSection((ushort)sections[index, 0], (ushort)sections[index, 1], sections[index, 2]);
            }
            return builder.Build();
        }
    }
}
