/*
 * Supporting pieces for the equipment model. ItemUtil turns configured values into items,
 * EquipmentVariableUtil loads the model from XML, and ExternalMessageUtil names the messages left
 * to the application. SecsGemDataUtil is a process-wide store keyed by module name, and Init must
 * run first for each module. After that, the Init* methods fill in each variable's default value
 * and register it under its type name plus its name (or its id, for reports). The getters and
 * SystemFunctions read back the same objects, so a change made through one is seen by the other.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using SecsGem.Core.Enum;
using SecsGem.Core.EnumData;
using SecsGem.Core.ItemModel;
using SecsGem.Core.Model;
using SecsGem.Core.Operation;
using SecsGem.Core.Variables;

namespace SecsGem.Core.Utility
{
    public static class ItemUtil
    {
        /// <summary>
        /// A value, its string or an array of them into an item of that type
        /// </summary>
        public static Item GetItem(ItemType type, object value)
        {
            // An Item is returned unchanged, even when its format differs from type.
            if (value is Item item)
            {
                return item;
            }
            if (type == ItemType.L)
            {
                // A list can't be built from a plain value, so any non-item value gives an empty
                // list.
                return GetEmptyItem(type);
            }
            if (type == ItemType.A)
            {
                return new Item(type, Convert.ToString(value, CultureInfo.InvariantCulture));
            }

            // A single value is treated as a one-element array; a string counts as a single value.
            object[] values = value is Array array ? array.Cast<object>().ToArray() : new[] { value };
            Type elementType = Item.ElementType(type);
            Array result = Array.CreateInstance(elementType, values.Length);
            for (int i = 0; i < values.Length; i++)
            {
                // Each element is converted with invariant culture: (U4, "300") gives U4 [300] and
                // (F4, {"1.5", "2"}) gives F4 [1.5 2]. Text that doesn't parse as the element type
                // throws.
                result.SetValue(Convert.ChangeType(values[i], elementType, CultureInfo.InvariantCulture), i);
            }
            return new Item(type, result);
        }

        public static Item GetEmptyItem(ItemType type)
        {
            if (type == ItemType.L)
            {
                return Item.L();
            }
            // Numeric empties are zero-length arrays, which the encoder writes as a format byte
            // followed by a zero length.
            return new Item(type, type == ItemType.A ? "" : Array.CreateInstance(Item.ElementType(type), 0));
        }
    }

    public static class EquipmentVariableUtil
    {
        /// <summary>
        /// Read the equipment model, null when the file is missing or unreadable
        /// </summary>
        public static EquipmentVariables LoadEquipmentVariables(string path)
        {
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    // Any exception, whether a missing file or malformed XML, becomes null, so the
                    // caller has to check the result.
                    return (EquipmentVariables)new XmlSerializer(typeof(EquipmentVariables)).Deserialize(stream);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public static class ExternalMessageUtil
    {
        /// <summary>
        /// messages only the application can act on: S2F41 host command, S10F3 terminal display
        /// </summary>
        public static bool IsTriggerEventHandle(int stream, int function)
        {
            return (stream == 2 && function == 41) || (stream == 10 && function == 3);
        }
    }

    public static class SecsGemDataUtil
    {
        private class ModuleData
        {
            /// <summary>
            /// The module's data; its EquipmentVariables and ControlState are what the getters
            /// return.
            /// </summary>
            public SecsGemData Data;

            /// <summary>
            /// Keys are the registered type's name, a colon, then the name (e.g.
            /// "StatusVariable:Temp"), so equal names of different kinds don't collide.
            /// </summary>
            public readonly ConcurrentDictionary<string, object> Named = new ConcurrentDictionary<string, object>();
        }

        private static readonly ConcurrentDictionary<string, ModuleData> _modules = new ConcurrentDictionary<string, ModuleData>();

        public static void Init(string moduleName, SecsGemData data)
        {
            // Calling Init again for a module replaces its data and drops every earlier
            // registration.
            _modules[moduleName] = new ModuleData { Data = data };
            // The subscription captures this data object, so RequestOnLine and RequestOffLine
            // change the same ControlState that GetControlState reads.
            InnerOperation.Subscribe(moduleName + OperationDefine.ChangeControlState, (name, args) =>
            {
                data.ControlState = (ControlState)args[0];
                return true;
            });
        }

        public static void InitStatusVariable(string moduleName, StatusVariable variable)
        {
            // A null value becomes an empty item of the variable's type, so replies never carry
            // null for it.
            variable.Value = variable.Value ?? ItemUtil.GetEmptyItem(variable.ValueType);
            Register(moduleName, variable.Name, variable);
        }

        public static void InitDataVariable(string moduleName, DataVariable variable)
        {
            variable.Value = variable.Value ?? ItemUtil.GetEmptyItem(variable.ValueType);
            Register(moduleName, variable.Name, variable);
        }

        public static void InitEquipmentConstant(string moduleName, EquipmentConstant constant)
        {
            // Value falls back to DefaultValue. ItemValue is derived from Value, or is an empty
            // item when both are null.
            constant.Value = constant.Value ?? constant.DefaultValue;
            constant.ItemValue = constant.Value != null
                ? ItemUtil.GetItem(constant.ValueType, constant.Value)
                : ItemUtil.GetEmptyItem(constant.ValueType);
            // Register throws KeyNotFoundException if Init hasn't run for the module. Registering
            // the same name again replaces the earlier object.
            Register(moduleName, constant.Name, constant);
        }

        public static void InitAlarm(string moduleName, AlarmVariable alarm) => Register(moduleName, alarm.Name, alarm);

        /// <summary>
        /// Reports are keyed by their Id text, the same key GetReportById builds.
        /// </summary>
        public static void InitReport(string moduleName, Report report) => Register(moduleName, report.Id.ToString(), report);

        public static void InitCollectionEvent(string moduleName, CollectionEvent collectionEvent) => Register(moduleName, collectionEvent.Name, collectionEvent);

        public static StatusVariable GetStatusVariableByName(string moduleName, string name) => Find<StatusVariable>(moduleName, name);

        public static DataVariable GetDataVariableByName(string moduleName, string name) => Find<DataVariable>(moduleName, name);

        public static EquipmentConstant GetEquipmentConstantByName(string moduleName, string name) => Find<EquipmentConstant>(moduleName, name);

        public static AlarmVariable GetAlarmVariableByName(string moduleName, string name) => Find<AlarmVariable>(moduleName, name);

        public static CollectionEvent GetCollectionEventByName(string moduleName, string name) => Find<CollectionEvent>(moduleName, name);

        public static Report GetReportById(string moduleName, uint id) => Find<Report>(moduleName, id.ToString());

        /// <summary>
        /// Unlike GetEquipmentVariables, this throws for a module that was never initialised.
        /// </summary>
        public static ControlState GetControlState(string moduleName) => _modules[moduleName].Data.ControlState;

        public static EquipmentVariables GetEquipmentVariables(string moduleName)
        {
            return _modules.TryGetValue(moduleName, out ModuleData module) ? module.Data.EquipmentVariables : null;
        }

        /// <summary>
        /// the current value of the status variable, data variable or equipment constant of that id
        /// </summary>
        public static Item GetVariableValue(string moduleName, uint id)
        {
            EquipmentVariables variables = GetEquipmentVariables(moduleName);
            // Status variables are searched first, then data variables, then equipment constants,
            // so the first matching id wins. Returns null when none match; the module must be
            // initialised.
            return variables.StatusVariables.Find(v => v.Id == id)?.Value
                ?? variables.DataVariables.Find(v => v.Id == id)?.Value
                ?? variables.EquipmentConstants.Find(v => v.Id == id)?.ItemValue;
        }

        private static void Register<T>(string moduleName, string key, T value)
        {
            // The key uses the static type T, so an object is found again only by asking for that
            // same type.
            _modules[moduleName].Named[typeof(T).Name + ":" + key] = value;
        }

        private static T Find<T>(string moduleName, string key) where T : class
        {
            // Returns null when the module or the key is unknown.
            return _modules.TryGetValue(moduleName, out ModuleData module) && module.Named.TryGetValue(typeof(T).Name + ":" + key, out object value)
                ? (T)value
                : null;
        }
    }
}
