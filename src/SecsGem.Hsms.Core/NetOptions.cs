namespace SecsGem.Hsms.Core
{
    /// <summary>
    /// Times are in milliseconds: T3 waits for a reply, T7 for the first response after connecting.
    /// </summary>
    public class NetOptions
    {
        public string IpAddress { get; set; } = "127.0.0.1";

        public int Port { get; set; } = 5000;

        /// <summary>
        /// reply timeout (ms)
        /// </summary>
        public int T3 { get; set; } = 45000;

        /// <summary>
        /// not selected timeout (ms)
        /// </summary>
        public int T7 { get; set; } = 10000;

        /// <summary>
        /// idle time before a link test (ms)
        /// </summary>
        public int HeartInterval { get; set; } = 10000;

        public bool SupportHeartCheck { get; set; } = false;
    }

    /// <summary>
    /// A channel starts NOT_SELECTED. It becomes CONNECTED after its first response is sent, and
    /// SELECTED on S1F13 or COMMACK 0.
    /// </summary>
    public enum ClientChannelState
    {
        NOT_SELECTED,
        CONNECTED,
        SELECTED,
        DISCONNECTED
    }

    public enum CommunicationState
    {
        NotConnected,
        Connecting,
        Selected
    }
}
