/*
 * Acts as the HSMS passive entity: it listens on the configured address, accepts one host
 * connection at a time, and wraps each connection in a NetClientChannel that reads and answers.
 * Outgoing messages go through the NetClientSender that Start stores in GlobalData.NetSender, so
 * Start must run before any Notify or SendMessage call. The state becomes Connecting on Start and
 * Selected when the channel reports SELECTED or the sender reports an accepted S1F14. It returns
 * to Connecting on a disconnect while still listening, and becomes NotConnected on Stop.
 * NotifyAlarmSet, NotifyAlarmClear and NotifyEvent build S5F1 and S6F11 messages and queue them
 * with the W-bit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Aitex.Core.Util;
using SecsGem.Core;
using SecsGem.Core.DelegateEvent;
using SecsGem.Core.Encoder;
using SecsGem.Core.EnumData;
using SecsGem.Core.ItemModel;
using SecsGem.Core.Utility;
using SecsGem.Core.Variables;

namespace SecsGem.Hsms.Core
{
    /// <summary>
    /// HSMS passive entity: listens for the host, one host at a time (HSMS-SS)
    /// </summary>
    public class NetServer
    {
        /// <summary>
        /// static, so it is shared by every NetServer; each S6F11 gets the next value, the first
        /// being 1
        /// </summary>
        private static int _dataId = 0;

        private readonly string _moduleName;

        private TcpListener _listener;

        private NetClientChannel _channel;

        private NetOptions _options;

        private MessageEncoder _encoder;

        private ushort _deviceId;

        /// <summary>
        /// ChangeState raises OnCommunicationStateChanged only when this value actually changes
        /// </summary>
        private CommunicationState _state = CommunicationState.NotConnected;

        public event EventHandler<CommunicationState> OnCommunicationStateChanged;

        public event MessageTriggerEventHander OnMessageTriggerEvent;

        public event EventHandler<string> OnConnectioned;

        public event EventHandler<string> OnDisConnectioned;

        public NetServer(string moduleName)
        {
            _moduleName = moduleName;
        }

        public void Start(NetOptions options, MessageEncoder encoder, ushort deviceId)
        {
            _options = options;
            _encoder = encoder;
            _deviceId = deviceId;
            // the sender's constructor starts its send loop at once; the previous GlobalData
            // sender is replaced
            GlobalData.NetSender = new NetClientSender(options, encoder);
            GlobalData.NetSender.OnCommunicationEstablished += (sender, channelId) =>
            {
                // the channel is told it is communicating before the state turns Selected
                _channel?.UpdateChannelCommunicatingState();
                ChangeState(CommunicationState.Selected);
            };
            _listener = new TcpListener(IPAddress.Parse(options.IpAddress), options.Port);
            _listener.Start();
            Singleton<HsmsLogMamager>.Instance.Info($"listen on {options.IpAddress}:{options.Port}");
            ChangeState(CommunicationState.Connecting);
            // the loop is given this listener instance so that Stop, which clears _listener, ends
            // it
            Task.Run(() => Accept(_listener));
        }

        public void Stop()
        {
            TcpListener listener = _listener;
            // cleared before Stop so the accept loop sees the mismatch; the pending accept then
            // throws and is caught below
            _listener = null;
            listener?.Stop();
            _channel?.Dispose();
            GlobalData.NetSender?.Dispose();
            ChangeState(CommunicationState.NotConnected);
        }

        /// <summary>
        /// ALCD 0x80 sets the alarm bit, 0 clears it
        /// </summary>
        public void NotifyAlarmSet(AlarmVariable alarm) => SendAlarm(alarm, 0x80);

        public void NotifyAlarmClear(AlarmVariable alarm) => SendAlarm(alarm, 0);

        /// <summary>
        /// The named data variables take the given values, then S6F11 W L[DATAID, CEID, L[L[RPTID, L[V...]]...]]
        /// </summary>
        public void NotifyEvent(CollectionEvent evt, Dictionary<string, string> dvid, Dictionary<string, object> objDvid)
        {
            // null dictionaries count as empty; dvid pairs are applied first, so a name present in
            // both takes its objDvid value
            var values = (dvid ?? new Dictionary<string, string>()).Select(pair => (pair.Key, (object)pair.Value))
                .Concat((objDvid ?? new Dictionary<string, object>()).Select(pair => (pair.Key, pair.Value)));
            foreach (var (name, value) in values)
            {
                // unknown names are skipped without error
                DataVariable variable = SecsGemDataUtil.GetDataVariableByName(_moduleName, name);
                if (variable != null)
                {
                    // the value is converted to the variable's declared item type
                    variable.Value = ItemUtil.GetItem(variable.ValueType, value);
                }
            }

            List<Item> reports = new List<Item>();
            foreach (uint reportId in evt.ReportIds)
            {
                Report report = SecsGemDataUtil.GetReportById(_moduleName, reportId);
                // unknown report ids are skipped, and variables giving null are left out of the
                // report
                if (report != null)
                {
                    List<Item> reportValues = report.VariableIds.Select(id => SecsGemDataUtil.GetVariableValue(_moduleName, id)).Where(v => v != null).ToList();
                    // each report becomes L[U4 RPTID, L[values]]
                    reports.Add(Item.L(U4(report.Id), new Item(ItemType.L, reportValues)));
                }
            }
            // e.g. the third event sent gives L[U4 3, U4 CEID, L[reports]]
            Item body = Item.L(U4((uint)System.Threading.Interlocked.Increment(ref _dataId)), U4(evt.Id), new Item(ItemType.L, reports));
            // with the W-bit set, the sender holds it until communication is established and keeps
            // it until S6F12 or T3
            SendMessage(SecsSendMessageFactory.CreateDataMessage(_deviceId, 6, 11, true, body));
        }

        public void SendMessage(SecsMessage msg)
        {
            GlobalData.NetSender.AddIntoDataMessageQueue(msg);
        }

        private void SendAlarm(AlarmVariable alarm, byte alcd)
        {
            // S5F1 L[B ALCD, U4 ALID, A ALTX]; a null text is sent as empty
            Item body = Item.L(new Item(ItemType.B, new[] { alcd }), U4(alarm.Id), new Item(ItemType.A, alarm.Text ?? ""));
            SendMessage(SecsSendMessageFactory.CreateDataMessage(_deviceId, 5, 1, true, body));
        }

        private static Item U4(uint value) => new Item(ItemType.U4, new[] { value });

        private async Task Accept(TcpListener listener)
        {
            while (_listener == listener)
            {
                Socket socket;
                try
                {
                    socket = await listener.AcceptSocketAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Singleton<HsmsLogMamager>.Instance.Info("stop listening: " + ex.Message);
                    return;
                }

                // a second host is closed while the current channel lives; after that channel is
                // disposed, the next host is accepted
                if (_channel != null && !_channel.IsDisPose)
                {
                    Singleton<HsmsLogMamager>.Instance.Warn("a host is connected already, refuse " + socket.RemoteEndPoint);
                    socket.Close();
                    continue;
                }

                string remoteIp = ((IPEndPoint)socket.RemoteEndPoint).Address.ToString();
                // the sender gets the socket before the channel exists, but primaries stay held
                // until communication is established
                GlobalData.NetSender.Socket = socket;
                // the channel reads at once: the connection is told before anything it receives
                Singleton<HsmsLogMamager>.Instance.Info("host connected: " + remoteIp);
                OnConnectioned?.Invoke(this, remoteIp);
                NetClientChannel channel = new NetClientChannel(_moduleName, _deviceId, remoteIp, socket, _options, _encoder);
                channel.OnChannelStateChanged += ChannelStateChanged;
                channel.OnDisConnection += ChannelDisConnection;
                // without a subscriber the trigger answers false
                channel.OnMessageTriggerEvent += msg => OnMessageTriggerEvent != null && OnMessageTriggerEvent(msg);
                _channel = channel;
            }
        }

        private void ChannelStateChanged(object sender, ClientChannelState state)
        {
            if (state == ClientChannelState.SELECTED)
            {
                ChangeState(CommunicationState.Selected);
            }
        }

        private void ChannelDisConnection(object sender, string remoteIp)
        {
            // clearing the socket also clears the sender's established flag, so primaries are held
            // from here on
            GlobalData.NetSender.Socket = null;
            OnDisConnectioned?.Invoke(this, remoteIp);
            // after Stop, _listener is null and the state stays NotConnected
            if (_listener != null)
            {
                ChangeState(CommunicationState.Connecting);
            }
        }

        private void ChangeState(CommunicationState state)
        {
            if (_state != state)
            {
                _state = state;
                OnCommunicationStateChanged?.Invoke(this, state);
            }
        }
    }
}
