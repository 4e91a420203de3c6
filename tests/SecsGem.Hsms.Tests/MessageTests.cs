/*
 * Exercises the SECS messages an equipment exchanges with a host once a session is up: alarm
 * reports (S5F1), event reports (S6F11), host commands (S2F41) and terminal display (S10). Each
 * test passes a callback to Session, which hands it the equipment and a test host. The equipment
 * side is driven through NotifyAlarm, NotifyEvent and OnMessageTriggerEvent. The host side reads
 * what arrives with Expect and answers with Reply or Send, and Silent checks that nothing further
 * arrives.
 */
using System.Collections.Generic;
using System.Linq;
using SecsGem.Core;
using SecsGem.Core.EnumData;
using SecsGem.Core.ItemModel;
using SecsGem.Core.Operation;
using SecsGem.Hsms.Core;
using Xunit;
using static SecsGem.Hsms.Tests.Host;

namespace SecsGem.Hsms.Tests
{
    public class MessageTests
    {
        [Fact]
        public void AlarmSetAndClearReachTheHost()
        {
            Session("Alarms", (equipment, host) =>
            {
                equipment.NotifyAlarm("DoorOpen");
                SecsMessage set = host.Expect(5, 1);
                Assert.True(set.Header.WBit);
                // The S5F1 body follows SEMI E5: ALCD 128 has the alarm-set bit on, followed by
                // the alarm id and text that the model gives for DoorOpen.
                Assert.Equal(new[] { "128", "5001", "Door is open" }, set.Item.Items.Select(i => i.ToString()));
                host.Reply(set, new Item(ItemType.B, new byte[] { 0 }));
                equipment.ResumeAlarm("DoorOpen");
                SecsMessage clear = host.Expect(5, 1);
                // Clearing the same alarm sends another S5F1 whose ALCD is 0.
                Assert.Equal("0", clear.Item.Items[0].ToString());
                // the host's abort without a body is the reply too
                host.Send(SecsReplyMessageFactory.CreateSxF0Message(clear.Header));
                // After the S5F0 nothing more arrives within 300 ms, and the net sender's queue
                // count is zero.
                Assert.True(host.Silent(300));
                Assert.Equal(0, GlobalData.NetSender.GetQueueCount());
            });
        }

        [Fact]
        public void EventReportCarriesTheGivenAndTheSetValues()
        {
            Session("Events", (equipment, host) =>
            {
                equipment.SetStatusVariableValue("Temperature", 21.5);
                equipment.NotifyEvent("LotStart", new Dictionary<string, string> { { "LotId", "L1" } }, null);
                SecsMessage report = host.Expect(6, 11);
                Assert.True(report.Header.WBit);
                Assert.Equal("400", report.Item.Items[1].ToString());
                Item rpt = report.Item.Items[2].Items.Single();
                Assert.Equal("100", rpt.Items[0].ToString());
                // The report's values keep their model types. LotId comes from the passed
                // dictionary as ASCII, and Temperature comes from the value set above as F4.
                Assert.Equal(new[] { (ItemType.A, "L1"), (ItemType.F4, "21.5") }, rpt.Items[1].Items.Select(i => (i.Type, i.ToString())));
                host.Reply(report, new Item(ItemType.B, new byte[] { 0 }));

                // Values can also come through the third, object-valued dictionary; L2 then sits
                // at the same place in the report.
                equipment.NotifyEvent("LotStart", null, new Dictionary<string, object> { { "LotId", "L2" } });
                SecsMessage next = host.Expect(6, 11);
                // The DATAID of each S6F11 is one above that of the report before it.
                Assert.Equal(uint.Parse(report.Item.Items[0].ToString()) + 1, uint.Parse(next.Item.Items[0].ToString()));
                Assert.Equal("L2", next.Item.Items[2].Items[0].Items[1].Items[0].ToString());
            });
        }

        [Fact]
        public void HostCommandGoesToTheProgramWhichAnswers()
        {
            Session("Commands", (equipment, host) =>
            {
                // Returning true marks the message as handled by the program. The handler itself
                // answers with S2F42, carrying HCACK 0 and an empty parameter list.
                equipment.OnMessageTriggerEvent += msg =>
                {
                    equipment.SendMessage(SecsReplyMessageFactory.CreateReplyMessage(msg.Header, Item.L(new Item(ItemType.B, new byte[] { 0 }), Item.L())));
                    return true;
                };
                SecsMessage command = Primary(2, 41, Item.L(A("START"), Item.L()));
                host.Send(command);
                SecsMessage reply = host.Expect(2, 42);
                // The reply reuses the command's transaction id.
                Assert.Equal((command.Header.TransactionId, "0"), (reply.Header.TransactionId, reply.Item.Items[0].ToString()));

                SecsMessage display = new SecsMessage(new SecsHsmsMessageHeader { Stream = 10, Function = 1 }, A("hello"));
                // The operation name is the session name followed by _OP_SEND_DATA. The message
                // built above has no transaction id set, yet the host receives it with a non-zero
                // one.
                InnerOperation.DoOperation("Commands_OP_SEND_DATA", new object[] { display });
                Assert.NotEqual(0, host.Expect(10, 1).Header.TransactionId);
            });
        }

        [Fact]
        public void UnknownNamesSendNothingAndUnhandledCommandsAreAborted()
        {
            Session("Unhandled", (equipment, host) =>
            {
                // A handler that returns false leaves the message unhandled, so the equipment
                // aborts each command with the matching SxF0: S2F0 for S2F41 and S10F0 for S10F3.
                equipment.OnMessageTriggerEvent += msg => false;
                equipment.NotifyAlarm("NoSuchAlarm");
                equipment.NotifyEvent("NoSuchEvent", null, null);
                // Alarm and event names that the model lacks send nothing.
                Assert.True(host.Silent(300));
                host.Send(Primary(2, 41, Item.L(A("START"), Item.L())));
                host.Expect(2, 0);
                host.Send(Primary(10, 3, Item.L()));
                host.Expect(10, 0);
            });
        }
    }
}
