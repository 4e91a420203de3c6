namespace SecsGem.Hsms.Core
{
    public class GlobalData
    {
        public static NetClientSender NetSender = null;
        private static ushort m_DeviceId = 0;
        public static ushort DeviceId { get => m_DeviceId; set => m_DeviceId = value; }
    }
}
