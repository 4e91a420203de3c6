/*
 * Builds outgoing HSMS messages. SecsSendMessageFactory creates primary data messages, control
 * messages with device id 0xFFFF and no body, and the L[MDLN, SOFTREV] model-info item, drawing
 * transaction ids from one process-wide counter. SecsReplyMessageFactory derives replies, aborts
 * and S9 errors from a received header and keeps its device id. Replies and aborts also keep the
 * request's transaction id so the host can pair them. All of these go through CreateDataMessage,
 * whose odd-function test decides whether a new transaction id is assigned.
 */
using System.Linq;
using System.Threading;
using SecsGem.Core.Encoder;
using SecsGem.Core.EnumData;
using SecsGem.Core.ItemModel;
using SecsGem.Core.Utility;
using SecsGem.Core.Variables;

namespace SecsGem.Core
{
    public static class SecsSendMessageFactory
    {
        /// <summary>
        /// Shared by every message in the process. Interlocked gives concurrent callers distinct
        /// ids, the first being 1, and the count wraps to negative values after int.MaxValue.
        /// </summary>
        private static int _transactionId = 0;

        public static int NextTransactionId() => Interlocked.Increment(ref _transactionId);

        public static SecsMessage CreateLinkTestMessage()
        {
            return CreateControlMessage(SType.Linktest_Req_TestTheEntity, NextTransactionId());
        }

        /// <summary>
        /// S1F13 W L[MDLN, SOFTREV]
        /// </summary>
        public static SecsMessage CreateS1F13Message(ushort deviceId, string moduleName, HeaderType headerType, int pType, int sType, int transactionId)
        {
            return CreateDataMessage(deviceId, 1, 13, true, CreateModelInfo(moduleName), pType, sType, transactionId);
        }

        /// <summary>
        /// S1F1 W, are you there
        /// </summary>
        public static SecsMessage CreateS1F1Message(int systemBytes, HeaderType headerType, int deviceId, int pType, int sType)
        {
            return CreateDataMessage((ushort)deviceId, 1, 1, true, null, pType, sType, systemBytes);
        }

        /// <summary>
        /// A data message, a primary message with transaction id 0 gets the next one
        /// </summary>
        public static SecsMessage CreateDataMessage(ushort deviceId, int stream, int function, bool wBit, Item item, int pType = 0, int sType = 0, int transactionId = 0)
        {
            // Odd functions are primary messages: S1F13 with id 0 gets a fresh id. A reply such as
            // S1F14 keeps whatever id it was given, including 0.
            SecsHsmsMessageHeader header = new SecsHsmsMessageHeader
            {
                DeviceId = deviceId,
                Stream = stream,
                Function = function,
                WBit = wBit,
                PType = (byte)pType,
                SType = (SType)sType,
                TransactionId = transactionId == 0 && function % 2 == 1 ? NextTransactionId() : transactionId
            };
            return new SecsMessage(header, item);
        }

        /// <summary>
        /// L[MDLN, SOFTREV] of the module's SystemInfo
        /// </summary>
        public static Item CreateModelInfo(string moduleName)
        {
            // GetEquipmentVariables returns null for a module not set up through
            // SecsGemDataUtil.Init, so the module must be initialised first. A null MDLN or
            // SOFTREV becomes an empty string.
            SystemInfo info = SecsGemDataUtil.GetEquipmentVariables(moduleName).SystemInfo;
            return Item.L(new Item(ItemType.A, info.MDLN ?? ""), new Item(ItemType.A, info.SOFTREV ?? ""));
        }

        public static SecsMessage CreateControlMessage(SType sType, int transactionId)
        {
            // Stream, function, W bit and PType stay at their defaults of 0 and false; only SType
            // and the transaction id identify the control message.
            return new SecsMessage(new SecsHsmsMessageHeader { DeviceId = 0xFFFF, SType = sType, TransactionId = transactionId }, null);
        }
    }

    public static class SecsReplyMessageFactory
    {
        public static SecsMessage CreateSelectedReplyMessage(int transactionId)
        {
            return SecsSendMessageFactory.CreateControlMessage(SType.Select_Rsp_ResponseToSelectRequest, transactionId);
        }

        public static SecsMessage CreateLinkTestReplyMessage(int transactionId)
        {
            return SecsSendMessageFactory.CreateControlMessage(SType.Linktest_Rsp_ResponseToLinktestRequest, transactionId);
        }

        /// <summary>
        /// The reply to a primary message: function + 1, same device id and system bytes
        /// </summary>
        public static SecsMessage CreateReplyMessage(SecsHsmsMessageHeader header, Item item)
        {
            // Function + 1 with W off and the request's transaction id; for example, S1F13 becomes
            // S1F14. The new function is even, so CreateDataMessage keeps the id even when it is
            // 0.
            return SecsSendMessageFactory.CreateDataMessage(header.DeviceId, header.Stream, header.Function + 1, false, item, 0, 0, header.TransactionId);
        }

        /// <summary>
        /// SxF0, the transaction is aborted
        /// </summary>
        public static SecsMessage CreateSxF0Message(SecsHsmsMessageHeader header)
        {
            // Function 0 is even, so the original transaction id is kept.
            return SecsSendMessageFactory.CreateDataMessage(header.DeviceId, header.Stream, 0, false, null, 0, 0, header.TransactionId);
        }

        /// <summary>
        /// S9F1, S9F3 or S9F5 with the offending header as B[10]
        /// </summary>
        public static SecsMessage CreateErrorMessageReply(ValidateType errorType, SecsHsmsMessageHeader header)
        {
            // UnrecognizedDeviceId gives S9F1 and UnrecognizedStream gives S9F3. Any other value,
            // including UnrecognizedFunction, gives S9F5.
            int function = errorType == ValidateType.UnrecognizedDeviceId ? 1 : errorType == ValidateType.UnrecognizedStream ? 3 : 5;
            // Encoding with no body and dropping the 4 length bytes leaves exactly the 10 header
            // bytes.
            byte[] headerBytes = new SecsMessageEncoder().EncodeMessage(new SecsMessage(header, null)).Skip(4).ToArray();
            // No transaction id is passed and the function is odd, so the S9 message gets a new id
            // from the counter.
            return SecsSendMessageFactory.CreateDataMessage(header.DeviceId, 9, function, false, new Item(ItemType.B, headerBytes));
        }
    }
}
