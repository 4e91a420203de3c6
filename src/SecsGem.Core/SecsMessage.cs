/*
 * Plain in-memory form of an HSMS message. The header is a settable class whose fields mirror the
 * 10 header bytes. SecsMessage pairs that header with an optional SECS-II body item, which is null
 * for header-only messages.
 */
using SecsGem.Core.EnumData;
using SecsGem.Core.ItemModel;

namespace SecsGem.Core
{
    public class SecsHsmsMessageHeader
    {
        public ushort DeviceId { get; set; }

        public int Stream { get; set; }

        public int Function { get; set; }

        public bool WBit { get; set; }

        public byte PType { get; set; }

        public SType SType { get; set; }

        /// <summary>
        /// The reply factories copy this from the request, so the host can pair a reply with its
        /// primary.
        /// </summary>
        public int TransactionId { get; set; }
    }

    public class SecsMessage
    {
        public SecsMessage(SecsHsmsMessageHeader header, Item item)
        {
            Header = header;
            Item = item;
        }

        public SecsHsmsMessageHeader Header { get; }

        public Item Item { get; }
    }
}
