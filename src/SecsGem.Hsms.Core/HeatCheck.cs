/*
 * Watches link idleness: the constructor starts a background loop that checks, about every 300 ms,
 * how long it has been since the last UpdateActiveTime call. Once idle for the interval, it raises
 * OnHeartMessageEvent with a new link-test message on every pass. Past three intervals, it raises
 * OnDisConnection and the loop ends. Callers should call UpdateActiveTime on traffic; Dispose
 * stops the loop.
 */
using SecsGem.Core;
using SecsGem.Core.DelegateEvent;
using SecsGem.Core.FunctionSlot.SystemFunc;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SecsGem.Hsms.Core
{
    public class HeatCheck
    {
        public event MessageEventHander OnHeartMessageEvent;

        public event EventHandler<string> OnDisConnection;

        private DateTime _ActiveTime = DateTime.Now;

        /// <summary>
        /// Compared with TotalMilliseconds, so the interval is in milliseconds.
        /// </summary>
        private int _HeartInterval = 10;

        private bool _IsActive = false;

        public HeatCheck(int heartInterval)
        {
            _IsActive = true;
            _HeartInterval = heartInterval;
            Task.Run(() => Run());
        }

        public void UpdateActiveTime()
        {
            _ActiveTime = DateTime.Now;
        }

        private void Run()
        {
            while(_IsActive)
            {
                var time = DateTime.Now.Subtract(_ActiveTime).TotalMilliseconds;
                // With an interval of 5000, idle 6000 ms sends a link test, while idle 15001 ms
                // disconnects.
                if (time > _HeartInterval * 3)
                {
                    Disconnection();
                    return;
                }
                else if (time >= _HeartInterval)
                { 
                    var linkMsg = SecsSendMessageFactory.CreateLinkTestMessage();
                    NotifyHeartMessage(linkMsg);
                }
                Thread.Sleep(300);
            }
        }

        private void NotifyHeartMessage(SecsMessage msg)
        {
            if (OnHeartMessageEvent != null)
            {
                OnHeartMessageEvent(msg.Header.TransactionId, msg);
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            _IsActive = false;
        }

        public void Disconnection()
        {
            if (OnDisConnection != null)
            {
                OnDisConnection(this, "");
            }
        }
    }
}
