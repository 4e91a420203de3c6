/*
 * Runs one HSMS connection over an accepted socket. Each completed receive is copied into a Pipe,
 * and a PipeDecoder reads it on a thread-pool task and raises events for replies, data messages
 * and active messages. The channel routes those events to the shared GlobalData.NetSender queues
 * or to a responder. A one-shot T7 timer runs while the channel is NOT_SELECTED and is stopped on
 * CONNECTED; an optional heart check sends keep-alives and can time the link out. Zero-byte reads,
 * socket or decode errors, decoder disconnects, heartbeat timeouts and T7 expiry all end in the
 * same guarded Dispose.
 */
using Aitex.Core.Util;

using SecsGem.Core;
using SecsGem.Core.DelegateEvent;
using SecsGem.Core.Encoder;
using SecsGem.Core.Enum;
using SecsGem.Core.EnumData;
using SecsGem.Core.Operation;
using SecsGem.Core.Responser;
using SecsGem.Core.Utility;

using System;
using System.Diagnostics;
using System.IO.Pipelines;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace SecsGem.Hsms.Core
{
    public class NetClientChannel
    {
        #region Private
        /// <summary>
        /// Handles a reply message. An S1F2 reply also switches this module's control state to
        /// Online_Remote through InnerOperation before the reply is handed on.
        /// </summary>
        private void HandleReceiveMessage(int systembyte, SecsMessage msg)
        {
            if (msg.Header.Stream == (int) EnumStream.Stream1 && msg.Header.Function == (int) EnumStream1.Function2)
            {
                // The operation name is the module name joined with the shared control-state
                // operation key, so only this channel's module changes state.
                InnerOperation.DoOperation(ModuleName + OperationDefine.ChangeControlState,
                    new object[] {ControlState.Online_Remote});
            }

            // 响应类型消息，直接抛出
            GlobalData.NetSender.AddReplyIntoDictionary(systembyte, msg);
        }

        /// <summary>
        /// Data messages the decoder raises are queued unchanged on the shared sender for sending.
        /// </summary>
        private void HandleReceiveDataMessage(int systembyte, SecsMessage msg)
        {
            GlobalData.NetSender.AddIntoDataMessageQueue(msg);
        }

        private void HeartMessageEvent(int systembyte, SecsMessage msg)
        {
            // A heartbeat is queued only when the link is SELECTED and the sender's queue is
            // empty, so keep-alives never stack up behind pending messages.
            if (ClientState == ClientChannelState.SELECTED)
            {
                if (GlobalData.NetSender.GetQueueCount() == 0)
                {
                    GlobalData.NetSender.AddIntoDataMessageQueue(msg);
                }
            }
        }

        /// <summary>
        /// Raised by the heart check when no activity was seen within its interval; the channel
        /// then tears itself down.
        /// </summary>
        private void HeatCheck_OnDisConnection(object sender, string e)
        {
            Singleton<HsmsLogMamager>.Instance.Error("通道 " + Id + "触发心跳超时断开链接 ");
            Dispose();
        }

        /// <summary>
        /// Lets outside code count traffic as activity; it does nothing when heart checking is off.
        /// </summary>
        public void UpdateActiveTime()
        {
            if (_heartCheck != null) _heartCheck.UpdateActiveTime();
        }

        /// <summary>
        /// handle the triger event
        /// </summary>
        /// <param name="msg"></param>
        private void HandleReceiveTriggerEvent(int systembyte, SecsMessage msg)
        {
            // Messages the trigger-event filter selects go to the external handler first. If that
            // handler returns false, the channel replies itself. If no handler is attached, the
            // channel neither handles nor replies to the message.
            if (ExternalMessageUtil.IsTriggerEventHandle(msg.Header.Stream, msg.Header.Function))
            {
                if (OnMessageTriggerEvent != null)
                {
                    // true  - trigger event handled the current message
                    // false - the current message will be handled inner hsms channel
                    bool isHandled = OnMessageTriggerEvent(msg);
                    if (!isHandled)
                        HandleReceiveActiveMessage(msg);
                }
            }
            else
            {
                HandleReceiveActiveMessage(msg);
            }
        }

        /// <summary>
        /// Builds the reply for a message the peer started, queues it, and then applies the S2F31
        /// and S1F13 side effects.
        /// </summary>
        private void HandleReceiveActiveMessage(SecsMessage msg)
        {
            ControlState ctrlState = SecsGemDataUtil.GetControlState(ModuleName);
            SecsMessageResponser responser = ResponserFactory.CreateResponser(msg);
            // The responder's reply is always built first, even when the OffLine check below then
            // replaces it.
            SecsMessage replyMessage = responser.Reply(ModuleName, msg);
            if (ctrlState == ControlState.OffLine)
            {
                // While OffLine, only S1F1, S1F13 and S1F17 get their normal reply; any other
                // message is answered with a function-0 abort. For example, S2F41 gets S2F0 and
                // S1F15 gets S1F0, but S1F13 gets its regular reply.
                if (msg.Header.Stream != (int) EnumStream.Stream1
                || (msg.Header.Stream == (int) EnumStream.Stream1 &&
                (msg.Header.Function != (int) EnumStream1.Function1
                 && msg.Header.Function != (int) EnumStream1.Function17
                 && msg.Header.Function != (int) EnumStream1.Function13)
                 || msg.Header.Function == (int) EnumStream1.Function15))
                {

                    replyMessage = SecsReplyMessageFactory.CreateSxF0Message(msg.Header);
                }
            }
            GlobalData.NetSender.AddIntoDataMessageQueue(replyMessage);

            // A received S2F31 also resets the heartbeat timestamp.
            if (msg.Header.Stream == (int) EnumStream.Stream2 && msg.Header.Function == (int) EnumStream2.Function31)
            {
                // 要重置时间戳
                if (_heartCheck != null) _heartCheck.UpdateActiveTime();
            }

            // S1F13 is matched in any control state, so an establish-communication request from
            // the peer selects the link even while OffLine.
            if (msg.Header.Stream == (int) EnumStream.Stream1 && msg.Header.Function == (int) EnumStream1.Function13)
            {
                // 收到对端发来的S1F13消息，立即设置为主动方连接
                ChangeClientState(ClientChannelState.SELECTED);
            }
        }

        private void PipeDecoder_OnDisConnection(object sender, string e)
        {
            Singleton<HsmsLogMamager>.Instance.Error("通道 " + Id + "触发断开链接 ");
            Dispose();
        }

        #region 创建Channel数据读取&释放方法
        /// <summary>
        /// Completion callback for BeginReceive. It logs the bytes, counts them as activity, feeds
        /// them to the pipe, and re-arms the next receive, so exactly one receive is outstanding at
        /// a time.
        /// </summary>
        private void FetchDataCallback(IAsyncResult asyncResult)
        {
            try
            {
                int bytes = ClientSocket.EndReceive(asyncResult);
                // A zero-byte read means the peer closed its side, so the channel disposes and
                // does not re-arm.
                if (bytes == 0)
                {
                    // 对端断开了Socket句柄
                    Singleton<HsmsLogMamager>.Instance.Error("通道 " + Id + "检测到收到尺寸为0的数据，内部发起Dispose操作，说明对端发起了主动断开操作");
                    Dispose();
                    return;
                }

                // The bytes are copied out because m_Buffer is reused by the next BeginReceive.
                // Writing m_Buffer itself would let the next read overwrite data the decoder has
                // not consumed.
                byte[] readBuffer = new byte[bytes];
                Array.Copy(m_Buffer, 0, readBuffer, 0, bytes);
                Singleton<HsmsLogMamager>.Instance.WriteReceivedBuffer(readBuffer);

                // Update the timeout period
                if (_heartCheck != null)
                {
                    _heartCheck.UpdateActiveTime();
                }

                m_Pipe.Writer.WriteAsync(readBuffer, m_CancellationTokenSource.Token).ConfigureAwait(false);

                // 重新开启一轮读取
                ClientSocket.BeginReceive(m_Buffer, 0, m_Buffer.Length, SocketFlags.None, new AsyncCallback(FetchDataCallback), ClientSocket);
            }
            catch (Exception ex)
            {
                // Any failure here ends the receive loop, and disposing the channel lets its owner
                // see a disconnect.
                Singleton<HsmsLogMamager>.Instance.Error("通道 " + Id + "监测Socket变化，关闭Socket内部product while read block", ex);
                Dispose();
            }
        }

        /// <summary>
        /// Read the socket data into the pipe
        /// </summary>
        /// <returns></returns>
        private async Task ReceiveDataAsync(CancellationToken token)
        {
            try
            {
                while (ClientSocket != null)
                {
                    int bytes = await ClientSocket.ReceiveAsync(new ArraySegment<byte>(m_Buffer), SocketFlags.None).ConfigureAwait(false);
                    if (bytes == 0)
                    {
                        Singleton<HsmsLogMamager>.Instance.Error("通道 " + Id + "检测到收到尺寸为0的数据，内部发起Dispose操作，说明对端发起了主动断开操作");
                        Dispose();
                        continue;
                    }

                    Memory<byte> memory = m_Buffer.AsMemory().Slice(0, bytes);
                    Singleton<HsmsLogMamager>.Instance.WriteReceivedBuffer(memory.ToArray());

                    if (_heartCheck != null)
                    {
                        _heartCheck.UpdateActiveTime();
                    }

                    await m_Pipe.Writer.WriteAsync(memory, m_CancellationTokenSource.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Singleton<HsmsLogMamager>.Instance.Error("通道 " + Id + " 读取数据发生异常", ex);
                Dispose();
            }
        }

        /// <summary>
        /// Parse the data
        /// </summary>
        /// <returns></returns>
        private async Task ExcuteSchedule(CancellationToken token)
        {
            // Runs the decoder until it finishes or its token is cancelled; any exception disposes
            // the channel rather than leaving it half alive.
            try
            {
                await _pipeDecoder.StartAsync(token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Singleton<HsmsLogMamager>.Instance.Error("通道 " + Id + " 解码数据发生异常", ex);
                Dispose();
            }
        }

        /// <summary>
        /// Send data asynchronously
        /// </summary>
        /// <param name="msg"></param>
        private async void SendDataAsync(object sender, SecsMessage msg)
        {
            try
            {
                if (_clientSocket != null)
                {
                    byte[] buffer = _messageEncoder.EncodeMessage(msg); 
                    ArraySegment<byte> arraySegment = new ArraySegment<byte>(buffer);
                    Singleton<HsmsLogMamager>.Instance.WriteSendBuffer(buffer); 

                    //进行发送数据
                    await _clientSocket.SendAsync(arraySegment, SocketFlags.None).ConfigureAwait(false);

                    Singleton<HsmsLogMamager>.Instance.Info("Hsms TCP/IP1111 send done success");
                    ChangeClientState(ClientChannelState.CONNECTED);

                    GlobalData.NetSender.ChannelId = _clientId;
                    GlobalData.NetSender.Socket = _clientSocket;
                    SecsMessage secsMessage = SecsSendMessageFactory.CreateS1F13Message(_deviceId, ModuleName, HeaderType.Data, 0, 0, 0);
                    GlobalData.NetSender.SendBuildCommunication(secsMessage);
                }
            }
            catch (Exception ex)
            {
                Singleton<HsmsLogMamager>.Instance.Error("通道 " + Id + "发送数据消息失败 ", ex);
                Dispose();
            }
        }
        #endregion
        #endregion


        #region internal member variables

        /// <summary>
        ///  if the channel is disposed
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Size of the receive buffer, and so the most bytes one receive can return.
        /// </summary>
        private int _maxBufferSize = 8192;

        private MessageEncoder _messageEncoder = null;

        /// <summary>
        /// Stays null when NetOptions.SupportHeartCheck is false; every use of it checks for null.
        /// </summary>
        private HeatCheck _heartCheck = null;

        /// <summary>
        /// One-shot T7 timer. It is created disabled and armed only by ChangeClientState.
        /// </summary>
        private System.Threading.Timer timer = null;

        /// <summary>
        /// Held while the socket is shut down and closed in Dispose.
        /// </summary>
        private object _mutexSocket = new object();

        private string ModuleName;

        private ushort _deviceId = 0;

        public string Id
        {
            get { return _clientId; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Socket _clientSocket;

        /// <summary>
        /// Raised by ChangeClientState with each state it is given, including DISCONNECTED during
        /// Dispose.
        /// </summary>
        public event EventHandler<ClientChannelState> OnChannelStateChanged;

        /// <summary>
        /// Raised once per channel lifetime from Dispose, with the channel id as its argument.
        /// </summary>
        public event EventHandler<string> OnDisConnection;

        private Socket ClientSocket
        {
            get { return _clientSocket; }
            set { _clientSocket = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly NetOptions _options;

        private NetOptions Options
        {
            get { return _options; }
        }

        private string _clientId;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ClientChannelState _channelStatus;
        public ClientChannelState ClientState
        {
            get => _channelStatus;
            private set => _channelStatus = value;
        }

        /// <summary>
        /// Optional external handler for trigger-event messages; its return value decides whether
        /// the channel still replies.
        /// </summary>
        public event MessageTriggerEventHander OnMessageTriggerEvent;

        /// <summary>
        /// to recv data
        /// </summary>
        private byte[] m_Buffer;
        private ArraySegment<byte> m_Arraysegment;

        // 数据读取序列
        // Pipes are somewhat similar to streams in the way that they abstract away buffering and sockets. They are also similar to System.Threading.Channels with the main difference being that pipes have a notion of a writer (PipeWriter) and reader (PipeReader) that is part of the abstraction. 
        // In this case the protocol parsing code is the reader as it'll be the consuming data (and providing back pressure).
        private Pipe m_Pipe;

        /// <summary>
        /// Shared by the decoder and pipe writes; Dispose cancels it to stop them.
        /// </summary>
        private CancellationTokenSource m_CancellationTokenSource;

        private readonly PipeDecoder _pipeDecoder;

        #endregion
        /// <summary>
        /// All decoder handlers are attached before the decode task starts. The timer is created
        /// before ChangeClientState(NOT_SELECTED), because that call arms the timer and would fail
        /// on a null field. The first receive is posted last.
        /// </summary>
        public NetClientChannel(string moduleName, ushort deviceId, string clientId, Socket clientSocket, NetOptions options, MessageEncoder encoder)
        {
            _options = options;
            ModuleName = moduleName;
            _deviceId = deviceId;
            m_CancellationTokenSource = new CancellationTokenSource();
            _clientId = clientId;
            ClientSocket = clientSocket;
            _messageEncoder = encoder;

            m_Buffer = new byte[_maxBufferSize];
            m_Arraysegment = new ArraySegment<byte>(m_Buffer);
            // 创建Pipe
            m_Pipe = new Pipe(new PipeOptions());
            // 创建解析过程
            _pipeDecoder = new PipeDecoder(m_Pipe.Reader, m_Pipe.Writer, m_CancellationTokenSource.Token);
            // 注册事件
            _pipeDecoder.OnSendResponse += SendDataAsync;
            // 关闭当前通道
            _pipeDecoder.OnDisConnection += PipeDecoder_OnDisConnection;
            _pipeDecoder.OnAnalyseMessageEventHandler += HandleReceiveTriggerEvent;
            _pipeDecoder.OnSendMessageEventHandler += HandleReceiveDataMessage;
            _pipeDecoder.OnReplyMessageEventHandler += HandleReceiveMessage;

            // Fire-and-forget start of decoding on the thread pool; ExcuteSchedule catches its own
            // exceptions.
            Task.Run(() => ExcuteSchedule());

            if (options.SupportHeartCheck)
            {
                _heartCheck = new HeatCheck(options.HeartInterval);
                _heartCheck.OnHeartMessageEvent += HeartMessageEvent;
                _heartCheck.OnDisConnection += HeatCheck_OnDisConnection;
            }

            // Due time and period of -1 leave the timer disabled until a state change arms it.
            timer = new System.Threading.Timer(HandleTimeoutHandler, null, -1, -1);

            ChangeClientState(ClientChannelState.NOT_SELECTED);

            // Starts the receive chain that FetchDataCallback keeps going.
            clientSocket.BeginReceive(m_Buffer, 0, m_Buffer.Length, SocketFlags.None, new AsyncCallback(FetchDataCallback), clientSocket);
        }

        /// <summary>
        /// Reports whether Dispose has run; the setter can also change the flag directly.
        /// </summary>
        public bool IsDisPose
        {
            get { return _disposed; }
            set { _disposed = value; }
        }

        /// <summary>
        /// Idempotent teardown. The _disposed flag makes repeated calls from the receive, decoder,
        /// heartbeat and T7 paths do nothing after the first.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                Singleton<HsmsLogMamager>.Instance.Info("通道 " + Id + " 开始释放数据操作 ");

                ClientState = ClientChannelState.DISCONNECTED;

                try
                {
                    // Cancelling first stops the decoder and any pending pipe write before the
                    // pipe is completed below.
                    m_CancellationTokenSource.Cancel();
                    m_CancellationTokenSource.Dispose();
                }
                catch
                {
                }

                // 关闭更新Socket状态机
                timer.Dispose();
                if (_heartCheck != null)
                {
                    _heartCheck.Dispose();
                }

                // Disconnect listeners are notified before the socket closes, and a throwing
                // listener cannot stop the rest of the teardown.
                try
                {
                    // 事件推送通道断开
                    RaiseChannelDisconnect();
                }
                catch { }

                try
                {
                    // Both ends are completed before Reset, because a Pipe may only be reset after
                    // its reader and writer are completed.
                    m_Pipe.Reader.Complete();
                    m_Pipe.Writer.Complete();
                    m_Pipe.Reset();
                }
                finally { }

                // Shutdown or Close errors are swallowed, and the finally clears the socket field
                // either way. This ends the SendDataAsync path, whose null check then skips
                // sending.
                try
                {
                    lock (_mutexSocket)
                    {
                        // 关闭Socket
                        if (ClientSocket != null)
                        {
                            ClientSocket.Shutdown(SocketShutdown.Both);
                            ClientSocket.Close();
                        }
                    }
                }
                catch { }
                finally { ClientSocket = null; }
            }
        }

        /// <summary>
        /// The DISCONNECTED state change does not touch the timer, so calling this after the timer
        /// is disposed in Dispose is harmless.
        /// </summary>
        private void RaiseChannelDisconnect()
        {
            ChangeClientState(ClientChannelState.DISCONNECTED);
            if (OnDisConnection != null) OnDisConnection(this, Id);
        }

        /// <summary>
        /// Sets the state, arms or stops T7 to match, and then notifies listeners. CONNECTED
        /// disables the timer, NOT_SELECTED arms it once for Options.T7 milliseconds, and other
        /// states leave it as it is.
        /// </summary>
        private void ChangeClientState(ClientChannelState state)
        {
            ClientState = state;
            if (state == ClientChannelState.CONNECTED)
            {
                timer.Change(-1, -1); // 此时定时器不再工作
            }
            else if (state == ClientChannelState.NOT_SELECTED)
            {
                timer.Change(_options.T7, -1);
            }

            OnChannelStateChanged?.Invoke(this, state);
        }

        /// <summary>
        /// Sets SELECTED directly, without changing the timer or raising OnChannelStateChanged.
        /// </summary>
        public void UpdateChannelCommunicatingState()
        {
            ClientState = ClientChannelState.SELECTED;
        }

        /// <summary>
        /// Binds the decode loop to the channel's own cancellation token.
        /// </summary>
        private Task ExcuteSchedule() => ExcuteSchedule(m_CancellationTokenSource.Token);

        /// <summary>
        /// Called when the T7 timer fires, meaning the channel stayed NOT_SELECTED for T7
        /// milliseconds; the channel is then disposed.
        /// </summary>
        private void HandleTimeoutHandler(object obj)
        {
            // 发送数据消息超时，关闭通道
            Singleton<HsmsLogMamager>.Instance.Error("触发T7发送控制消息超时");
            Dispose();
        }
    }
}
