using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using SecsGem.Core;
using SecsGem.Core.Encoder;
using SecsGem.Core.EnumData;
using SecsGem.Core.Hsms;
using SecsGem.Core.ItemModel;
using SecsGem.Hsms.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SecsGem.Hsms.Tests
{
    /// <summary>
    /// A factory host on 127.0.0.1 that frames messages with the library's encoder and decoders
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Each session takes a fresh port from 15101 upward, so a listener still closing cannot
        /// collide with the next one.
        /// </summary>
        private static int _port = 15100;

        private readonly TcpClient _client;

        public Host(int port)
        {
            _client = new TcpClient("127.0.0.1", port);
            // A frame that never arrives then fails the test with an IOException instead of
            // hanging it.
            _client.ReceiveTimeout = 3000;
        }

        public static int NextPort() => Interlocked.Increment(ref _port);

        /// <summary>
        /// An equipment of the test model, started on 127.0.0.1 with short timeouts
        /// </summary>
        public static SecsGemEquipment StartEquipment(string module, int port, NetOptions options = null)
        {
            SecsGemEquipment equipment = new SecsGemEquipment("equipment.xml");
            equipment.Init(module);
            // When options are given, the port argument is ignored; the defaults use 2000 ms for
            // T3 and T7.
            equipment.Start(options ?? new NetOptions { Port = port, T3 = 2000, T7 = 2000 }, 0);
            return equipment;
        }

        /// <summary>
        /// An equipment started and a host selected with it for the body, then the equipment stopped
        /// </summary>
        public static void Session(string module, Action<SecsGemEquipment, Host> body)
        {
            int port = NextPort();
            SecsGemEquipment equipment = StartEquipment(module, port);
            // The host is disposed before the equipment stops, and the equipment stops even when
            // the body fails.
            try
            {
                using Host host = new Host(port);
                host.Select();
                body(equipment, host);
            }
            finally
            {
                equipment.Stop();
            }
        }

        public static SecsMessage Primary(int stream, int function, Item item, ushort deviceId = 0)
        {
            return SecsSendMessageFactory.CreateDataMessage(deviceId, stream, function, true, item);
        }

        public static Item U4(uint value) => new Item(ItemType.U4, new[] { value });

        public static Item A(string value) => new Item(ItemType.A, value);

        public static void WaitFor(Func<bool> condition, int milliseconds = 3000)
        {
            SpinWait.SpinUntil(condition, milliseconds);
            Assert.True(condition());
        }

        public void Send(SecsMessage msg) => Write(new SecsMessageEncoder().EncodeMessage(msg));

        public void Write(byte[] bytes) => _client.GetStream().Write(bytes);

        public SecsMessage Receive()
        {
            byte[] length = ReadExactly(4);
            // The length counts the 10-byte header plus the body.
            byte[] frame = ReadExactly((length[0] << 24) | (length[1] << 16) | (length[2] << 8) | length[3]);
            SecsHsmsMessageHeader header = null;
            new SecsMessageHeaderDecoder().DecodeHsmsHeader(frame, ref header);
            byte[] body = frame.AsSpan(10).ToArray();
            int index = 0;
            // A header-only message, such as S1F17, is given a null item.
            return new SecsMessage(header, body.Length > 0 ? ItemDecoder.Decode(body, ref index) : null);
        }

        /// <summary>
        /// the next data message, which must be SxFy; link tests are answered
        /// </summary>
        public SecsMessage Expect(int stream, int function)
        {
            // The next frame is taken as is; any other stream or function fails the test.
            SecsMessage msg = Receive();
            Assert.Equal($"S{stream}F{function}", $"S{msg.Header.Stream}F{msg.Header.Function}");
            return msg;
        }

        /// <summary>
        /// true when nothing arrives within the time
        /// </summary>
        public bool Silent(int milliseconds)
        {
            _client.ReceiveTimeout = milliseconds;
            try
            {
                // A byte that does arrive is consumed here, so the frame it starts can no longer
                // be read by Receive.
                _client.GetStream().ReadExactly(new byte[1], 0, 1);
                return false;
            }
            catch (IOException ex)
            {
                // Only a timeout counts as silence; a closed or reset connection gives false.
                return ex.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut };
            }
            finally
            {
                // The 3000 ms timeout is restored even when the read throws.
                _client.ReceiveTimeout = 3000;
            }
        }

        /// <summary>
        /// true when the equipment closes the connection within the receive timeout
        /// </summary>
        public bool Closed()
        {
            try
            {
                // Data still arriving is read and discarded until the equipment closes (a read of
                // 0).
                while (_client.GetStream().Read(new byte[256], 0, 256) > 0)
                {
                }
                return true;
            }
            catch (IOException ex)
            {
                // A timeout means the connection stayed open; any other I/O error, such as a
                // reset, counts as closed.
                return !(ex.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut });
            }
        }

        /// <summary>
        /// Select.req, then the equipment's S1F13 is answered with COMMACK 0 and the host waits till it is handled
        /// </summary>
        public void Select()
        {
            // Control messages use system bytes 1 and 2 here.
            Send(SecsSendMessageFactory.CreateControlMessage(SType.Select_Req_SelectTheEntityWithWhichCommunicationIsDesired, 1));
            Assert.Equal(SType.Select_Rsp_ResponseToSelectRequest, Receive().Header.SType);
            SecsMessage s1f13 = Expect(1, 13);
            // The S1F14 body is COMMACK 0 followed by an empty list.
            Reply(s1f13, Item.L(new Item(ItemType.B, new byte[] { 0 }), Item.L()));
            // the equipment handles messages in order: the link test's reply comes once the S1F14 is handled
            Send(SecsSendMessageFactory.CreateControlMessage(SType.Linktest_Req_TestTheEntity, 2));
            // with the heart check on, the equipment's own link test may come first
            SType reply;
            do
            {
                reply = Receive().Header.SType;
            }
            while (reply == SType.Linktest_Req_TestTheEntity);
            Assert.Equal(SType.Linktest_Rsp_ResponseToLinktestRequest, reply);
        }

        public void Reply(SecsMessage primary, Item item) => Send(SecsReplyMessageFactory.CreateReplyMessage(primary.Header, item));

        public void Dispose() => _client.Dispose();

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            _client.GetStream().ReadExactly(buffer, 0, count);
            return buffer;
        }
    }
}
