/*
 * Holds spooled messages for one module in a list capped at a configured size. When full it either
 * rejects new messages or overwrites the oldest in ring order. Enque filters each message through
 * CheckStreamFunction, which reads the module's spooling definitions by name, then appends or
 * overwrites under a lock on the list. Dequeue takes messages oldest first, undoing the overwrite
 * rotation, and leaves the list in plain not-full order. CountActual tracks the messages held;
 * CountTotal counts each message accepted since the owner last reset it.
 */
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using SecsGem.Core;
using SecsGem.Core.Utility;
using SecsGem.Core.Variables;
using System;
using System.Collections.Generic;

namespace SecsGem.Hsms.Core.Spooling
{
    public class SpoolingRing
    {
        /// <summary>
        /// Capacity used when FA.SpoolingBufferSize is not configured.
        /// </summary>
        const int _buffSize = 1000; // default buff size
        const string SPOOLING_BUFFER_SIZE = "FA.SpoolingBufferSize";
        // 队列缓存
        private List<SecsMessage> _messageBuffer;
        private string _name;

        private SpoolingLoadState _loadState;
        private int _countActual;
        private int _countTotal;
        bool _overWriteSpool = false;

        // overWriteIndex的大小在满了队列之后就等于 _buffSize, 这个时候是需要一直去处理的，
        // 需要在这个队列通过_overWriteIndex的索引进行数据替换, 如果数据增加到
        // overWriteIndex的大小等于_countActual 时候我们需要初始化_overWriteIndex为0 重新计算。
        private int _overWriteIndex = 0;
        /// <summary>
        /// Raised under the buffer lock by the add that fills the buffer; later overwrites do not
        /// raise it again.
        /// </summary>
        public event EventHandler<string> OnQueueFull;

        public SpoolingLoadState LoadState
        {
            get { return _loadState; }
        }

        public int CountActual
        {
            get { return _countActual; }
        }

        public int CountTotal
        {
            get { return _countTotal; }
            set { _countTotal = value; }
        }

        private int _bufferSize = _buffSize;
        /// <summary>
        /// Capacity is fixed here from config, and the list is preallocated to that size.
        /// </summary>
        public SpoolingRing(bool overWriteSpool, string moduleName)
        {
            if (SC.ContainsItem(SPOOLING_BUFFER_SIZE))
            {
                _bufferSize = SC.GetValue<int>(SPOOLING_BUFFER_SIZE);
            }
            _name = moduleName;
            _messageBuffer = new List<SecsMessage>(_bufferSize);
            _overWriteSpool = overWriteSpool;
            _overWriteIndex = 0;
        }

        public bool Enque(SecsMessage message)
        {
            // A capacity of 0 turns this ring off: each message is logged and rejected.
            if (_bufferSize == 0)
            {
                Singleton<HsmsLogMamager>.Instance.Error(
                    $" The message with Stream: {message.Header.Stream}, Function: {message.Header.Function} is ignored." +
                    $"Because the buffer space is 0.");
                return false;
            }

            if (CheckStreamFunction(message) == false)
            {
                return false;
            }

            lock (_messageBuffer)
            {
                // Until the ring is full, messages are appended in arrival order, so index 0 holds
                // the oldest.
                if (_loadState != SpoolingLoadState.Full)
                {
                    _messageBuffer.Add(message);
                    // The message that reaches capacity is still stored; with capacity 1000, for
                    // example, the 1000th add is accepted and marks the ring Full.
                    if (_messageBuffer.Count >= _bufferSize)
                    {
                        // 队列已满
                        _loadState = SpoolingLoadState.Full;
                        if (OnQueueFull != null)
                        {
                            OnQueueFull(this, "");
                        }
                    }
                    _countActual += 1;
                    _countTotal += 1;
                    Singleton<HsmsLogMamager>.Instance.Info(
                        $"The message with Stream: {message.Header.Stream}, Function: {message.Header.Function}, SystemByte: {message.Header.TransactionId} is enqueued." +
                        $"Current Qeueue count: {_countActual}.");
                    return true;
                }
                else
                {
                    // In overwrite mode _countActual stays at capacity and only _countTotal grows;
                    // _overWriteIndex points at the oldest message, which is replaced next.
                    if (_overWriteSpool)
                    {
                        // The index wraps lazily: after the last slot is written it equals
                        // capacity, and the next overwrite resets it to 0.
                        if (_overWriteIndex >= _bufferSize)
                            _overWriteIndex = 0;
                        _messageBuffer[_overWriteIndex] = message;
                        _overWriteIndex += 1;
                        _countTotal += 1;
                        Singleton<HsmsLogMamager>.Instance.Info(
                           $"The message with Stream: {message.Header.Stream}, Function: {message.Header.Function}, SystemByte: {message.Header.TransactionId} is enqueued." +
                           $"Current Qeueue count: {_overWriteIndex}.");
                    }
                    else
                    {
                        // Without overwrite, a full ring rejects messages until Dequeue frees
                        // space.
                        Singleton<HsmsLogMamager>.Instance.Error("We are going to drop a message due to the spooling buffer is full.");
                        return false;
                    }

                    return true;
                }
            }
        }


