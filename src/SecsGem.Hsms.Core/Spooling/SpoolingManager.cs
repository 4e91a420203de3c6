/*
 * Keeps spooling state for one module: whether spooling is enabled (saved in system config),
 * whether it is currently active, and a SpoolingRing that holds messages queued while active.
 * Initialiize must run first; it builds the ring from config, publishes counters, state and times
 * to the data center, and registers the activated and deactivated events. Enqueue stores messages
 * only while spooling is enabled and active. StartTransmit drains the ring on a background task
 * that hands messages one at a time to the global net sender. The task stops when the ring is
 * empty, when a batch limit is reached, when spooling is disabled, or when spooling becomes active
 * again.
 */
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using SecsGem.Core;
using SecsGem.Core.Utility;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SecsRSDA = SecsGem.Core.SecsEnumData.SecsRSDA;

namespace SecsGem.Hsms.Core.Spooling
{
    public class SpoolingManager
    {
        /// <summary>
        /// Event names raised by SetActive and SetInActive and registered in SubscribeEvent.
        /// </summary>
        private const string GlobalSpoolingActivated   = "SpoolingActivated";   
        private const string GlobalSpoolingDeactivated = "SpoolingDeactivated"; 
        /// <summary>
        /// Batch limit read from FA.SpoolingStreamFunctionMaxCount; 0 means no limit, and a nonzero
        /// value makes each StartTransmit send at most that many messages.
        /// </summary>
        private int _spoolSteamFunctionMaxCount = 0;
        SpoolingState _state;
        bool _spoolEnable;
        /// <summary>
        /// A default DateTime, whose year is 1, marks a time as unset; the data center shows it as
        /// an empty string.
        /// </summary>
        DateTime _spoolingActivatedTime;
        DateTime _spoolingDeactivatedTime;
        SpoolingRing _spoolingRing;

        private string _ModuleName = "";
        public SpoolingState State
        {
            get { return _state; }
        }

        public bool IsEnabled
        {
            get { return _spoolEnable; }
        }

        public void Initialiize(string moduleName)
        {
            _ModuleName = moduleName;
            bool isOverWriteSpool = false;
            if (SC.ContainsItem("FA.SpoolingCapability"))
            {
                string spoolingCapability = SC.GetStringValue("FA.SpoolingCapability");
                // Overwrite mode is chosen only by the exact string OverWrite; any other value or
                // a missing item gives a ring that rejects messages when full.
                if (spoolingCapability == "OverWrite")
                {
                    isOverWriteSpool = true;
                }
            }
            _spoolingRing = new SpoolingRing(isOverWriteSpool,moduleName);
            _spoolingRing.OnQueueFull += (ob,str)=>
            {
                // A full ring stamps the deactivated time but leaves the spooling state unchanged.
                _spoolingDeactivatedTime = DateTime.Now;
            };
            SubscribeDataCenter();
            SubscribeEvent();
        }

        private void SubscribeDataCenter()
        {
            DATA.Subscribe($"{_ModuleName}.SpoolCountActual", () =>_spoolingRing.CountActual.ToString());
            DATA.Subscribe($"{_ModuleName}.SpoolCountTotal", () => _spoolingRing.CountTotal.ToString());
            DATA.Subscribe($"{_ModuleName}.SpoolingState", () => _state.ToString());
            // Year 1 means the field was reset with new DateTime(), so after DisableSpooling, for
            // example, both times read as empty strings.
            DATA.Subscribe($"{_ModuleName}.SpoolingActivatedTime", () => _spoolingActivatedTime.Year != 0001 ? _spoolingActivatedTime.ToString("yyyy-MM-dd HH:mm:ss") : "");
            DATA.Subscribe($"{_ModuleName}.SpoolingDeactivatedTime", () => _spoolingDeactivatedTime.Year != 0001 ? _spoolingDeactivatedTime.ToString("yyyy-MM-dd HH:mm:ss") : "");
            // The enable flag is read back from the same config item that EnableSpooling and
            // DisableSpooling write.
            if (SC.ContainsItem($"{_ModuleName}.SpoolingEnable"))
            {
                _spoolEnable = SC.GetValue<bool>($"{_ModuleName}.SpoolingEnable");
            }

            if (SC.ContainsItem("FA.SpoolingStreamFunctionMaxCount"))
            {
                _spoolSteamFunctionMaxCount = SC.GetValue<int>("FA.SpoolingStreamFunctionMaxCount");
            }

            // Published as a bool, unlike the string-valued items above.
            DATA.Subscribe($"{_ModuleName}.GetSpoolingStreamFunctionCountEnable", () => _spoolEnable);
        }

        private void SubscribeEvent()
        {
            EV.Subscribe(new EventItem(GlobalData.EQP_EVENT_REPORT_ID, GlobalSpoolingActivated, "Spooling start"));
            EV.Subscribe(new EventItem(GlobalData.EQP_EVENT_REPORT_ID, GlobalSpoolingDeactivated, "Spooling has be stoped"));
        }

        public void EnableSpooling()
        {
            _spoolEnable = true;
            SC.SetItemValue($"{_ModuleName}.SpoolingEnable", _spoolEnable);
        }

