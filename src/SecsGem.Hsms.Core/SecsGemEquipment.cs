/*
 * Hosts the equipment side of an HSMS link. Init loads variable definitions from an XML file into
 * a shared store keyed by the module name, registers named operations, creates the network server
 * and wires its events, then prepares spooling under the same name. Start opens the server. The
 * public setters and notify methods look variables, alarms and events up by name in that store
 * before handing them to the server. Server state changes are re-raised to subscribers and also
 * drive spooling activation and the sender's disconnect state. Init has to finish successfully
 * before Start or any server-backed call, because the server is only created there.
 */
using System;
using System.Collections.Generic;
using Aitex.Core.Util;
using SecsGem.Core;
using SecsGem.Core.DelegateEvent;
using SecsGem.Core.Encoder;
using SecsGem.Core.Model;
using SecsGem.Core.Operation;
using SecsGem.Core.Utility;
using SecsGem.Core.Variables;
using SecsGem.Hsms.Core.Spooling;

namespace SecsGem.Hsms.Core
{
    public class SecsGemEquipment
    {
        /// <summary>
        /// Path of the XML definitions file; nothing is read from it until Init runs.
        /// </summary>
        private readonly string _equipmentXmlPath;

        private NetServer _server;

        public bool IsRunning { get; set; } = false;

        public event EventHandler<CommunicationState> OnCommunicationStateChanged;

        public event MessageTriggerEventHander OnMessageTriggerEvent;

        public event EventHandler<string> OnDisConnection;

        public event EventHandler<string> OnConnection;

        /// <summary>
        /// Key into the SecsGemDataUtil store, the operation names and the spooling manager; Init
        /// replaces this default with the module name it is given.
        /// </summary>
        private string _name = ModuleName.HsmsServer.ToString();

        private ushort _systemBytes = 0;

        /// <summary>
        /// Previous communication state, compared in CommunicationStateChanged to detect a
        /// Connecting to Selected transition.
        /// </summary>
        private CommunicationState _oldState;

        public SecsGemEquipment(string xmlPath)
        {
            _equipmentXmlPath = xmlPath;
        }

        public void Init(string moduleName)
        {
            _name = moduleName;
            // An empty data set is registered under the module name first and then filled from the
            // XML; every Init* call below and every later lookup goes through that same name.
            SecsGemData data = new SecsGemData();
            SecsGemDataUtil.Init(_name, data);
            data.EquipmentVariables = EquipmentVariableUtil.LoadEquipmentVariables(_equipmentXmlPath);
            // The log takes the system name from the XML when loading worked, otherwise the module
            // name, so the error below can still be logged.
            Singleton<HsmsLogMamager>.Instance.Initialize(data.EquipmentVariables != null
                ? data.EquipmentVariables.SystemInfo.Name
                : moduleName);
            // On a load failure nothing below runs: no operations, no server and no spooling, so
            // Start and the notify methods have no server to use afterwards.
            if (data.EquipmentVariables == null)
            {
                Singleton<HsmsLogMamager>.Instance.Error("load hsms xml variable file error");
                return;
            }

            // Each definition list is registered one item at a time under the module name, in the
            // order shown here.
            foreach (var dataVariable in data.EquipmentVariables.DataVariables)
            {
                SecsGemDataUtil.InitDataVariable(_name, dataVariable);
            }

            foreach (var statusVariable in data.EquipmentVariables.StatusVariables)
            {
                SecsGemDataUtil.InitStatusVariable(_name, statusVariable);
            }

            foreach (var equipmentConstant in data.EquipmentVariables.EquipmentConstants)
            {
                SecsGemDataUtil.InitEquipmentConstant(_name, equipmentConstant);
            }

            foreach (var alarm in data.EquipmentVariables.AlarmVariables)
            {
                SecsGemDataUtil.InitAlarm(_name, alarm);
            }

            foreach (var report in data.EquipmentVariables.Reports)
            {
                SecsGemDataUtil.InitReport(_name, report);
            }

            foreach (var collectionEvent in data.EquipmentVariables.CollectionEvents)
            {
                SecsGemDataUtil.InitCollectionEvent(_name, collectionEvent);
            }

            // Operations are subscribed before the server exists; the server's events are then
            // relayed through the private handlers below to this class's public events.
            InitializeOperation();
            _server = new NetServer(_name);
            _server.OnCommunicationStateChanged += CommunicationStateChanged;
            _server.OnMessageTriggerEvent += MessageTriggerEvent;
            _server.OnConnectioned += SetConnected;
            _server.OnDisConnectioned += SetDisConnection;

            // Spooling
            Singleton<SpoolingManager>.Instance.Initialiize(_name);
        }

