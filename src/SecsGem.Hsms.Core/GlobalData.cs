/*
 * Static process-wide HSMS state: a shared sender reference, a report id constant and a device id.
 */
namespace SecsGem.Hsms.Core
{
    public class GlobalData
    {
        public static NetClientSender NetSender = null;
        public const int EQP_EVENT_REPORT_ID = 0;
        private static ushort m_DeviceId = 0;
        public static ushort DeviceId { get => m_DeviceId; set => m_DeviceId = value; }
    }
}
