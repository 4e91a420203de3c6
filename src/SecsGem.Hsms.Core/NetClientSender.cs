/*
 * Queues outgoing HSMS messages and sends them from a background loop that the constructor starts
 * and that polls every 10 ms until Dispose. A primary data message waits in the queue until
 * communication is established and a socket is set, while replies and control messages go out
 * whenever the loop reaches them. A primary sent with the W-bit stays queued, with its send time,
 * until AddReplyIntoDictionary matches its reply or T3 runs out. SendBuildCommunication sends
 * S1F13 outside the queue, and its accepted reply sets the established flag. Setting Socket to
 * null clears that flag again. UpdateDisConnectState moves the primaries still held to the spool.
 * One lock on _queue guards both the queue and _sentTimes.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Aitex.Core.Util;
using SecsGem.Core;
using SecsGem.Core.Encoder;
using SecsGem.Core.EnumData;
using SecsGem.Hsms.Core.Spooling;

namespace SecsGem.Hsms.Core
{
    /// <summary>
    /// Sends the queued messages in order. A primary data message is held while communication is not
    /// established, and one with the W-bit stays in the queue until its reply or T3.
    /// </summary>
    public class NetClientSender
    {
        /// <summary>
        /// messages in send order; lock on this list also guards _sentTimes
        /// </summary>
        private readonly List<SecsMessage> _queue = new List<SecsMessage>();

        /// <summary>
        /// sent primaries that await a reply, mapped to their send time; being a key here marks a
        /// message as sent, and T3 counts from the value
        /// </summary>
        private readonly Dictionary<SecsMessage, DateTime> _sentTimes = new Dictionary<SecsMessage, DateTime>();

        private readonly NetOptions _options;

        private readonly MessageEncoder _encoder;

        private Socket _socket;

        /// <summary>
        /// primary data messages leave the queue only while this is true
        /// </summary>
        private bool _established = false;

        private bool _running = true;

        /// <summary>
        /// transaction id of the S1F13 whose S1F14 is awaited, -1 when none
        /// </summary>
        private int _buildCommunicationId = -1;

        /// <summary>
        /// the host answered the equipment's S1F13 with COMMACK 0
        /// </summary>
        public event EventHandler<string> OnCommunicationEstablished;

        public NetClientSender(NetOptions options, MessageEncoder encoder)
        {
            _options = options;
            _encoder = encoder;
            // the send loop runs from construction until Dispose sets _running to false
            Task.Run(() => Run());
        }

        public string ChannelId { get; set; }

        /// <summary>
        /// the socket of the host, null when the host is away: communication is then no longer established
        /// </summary>
        public Socket Socket
        {
            get { return _socket; }
            set
            {
                _socket = value;
                // &= can only clear the flag; a new socket leaves communication unestablished
                // until an S1F14 with COMMACK 0 or UpdateDisConnectState sets it
                _established &= value != null;
            }
        }

        public void AddIntoDataMessageQueue(SecsMessage msg)
        {
            // only primaries without an id get a new one; a reply keeps the primary's system bytes
            // so the host can pair them
            if (IsPrimary(msg) && msg.Header.TransactionId == 0)
            {
                msg.Header.TransactionId = SecsSendMessageFactory.NextTransactionId();
            }
            lock (_queue)
            {
                _queue.Add(msg);
            }
        }

        public void AddReplyIntoDictionary(int systembyte, SecsMessage msg)
        {
            lock (_queue)
            {
                // only messages already sent (keys of _sentTimes) match, so a queued primary not
                // yet sent with the same id stays queued
                SecsMessage primary = _queue.Find(m => _sentTimes.ContainsKey(m) && m.Header.TransactionId == systembyte);
                if (primary != null)
                {
                    Remove(primary);
                }

                // checked for every reply, matched or not, since S1F13 never enters the queue;
                // e.g. S1F14 L[B 0, L[]] has a first item printing "0" and establishes
                // communication
                if (systembyte == _buildCommunicationId && msg.Item?.Items?[0].ToString() == "0")
                {
                    _buildCommunicationId = -1;
                    _established = true;
                    OnCommunicationEstablished?.Invoke(this, ChannelId);
                }
            }
        }

        /// <summary>
        /// Send the equipment's S1F13 at once, its S1F14 comes through AddReplyIntoDictionary
        /// </summary>
        public void SendBuildCommunication(SecsMessage msg)
        {
            // the id is stored before sending so that a reply arriving at once is still recognized
            _buildCommunicationId = msg.Header.TransactionId;
            Send(msg);
        }

        /// <summary>
        /// Communication is established again: the primary messages held meanwhile go to the spool
        /// </summary>
        public void UpdateDisConnectState()
        {
            lock (_queue)
            {
                // only primaries never sent are moved; those already sent keep waiting here for
                // their reply or T3
                foreach (SecsMessage msg in _queue.FindAll(m => IsPrimary(m) && !_sentTimes.ContainsKey(m)))
                {
                    _queue.Remove(msg);
                    Singleton<SpoolingManager>.Instance.Enqueue(msg);
                }
                _established = true;
            }
        }

        public int GetQueueCount()
        {
            lock (_queue)
            {
                return _queue.Count;
            }
        }

        public bool CheckMessageIsInQueue(SecsMessage msg)
        {
            lock (_queue)
            {
                return _queue.Contains(msg);
            }
        }

        public void Dispose()
        {
            // the loop stops after its current pass; the socket is left open
            _running = false;
        }

        private static bool IsPrimary(SecsMessage msg)
        {
            // a data message with an odd function, e.g. S6F11 is primary, S6F12 is not
            return msg.Header.SType == SType.Data_Type_Message && msg.Header.Function % 2 == 1;
        }

        private void Remove(SecsMessage msg)
        {
            _queue.Remove(msg);
            _sentTimes.Remove(msg);
        }

        private void Run()
        {
            while (_running)
            {
                lock (_queue)
                {
                    // iterates over a copy because entries are removed inside the loop
                    foreach (SecsMessage msg in _queue.ToArray())
                    {
                        if (_sentTimes.TryGetValue(msg, out DateTime sentTime))
                        {
                            // with T3 = 45000 a message sent without a reply is dropped on the
                            // first pass more than 45 s after sending
                            if (DateTime.Now.Subtract(sentTime).TotalMilliseconds > _options.T3)
                            {
                                Singleton<HsmsLogMamager>.Instance.Error($"T3 timeout: S{msg.Header.Stream}F{msg.Header.Function} SystemByte: {msg.Header.TransactionId}");
                                Remove(msg);
                            }
                        }
                        else if (!IsPrimary(msg) || (_established && _socket != null))
                        {
                            // only a primary with the W-bit that was sent stays queued; anything
                            // else, including a message whose send failed, is removed and not
                            // retried
                            if (Send(msg) && IsPrimary(msg) && msg.Header.WBit)
                            {
                                _sentTimes[msg] = DateTime.Now;
                            }
                            else
                            {
                                _queue.Remove(msg);
                            }
                        }
                    }
                }
                // polling pause between passes over the queue
                Thread.Sleep(10);
            }
        }

        private bool Send(SecsMessage msg)
        {
            // a local copy, so a setter clearing _socket cannot make it null between the check and
            // the send
            Socket socket = _socket;
            if (socket == null)
            {
                return false;
            }
            try
            {
                byte[] buffer = _encoder.EncodeMessage(msg);
                Singleton<HsmsLogMamager>.Instance.WriteSendBuffer(buffer);
                // control messages are logged only as raw bytes, data messages also as SML
                if (msg.Header.SType == SType.Data_Type_Message)
                {
                    Singleton<HsmsLogMamager>.Instance.WriteEquipmentLog(SmlSerializationUtil.SerializeItemToString(msg));
                }
                // serializes whole frames from the loop and from SendBuildCommunication on the
                // same socket
                lock (socket)
                {
                    socket.Send(buffer);
                }
                return true;
            }
            catch (Exception ex)
            {
                Singleton<HsmsLogMamager>.Instance.Error($"send S{msg.Header.Stream}F{msg.Header.Function} failed", ex);
                return false;
            }
        }
    }
}