        /// <summary>
        /// Spooling中的(Stream,Function)检查
        /// </summary>
        private bool CheckStreamFunction(SecsMessage messageObj)
        {
            // Stream 1 messages, replies with even functions and non-data messages are rejected
            // before the definitions are consulted.
            if (messageObj.Header.Stream == 1)
            {

                Singleton<HsmsLogMamager>.Instance.Error($"The message with Streams {messageObj.Header.Stream}, Function:{messageObj.Header.Function} belongs to SECS-II so we cannot spooling the message.");
                return false;
            }
            if (messageObj.Header.Function % 2 == 0)
            {

                Singleton<HsmsLogMamager>.Instance.Error($"The message with Streams {messageObj.Header.Stream}, Function:{messageObj.Header.Function} is a SecsReply message." +
                                                        "So, we cannot spooling the message[");
                return false;
            }
            if (messageObj.Header.SType != SecsGem.Core.EnumData.SType.Data_Type_Message)
            {

                Singleton<HsmsLogMamager>.Instance.Error("The stype of the message with is not SDT so we cannot spooling the message.");
                return false;
            }
            // Only the stream-level name is matched against the list, so S6F11 is accepted when
            // the list is empty or contains S6.
            string uniqueName = $"S{messageObj.Header.Stream}";
            string uniqueFunctionName = $"S{messageObj.Header.Stream}F{messageObj.Header.Function}";
            
            EquipmentVariables equipmentVariables = SecsGemDataUtil.GetEquipmentVariables(_name);
            if (equipmentVariables == null)
            {
                Singleton<HsmsLogMamager>.Instance.Error($"The message with Streams {messageObj.Header.Stream}, Function:{messageObj.Header.Function}"+
                                                        $" is not in the defined of Spooling so we cannot spooling the message." + 
                                                        $"Because the equipment is null.");
                return false;
            }
            // An empty definition list allows every stream that passed the checks above.
            if (equipmentVariables != null && equipmentVariables.SpoolingStreamFunctions.Count != 0)
            {
                if (equipmentVariables.SpoolingStreamFunctions.Contains(uniqueName) == false)
                {
                    Singleton<HsmsLogMamager>.Instance.Error($"The message with Streams {messageObj.Header.Stream}, Function:{messageObj.Header.Function}"+
                                                           $" is not in the defined of Spooling so we cannot spooling the message.");
                    return false;
                }
            }

            return true;
        }

        public List<SecsMessage> Dequeue(int countSpoolTransmit)
        {
            int n = 0;
            List<SecsMessage> messageList = new List<SecsMessage>();
            lock (_messageBuffer)
            {
                // 0, or a count of at least the list length, means take everything held.
                if (countSpoolTransmit == 0 || countSpoolTransmit >= _messageBuffer.Count)
                {
                    n = _countActual;
                }
                else
                {
                    n = countSpoolTransmit;
                }

                // When full, the oldest message sits at _overWriteIndex, so the tail from there is
                // read before the head. Example used below: capacity 5, index 2, list F,G,C,D,E,
                // where C is oldest.
                if (_loadState == SpoolingLoadState.Full)
                {
                    // Number of messages from the oldest one to the end of the list; when the
                    // index equals capacity after a full wrap, this is 0 and everything comes from
                    // the front.
                    int secondPart = _countActual - _overWriteIndex;    // Queue 가장 뒤쪽
                    int firstPart = 0;    // Queue 가장 앞쪽 0에서 시작

                    // With the example, Dequeue(4) gives secondPart 3 and firstPart 1. It takes
                    // C,D,E, leaving F,G, then takes F, leaving only G.
                    if (secondPart < n)
                    {
                        firstPart = n - secondPart; 

                        messageList.AddRange(_messageBuffer.GetRange(_overWriteIndex, secondPart));
                        _messageBuffer.RemoveRange(_overWriteIndex, secondPart);

                        messageList.AddRange(_messageBuffer.GetRange(0, firstPart));
                        _messageBuffer.RemoveRange(0, firstPart);
                        _countActual = _messageBuffer.Count;
                    }
                    else
                    {
                        // With the example, Dequeue(2) takes C,D and leaves F,G,E before the
                        // rotation below.
                        messageList.AddRange(_messageBuffer.GetRange(_overWriteIndex, n));
                        _messageBuffer.RemoveRange(_overWriteIndex, n);
                        _countActual = _messageBuffer.Count;

                        // Moves the newer head messages behind the remaining older ones, so F,G,E
                        // becomes E,F,G, back in oldest-first order.
                        List<SecsMessage> movingMessageList = _messageBuffer.GetRange(0, _overWriteIndex);
                        _messageBuffer.RemoveRange(0, _overWriteIndex);
                        _messageBuffer.AddRange(movingMessageList);
                    }
                    // The Full state is cleared in both modes; in reject mode the index stayed 0,
                    // so the branch above simply took from the front.
                    _overWriteIndex = 0;
                    _loadState = SpoolingLoadState.NotFull;
                }
                else
                {
                    // Not full: plain first-in, first-out from the front.
                    messageList.AddRange(_messageBuffer.GetRange(0, n));
                    _messageBuffer.RemoveRange(0, n);
                    _countActual = _messageBuffer.Count;
                }
            }

            return messageList;

        }
    }
}
