/*
 * Answers the host messages the equipment handles by itself. ResponserFactory looks up the stream
 * and function in a fixed table of SystemFunctions body builders and wraps the result in a
 * SecsMessageResponser. Reply turns the body into the secondary message, or into SxF0 when the
 * pair is not in the table. The builders read and change per-module state through SecsGemDataUtil,
 * InnerOperation and the SpoolingManager instance. They answer with one-byte acknowledge codes or
 * with lists of the variable values the host asked for.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aitex.Core.Util;
using SecsGem.Core.Enum;
using SecsGem.Core.EnumData;
using SecsGem.Core.FunctionSlot.SystemFunc;
using SecsGem.Core.ItemModel;
using SecsGem.Core.Operation;
using SecsGem.Core.SecsEnumData;
using SecsGem.Core.Utility;
using SecsGem.Core.Variables;
using SecsGem.Hsms.Core.Spooling;

namespace SecsGem.Core.Responser
{
    public class SecsMessageResponser
    {
        private readonly Func<string, SecsMessage, Item> _reply;

        public SecsMessageResponser(Func<string, SecsMessage, Item> reply)
        {
            _reply = reply;
        }

        /// <summary>
        /// The reply message, SxF0 when there is no reply function
        /// </summary>
        public SecsMessage Reply(string moduleName, SecsMessage msg)
        {
            // Both branches copy the request's device id and transaction id, so the host can match
            // the reply to its request.
            return _reply == null
                ? SecsReplyMessageFactory.CreateSxF0Message(msg.Header)
                : SecsReplyMessageFactory.CreateReplyMessage(msg.Header, _reply(moduleName, msg));
        }
    }

    public static class ResponserFactory
    {
        private static readonly Dictionary<(int, int), Func<string, SecsMessage, Item>> _functions = new Dictionary<(int, int), Func<string, SecsMessage, Item>>
        {
            { (1, 1), SystemFunctions.AreYouThere },
            { (1, 3), SystemFunctions.SelectedEquipmentStatus },
            { (1, 13), SystemFunctions.EstablishCommunications },
            { (1, 15), SystemFunctions.RequestOffLine },
            { (1, 17), SystemFunctions.RequestOnLine },
            { (2, 13), SystemFunctions.EquipmentConstantRequest },
            { (2, 15), SystemFunctions.NewEquipmentConstantSend },
            { (2, 31), SystemFunctions.DateAndTimeSet },
            { (6, 23), SystemFunctions.RequestSpooledData }
        };

        /// <summary>
        /// Lets a caller check beforehand whether CreateResponser would produce a real reply or an
        /// SxF0.
        /// </summary>
        public static bool IsDefined(int stream, int function) => _functions.ContainsKey((stream, function));

        public static SecsMessageResponser CreateResponser(SecsMessage msg)
        {
            // reply stays null for an unknown pair, and a responser is returned anyway.
            _functions.TryGetValue((msg.Header.Stream, msg.Header.Function), out var reply);
            return new SecsMessageResponser(reply);
        }
    }
}

namespace SecsGem.Core.FunctionSlot.SystemFunc
{
    /// <summary>
    /// The body of the reply to each host message the equipment answers itself
    /// </summary>
    public static class SystemFunctions
    {
        public static Item AreYouThere(string moduleName, SecsMessage msg) => SecsSendMessageFactory.CreateModelInfo(moduleName);

        public static Item SelectedEquipmentStatus(string moduleName, SecsMessage msg)
        {
            EquipmentVariables variables = SecsGemDataUtil.GetEquipmentVariables(moduleName);
            // Status variable values as stored; InitStatusVariable has already replaced null
            // values with empty items.
            return Values(msg, variables.StatusVariables.Select(v => (v.Id, v.Value)));
        }

        public static Item EstablishCommunications(string moduleName, SecsMessage msg)
        {
            // COMMACK 0 is always sent, followed by the model info.
            return Item.L(Binary(0), SecsSendMessageFactory.CreateModelInfo(moduleName));
        }

        public static Item RequestOffLine(string moduleName, SecsMessage msg)
        {
            // OFLACK 0 is returned whether or not a control-state operation is subscribed for the
            // module.
            InnerOperation.DoOperation(moduleName + OperationDefine.ChangeControlState, new object[] { ControlState.OffLine });
            return Binary(0);
        }

        public static Item RequestOnLine(string moduleName, SecsMessage msg)
        {
            // Returns ONLACK 2 when the equipment is already online, local or remote; only from
            // OffLine does it switch to Online_Remote. GetControlState needs the module to be
            // registered.
            if (SecsGemDataUtil.GetControlState(moduleName) != ControlState.OffLine)
            {
                return Binary(2);
            }
            InnerOperation.DoOperation(moduleName + OperationDefine.ChangeControlState, new object[] { ControlState.Online_Remote });
            return Binary(0);
        }

        public static Item EquipmentConstantRequest(string moduleName, SecsMessage msg)
        {
            EquipmentVariables variables = SecsGemDataUtil.GetEquipmentVariables(moduleName);
            // Uses ItemValue rather than Value, since an equipment constant keeps its string value
            // and its item separately.
            return Values(msg, variables.EquipmentConstants.Select(v => (v.Id, v.ItemValue)));
        }

        /// <summary>
        /// EAC 0 and all values set, 1 for an unknown ECID, 3 for a value outside Min..Max
        /// </summary>
        public static Item NewEquipmentConstantSend(string moduleName, SecsMessage msg)
        {
            EquipmentVariables variables = SecsGemDataUtil.GetEquipmentVariables(moduleName);
            var changes = new List<(EquipmentConstant, string)>();
            // Every pair is checked before any constant changes, so one unknown ECID or
            // out-of-range value leaves all constants as they were. The body must be a list of
            // L[ECID, ECV].
            foreach (Item pair in msg.Item.Items)
            {
                // IDs are matched by text, so an ECID sent as U4 7 or as U2 7 finds the constant
                // with Id 7.
                EquipmentConstant constant = variables.EquipmentConstants.Find(c => c.Id.ToString() == pair.Items[0].ToString());
                if (constant == null)
                {
                    return Binary(1);
                }

                string value = pair.Items[1].ToString();
                // A value equal to Min or Max passes. With Max "500", a value of 600 gives a
                // difference of 100, which is > 0, so the result is EAC 3. A value or limit that
                // is not a number never counts as out of range.
                if (OutOfRange(value, constant.Min, v => v < 0) || OutOfRange(value, constant.Max, v => v > 0))
                {
                    return Binary(3);
                }
                changes.Add((constant, value));
            }

            foreach (var (constant, value) in changes)
            {
                // Value keeps the host's text, and ItemValue is rebuilt from it in the constant's
                // ValueType. If the same ECID appears twice, the later pair wins.
                constant.Value = value;
                constant.ItemValue = ItemUtil.GetItem(constant.ValueType, value);
            }
            return Binary(0);
        }

        public static Item DateAndTimeSet(string moduleName, SecsMessage msg)
        {
            string time = msg.Item?.ToString() ?? "";
            // TIACK 0 only for a text of exactly 12 or 16 digits. A missing Item gives an empty
            // text and therefore TIACK 1.
            return Binary((time.Length == 12 || time.Length == 16) && time.All(char.IsDigit) ? 0 : 1);
        }

        /// <summary>
        /// RSDC 0 transmits the spooled messages, RSDC 1 purges them
        /// </summary>
        public static Item RequestSpooledData(string moduleName, SecsMessage msg)
        {
            SpoolingManager spooling = Singleton<SpoolingManager>.Instance;
            // RSDC is compared as text, so U1 1 matches. Any other value, including 0, goes to the
            // transmit branch.
            if (msg.Item.ToString() == "1")
            {
                spooling.Purge();
                spooling.SetInActive();
                return Binary((int)SecsRSDA.Acknowledge);
            }
            // Spooling is set inactive before transmitting, and the RSDA returned is whatever
            // StartTransmit reports.
            spooling.SetInActive();
            return Binary((int)spooling.StartTransmit());
        }

        /// <summary>
        /// A one-byte B item; the value is cut to its low byte.
        /// </summary>
        private static Item Binary(int value) => new Item(ItemType.B, new[] { (byte)value });

        /// <summary>
        /// the values asked for by L[id...], all of them for L,0, an empty item for an unknown id
        /// </summary>
        private static Item Values(SecsMessage msg, IEnumerable<(uint Id, Item Value)> variables)
        {
            // A missing or empty request list returns every variable, in list order.
            List<Item> ids = msg.Item?.Items;
            if (ids == null || ids.Count == 0)
            {
                return new Item(ItemType.L, variables.Select(v => v.Value).ToList());
            }
            // Requested ids are matched by text. An unknown id gets the default tuple, whose null
            // Value is replaced by an empty list; asking for 3 and 99 with only 3 defined gives
            // L[value of 3, L[]].
            return new Item(ItemType.L, ids.Select(id => variables.FirstOrDefault(v => v.Id.ToString() == id.ToString()).Value ?? Item.L()).ToList());
        }

        /// <summary>
        /// true when both are numbers and the sign of value - limit is the one that is out of range
        /// </summary>
        private static bool OutOfRange(string value, string limit, Func<double, bool> outside)
        {
            // With value 600 and limit 500, the difference is 100, which the Max test (v > 0)
            // flags. Against a Min of "0" the difference is 600, which v < 0 does not flag.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
                && double.TryParse(limit, NumberStyles.Float, CultureInfo.InvariantCulture, out double bound)
                && outside(number - bound);
        }
    }
}
