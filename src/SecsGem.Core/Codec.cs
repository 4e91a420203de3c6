/*
 * Converts between SecsMessage objects and HSMS bytes, and renders messages as SML-like text.
 * SecsMessageEncoder writes a frame made of a 4-byte big-endian length, the 10 header bytes and a
 * SECS-II body built by the recursive EncodeItem. SecsMessageHeaderDecoder and ItemDecoder read
 * the header and the body back, each starting after the length prefix. Numeric values pass through
 * SwapEndian on both paths, so item arrays hold native-order values while the wire carries
 * big-endian ones. SmlSerializationUtil produces the display text that Program prints for incoming
 * host messages.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SecsGem.Core.EnumData;
using SecsGem.Core.ItemModel;

namespace SecsGem.Core.Hsms
{
    public class SecsMessageHeaderDecoder
    {
        /// <summary>
        /// Expects buffer to start at the header, after the 4 length bytes. Bytes 0-1 are the
        /// device id, byte 2 holds the W bit in its top bit and the stream in the lower 7, byte 3
        /// is the function, 4 PType, 5 SType, and 6-9 the transaction id, all big-endian. For
        /// example, 0x81 0x0D in bytes 2 and 3 reads as S1F13 with W set.
        /// </summary>
        public void DecodeHsmsHeader(byte[] buffer, ref SecsHsmsMessageHeader header)
        {
            header = new SecsHsmsMessageHeader
            {
                DeviceId = BinaryPrimitives.ReadUInt16BigEndian(buffer),
                WBit = (buffer[2] & 0x80) != 0,
                Stream = buffer[2] & 0x7F,
                Function = buffer[3],
                PType = buffer[4],
                SType = (SType)buffer[5],
                TransactionId = BinaryPrimitives.ReadInt32BigEndian(buffer.AsSpan(6))
            };
        }
    }

    public static class ItemDecoder
    {
        /// <summary>
        /// Decode the item at index, null when the format byte is not a SECS-II format
        /// </summary>
        public static Item Decode(byte[] buffer, ref int index)
        {
            // The format byte holds the format code in its upper six bits and the count of length
            // bytes (1 to 3) in the lower two. For example, 0xA5 gives code 41 (U1) with one
            // length byte, and 0x41 gives code 16 (A). index moves past this byte even when null
            // is returned.
            int format = buffer[index] >> 2;
            int lengthBytes = buffer[index++] & 3;
            if (!System.Enum.IsDefined(typeof(ItemType), format) || lengthBytes == 0)
            {
                return null;
            }

            // Length bytes are read most significant first. For L the result counts child items;
            // for every other format it counts data bytes.
            int length = 0;
            for (int i = 0; i < lengthBytes; i++)
            {
                length = (length << 8) | buffer[index++];
            }

            ItemType type = (ItemType)format;
            if (type == ItemType.L)
            {
                List<Item> items = new List<Item>();
                for (int i = 0; i < length; i++)
                {
                    // Children are decoded in place from the same index, so a list consumes its
                    // whole subtree, and one undecodable child makes the whole list null.
                    Item item = Decode(buffer, ref index);
                    if (item == null)
                    {
                        return null;
                    }
                    items.Add(item);
                }
                return new Item(type, items);
            }

            // AsSpan throws when the declared length runs past the end of buffer.
            byte[] data = buffer.AsSpan(index, length).ToArray();
            index += length;
            if (type == ItemType.A)
            {
                return new Item(type, Encoding.UTF8.GetString(data));
            }

            Type elementType = Item.ElementType(type);
            // The byte width of one element, found by measuring a one-element array: 4 for U4 or
            // F4, and 1 for B, BOOL, I1 and U1.
            int size = Buffer.ByteLength(Array.CreateInstance(elementType, 1));
            // A byte count that is not a whole number of elements is rejected. For example, 8
            // bytes of U4 give two values, while 6 bytes give null.
            if (length % size != 0)
            {
                return null;
            }
            Array values = Array.CreateInstance(elementType, length / size);
            // Bytes are reversed per element in the copied data before the block copy, so a U2
            // sent as 12 34 becomes 0x1234.
            SecsGem.Core.Encoder.SecsMessageEncoder.SwapEndian(data, size);
            Buffer.BlockCopy(data, 0, values, 0, length);
            return new Item(type, values);
        }
    }
}

namespace SecsGem.Core.Encoder
{
    public abstract class MessageEncoder
    {
        public abstract byte[] EncodeMessage(SecsMessage msg);
    }

    /// <summary>
    /// HSMS frame: 4 bytes length, 10 bytes header, SECS-II body
    /// </summary>
    public class SecsMessageEncoder : MessageEncoder
    {
        public override byte[] EncodeMessage(SecsMessage msg)
        {
            MemoryStream body = new MemoryStream();
            if (msg.Item != null)
            {
                EncodeItem(msg.Item, body);
            }

            SecsHsmsMessageHeader header = msg.Header;
            byte[] frame = new byte[14 + body.Length];
            // The length field counts the header and body but not itself. A message without a
            // body, such as a control message, gets 10 and a 14-byte frame.
            BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)(10 + body.Length));
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), header.DeviceId);
            frame[6] = (byte)((header.WBit ? 0x80 : 0) | header.Stream);
            frame[7] = (byte)header.Function;
            frame[8] = header.PType;
            frame[9] = (byte)header.SType;
            BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(10), header.TransactionId);
            body.ToArray().CopyTo(frame, 14);
            return frame;
        }

        private static void EncodeItem(Item item, MemoryStream stream)
        {
            byte[] data = null;
            int length;
            if (item.Type == ItemType.L)
            {
                // For a list, the length field is the number of children, not bytes; the children
                // are written after the length.
                length = item.Items.Count;
            }
            else if (item.Type == ItemType.A)
            {
                data = Encoding.UTF8.GetBytes((string)item.Value);
                length = data.Length;
            }
            else
            {
                Array values = (Array)item.Value;
                length = Buffer.ByteLength(values);
                data = new byte[length];
                Buffer.BlockCopy(values, 0, data, 0, length);
                // Element size is total bytes divided by element count; for example, 8 bytes over
                // 2 U4 values gives 4. Math.Max keeps an empty array from dividing by zero: its
                // size comes out as 0, which SwapEndian ignores. The swap works on the copy, so
                // item.Value keeps native order.
                SwapEndian(data, length / Math.Max(values.Length, 1));
            }

            // Picks the smallest count of length bytes that fits: 255 needs 1, 300 needs 2 (01
            // 2C), and anything above 65535 needs 3. The format byte uses the layout the decoder
            // reads; for example, U4 with one length byte is (44 << 2) | 1 = 0xB1.
            int lengthBytes = length > 0xFFFF ? 3 : length > 0xFF ? 2 : 1;
            stream.WriteByte((byte)(((int)item.Type << 2) | lengthBytes));
            for (int i = lengthBytes - 1; i >= 0; i--)
            {
                stream.WriteByte((byte)(length >> (8 * i)));
            }

            if (data != null)
            {
                stream.Write(data);
            }
            else
            {
                item.Items.ForEach(child => EncodeItem(child, stream));
            }
        }

        /// <summary>
        /// SECS-II data is big-endian: reverse each value of size bytes on a little-endian machine
        /// </summary>
        public static void SwapEndian(byte[] data, int size)
        {
            // Does nothing for single-byte values or on a big-endian machine. A trailing part
            // shorter than size is left unchanged.
            if (BitConverter.IsLittleEndian && size > 1)
            {
                for (int i = 0; i + size <= data.Length; i += size)
                {
                    Array.Reverse(data, i, size);
                }
            }
        }
    }
}

namespace SecsGem.Core
{
    public static class SmlSerializationUtil
    {
        public static string SerializeItemToString(SecsMessage msg)
        {
            // The first line is SxFy, followed by " W" when a reply is expected. The text always
            // ends with a period.
            StringBuilder builder = new StringBuilder($"S{msg.Header.Stream}F{msg.Header.Function}{(msg.Header.WBit ? " W" : "")}");
            if (msg.Item != null)
            {
                AppendItem(builder, msg.Item, 1);
            }
            return builder.Append('.').ToString();
        }

        private static void AppendItem(StringBuilder builder, Item item, int depth)
        {
            // Each item starts on a new line, indented two spaces per depth, with its format name.
            // A list adds its child count, then its children one level deeper, then its closing
            // '>' on its own line at the list's indent. So L[A "x"] prints as <L [1], with <A "x">
            // indented below it and > on the next line.
            builder.AppendLine().Append(new string(' ', depth * 2)).Append('<').Append(item.Type);
            if (item.Type == ItemType.L)
            {
                builder.Append($" [{item.Items.Count}]");
                item.Items.ForEach(child => AppendItem(builder, child, depth + 1));
                builder.AppendLine().Append(new string(' ', depth * 2));
            }
            else
            {
                // Non-list values come from Item.ToString, so array elements print separated by
                // spaces, and only A text is quoted.
                builder.Append(item.Type == ItemType.A ? $" \"{item}\"" : $" {item}");
            }
            builder.Append('>');
        }
    }
}