        public void DisableSpooling()
        {
            _spoolEnable = false;
            // Dequeue(0) removes every spooled message and the result is thrown away, so disabling
            // loses anything not yet sent. A running SpoolToHost loop also exits, because it
            // checks this flag.
            _spoolingRing.Dequeue(0);
            _spoolingActivatedTime = new DateTime();
            _spoolingDeactivatedTime = new DateTime();
            _spoolingRing.CountTotal = 0;
            SC.SetItemValue($"{_ModuleName}.SpoolingEnable", _spoolEnable);
        }

        public void Enqueue(SecsMessage message)
        {
            // Messages offered while spooling is disabled or inactive are dropped without a log
            // entry; the ring applies its own checks after this one.
            if (_spoolEnable && _state == SpoolingState.Active)
            {
                _spoolingRing.Enque(message);
            }
        }


        public void SetActive()
        {
            // While disabled, neither the Active state nor the activated event is set.
            if (_spoolEnable)
            {
                _spoolingActivatedTime = DateTime.Now;
                _spoolingDeactivatedTime = new DateTime();
                _state = SpoolingState.Active;
                EV.Notify(GlobalSpoolingActivated);
            }
        }


        public void SetInActive()
        {
            // Runs regardless of the enable flag and leaves the deactivated time as it was.
            _spoolingActivatedTime = new DateTime();
            _state = SpoolingState.InActive;
            EV.Notify(GlobalSpoolingDeactivated);
        }

        public void Purge()
        {
            // Unlike DisableSpooling, this leaves the total count, the times and the enable flag
            // untouched.
            _spoolingRing.Dequeue(0);
        }

        private bool _spoolingInProcess = false;  // 指令发送线程已经运行

        public SecsRSDA StartTransmit()
        {
            // Returns AlreadyActive while a transmit task is running and NotDefined when the ring
            // is empty. Otherwise it starts the task and returns Acknowledge at once, without
            // waiting for any sending.
            if (_spoolingInProcess)
                return SecsRSDA.AlreadyActive;

            if (_spoolingRing.CountActual == 0)
                return SecsRSDA.NotDefined;

            Task.Run(new Action(SpoolToHost));
            return SecsRSDA.Acknowledge;
        }

        private void SpoolToHost()
        {
            // sackList holds the current batch taken from the ring, message is the last one handed
            // to the sender, and the flag records that a batch has already been taken.
            List<SecsMessage> sackList = null;
            SecsMessage message = null;
            bool isGetSpoolingStreamFunctionCountEnable = false;
            _spoolingInProcess = true;
            while (_spoolEnable)
            {
                // Becoming Active stops transmission. The unsent rest of the batch goes back into
                // the ring through Enque, with its usual checks, but the message already handed
                // over is not put back.
                if (_state == SpoolingState.Active)
                {
                    if (sackList != null && sackList.Count != 0)
                    {
                        foreach (var item in sackList)
                        {
                            _spoolingRing.Enque(item);
                        }
                    }
                    break;
                }
               
                int countActual = _spoolingRing.CountActual;
                // Stops once both the ring and the current batch are empty.
                if (countActual == 0 && (sackList == null || sackList.Count == 0))
                {
                    break;
                }
                if (sackList == null || sackList.Count == 0)
                {
                    // With a batch limit, only one batch is taken per StartTransmit; for example,
                    // a limit of 5 with 12 spooled messages sends 5 and leaves 7 for the next
                    // call. With limit 0 the branch below runs each time, and Dequeue(0) takes
                    // everything left.
                    if (_spoolSteamFunctionMaxCount != 0 & isGetSpoolingStreamFunctionCountEnable)
                    {
                        break;
                    }
                    else if (isGetSpoolingStreamFunctionCountEnable == false && _spoolSteamFunctionMaxCount != 0 || _spoolSteamFunctionMaxCount == 0)
                    {
                        sackList = _spoolingRing.Dequeue(_spoolSteamFunctionMaxCount);

                        if (sackList.Count == 0)
                        {
                            break;
                        }

                        isGetSpoolingStreamFunctionCountEnable = true;

                        // The first message of a new batch is sent at once; the rest wait in
                        // sackList.
                        message = sackList[0];
                        sackList.RemoveAt(0);
                        GlobalData.NetSender.AddIntoDataMessageQueue(message);

                    }
                }
                else
                {
                    if (message == null && sackList.Count != 0)
                    {
                        message = sackList[0];
                        sackList.RemoveAt(0);
                        GlobalData.NetSender.AddIntoDataMessageQueue(message);
                    }
                    else if (message != null)
                    {
                        // The next message is handed over only after the sender no longer holds
                        // the previous one, so one spooled message at a time sits in its queue,
                        // polled every 10 ms.
                        if (GlobalData.NetSender.CheckMessageIsInQueue(message) == false)
                        {
                            message = sackList[0];
                            sackList.RemoveAt(0);
                            GlobalData.NetSender.AddIntoDataMessageQueue(message);
                        }
                    }
                }

                Thread.Sleep(10);
            }

            // Cleared after the loop ends, letting StartTransmit start a new run.
            _spoolingInProcess = false;
        }
    }
}
