/*
 * Tests spooling: while no host is connected, spoolable primaries such as S5F1 and S6F11 are kept
 * rather than sent, and a host gets them back through S6F23. The end-to-end tests use Outage to
 * select a host, drop it, raise alarms and events with no host present, then bring a host back on
 * line. Ask then sends S6F23, with RSDC 0 to transmit or 1 to purge, and returns the S6F24
 * acknowledgement. Spool count and state are read with DATA.Poll under the equipment's name. The
 * ring test checks SpoolingRing on its own, with the buffer size set through SC.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.SCCore;
using SecsGem.Core;
using SecsGem.Core.EnumData;
using SecsGem.Core.ItemModel;
using SecsGem.Hsms.Core;
using SecsGem.Hsms.Core.Spooling;
using Xunit;
using static SecsGem.Hsms.Tests.Host;

namespace SecsGem.Hsms.Tests
{
    public class SpoolingTests
    {
        [Fact]
        public void MessagesOfAnOutageAreSentInOrderOnS6F23()
        {
            int port = NextPort();
            SecsGemEquipment equipment = StartEquipment("Spool", port);
            // Spooling events are printed to the console, which is swapped for a StringWriter so
            // they can be checked and restored in finally.
            TextWriter console = Console.Out;
            StringWriter events = new StringWriter();
            Console.SetOut(events);
            try
            {
                equipment.EnableSpooling();
                using Host host = Outage(equipment, port, () =>
                {
                    equipment.NotifyAlarm("DoorOpen");
                    equipment.NotifyEvent("LotStart", new Dictionary<string, string> { { "LotId", "A" } }, null);
                    equipment.NotifyEvent("LotStart", new Dictionary<string, string> { { "LotId", "B" } }, null);
                });
                // Nothing from the outage is sent when the host comes back. The alarm and both
                // events, three messages in all, wait in the spool, and the state is Active.
                Assert.True(host.Silent(300));
                Assert.Equal(("3", "Active"), (DATA.Poll("Spool.SpoolCountActual"), DATA.Poll("Spool.SpoolingState")));

                // RSDC 0 asks for the spooled messages to be sent.
                host.Send(Primary(6, 23, new Item(ItemType.U1, new byte[] { 0 })));
                List<string> spooled = new List<string>();
                bool acknowledged = false;
                // S6F24 and the spooled messages may arrive in either order, so the loop takes
                // whatever comes until three spooled ones are seen.
                while (spooled.Count < 3)
                {
                    SecsMessage msg = host.Receive();
                    if (msg.Header.Function == 24)
                    {
                        // RSDA 0 means the request is accepted.
                        acknowledged = msg.Item.ToString() == "0";
                        continue;
                    }
                    // An S5F1 is recorded by name and an S6F11 by its first report value, the
                    // LotId.
                    spooled.Add(msg.Header.Function == 1 ? "S5F1" : msg.Item.Items[2].Items[0].Items[1].Items[0].ToString());
                    // Once S6F24 has arrived, nothing else may come until this message is
                    // answered. Spooled messages go out one at a time, each after the reply to the
                    // one before.
                    Assert.True(!acknowledged || host.Silent(200));
                    host.Reply(msg, new Item(ItemType.B, new byte[] { 0 }));
                }
                Assert.True(acknowledged);
                // The spooled messages come in the order they were raised.
                Assert.Equal(new[] { "S5F1", "A", "B" }, spooled);
                // With the spool emptied, another S6F23 gets RSDA 2, and the count and state are
                // back to 0 and InActive.
                Assert.Equal("2", Ask(host, 0));
                Assert.Equal(("0", "InActive"), (DATA.Poll("Spool.SpoolCountActual"), DATA.Poll("Spool.SpoolingState")));
                Assert.Contains("SpoolingActivated", events.ToString());
                Assert.Contains("SpoolingDeactivated", events.ToString());
            }
            finally
            {
                Console.SetOut(console);
                equipment.DisableSpooling();
                equipment.Stop();
            }
        }

        [Fact]
        public void PurgedOrUnspooledMessagesAreNeverSent()
        {
            int port = NextPort();
            SecsGemEquipment equipment = StartEquipment("Purge", port);
            try
            {
                equipment.EnableSpooling();
                using (Host host = Outage(equipment, port, () => equipment.NotifyAlarm("DoorOpen")))
                {
                    // RSDC 1 purges the spool. RSDA 0 accepts the purge, and the purged alarm is
                    // never sent.
                    Assert.Equal("0", Ask(host, 1));
                    Assert.True(host.Silent(300));
                    // After the purge there is nothing to send, so the answer is RSDA 2.
                    Assert.Equal("2", Ask(host, 0));
                }

                // With spooling off, an alarm raised during an outage is neither sent on reconnect
                // nor kept.
                equipment.DisableSpooling();
                using (Host host = Outage(equipment, port, () => equipment.NotifyAlarm("DoorOpen")))
                {
                    Assert.True(host.Silent(300));
                    Assert.Equal("2", Ask(host, 0));
                }
            }
            finally
            {
                equipment.DisableSpooling();
                equipment.Stop();
            }
        }

        [Fact]
        public void RingKeepsSpoolableMessagesAndOverwritesOnlyWhenAllowed()
        {
            // These settings are reset in finally to an empty capability and a buffer size of
            // 1000.
            SC.SetItemValue("FA.SpoolingCapability", "OverWrite");
            SC.SetItemValue("FA.SpoolingBufferSize", 2);
            try
            {
                // An equipment named Ring is initialised before any SpoolingRing with that name is
                // built.
                new SecsGemEquipment("equipment.xml").Init("Ring");
                // S1F1, S2F13 and a reply to S5F1 are not accepted into the ring, so Enque returns
                // false for each.
                Assert.False(new SpoolingRing(false, "Ring").Enque(Primary(1, 1, null)));
                Assert.False(new SpoolingRing(false, "Ring").Enque(Primary(2, 13, null)));
                Assert.False(new SpoolingRing(false, "Ring").Enque(SecsReplyMessageFactory.CreateReplyMessage(Primary(5, 1, null).Header, null)));

                SecsMessage[] messages = { Primary(5, 1, null), Primary(6, 11, null), Primary(5, 1, null) };
                SpoolingRing dropping = new SpoolingRing(false, "Ring");
                // With buffer size 2 and no overwrite, the third message is refused. Dequeue(0)
                // then returns the two kept messages, oldest first.
                Assert.Equal(new[] { true, true, false }, Array.ConvertAll(messages, dropping.Enque));
                Assert.Equal(new[] { messages[0], messages[1] }, dropping.Dequeue(0));

                SpoolingRing overwriting = new SpoolingRing(true, "Ring");
                // With overwrite on, every Enque succeeds and the third replaces the oldest,
                // leaving messages[1] and messages[2]. Dequeue(1) returns one message and
                // Dequeue(0) the rest.
                Assert.Equal(new[] { true, true, true }, Array.ConvertAll(messages, overwriting.Enque));
                Assert.Equal(new[] { messages[1] }, overwriting.Dequeue(1));
                Assert.Equal(new[] { messages[2] }, overwriting.Dequeue(0));
            }
            finally
            {
                SC.SetItemValue("FA.SpoolingCapability", "");
                SC.SetItemValue("FA.SpoolingBufferSize", 1000);
            }
        }

        /// <summary>
        /// A host is selected and leaves, the action runs, a host comes back, is selected and puts the equipment on line
        /// </summary>
        private static Host Outage(SecsGemEquipment equipment, int port, Action whileAway)
        {
            // one host at a time: the host of an earlier outage must be gone
            WaitFor(() => GlobalData.NetSender.Socket == null);
            // The first host is selected and disposed at once, so the equipment has had a
            // connection and lost it before whileAway runs.
            using (Host first = new Host(port))
            {
                first.Select();
            }
            WaitFor(() => GlobalData.NetSender.Socket == null);
            // The action runs while no host is connected.
            whileAway();
            Host host = new Host(port);
            host.Select();
            // S1F17 asks the equipment to go on line, and its S1F18 arrives before the host is
            // returned. The caller owns that host and disposes it.
            host.Send(Primary(1, 17, null));
            host.Expect(1, 18);
            return host;
        }

        /// <summary>
        /// Sends S6F23 with the given RSDC and returns the RSDA of the S6F24 as text.
        /// </summary>
        private static string Ask(Host host, byte rsdc)
        {
            host.Send(Primary(6, 23, new Item(ItemType.U1, new[] { rsdc })));
            return host.Expect(6, 24).Item.ToString();
        }
    }
}