        private void SetConnected(object sender, string remoteIp)
        {
            OnConnection?.Invoke(sender,remoteIp);
        }

        private void SetDisConnection(object sender, string remoteIp)
        {
            OnDisConnection?.Invoke(sender, remoteIp);
        }


        public void InitializeOperation()
        {
            // Other modules trigger these by name, so for a module named X the operations are
            // X_OP_SEND_DATA and X_OP_DIS_SPOOLING.
            InnerOperation.Subscribe(_name + "_OP_SEND_DATA", this.SendDataOperation);
            InnerOperation.Subscribe(_name + "_OP_DIS_SPOOLING", this.DisableSpoolingOperation);
        }

        private bool SendDataOperation(string operationName, object[] objects)
        {
            // Only a SecsMessage in the first argument is queued on the global sender; anything
            // else is ignored, and the operation reports success either way.
            if (objects != null &&objects[0] is SecsMessage)
            {
                GlobalData.NetSender.AddIntoDataMessageQueue((SecsMessage)objects[0]);
            }

            return true;
        }

        private bool DisableSpoolingOperation(string operationName, object[] objects)
        {
            Singleton<SpoolingManager>.Instance.DisableSpooling();
            return true;
        }

        private bool MessageTriggerEvent(SecsMessage secsMessage)
        {
            // The subscriber's answer is passed back to the server; with no subscriber the result
            // is false.
            if (OnMessageTriggerEvent != null)
            {
                return OnMessageTriggerEvent(secsMessage);
            }

            return false;
        }

        public void Start(NetOptions netOptions, ushort deviceId)
        {
            // The device id is stored globally on every call, even when the server is already
            // running and is therefore not restarted.
            GlobalData.DeviceId = deviceId;
            // IsRunning blocks a second start; Stop or a NotConnected report clears it, after
            // which Start opens the server again.
            if (IsRunning == false)
            {
                IsRunning = true;
                MessageEncoder innserCoding = new SecsMessageEncoder();
                _server.Start(netOptions, innserCoding, deviceId);
            }
        }

        public void Stop()
        {
            if (_server != null)
            {
                _server.Stop();
            }

            IsRunning = false;
        }

        private void CommunicationStateChanged(object sender, CommunicationState networkingState)
        {
            // Subscribers are notified before the bookkeeping below, so _oldState still holds the
            // previous state while they run.
            OnCommunicationStateChanged?.Invoke(sender, networkingState);


            if (networkingState == CommunicationState.NotConnected)
            {
                IsRunning = false;
            }
            if (networkingState == CommunicationState.Selected)
            {
                // Spooling is activated only on a Connecting to Selected transition. For example,
                // NotConnected, then Connecting, then Selected activates it, but a Selected
                // arriving from any other state does not. SetActive itself does nothing while
                // spooling is disabled.
                if (_oldState == CommunicationState.Connecting)
                {
                    Singleton<SpoolingManager>.Instance.SetActive();
                }

                if (GlobalData.NetSender != null)
                {
                    GlobalData.NetSender.UpdateDisConnectState();
                }
            }

            // Recorded after every notification, including states that trigger nothing here.
            _oldState = networkingState;
        }

        public void SetStatusVariableValue(string name, object value)
        {
            // Unknown names are ignored silently; a null value becomes an empty item of the
            // variable's declared type instead of being converted.
            StatusVariable itemVariable = SecsGemDataUtil.GetStatusVariableByName(_name, name);
            if (itemVariable != null)
            {
                if (value != null)
                {
                    itemVariable.Value = ItemUtil.GetItem(itemVariable.ValueType, value);
                }
                else
                {
                    itemVariable.Value = ItemUtil.GetEmptyItem(itemVariable.ValueType);
                }
            }
        }

