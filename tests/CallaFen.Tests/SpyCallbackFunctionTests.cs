/*
 * Feeds SpyCallbackFunction.ToCallbackFunction big-endian records as a device sends them: type 2
 * with a 128-byte header, type 3 with events, type 1 for end of file. It checks the little-endian
 * file the BinaryWriter receives and, with SpyChars on, the characters it decodes.
 */
using CallaFen.Business.SpyObjects;
using MPSDK.Tools;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace CallaFen.Tests
{
    public class SpyCallbackFunctionTests
    {
        [Fact]
        public void ToCallbackFunction_WritesALittleEndianTraceFile()
        {
            var function = new SpyCallbackFunction();
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream, Encoding.ASCII);
            var events = Trace.BigEndian(Trace.Events);

            function.ToCallbackFunction(2, 128, Trace.BigEndianHeader("MPCS"), writer);
            function.ToCallbackFunction(3, (uint)events.Length, events, writer);
            function.ToCallbackFunction(1, 0, new byte[0], writer);

            var file = stream.ToArray();
            // The end-of-file record carries no data yet adds 128 bytes after the events.
            Assert.Equal(128 + events.Length + 128, file.Length);
            // The header's "MM" becomes "II", and version and timebase read back little-endian;
            // offset 80, zero in the input header, now holds 3, as many as the events written.
            Assert.Equal("MPCSII", Encoding.ASCII.GetString(file, 0, 6));
            Assert.Equal(5, BitConverter.ToUInt16(file, 6));
            Assert.Equal(10, BitConverter.ToUInt16(file, 72));
            Assert.Equal(1, file[78]);
            Assert.Equal(3u, BitConverter.ToUInt32(file, 80));
            // Events come out as each 64-bit value's little-endian bytes, the reverse of
            // Trace.BigEndian.
            Assert.Equal(Trace.Events.SelectMany(BitConverter.GetBytes), file.Skip(128).Take(events.Length));
        }

        [Fact]
        public void GetChars_GivesTheCharactersOfAnMpsmTraceWithTheirSender()
        {
            var function = new SpyCallbackFunction { SpyChars = true };
            var writer = new BinaryWriter(new MemoryStream());
            // two 32-bit events a value: once swapped, a first byte 0x?4 sets the sender and 0x?5 carries a character
            var events = Trace.BigEndian(new ulong[] { 0x0000000400000415, 0x0000042500000014, 0x0000043500004004, 0x0000045500000000 });

            function.ToCallbackFunction(2, 128, Trace.BigEndianHeader("MPSM"), writer);
            function.ToCallbackFunction(3, (uint)events.Length, events, writer);

            // LastEventSpied is compared in full, so it must hold exactly these three characters,
            // in this order, with these senders.
            Assert.Equal(new[] { "A Target", "B Target", "C Mp500" }, function.LastEventSpied.Select(c => (char)c.Value + " " + c.Sender));
        }
    }
}
