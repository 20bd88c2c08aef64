using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace CallaFen.Tests
{
    /// <summary>
    /// Spy traces as a big-endian device sends them, and the records that CallaFen writes into its pipe.
    /// </summary>
    public static class Trace
    {
        public static readonly ulong[] Events = { 0x0000000100000014, 0x0000000200000025, 0x0000000300000034 };

        public static byte[] BigEndianHeader(string id)
        {
            var header = new byte[128];
            // The id must be four ASCII characters: with "MM" it fills bytes 0 to 5, and a longer
            // one would overwrite the version. Other bytes stay zero.
            Encoding.ASCII.GetBytes(id + "MM").CopyTo(header, 0);
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(6), 5);   // version
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(72), 10); // timebase
            header[78] = 1;                                               // spy events
            return header;
        }

        public static byte[] BigEndian(IEnumerable<ulong> values)
        {
            // Each value's eight bytes are reversed as a whole, so 0x0000000100000014 becomes 00
            // 00 00 01 00 00 00 14 on a little-endian host.
            return values.SelectMany(value => BitConverter.GetBytes(value).Reverse()).ToArray();
        }

        /// <summary>
        /// What the device sends: an MPCS header, one record of 64-bit events, end of file.
        /// </summary>
        public static byte[] Device()
        {
            return Record(2, BigEndianHeader("MPCS")).Concat(Record(3, BigEndian(Events))).Concat(Record(1, new byte[0])).ToArray();
        }

        private static byte[] Record(int type, byte[] payload)
        {
            // Big-endian 32-bit type and size precede the payload, so Device() totals 136 + 32 + 8
            // = 176 bytes.
            var record = new byte[8 + payload.Length];
            BinaryPrimitives.WriteInt32BigEndian(record, type);
            BinaryPrimitives.WriteInt32BigEndian(record.AsSpan(4), payload.Length);
            payload.CopyTo(record, 8);
            return record;
        }

        /// <summary>
        /// Asserts that the pipe carried Device()'s records: one byte of type, a little-endian size, the payload.
        /// </summary>
        public static void AssertPiped(byte[] piped)
        {
            var records = Records(piped);
            Assert.Equal(new byte[] { 2, 3, 1 }, records.Select(r => r.Type));
            Assert.Equal(128, records[0].Payload.Length);
            Assert.Equal("MPCSII", Encoding.ASCII.GetString(records[0].Payload, 0, 6));
            Assert.Equal(5, BitConverter.ToUInt16(records[0].Payload, 6));
            Assert.Equal(Events.SelectMany(BitConverter.GetBytes), records[1].Payload);
            Assert.Empty(records[2].Payload);
        }

        /// <summary>
        /// The records in what the pipe carried: one byte of type, a little-endian size, the payload.
        /// </summary>
        public static List<(byte Type, byte[] Payload)> Records(byte[] piped)
        {
            var records = new List<(byte Type, byte[] Payload)>();
            // The step runs after Add, so records[^1] is the record just read, and 5 is its type
            // byte plus size. Device()'s records step 133, 29, 5. Empty input yields no records;
            // truncated input throws.
            for (var index = 0; index < piped.Length; index += 5 + records[^1].Payload.Length)
            {
                records.Add((piped[index], piped.AsSpan(index + 5, BitConverter.ToInt32(piped, index + 1)).ToArray()));
            }

            return records;
        }
    }
}