        public void SetDataVariableValue(string name, object value)
        {
            DataVariable itemVariable = SecsGemDataUtil.GetDataVariableByName(_name, name);
            if (itemVariable != null)
            {
                // Unlike status variables, a null value is passed straight to the conversion.
                itemVariable.Value = ItemUtil.GetItem(itemVariable.ValueType, value);
            }
        }

        public void InitEquipmentConstantValue(string name, object value, string defaultValue, string max, string min)
        {
            EquipmentConstant itemVariable = SecsGemDataUtil.GetEquipmentConstantByName(_name, name);
            if (itemVariable != null)
            {
                // Limits and default are stored as strings for every type. The value is set only
                // for non-BOOL constants, so a BOOL constant keeps whatever value it already had.
                itemVariable.Max = max;
                itemVariable.Min = min;
                itemVariable.DefaultValue = defaultValue;
                if (itemVariable.ValueType!=SecsGem.Core.EnumData.ItemType.BOOL)
                {
                    // The value goes through its string form, and the item is built from that
                    // string.
                    itemVariable.Value = value.ToString();
                    itemVariable.ItemValue = ItemUtil.GetItem(itemVariable.ValueType, itemVariable.Value);
                    Singleton<HsmsLogMamager>.Instance.Info($"equipment constant {name} is initialized to {value}," );
                }
            }
        }

        public void SetEquipmentConstantValue(string name, object value)
        {
            EquipmentConstant itemVariable = SecsGemDataUtil.GetEquipmentConstantByName(_name, name);
            if (itemVariable != null)
            {
                itemVariable.Value = value.ToString();
                // The string form is stored, but the item is built from the original object,
                // unlike InitEquipmentConstantValue.
                itemVariable.ItemValue = ItemUtil.GetItem(itemVariable.ValueType, value);
                Singleton<HsmsLogMamager>.Instance.Info($"{name} is updated to {value}");
            }
        }

        public void NotifyAlarm(string alarm)
        {
            // Names with no defined alarm are dropped without a log entry; known ones are logged
            // and passed to the server.
            AlarmVariable itemVariable = SecsGemDataUtil.GetAlarmVariableByName(_name, alarm);
            if (itemVariable != null)
            {
                Singleton<HsmsLogMamager>.Instance.Info("notify alarm: " + alarm + ".");
                _server.NotifyAlarmSet(itemVariable);
            }
        }

        public void ResumeAlarm(string alarm)
        {
            AlarmVariable itemVariable = SecsGemDataUtil.GetAlarmVariableByName(_name, alarm);
            if (itemVariable != null)
            {
                Singleton<HsmsLogMamager>.Instance.Info("notify resume alarm: " + alarm + ".");
                _server.NotifyAlarmClear(itemVariable);
            }
        }

        public void NotifyEvent(string eventName, Dictionary<string, string> dvid,Dictionary<string, object> objDvid)
        {
            CollectionEvent evt = SecsGemDataUtil.GetCollectionEventByName(_name, eventName);
            if (evt != null)
            {
                Singleton<HsmsLogMamager>.Instance.Info("notify event: " + eventName + ".");
                // Only the event name is checked here; both dictionaries go to the server
                // unchanged.
                _server.NotifyEvent(evt, dvid, objDvid);
            }
        }

        public void SendMessage(SecsMessage secsMessage)
        {
            _server.SendMessage(secsMessage);
        }

        public void Online()
        {
            // Builds S1F1 as a data message with _systemBytes and sends it through the server like
            // any other outgoing message.
            SecsMessage secsMessage = SecsSendMessageFactory.CreateS1F1Message(_systemBytes, SecsGem.Core.EnumData.HeaderType.SDT, 0, 0, 0);
            _server.SendMessage(secsMessage);
        }

        public void EnableSpooling()
        {
            Singleton<SpoolingManager>.Instance.EnableSpooling();
        }

        public void DisableSpooling()
        {
            // Besides clearing the flag, this discards all spooled messages and resets the
            // spooling times and the total count.
            Singleton<SpoolingManager>.Instance.DisableSpooling();
        }
    }
}
