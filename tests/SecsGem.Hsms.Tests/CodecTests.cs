/*
 * Round-trip tests of the HSMS codec. A message carrying every item format is encoded, its frame
 * checked byte by byte, and header and body decoded back. Further tests cover an undefined format
 * code, the SML text of a message, and a PipeDecoder whose stream ends inside a frame.
 */
using System;
using System.IO.Pipelines;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Aitex.Core.Util;
using SecsGem.Core;
using SecsGem.Core.Encoder;
using SecsGem.Core.EnumData;
using SecsGem.Core.Hsms;
using SecsGem.Core.ItemModel;
using SecsGem.Hsms.Core;
using Xunit;

namespace SecsGem.Hsms.Tests
{
    public class CodecTests
    {
        [Fact]
        public void EncodedMessageDecodesToTheSameHeaderAndValues()
        {
            // one item of each format, with extreme values, an ASCII item longer than 255 bytes
            // that needs two length bytes, and nested and empty lists
            Item body = Item.L(
                new Item(ItemType.B, new byte[] { 1, 255 }),
                new Item(ItemType.BOOL, new[] { true, false }),
                new Item(ItemType.A, new string('x', 300)),
                new Item(ItemType.I8, new[] { long.MinValue }),
                new Item(ItemType.I1, new sbyte[] { -1 }),
                new Item(ItemType.I2, new short[] { -300, 2 }),
                new Item(ItemType.I4, new[] { -70000 }),
                new Item(ItemType.F8, new[] { 1.5 }),
                new Item(ItemType.F4, new[] { -2.25f }),
                new Item(ItemType.U8, new[] { ulong.MaxValue }),
                new Item(ItemType.U1, new byte[] { 200 }),
                new Item(ItemType.U2, new ushort[] { 65000 }),
                Item.L(new Item(ItemType.U4, new[] { 4000000000u }), Item.L()));
            SecsMessage msg = new SecsMessage(new SecsHsmsMessageHeader { DeviceId = 7, Stream = 6, Function = 11, WBit = true, TransactionId = 0x01020304 }, body);

            byte[] frame = new SecsMessageEncoder().EncodeMessage(msg);

            // the first four bytes give, big-endian, the length of the rest of the frame
            Assert.Equal(frame.Length - 4, (frame[0] << 24) | (frame[1] << 16) | (frame[2] << 8) | frame[3]);
            // device id 7 in two bytes, 0x86 is the W-bit 0x80 with stream 6, then function 11,
            // PType 0, SType 0 and system bytes 01 02 03 04
            Assert.Equal(new byte[] { 0, 7, 0x86, 11, 0, 0, 1, 2, 3, 4 }, frame.Skip(4).Take(10));
            SecsHsmsMessageHeader header = null;
            new SecsMessageHeaderDecoder().DecodeHsmsHeader(frame.Skip(4).Take(10).ToArray(), ref header);
            Assert.Equal((7, 6, 11, true, SType.Data_Type_Message, 0x01020304), (header.DeviceId, header.Stream, header.Function, header.WBit, header.SType, header.TransactionId));
            int index = 0;
            // the body starts after 4 length bytes and the 10 header bytes; index reaching the end
            // shows every byte was consumed
            Item decoded = ItemDecoder.Decode(frame.Skip(14).ToArray(), ref index);
            Assert.Equal(frame.Length - 14, index);
            // compares format, printed value and runtime array type of each leaf
            Assert.Equal(Describe(body), Describe(decoded));
            // the values of a multi-value item print separated by spaces
            Assert.Equal("-300 2", decoded.Items[5].ToString());
            Assert.Equal(ItemType.U4, decoded.Items[12].Items[0].Type);
        }

        [Fact]
        public void UnknownFormatByteDecodesToNull()
        {
            int index = 0;
            // a list of one item whose format byte 0x4D carries the undefined code 19, so the
            // whole decode gives null
            Assert.Null(ItemDecoder.Decode(new byte[] { 0x01, 0x01, 0x4D, 0x01, 0x00 }, ref index));
        }

        [Fact]
        public void SmlShowsStreamFunctionWBitAndTheItemTree()
        {
            SecsMessage msg = SecsSendMessageFactory.CreateDataMessage(0, 1, 13, true, Item.L(new Item(ItemType.A, "MDLN"), new Item(ItemType.U2, new ushort[] { 5 })));

            string sml = SmlSerializationUtil.SerializeItemToString(msg);

            // the first line holds stream, function and W; lists show their count; each level
            // indents two spaces; a final "." ends the message
            Assert.Equal("S1F13 W\n  <L [2]\n    <A \"MDLN\">\n    <U2 5>\n  >.", sml.Replace("\r", ""));
        }

        [Fact]
        public async Task DecoderReportsAStreamThatEndsWithinAFrame()
        {
            Singleton<HsmsLogMamager>.Instance.Initialize("Decoder");
            Pipe pipe = new Pipe();
            PipeDecoder decoder = new PipeDecoder(pipe.Reader, pipe.Writer, CancellationToken.None);
            bool closed = false;
            decoder.OnDisConnection += (sender, reason) => closed = true;
            Task decoding = decoder.StartAsync(CancellationToken.None);

            // two bytes, fewer than the four-byte length prefix, then the stream ends
            await pipe.Writer.WriteAsync(new byte[] { 0, 0 });
            pipe.Writer.Complete();

            // decoding must finish within a second, and it reports the disconnection
            Assert.Same(decoding, await Task.WhenAny(decoding, Task.Delay(1000)));
            Assert.True(closed);
        }

        private static string Describe(Item item)
        {
            return item.Type == ItemType.L
                ? "L[" + string.Join(",", item.Items.Select(Describe)) + "]"
                : item.Type + ":" + item + ":" + (item.Value as Array)?.GetType().Name;
        }
    }
}
