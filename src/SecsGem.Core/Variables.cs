/*
 * Holds the equipment model that XmlSerializer reads from the equipment XML file, plus the runtime
 * control state. Properties marked XmlAttribute map to XML attributes, and Item values marked
 * XmlIgnore are never read from the file, so they stay null until code sets them. The model is
 * linked by numeric Id: collection events list report ids, and reports list variable ids.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using SecsGem.Core.Enum;
using SecsGem.Core.EnumData;
using SecsGem.Core.ItemModel;
using SecsGem.Core.Variables;

namespace SecsGem.Core.Model
{
    public enum ModuleName
    {
        HsmsServer
    }

    public class SecsGemData
    {
        public EquipmentVariables EquipmentVariables { get; set; }

        /// <summary>
        /// Starts off-line until some code changes it.
        /// </summary>
        public ControlState ControlState { get; set; } = ControlState.OffLine;
    }
}

namespace SecsGem.Core.Variables
{
    /// <summary>
    /// The equipment model, read from the equipment XML file
    /// </summary>
    public class EquipmentVariables
    {
        public SystemInfo SystemInfo { get; set; }

        /// <summary>
        /// The lists start empty, so a missing element in the XML leaves an empty list rather than
        /// null.
        /// </summary>
        public List<StatusVariable> StatusVariables { get; set; } = new List<StatusVariable>();

        public List<DataVariable> DataVariables { get; set; } = new List<DataVariable>();

        public List<EquipmentConstant> EquipmentConstants { get; set; } = new List<EquipmentConstant>();

        public List<AlarmVariable> AlarmVariables { get; set; } = new List<AlarmVariable>();

        public List<Report> Reports { get; set; } = new List<Report>();

        public List<CollectionEvent> CollectionEvents { get; set; } = new List<CollectionEvent>();

        /// <summary>
        /// streams that may be spooled, such as "S5", "S6"
        /// </summary>
        [XmlArrayItem("Stream")]
        public List<string> SpoolingStreamFunctions { get; set; } = new List<string>();
    }

    public class SystemInfo
    {
        [XmlAttribute] public string Name { get; set; }

        [XmlAttribute] public string MDLN { get; set; }

        [XmlAttribute] public string SOFTREV { get; set; }
    }

    public class StatusVariable
    {
        [XmlAttribute] public uint Id { get; set; }

        [XmlAttribute] public string Name { get; set; }

        [XmlAttribute] public ItemType ValueType { get; set; }

        /// <summary>
        /// Ignored by the serializer, so it is not loaded from the file.
        /// </summary>
        [XmlIgnore] public Item Value { get; set; }
    }

    /// <summary>
    /// Inherits every member of StatusVariable, so it has the same XML shape.
    /// </summary>
    public class DataVariable : StatusVariable
    {
    }

    public class EquipmentConstant
    {
        [XmlAttribute] public uint Id { get; set; }

        [XmlAttribute] public string Name { get; set; }

        [XmlAttribute] public ItemType ValueType { get; set; }

        /// <summary>
        /// Holds the value text as read from the XML, while ItemValue is ignored by the serializer.
        /// Min, Max and DefaultValue are also kept as plain strings.
        /// </summary>
        [XmlAttribute] public string Value { get; set; }

        [XmlIgnore] public Item ItemValue { get; set; }

        [XmlAttribute] public string Min { get; set; }

        [XmlAttribute] public string Max { get; set; }

        [XmlAttribute] public string DefaultValue { get; set; }
    }

    public class AlarmVariable
    {
        [XmlAttribute] public uint Id { get; set; }

        [XmlAttribute] public string Name { get; set; }

        [XmlAttribute] public string Text { get; set; }
    }

    public class Report
    {
        [XmlAttribute] public uint Id { get; set; }

        /// <summary>
        /// Each id is a repeated VariableId element directly inside Report, with no wrapping list
        /// element.
        /// </summary>
        [XmlElement("VariableId")] public List<uint> VariableIds { get; set; } = new List<uint>();
    }

    public class CollectionEvent
    {
        [XmlAttribute] public uint Id { get; set; }

        [XmlAttribute] public string Name { get; set; }

        /// <summary>
        /// Each entry is a repeated ReportId element that refers to a Report by its Id.
        /// </summary>
        [XmlElement("ReportId")] public List<uint> ReportIds { get; set; } = new List<uint>();
    }
}
