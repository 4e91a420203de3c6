/*
 * Reads HSMS frames from a PipeReader and turns each one into a SecsMessage. A frame is a 4-byte
 * big-endian length, a 10-byte header, then length minus 10 body bytes. StartAsync runs a single
 * loop that keeps one ReadOnlySequence of unparsed bytes. It refills that sequence through
 * ReadToBuffer and ReadStreamBufferAsync only when the next field is not fully present. Decoded
 * messages leave through events: primary data messages are validated in MsgOutPutFactory, replies
 * go to OnReplyMessageEventHandler, and select and linktest requests are answered at once. A bad
 * length, an undecodable body or a read failure raises OnDisConnection and ends the loop.
 */
namespace SecsGem.Hsms.Core
{
    using System;
    using System.Buffers;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Pipelines;
    using System.Threading;
    using System.Threading.Tasks;
    using Aitex.Core.Util;
    using SecsGem.Core;
    using SecsGem.Core.Hsms;
    using SecsGem.Core.Validator;
    using DelegateEvent = SecsGem.Core.DelegateEvent;
    using EnumData = SecsGem.Core.EnumData;
    /// <summary>
    /// Keeps no parsing state in fields; the only cursor is the local buffer inside StartAsync, so
    /// the PipeReader should be read by that loop alone, which pairs every read with an AdvanceTo.
    /// </summary>
    public  class PipeDecoder
    {
        /// <summary>
        /// a message length above this closes the connection, as one below 10 (the header) does
        /// </summary>
        private const uint MaxMessageLength = 16 * 1024 * 1024;

        /// <summary>
        /// The frame source; TryRead, ReadAsync and AdvanceTo are called on it only from StartAsync
        /// and the read helpers it calls.
        /// </summary>
        private readonly PipeReader _input;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly PipeWriter _output;
      
        /// <summary>
        /// Hands out the writer given to the constructor; decoding itself only reads from _input.
        /// </summary>
        public PipeWriter Input => _output;

        /// <summary>
        /// Backing field of OnSendResponse; within this class it is raised only by
        /// OnSelectRspEventHandler.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private EventHandler<SecsMessage> OnSendResponseEventHandler;
     
