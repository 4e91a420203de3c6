/*
 * End-to-end tests against an equipment from the test model, run through Host.Session so the host
 * is already selected and communicating. They read status variables and equipment constants, and
 * move the control state with S1F17 and S1F15. They also check the codes that S1F17, S2F15 and
 * S2F31 return, and that Online's S1F1 followed by the host's S1F2 puts the equipment on line. The
 * ids 1001, 1002 and 3001 and the value 50 for 3001 come from the model.
 */
using System.Linq;
using SecsGem.Core;
using SecsGem.Core.Enum;
using SecsGem.Core.EnumData;
using SecsGem.Core.ItemModel;
using SecsGem.Core.Utility;
using SecsGem.Hsms.Core;
using Xunit;
using static SecsGem.Hsms.Tests.Host;

namespace SecsGem.Hsms.Tests
{
    public class ControlStateTests
    {
        [Fact]
        public void HostReadsTheValuesTheEquipmentSet()
        {
            Session("Values", (equipment, host) =>
            {
                equipment.SetStatusVariableValue("Temperature", 21.5);
                equipment.InitEquipmentConstantValue("MaxPressure", 40, "50", "100", "0");
                // the equipment starts off line, where these requests get function 0, so S1F17
                // comes first
                host.Send(Primary(1, 17, null));
                host.Expect(1, 18);

                host.Send(Primary(1, 3, Item.L(U4(1001))));
                Item value = host.Expect(1, 4).Item.Items.Single();
                // set as a double, the value comes back in the model's F4 format
                Assert.Equal((ItemType.F4, "21.5"), (value.Type, value.ToString()));
                equipment.SetEquipmentConstantValue("MaxPressure", 60);
                host.Send(Primary(2, 13, Item.L(U4(3001))));
                value = host.Expect(2, 14).Item.Items.Single();
                // the new value comes back as U4
                Assert.Equal((ItemType.U4, "60"), (value.Type, value.ToString()));
            });
        }

        [Fact]
        public void HostMovesTheControlStateOnAndOffLine()
        {
            Session("Control", (equipment, host) =>
            {
                host.Send(Primary(1, 3, Item.L()));
                // while off line, S1F3, S2F13 and S1F15 are each answered with function 0
                host.Expect(1, 0);
                host.Send(Primary(2, 13, Item.L()));
                host.Expect(2, 0);
                host.Send(Primary(1, 15, null));
                host.Expect(1, 0);

                host.Send(Primary(1, 17, null));
                // ONLACK 0 accepts the request, after which S2F13 is served
                Assert.Equal("0", host.Expect(1, 18).Item.ToString());
                host.Send(Primary(2, 13, Item.L()));
                Assert.Equal("50", host.Expect(2, 14).Item.Items.Single().ToString());
                host.Send(Primary(1, 15, null));
                // OFLACK 0, and S2F13 is refused again
                Assert.Equal("0", host.Expect(1, 16).Item.ToString());
                host.Send(Primary(2, 13, Item.L()));
                host.Expect(2, 0);
            });
        }

        [Fact]
        public void OnLineRequestsAnswerWithTheirCodes()
        {
            Session("Codes", (equipment, host) =>
            {
                equipment.SetStatusVariableValue("Recipe", "R1");
                Assert.Equal("0", Ask(host, 1, 17, null));
                // the second S1F17 gives 2 because the equipment is already on line
                Assert.Equal("2", Ask(host, 1, 17, null));

                host.Send(Primary(1, 3, Item.L()));
                // an empty list returns the model's status variables, here two
                Assert.Equal(new[] { ItemType.F4, ItemType.A }, host.Expect(1, 4).Item.Items.Select(i => i.Type));
                host.Send(Primary(1, 3, Item.L(U4(1002), U4(9999))));
                // the unknown id 9999 gives an empty list
                Assert.Equal(new[] { "R1", "L[0]" }, host.Expect(1, 4).Item.Items.Select(i => i.ToString()));

                // an unknown ECID gives EAC 1 and the out-of-range 101 gives 3; in both cases the
                // valid pair is not applied either, as 3001 still reads 50
                Assert.Equal("1", Ask(host, 2, 15, Item.L(Item.L(U4(3001), U4(70)), Item.L(U4(9999), U4(1)))));
                Assert.Equal("3", Ask(host, 2, 15, Item.L(Item.L(U4(3001), U4(70)), Item.L(U4(3001), U4(101)))));
                host.Send(Primary(2, 13, Item.L(U4(3001))));
                Assert.Equal("50", host.Expect(2, 14).Item.Items.Single().ToString());
                // a request in which every pair is valid gives 0 and takes effect
                Assert.Equal("0", Ask(host, 2, 15, Item.L(Item.L(U4(3001), U4(70)))));
                host.Send(Primary(2, 13, Item.L(U4(3001))));
                Assert.Equal("70", host.Expect(2, 14).Item.Items.Single().ToString());

                // the 16-character time is accepted with TIACK 0, the 8-character one is refused
                // with 1
                Assert.Equal("0", Ask(host, 2, 31, A("2026121104473512")));
                Assert.Equal("1", Ask(host, 2, 31, A("26-12-11")));
            });
        }

        [Fact]
        public void OnlineSendsS1F1AndTheHostsS1F2PutsItOnLine()
        {
            Session("Online", (equipment, host) =>
            {
                equipment.Online();
                SecsMessage s1f1 = host.Expect(1, 1);
                Assert.True(s1f1.Header.WBit);
                host.Reply(s1f1, Item.L());
                // the S1F2 is handled asynchronously, so the test polls for up to 3 s
                WaitFor(() => SecsGemDataUtil.GetControlState("Online") == ControlState.Online_Remote);
            });
        }

        /// <summary>
        /// sends a primary and returns the printed body of its reply, function + 1
        /// </summary>
        private static string Ask(Host host, int stream, int function, Item item)
        {
            host.Send(Primary(stream, function, item));
            return host.Expect(stream, function + 1).Item.ToString();
        }
    }
}
