/*
 * Checks the HSMS link layer of the equipment: selection, the communication states it passes
 * through, reconnection, validation of incoming headers, the T7 and heart-check timeouts, and
 * model loading. Tests either run inside Session or start an equipment on a fresh port themselves
 * and connect a Host to it. They then look at the messages received or at whether the connection
 * is closed. Equipments started by a test itself are stopped in a finally block, whatever the
 * asserts do.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using SecsGem.Core;
using SecsGem.Core.EnumData;
using SecsGem.Core.ItemModel;
using SecsGem.Hsms.Core;
using Xunit;
using static SecsGem.Hsms.Tests.Host;

namespace SecsGem.Hsms.Tests
{
    public class SessionTests
    {
        [Fact]
        public void HostSelectsAsksAndReconnects()
        {
            int port = NextPort();
            // Collects state changes and connect and disconnect notices in the order they are
            // raised, so the whole sequence can be compared later.
            ConcurrentQueue<string> seen = new ConcurrentQueue<string>();
            SecsGemEquipment equipment = new SecsGemEquipment("equipment.xml");
            equipment.OnCommunicationStateChanged += (sender, state) => seen.Enqueue(state.ToString());
            equipment.OnConnection += (sender, ip) => seen.Enqueue("connected " + ip);
            equipment.OnDisConnection += (sender, ip) => seen.Enqueue("disconnected " + ip);
            equipment.Init("Session");
            equipment.Start(new NetOptions { Port = port, T3 = 2000, T7 = 2000 }, 0);
            try
            {
                using (Host host = new Host(port))
                {
                    host.Select();
                    WaitFor(() => seen.Contains("Selected"));
                    SecsMessage s1f1 = Primary(1, 1, null);
                    host.Send(s1f1);
                    SecsMessage s1f2 = host.Expect(1, 2);
                    Assert.Equal(s1f1.Header.TransactionId, s1f2.Header.TransactionId);
                    // S1F2 answers with the model's MDLN and SOFTREV.
                    Assert.Equal(new[] { "TEST-01", "2.0" }, s1f2.Item.Items.Select(i => i.ToString()));
                }
                // Disposing the host drops the link, and the equipment goes back to Connecting to
                // wait for the next host.
                WaitFor(() => seen.Last() == "Connecting");
                Assert.Equal(new[] { "Connecting", "connected 127.0.0.1", "Selected", "disconnected 127.0.0.1", "Connecting" }, seen);

                using (Host host = new Host(port))
                {
                    // This host selects by hand with session id 7 instead of calling Select. It
                    // then sees the equipment's own S1F13 and opens communication with an S1F13 of
                    // its own.
                    host.Send(SecsSendMessageFactory.CreateControlMessage(SType.Select_Req_SelectTheEntityWithWhichCommunicationIsDesired, 7));
                    Assert.Equal(SType.Select_Rsp_ResponseToSelectRequest, host.Receive().Header.SType);
                    host.Expect(1, 13);
                    host.Send(Primary(1, 13, Item.L()));
                    // COMMACK 0 accepts the host's S1F13, after which the equipment is Selected
                    // again.
                    Assert.Equal("0", host.Expect(1, 14).Item.Items[0].ToString());
                    WaitFor(() => seen.Last() == "Selected");
                }
                // The S1F1 sent with the W bit is written to this log.
                Assert.Contains("S1F1 W", File.ReadAllText("Logs/TestTool.log"));

                equipment.Stop();
                Assert.False(equipment.IsRunning);
                // After Stop the equipment is not running and NotConnected is the last state. A
                // later Start with only the port set still accepts a new selection.
                Assert.Equal("NotConnected", seen.Last());
                equipment.Start(new NetOptions { Port = port }, 0);
                using (Host host = new Host(port))
                {
                    host.Select();
                }
            }
            finally
            {
                // Stopping here covers a failure before the Stop above; on success the equipment
                // is stopped a second time.
                equipment.Stop();
            }
        }

        [Fact]
        public void InvalidMessagesGetS9WithTheirHeader()
        {
            Session("Validation", (equipment, host) =>
            {
                // Device id 5 is not the equipment's, so the message is rejected with S9F1.
                SecsMessage wrongDevice = Primary(1, 1, null, 5);
                host.Send(wrongDevice);
                byte[] header = (byte[])host.Expect(9, 1).Item.Value;
                // The S9F1 body is the rejected message's 10-byte header. It reads: device id 0,5;
                // 0x81, which is stream 1 with the W bit; function 1; PType and SType 0. Bytes 8
                // and 9 are the low half of the system bytes and equal the transaction id here.
                Assert.Equal(new byte[] { 0, 5, 0x81, 1, 0, 0 }, header.Take(6));
                Assert.Equal(wrongDevice.Header.TransactionId, (header[8] << 8) | header[9]);
                host.Send(Primary(99, 1, null));
                // S9F3 reports an unknown stream and S9F5 an unknown function.
                host.Expect(9, 3);
                host.Send(Primary(1, 99, null));
                host.Expect(9, 5);
                // a length below the 10 header bytes is no HSMS frame: the connection is closed
                host.Write(new byte[] { 0, 0, 0, 5, 0, 0, 0, 0, 0 });
                Assert.True(host.Closed());
            });
        }

        [Fact]
        public void NoSelectWithinT7ClosesTheConnection()
        {
            int port = NextPort();
            // With T7 at 300 and no Select from the host, the equipment closes the connection.
            SecsGemEquipment equipment = StartEquipment("T7", port, new NetOptions { Port = port, T7 = 300 });
            try
            {
                using Host host = new Host(port);
                Assert.True(host.Closed());
            }
            finally
            {
                equipment.Stop();
            }
        }

        [Fact]
        public void HeartCheckTestsTheLinkAndClosesASilentOne()
        {
            int port = NextPort();
            // With the heart check on, the equipment sends a Linktest request after selection. The
            // host never answers it, so the link is closed.
            SecsGemEquipment equipment = StartEquipment("Heart", port, new NetOptions { Port = port, SupportHeartCheck = true, HeartInterval = 600 });
            try
            {
                using Host host = new Host(port);
                host.Select();
                Assert.Equal(SType.Linktest_Req_TestTheEntity, host.Receive().Header.SType);
                Assert.True(host.Closed());
            }
            finally
            {
                equipment.Stop();
            }
        }

        [Fact]
        public void MissingModelFileIsLogged()
        {
            // The model file does not exist. Init does not throw and writes the error to a log
            // named after the name given to Init.
            new SecsGemEquipment("missing.xml").Init("MissingModel");

            Assert.Contains("load hsms xml variable file error", File.ReadAllText("Logs/MissingModel.log"));
        }
    }
}