        public event EventHandler<SecsMessage> OnSendResponse
        {
            // Subscribes without a lock: build the combined delegate from a snapshot, then publish
            // it only if the field still holds that snapshot.
            add
            {
                EventHandler<SecsMessage> orginalHandler;
                EventHandler<SecsMessage> currentHandler = this.OnSendResponseEventHandler;
                do
                {
                    orginalHandler = currentHandler;
                    EventHandler<SecsMessage> newHandler = (EventHandler<SecsMessage>)Delegate.Combine(orginalHandler, value);
                    // CompareExchange writes newHandler only when the field still equals
                    // orginalHandler and returns the value it found; if another thread changed the
                    // field meanwhile, the loop repeats with that fresh value.
                    currentHandler = System.Threading.Interlocked.CompareExchange(ref this.OnSendResponseEventHandler, newHandler, orginalHandler);
                }
                while ((object)currentHandler != (object)orginalHandler);
            }
            remove
            {

                EventHandler<SecsMessage> orginalHandler;
                EventHandler<SecsMessage> currentHandler = this.OnSendResponseEventHandler;
                do
                {
                    orginalHandler = currentHandler;
                    // Delegate.Remove leaves the list unchanged when value is not subscribed and
                    // yields null when the last handler is removed, and both results are published
                    // the same way.
                    EventHandler<SecsMessage> newHandler = (EventHandler<SecsMessage>)Delegate.Remove(orginalHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange(ref this.OnSendResponseEventHandler, newHandler, orginalHandler);
                }
                while ((object)currentHandler != (object)orginalHandler);
            }
        }

        /// <summary>
        /// Only stores the reader and writer; nothing is read until StartAsync is called.
        /// </summary>
        public PipeDecoder(PipeReader reader, PipeWriter input, CancellationToken cancellationToken)
        {
            _input = reader;
            _output = input;
        }

        /// <summary>
        /// The returned task finishes only when the loop breaks, that is after a disconnection has
        /// been raised. A cancelled ReadAsync throws OperationCanceledException, which the catch
        /// blocks also turn into a disconnection.
        /// </summary>
        public Task StartAsync(CancellationToken cancellation)
        {
            async Task awaitableTask()
            {
                // The length and header arrays are reused for every frame; only the body gets a
                // new array per message.
                byte[] msgLengthBuffer = new byte[4];
                byte[] headBuffer = new byte[10];
                ReadOnlySequence<byte> buffer = new ReadOnlySequence<byte>();
                try
                {
                    // The first read needs at least the 4 length bytes. No AdvanceTo is needed
                    // beforehand because nothing has been read from the pipe yet.
                    buffer = await ReadStreamBufferAsync(_input, 4, cancellation).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Singleton<HsmsLogMamager>.Instance.Error("Decode Message LengthDefine 10 ex", ex);
                    OnDisConnectionEventHandler();
                    return;
                }
                while (true)
                {
                    try
                    {
                        // A true result means TryRead could not supply 4 bytes, so the loop awaits
                        // a full read; a false result means buffer already holds them or was
                        // refilled synchronously.
                        if (ReadToBuffer(_input, ref buffer, 4))
                        {
                            buffer = await ReadStreamBufferAsync(_input, 4, cancellation).ConfigureAwait(false);
                        }
                        ReadOnlySequence<byte> headerSliceer = buffer.Slice(buffer.Start, 4);
                        headerSliceer.CopyTo(msgLengthBuffer);
                      
                        // Worked example: the bytes 00 00 00 1E give 30, which is a 10-byte header
                        // plus a 20-byte body.
                        uint curLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(msgLengthBuffer);
                        // Slicing moves the local cursor only; the pipe learns these bytes are
                        // consumed at the next AdvanceTo(buffer.Start) in ReadToBuffer.
                        buffer = buffer.Slice(headerSliceer.End);
                        Singleton<HsmsLogMamager>.Instance.WriteReceivedBuffer("Orig: Length ", msgLengthBuffer);
                        // The range also keeps later (int)(curLength - 10) casts in range, with a
                        // maximum of 16,777,216 - 10 = 16,777,206.
                        if (curLength < 10 || curLength > MaxMessageLength)
                        {
                            OnDisConnectionEventHandler();
                            break;
                        }
                     
                        if (ReadToBuffer(_input, ref buffer, 10))
                        {
                            
                            buffer = await ReadStreamBufferAsync(_input, 10, cancellation).ConfigureAwait(false);
                            
                        }
                        var slicer = buffer.Slice(buffer.Start, 10);
                        slicer.CopyTo(headBuffer);
                        SecsHsmsMessageHeader header = null;
                        // Fills header through the ref argument from the 10 copied bytes.
                        Singleton<SecsMessageHeaderDecoder>.Instance.DecodeHsmsHeader(headBuffer, ref header);

                        buffer = buffer.Slice(slicer.End);
                        Singleton<HsmsLogMamager>.Instance.WriteReceivedBuffer("Orig: head ", headBuffer);

                        // A body is fetched only when it exists and the bytes still in buffer fall
                        // short of it.
                        if (curLength > 10 && buffer.Length < curLength - 10)
                        {
                            if (ReadToBuffer(_input, ref buffer, (int)(curLength - 10)))
                            {
                                
                                buffer = await ReadStreamBufferAsync(_input, (int)(curLength - 10), cancellation).ConfigureAwait(false);
                             
                            }
                        }
                        // A length of exactly 10 is a header-only frame, and it is routed by SType
                        // and function.
                        if (curLength == 10)
                        {
                            // A data message with an odd function number is a primary message, so
                            // it goes through validation in MsgOutPutFactory.
                            if (header.SType == EnumData.SType.Data_Type_Message && (header.Function % 2) == 1)
                            {
                                SecsMessage secsMess = new SecsMessage(header, null);
                                MsgOutPutFactory(secsMess);
                            }
                            else if (((int)header.SType % 2) == 0)
                            {
                                // Reached for any other header whose SType value is even; that
                                // header is delivered as a reply keyed by its transaction id.
                                SecsMessage secsMess = new SecsMessage(header, null);
                                OnReplyMessageInfoEventHandler(secsMess);
                            }
                            else if (header.SType == EnumData.SType.Select_Req_SelectTheEntityWithWhichCommunicationIsDesired)
                            {
                                Singleton<HsmsLogMamager>.Instance.Info("Recevie SelectRequestMessage");
                                // A select request is answered with a select response that carries
                                // the same transaction id.
                                OnSelectRspEventHandler(header.TransactionId);
                            }
                            else if (header.SType == EnumData.SType.Linktest_Req_TestTheEntity)
                            {
                                Singleton<HsmsLogMamager>.Instance.Info("Recevie linktestRequestMessage");
                                // A linktest request is answered by queueing a linktest reply with
                                // the same transaction id.
                                OnSendLinktestReply(header.TransactionId);
                            }
                        }
                        else
                        {

                            // After the read above, buffer holds at least the body length, because
                            // AwaitableReadStream returns only once that many bytes are present.
                            if (buffer.Length >= (curLength - 10))
                            {
                                byte[] bodyBuffer = new byte[curLength - 10];
                                ReadOnlySequence<byte> bodySlicer = buffer.Slice(buffer.Start, curLength - 10);
                                bodySlicer.CopyTo(bodyBuffer);
                                Singleton<HsmsLogMamager>.Instance.WriteReceivedBuffer("Orig: body ", bodyBuffer);
                                // ItemDecoder reads from bodyBuffer starting at decodeIndex and
                                // advances it through the ref argument.
                                int decodeIndex = 0;
                                SecsGem.Core.ItemModel.Item item = null;
                                try
                                {
                                     item = ItemDecoder.Decode(bodyBuffer, ref decodeIndex);
                                    // A body that decodes to no item is treated like a broken
                                    // stream.
                                    if (item == null)
                                    {
                                        OnDisConnectionEventHandler();
                                        break;
                                    }
                                  
                                }
                                catch (Exception ex)
                                {

                                    Singleton<HsmsLogMamager>.Instance.Error($"received buffer decode mess to item model received data unrecognized.", ex);
                                    OnDisConnectionEventHandler();
                                    break;
                                }
                                SecsMessage secsMessage = new SecsMessage(header, item);
                                // Moves the cursor past the body, so the next iteration starts at
                                // the following frame's length field.
                                buffer = buffer.Slice(bodySlicer.End);
                               
                                // Only data messages are dispatched; a body frame of any other
                                // SType is consumed and dropped.
                                if (header.SType == EnumData.SType.Data_Type_Message)
                                {
                                    if ((header.Function % 2) == 0)
                                    {
                                        OnReplyMessageInfoEventHandler(secsMessage);
                                    }
                                    else
                                    {
                                        MsgOutPutFactory(secsMessage);
                                    }
                                }
                            }

                        }
                      
                    }
                    catch (Exception ex)
                    {
                        // Also catches EndOfStreamException from AwaitableReadStream when the peer
                        // closes mid-frame, and cancellation from ReadAsync.
                        Singleton<HsmsLogMamager>.Instance.Error("Decode Message Other Exception ex", ex);
                        OnDisConnectionEventHandler();
                        break;
                    }

                }
            }
            return awaitableTask();


        }

        /// <summary>
        /// Returns true when the caller must await ReadStreamBufferAsync: buffer was short and
        /// TryRead did not supply length bytes. When TryRead does succeed, buffer is replaced with
        /// the fresh sequence and false is returned.
        /// </summary>
        private bool ReadToBuffer(PipeReader inputStream, ref ReadOnlySequence<byte> buffer, int length)
        {
            if (buffer.Length < length)
            {
                // Marks everything before the unparsed slice as consumed and leaves the rest
                // unexamined. The next read therefore returns a sequence that starts at the first
                // unparsed byte, and the previous read is closed before a new one begins.
                inputStream.AdvanceTo(buffer.Start);
                return !ReadToBuffer(inputStream, length, ref buffer);
            }
            return false;
        }

        /// <summary>
        /// Tries a synchronous read and returns true only if the data already in the pipe reaches
        /// length; buffer is overwritten whenever TryRead succeeds.
        /// </summary>
        private bool ReadToBuffer(PipeReader inputStream, int length, ref ReadOnlySequence<byte> buffer)
        {
            if (inputStream.TryRead(out var read))
            {
                buffer = read.Buffer;
                if (buffer.Length >= length)
                {
                    return true;
                }

                // Consumes nothing but marks all bytes as examined, so they stay in the pipe and
                // the next ReadAsync waits for new data.
                inputStream.AdvanceTo(buffer.Start, buffer.End);
            }
            return false;
        }

        /// <summary>
        /// When the pipe already holds enough bytes, the result is wrapped without starting the
        /// async method; otherwise AwaitableReadStream takes over.
        /// </summary>
        private ValueTask<ReadOnlySequence<byte>> ReadStreamBufferAsync(PipeReader inputStream, int length, CancellationToken cancellationToken)
        {

            ReadOnlySequence<byte> buffer = ReadOnlySequence<byte>.Empty;
            if (ReadToBuffer(inputStream, length, ref buffer))
            {
                return new ValueTask<ReadOnlySequence<byte>>(buffer);
            }


            return AwaitableReadStream(inputStream, length, cancellationToken);
        }

        /// <summary>
        /// Repeats ReadAsync until the pipe holds at least length bytes. The returned sequence
        /// starts at the pipe's consumed position, so it includes bytes left from earlier frames.
        /// </summary>
        private async ValueTask<ReadOnlySequence<byte>> AwaitableReadStream(PipeReader inputStream, int length, CancellationToken cancellationToken)
        {
            ReadOnlySequence<byte> buffer = ReadOnlySequence<byte>.Empty;
       
            while (true)
            {
                ReadResult read = await inputStream.ReadAsync(cancellationToken).ConfigureAwait(false);
                buffer = read.Buffer;
                if (buffer.Length >= length)
                {
                    break;
                }
                // A completed writer with too few bytes can never finish the frame, so the read
                // fails.
                if (read.IsCompleted)
                {
                    throw new EndOfStreamException("Connection closed before the message was complete");
                }
                // Without marking the whole buffer examined, ReadAsync would return the same short
                // data at once and the loop would spin.
                inputStream.AdvanceTo(buffer.Start, buffer.End);
            }
            return buffer;

        }

        /// <summary>
        /// Backing field of OnDisConnection; it is raised for every stop condition of the read loop
        /// and for exceptions inside MsgOutPutFactory.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private EventHandler<string> OnDisConnectionHandler;

        public event EventHandler<string> OnDisConnection
        {
            add
            {
                EventHandler<string> orginalHandler;
                EventHandler<string> currentHandler = this.OnDisConnectionHandler;
                do
                {
                    orginalHandler = currentHandler;
                    EventHandler<string> newHandler = (EventHandler<string>)Delegate.Combine(orginalHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange(ref this.OnDisConnectionHandler, newHandler, orginalHandler);
                }
                while ((object)currentHandler != (object)orginalHandler);

            }

            remove
            {
                EventHandler<string> orginalHandler;
                EventHandler<string> currentHandler = this.OnDisConnectionHandler;
                do
                {
                    orginalHandler = currentHandler;
                    EventHandler<string> newHandler = (EventHandler<string>)Delegate.Remove(orginalHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange(ref this.OnDisConnectionHandler, newHandler, orginalHandler);
                }
                while ((object)currentHandler != (object)orginalHandler);



            }

        }
        /// <summary>
        /// Raises OnDisConnection with a fixed text and does nothing when no handler is subscribed.
        /// </summary>
        private void OnDisConnectionEventHandler()
        {
            if (this.OnDisConnectionHandler != null)
            {
                OnDisConnectionHandler(this, "Connection brocken explicitly!");
            }
        }

        /// <summary>
        /// Backing field raised with primary messages that passed validation, keyed by transaction
        /// id.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DelegateEvent.MessageEventHander OnAnalyseMessageHandler;

        public event DelegateEvent.MessageEventHander OnAnalyseMessageEventHandler
        {
            add
            {
                DelegateEvent.MessageEventHander orginalHandler;
                DelegateEvent.MessageEventHander currentHandler = this.OnAnalyseMessageHandler;
                do
                {
                    orginalHandler = currentHandler;
                    DelegateEvent.MessageEventHander newHandler = (DelegateEvent.MessageEventHander)Delegate.Combine(orginalHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange(ref this.OnAnalyseMessageHandler, newHandler, orginalHandler);
                }
                while ((object)currentHandler != (object)orginalHandler);
            }
            remove
            {
                DelegateEvent.MessageEventHander orginalHandler;
                DelegateEvent.MessageEventHander currentHandler = this.OnAnalyseMessageHandler;
                do
                {
                    orginalHandler = currentHandler;
                    DelegateEvent.MessageEventHander newHandler = (DelegateEvent.MessageEventHander)Delegate.Remove(orginalHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange(ref this.OnAnalyseMessageHandler, newHandler, orginalHandler);
                }
                while ((object)currentHandler != (object)orginalHandler);
            }
        }

        /// <summary>
        /// Backing field raised by OnSendMessageInfoEventHandler, which this class calls only for
        /// error replies built when validation fails.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DelegateEvent.MessageEventHander OnSendMessageHandler;
        
        public event DelegateEvent.MessageEventHander OnSendMessageEventHandler
        {
            add
            {
                DelegateEvent.MessageEventHander orginalHandler;
                DelegateEvent.MessageEventHander currentHandler = this.OnSendMessageHandler;
                do
                {
                    orginalHandler = currentHandler;
                    DelegateEvent.MessageEventHander newHandler = (DelegateEvent.MessageEventHander)Delegate.Combine(orginalHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange(ref this.OnSendMessageHandler, newHandler, orginalHandler);
                }
                while ((object)currentHandler != (object)orginalHandler);
            }
            remove
            {
                DelegateEvent.MessageEventHander orginalHandler;
                DelegateEvent.MessageEventHander currentHandler = this.OnSendMessageHandler;
                do
                {
                    orginalHandler = currentHandler;
                    DelegateEvent.MessageEventHander newHandler = (DelegateEvent.MessageEventHander)Delegate.Remove(orginalHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange(ref this.OnSendMessageHandler, newHandler, orginalHandler);
                }
                while ((object)currentHandler != (object)orginalHandler);
            }
        }

        /// <summary>
        /// Backing field raised with replies, both header-only ones and data messages with an even
        /// function number.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DelegateEvent.MessageEventHander OnReplyMessageHandler;
        
        public event DelegateEvent.MessageEventHander OnReplyMessageEventHandler
        {
            add
            {
                DelegateEvent.MessageEventHander orginalHandler;
                DelegateEvent.MessageEventHander currentHandler = this.OnReplyMessageHandler;
                do
                {
                    orginalHandler = currentHandler;
                    DelegateEvent.MessageEventHander newHandler = (DelegateEvent.MessageEventHander)Delegate.Combine(orginalHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange(ref this.OnReplyMessageHandler, newHandler, orginalHandler);
                }
                while ((object)currentHandler != (object)orginalHandler);
            }
            remove
            {
                DelegateEvent.MessageEventHander orginalHandler;
                DelegateEvent.MessageEventHander currentHandler = this.OnReplyMessageHandler;
                do
                {
                    orginalHandler = currentHandler;
                    DelegateEvent.MessageEventHander newHandler = (DelegateEvent.MessageEventHander)Delegate.Remove(orginalHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange(ref this.OnReplyMessageHandler, newHandler, orginalHandler);
                }
                while ((object)currentHandler != (object)orginalHandler);
            }
        }

        /// <summary>
        /// Builds a select response for the given transaction id and hands it to OnSendResponse
        /// subscribers instead of writing it here.
        /// </summary>
        private void OnSelectRspEventHandler(int transationId)
        {
            SecsMessage ruleMess = SecsReplyMessageFactory.CreateSelectedReplyMessage(transationId);
            OnSendResponseEventHandler?.Invoke(this, ruleMess);
        }
      

        /// <summary>
        /// Unlike the select case, the linktest reply goes straight onto the data message queue of
        /// GlobalData.NetSender rather than through an event.
        /// </summary>
        private void OnSendLinktestReply(int transationId)
        {
            SecsMessage reply = SecsReplyMessageFactory.CreateLinkTestReplyMessage(transationId);
            GlobalData.NetSender.AddIntoDataMessageQueue(reply);
        }

        /// <summary>
        /// Passes the transaction id separately, so subscribers can match the reply to its request.
        /// </summary>
        private void OnReplyMessageInfoEventHandler(SecsMessage message)
        {
            this.OnReplyMessageHandler?.Invoke(message.Header.TransactionId, message);
        }

        private void OnSendMessageInfoEventHandler(SecsMessage message)
        {
            this.OnSendMessageHandler?.Invoke(message.Header.TransactionId, message);
        }
         
        /// <summary>
        /// Logs the message as SML text, then validates it against GlobalData.DeviceId. A Pass
        /// result raises OnAnalyseMessageEventHandler; any other result sends an error reply built
        /// from the original header.
        /// </summary>
        private void MsgOutPutFactory(SecsMessage message)
        {
            Singleton<HsmsLogMamager>.Instance.WriteHostInfo(SmlSerializationUtil.SerializeItemToString(message));
            try
            {
                SecsMessageValidator messageValidator = ValidatorFactory.CreateValidator(message);
                messageValidator.DeviceId = GlobalData.DeviceId;
                EnumData.ValidateType errorType = messageValidator.Validate(message);
                if (errorType == EnumData.ValidateType.Pass)
                {
                  
                    this.OnAnalyseMessageHandler?.Invoke(message.Header.TransactionId, message);
                }
                else
                {
                   // The error type picks the reply, and the header supplies the addressing of the
                   // rejected message.
                   SecsMessage responseMessage = SecsReplyMessageFactory.CreateErrorMessageReply(errorType, message.Header);
                    OnSendMessageInfoEventHandler(responseMessage);
                }
            }
            catch (Exception ex)
            {

                // The exception is not rethrown, so after the disconnection event the loop in
                // StartAsync keeps reading.
                Singleton<HsmsLogMamager>.Instance.Error(this.GetType().ToString(), ex);
              OnDisConnectionEventHandler();
            }
           
            
           
        }
    }
}
