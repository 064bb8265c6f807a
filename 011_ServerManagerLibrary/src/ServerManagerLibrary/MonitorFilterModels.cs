/*
 * Defines the data types of the monitor filters and the reference tables they draw on. An event
 * log filter is simple (a list of criteria models) or complex (a tree of criteria groups); the
 * other filters are complex only, and BaseSubTypeFilterModel keeps the model that fits the chosen
 * sub type. Each serializable model writes its fields to a BinaryWriter after its base class's
 * fields and reads them back in the same order. The enums it writes go out as byte numbers, so
 * field order and enum values fix the stored layout. Beside these sit the language helpers, the
 * stock device filter names, the audit policy table and the syslog severities.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// What a filter's entries are. The other spellings are aliases.
    /// </summary>
    public enum FilterTypes : byte
    {
        /// <summary>
        /// The primary members carry fixed numbers from 0 up; the alias block below reuses them, so
        /// the enum has six distinct values however many names it has.
        /// </summary>
        None = 0,
        EventLog = 1,
        Syslog = 2,
        TextLog = 3,
        ActiveDirectory = 4,
        GraphAuditLogs = 5,

        /// <summary>
        /// Each alias is the same value as its primary member, so comparisons and casts treat them
        /// alike. Enum.ToString on a value with several names may return any of them, so compare
        /// values, not names.
        /// </summary>
        NONE = None,
        EVENT_LOG = EventLog,
        Eventlog = EventLog,
        SYSLOG = Syslog,
        TEXT_LOG = TextLog,
        ACTIVE_DIRECTORY = ActiveDirectory,
        GRAPH_AUDIT_LOGS = GraphAuditLogs,
    }

    /// <summary>
    /// How a filter states its conditions: a list of criteria models (simple), or a tree of
    /// criteria joined by AND/OR in brackets (complex). The other spellings are aliases.
    /// </summary>
    public enum FilterSubTypes : byte
    {
        /// <summary>
        /// BaseSubTypeFilterModel writes this as one byte, so Simple must stay 0 and Complex 1 for
        /// stored filters to read back as the same kind.
        /// </summary>
        Simple = 0,
        Complex = 1,

        /// <summary>
        /// Both spellings per kind share one value, so a byte 1 read from a stream equals Complex,
        /// COMPLEX and ComplexFilter alike.
        /// </summary>
        SIMPLE = Simple,
        SimpleFilter = Simple,
        COMPLEX = Complex,
        ComplexFilter = Complex,
    }

    /// <summary>
    /// What a criterion of a complex filter tests. The other spellings are aliases.
    /// </summary>
    public enum CriteriaType : byte
    {
        /// <summary>
        /// Criteria writes this as a byte and casts it back on reading, so these numbers decide how
        /// a stored criterion is read; renumbering or inserting a member would shift every stored
        /// test after it.
        /// </summary>
        Message = 0,
        EventLogEventId = 1,
        EventLogSeverity = 2,
        EventLogMessageToken = 3,
        EventDataValue = 4,
        LogName = 5,
        SyslogSeverity = 6,
        Facility = 7,
        Payload = 8,
        FileContent = 9,
        Status = 10,
        Severity = 11,
        ColumnData = 12,
        ColumnDataSize = 13,
        GraphAuditLogLogResult = 14,
        TextLogPattern = 15,

        /// <summary>
        /// Only some members have aliases. EventLogEventId has three names for the value 1, so a
        /// criterion's ToString may print any of them for the same test.
        /// </summary>
        EVENT_LOG_EVENT_ID = EventLogEventId,
        EventId = EventLogEventId,
        EVENT_LOG_SEVERITY = EventLogSeverity,
        EVENT_LOG_MESSAGE_TOKEN = EventLogMessageToken,
        SYSLOG_SEVERITY = SyslogSeverity,
        GRAPH_AUDIT_LOG_LOG_RESULT = GraphAuditLogLogResult,
        TEXT_LOG_PATTERN = TextLogPattern,
    }

    /// <summary>
    /// Whether the users of a filter are the ones kept or the ones dropped. The other spellings are
    /// aliases.
    /// </summary>
    public enum FilterVisibiliyTypes : byte
    {
        /// <summary>
        /// Include is 0, the default of a field of this type, so a filter that never sets it keeps
        /// its users.
        /// </summary>
        Include = 0,
        Exclude = 1,

        INCLUDE = Include,
        EXCLUDE = Exclude,
    }

    /// <summary>
    /// The languages whose event log texts the stock filters know.
    /// </summary>
    public enum I18NTypes : byte
    {
        /// <summary>
        /// US_ENGLISH is 0, so a field of this type left unset means English. GenerateName also
        /// treats it as the one language that adds no suffix.
        /// </summary>
        US_ENGLISH = 0,
        GERMAN = 1,
        FRENCH = 2,
        SPANISH = 3,
        ITALIAN = 4,
    }

    public static class I18NTypesExtensions
    {
        /// <summary>The language of the service's culture; English for any other.</summary>
        public static I18NTypes GetCurrentType()
        {
            // Only the two-letter language counts, not the region. A current culture of de-AT
            // gives "de" and so GERMAN, and fr-CA gives FRENCH.
            switch (CultureInfo.CurrentCulture.TwoLetterISOLanguageName)
            {
                case "de": return I18NTypes.GERMAN;
                case "fr": return I18NTypes.FRENCH;
                case "es": return I18NTypes.SPANISH;
                case "it": return I18NTypes.ITALIAN;
                // Every other language lands here, including pt-BR and the invariant culture,
                // whose two-letter name matches none of the cases above.
                default: return I18NTypes.US_ENGLISH;
            }
        }

        /// <summary>The name with the language appended, except for English.</summary>
        public static string GenerateName(I18NTypes locale, string name)
        {
            // For GERMAN and "Logon" this returns "Logon (GERMAN)", using the enum member's name.
            // US_ENGLISH returns the name unchanged, so the English name is also the bare base
            // name.
            return locale == I18NTypes.US_ENGLISH ? name : $"{name} ({locale})";
        }
    }

    /// <summary>
    /// A named value a criterion tests: a property (or, in event log messages, a field under a
    /// section, Group) and the value, of a data type.
    /// </summary>
    [Serializable]
    public class GenericPropertyModel : BaseModel
    {
        /// <summary>
        /// ToString prefixes it with a slash only when it is non-empty; null and empty both leave
        /// the name alone.
        /// </summary>
        public string Group { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Written as a single byte and cast back on reading, so its enum values must fit in a
        /// byte.
        /// </summary>
        public DataTableDataTypes DataType { get; set; }

        public GenericPropertyModel() { }
        public GenericPropertyModel(BinaryReader br) : base(br) { }
        /// <summary>
        /// Leaves Group and Value null; the serialized form then carries whatever WriteString does
        /// with null.
        /// </summary>
        public GenericPropertyModel(string name, DataTableDataTypes dataType)
        {
            Name = name;
            DataType = dataType;
        }

        /// <summary>
        /// Reads base fields, Group, Name, Value, then the one-byte DataType, the exact order
        /// SerializeOut writes them.
        /// </summary>
        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Group = br.ReadString();
            Name = br.ReadString();
            Value = br.ReadString();
            DataType = (DataTableDataTypes)br.ReadByte();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Group);
            bw.WriteString(Name);
            bw.WriteString(Value);
            bw.Write((byte)DataType);
        }

        /// <summary>
        /// With Group "Subject", Name "Account" and Value "x" this gives "Subject/Account x". With
        /// no Group it gives "Account x".
        /// </summary>
        public override string ToString() => string.IsNullOrEmpty(Group) ? $"{Name} {Value}" : $"{Group}/{Name} {Value}";
    }

    /// <summary>
    /// An element of a complex filter's tree: how it joins the one before it (Logical: AND, OR,
    /// none for the first), whether it is negated, and the group it sits in.
    /// </summary>
    [Serializable]
    public abstract class BaseCriteria : BaseModel
    {
        /// <summary>
        /// Operand texts for containment tests, to be compared against Criteria.Operand.
        /// </summary>
        public const string CONTAINS = "contains";
        public const string DOES_NOT_CONTAIN = "does not contain";

        /// <summary>
        /// The join word to the element before, printed first by ToString. A null or empty one
        /// leaves a leading space that Trim removes, so the first element prints without it.
        /// </summary>
        public string Logical { get; set; }
        public bool Not { get; set; }
        /// <summary>The group it sits in; set when it is added or read, not written.</summary>
        public CriteriaGroup Parent { get; set; }

        protected BaseCriteria() { }
        protected BaseCriteria(BinaryReader br) : base(br) { }

        /// <summary>
        /// Subclasses call this first and then read their own fields, so the stream holds Logical
        /// and Not ahead of any derived field. Parent is not read here; CriteriaGroup.AddChild
        /// restores it.
        /// </summary>
        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Logical = br.ReadString();
            Not = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Logical);
            bw.Write(Not);
        }
    }

    /// <summary>
    /// A test of a complex filter: what it tests (CriteriaType, or a named property), the operand,
    /// and the value (text, number, bytes or column), matched with or without case or as a regular
    /// expression.
    /// </summary>
    [Serializable]
    public class Criteria : BaseCriteria
    {
        /// <summary>
        /// Written as a byte, so an out-of-range number read back yields an unnamed CriteriaType
        /// value rather than an error.
        /// </summary>
        public CriteriaType CriteriaType { get; set; }
        public string Operand { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// The numeric operand. ToString falls back to it only when Value is null; an empty Value
        /// is printed as empty instead.
        /// </summary>
        public int IntValue { get; set; }
        /// <summary>
        /// Serialized as a count followed by the bytes, so any length fits that an int count can
        /// hold.
        /// </summary>
        public List<byte> ByteValues { get; set; } = new List<byte>();
        public byte Column { get; set; }
        public bool MatchCase { get; set; }
        public bool UseRegEx { get; set; }
        /// <summary>
        /// Never null after construction or reading: the initializer and SerializeIn both assign a
        /// new instance, which SerializeOut relies on since it calls the model directly.
        /// </summary>
        public GenericPropertyModel GenericPropertyModel { get; set; } = new GenericPropertyModel();

        public Criteria() { }
        public Criteria(BinaryReader br) : base(br) { }
        /// <summary>
        /// Only records the parent; it does not add this criterion to parent.Children. Use
        /// CriteriaGroup.AddChild to do both.
        /// </summary>
        public Criteria(CriteriaGroup parent) { Parent = parent; }

        /// <summary>
        /// Mirrors SerializeOut field for field: base fields, type byte, Operand, Value, IntValue,
        /// byte count and bytes, Column, MatchCase, UseRegEx, then the nested property model.
        /// </summary>
        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            CriteriaType = (CriteriaType)br.ReadByte();
            Operand = br.ReadString();
            Value = br.ReadString();
            IntValue = br.ReadInt32();
            // Reads the Int32 count first, then that many bytes. A negative count makes ReadBytes
            // throw; a stream that ends early yields fewer bytes than counted.
            ByteValues = br.ReadBytes(br.ReadInt32()).ToList();
            Column = br.ReadByte();
            MatchCase = br.ReadBoolean();
            UseRegEx = br.ReadBoolean();
            // The property model is read inline with no null marker, matching the direct
            // SerializeOut call on the writing side.
            GenericPropertyModel = new GenericPropertyModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((byte)CriteriaType);
            bw.WriteString(Operand);
            bw.WriteString(Value);
            bw.Write(IntValue);
            // The count must come before the bytes so SerializeIn knows how many to read back.
            bw.Write(ByteValues.Count);
            bw.Write(ByteValues.ToArray());
            bw.Write(Column);
            bw.Write(MatchCase);
            bw.Write(UseRegEx);
            GenericPropertyModel.SerializeOut(bw);
        }

        public override string ToString()
        {
            // Event log message tokens, and any criterion naming a property, print the property as
            // "Group/Name Value". Otherwise Value is printed, or IntValue when Value is null, such
            // as "4625".
            var value = CriteriaType == CriteriaType.EventLogMessageToken || !string.IsNullOrEmpty(GenericPropertyModel.Name) ? GenericPropertyModel.ToString() : (Value ?? IntValue.ToString());
            // Null Logical and Operand print as empty, and Trim drops the spaces left at the ends.
            // A first criterion with Not set prints "not <type> <operand> <value>".
            return $"{Logical} {(Not ? "not " : string.Empty)}{CriteriaType} {Operand} {value}".Trim();
        }
    }

    /// <summary>
    /// A test of a property by name (directory services filters).
    /// </summary>
    [Serializable]
    public class GenericComplexCriteria : Criteria
    {
        public GenericComplexCriteria() { }
        public GenericComplexCriteria(BinaryReader br) : base(br) { }

        /// <summary>The property tested, and the type its value is compared as.</summary>
        public string Name => GenericPropertyModel.Name;
        /// <summary>
        /// Both forward to the embedded GenericPropertyModel, so setting that model's Name or
        /// DataType changes these at once.
        /// </summary>
        public DataTableDataTypes DataType => GenericPropertyModel.DataType;

        /// <summary>
        /// Prints the property name in place of the criteria type. For Logical "AND", Name
        /// "department", Operand "contains" and Value "x" this gives "AND department contains x".
        /// </summary>
        public override string ToString() => $"{Logical} {(Not ? "not " : string.Empty)}{GenericPropertyModel.Name} {Operand} {GenericPropertyModel.Value}".Trim();
    }

    /// <summary>
    /// A bracket of a complex filter: its children, in order. A group with IsEndOfGroup closes the
    /// bracket opened before it.
    /// </summary>
    [Serializable]
    public class CriteriaGroup : BaseCriteria
    {
        /// <summary>
        /// A marker group: ToString renders it as ")" alone and ignores its children.
        /// </summary>
        public bool IsEndOfGroup { get; set; }
        public List<BaseCriteria> Children { get; set; } = new List<BaseCriteria>();

        public CriteriaGroup() { }
        public CriteriaGroup(BinaryReader br) : base(br) { }
        /// <summary>
        /// Sets Parent but does not add the group to parent.Children; AddChild is needed for that.
        /// </summary>
        public CriteriaGroup(CriteriaGroup parent, bool isEndOfGroup)
        {
            Parent = parent;
            IsEndOfGroup = isEndOfGroup;
        }

        /// <summary>
        /// Setting Parent here keeps the child's back link in step with Children. Adding straight
        /// to the public Children list would leave Parent unset.
        /// </summary>
        public void AddChild(BaseCriteria criteria)
        {
            criteria.Parent = this;
            Children.Add(criteria);
        }

        /// <summary>
        /// Parent is never stored, so each child gets it back through AddChild as it is read. The
        /// group itself keeps whatever Parent its reader gives it, null for a root read on its own.
        /// </summary>
        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            IsEndOfGroup = br.ReadBoolean();
            // Starting from a new list drops any children held before reading, so the read result
            // is exactly the stored children.
            Children = new List<BaseCriteria>();
            // Counts down from the stored count. Zero or a negative count reads no children.
            for (int i = br.ReadInt32(); i > 0; i--)
                AddChild((BaseCriteria)br.ReadNullableSerializable());
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(IsEndOfGroup);
            // The child count goes first so SerializeIn can loop that many times. Each child goes
            // through the nullable writer, which lets the reader rebuild the right subclass.
            bw.Write(Children.Count);
            foreach (var child in Children)
                bw.WriteNullableSerializable(child);
        }

        /// <summary>
        /// Children are joined with single spaces. A root holding "A", a group rendering "AND ( B
        /// OR C", and an end group ")" prints "A AND ( B OR C )".
        /// </summary>
        public override string ToString()
        {
            if (IsEndOfGroup)
                return ")";
            var inner = string.Join(" ", Children.Select(c => c.ToString()));
            // Only a group with a Parent opens a bracket; the root prints just its children. The
            // opened bracket is closed by the ")" of an end group, not here.
            return Parent == null ? inner : $"{Logical} {(Not ? "not " : string.Empty)}( {inner}".Trim();
        }
    }

    /// <summary>
    /// A condition of a simple filter.
    /// </summary>
    [Serializable]
    public abstract class BaseFilterCriteriaModel : BaseModel
    {
        protected BaseFilterCriteriaModel() { }
        protected BaseFilterCriteriaModel(BinaryReader br) : base(br) { }
    }

    /// <summary>
    /// A simple filter: an entry passes when it meets one of the criteria models.
    /// </summary>
    [Serializable]
    public abstract class BaseSimpleFilterModel<B> : BaseModel where B : BaseFilterCriteriaModel
    {
        /// <summary>
        /// Holds the criteria models of the simple filter; serialized through ListModel after the
        /// base fields.
        /// </summary>
        public ListModel<B> CriteriaModels { get; set; } = new ListModel<B>();

        protected BaseSimpleFilterModel() { }
        protected BaseSimpleFilterModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// Replaces the list with one read from the stream, in the same position SerializeOut
        /// writes it.
        /// </summary>
        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            CriteriaModels = new ListModel<B>(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            CriteriaModels.SerializeOut(bw);
        }

        /// <summary>
        /// Lists each criteria model's text separated by ", "; an empty list gives an empty string.
        /// </summary>
        public override string ToString() => string.Join(", ", CriteriaModels.Select(c => c.ToString()));
    }

    /// <summary>
    /// A complex filter: the tree of its criteria (Group).
    /// </summary>
    [Serializable]
    public abstract class BaseComplexFilterModel : BaseModel
    {
        /// <summary>
        /// The root of the criteria tree. Its Parent stays null, which is what makes ToString print
        /// it without a bracket.
        /// </summary>
        public CriteriaGroup Group { get; set; } = new CriteriaGroup();

        protected BaseComplexFilterModel() { }
        protected BaseComplexFilterModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            // Builds a new root group from the stream, so the root's Parent stays null as ToString
            // expects.
            Group = new CriteriaGroup(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            Group.SerializeOut(bw);
        }

        public override string ToString() => Group.ToString();
    }

    /// <summary>
    /// The simple form of an event log filter: its criteria models are EventLogFilterCriteriaModel
    /// items.
    /// </summary>
    [Serializable]
    public class EventLogSimpleFilterModel : BaseSimpleFilterModel<EventLogFilterCriteriaModel>
    {
        public EventLogSimpleFilterModel() { }
        public EventLogSimpleFilterModel(BinaryReader br) : base(br) { }
    }

    [Serializable]
    public class EventLogComplexFilterModel : BaseComplexFilterModel
    {
        public EventLogComplexFilterModel() { }
        public EventLogComplexFilterModel(BinaryReader br) : base(br) { }
    }

    [Serializable]
    public class GenericComplexFilterModel : BaseComplexFilterModel
    {
        public GenericComplexFilterModel() { }
        public GenericComplexFilterModel(BinaryReader br) : base(br) { }
    }

    /// <summary>
    /// A filter that is simple or complex (Type); TypeModel is the model of its type, made anew
    /// when the type changes.
    /// </summary>
    [Serializable]
    public abstract class BaseSubTypeFilterModel : BaseModel
    {
        /// <summary>
        /// Defaults to Simple (0). SerializeIn writes this field directly so reading does not go
        /// through the setter.
        /// </summary>
        private FilterSubTypes type;

        /// <summary>
        /// Public and settable. Assigning it directly does not change Type, so the two can
        /// disagree; the Type setter is the path that keeps them matched.
        /// </summary>
        public BaseModel TypeModel { get; set; }

        protected BaseSubTypeFilterModel() { }
        protected BaseSubTypeFilterModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// Setting Type replaces TypeModel with a fresh, empty model of the new kind, so criteria
        /// held by the old model are dropped.
        /// </summary>
        public FilterSubTypes Type
        {
            get => type;
            set
            {
                // The null check is needed because a new object already holds Simple.
                // EventLogFilterModel sets Simple: the type is unchanged but TypeModel is null, so
                // a simple model is still made. Setting the same type again later keeps the model
                // and its criteria.
                if (type != value || TypeModel == null)
                {
                    type = value;
                    TypeModel = value == FilterSubTypes.Complex ? CreateComplexModel() : CreateSimpleModel();
                }
            }
        }

        protected abstract BaseModel CreateSimpleModel();
        protected abstract BaseModel CreateComplexModel();

        /// <summary>
        /// Reads type into the field and TypeModel as stored, bypassing the setter, which would
        /// otherwise replace the read model with an empty one.
        /// </summary>
        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            type = (FilterSubTypes)br.ReadByte();
            // May be null if null was stored. A later Type assignment then builds a model even
            // when the type is unchanged.
            TypeModel = (BaseModel)br.ReadNullableSerializable();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            // The type byte precedes the model, matching the read order in SerializeIn.
            bw.Write((byte)type);
            bw.WriteNullableSerializable(TypeModel);
        }

        /// <summary>
        /// Returns null when there is no TypeModel.
        /// </summary>
        public override string ToString() => TypeModel?.ToString();
    }

    /// <summary>An event log filter.</summary>
    [Serializable]
    public class EventLogFilterModel : BaseSubTypeFilterModel
    {
        /// <summary>
        /// Assigning Simple here builds an EventLogSimpleFilterModel, since TypeModel starts null.
        /// </summary>
        public EventLogFilterModel() { Type = FilterSubTypes.Simple; }
        /// <summary>
        /// Does not set Type, so a model being read is not replaced by a new empty one.
        /// </summary>
        public EventLogFilterModel(BinaryReader br) : base(br) { }

        protected override BaseModel CreateSimpleModel() => new EventLogSimpleFilterModel();
        protected override BaseModel CreateComplexModel() => new EventLogComplexFilterModel();
    }

    /// <summary>
    /// A filter of entries other than event log entries (syslog, text log, directory services,
    /// Graph audit log): complex only.
    /// </summary>
    [Serializable]
    public class GenericFilterModel : BaseSubTypeFilterModel
    {
        /// <summary>
        /// Complex differs from the field's default Simple, so the setter builds the model at once.
        /// </summary>
        public GenericFilterModel() { Type = FilterSubTypes.Complex; }
        public GenericFilterModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// Both factories return GenericComplexFilterModel, so even setting Type to Simple leaves a
        /// complex criteria tree.
        /// </summary>
        protected override BaseModel CreateSimpleModel() => new GenericComplexFilterModel();
        protected override BaseModel CreateComplexModel() => new GenericComplexFilterModel();
    }

    /// <summary>
    /// Inherits the complex-only behaviour; its constructor leaves the Type set by
    /// GenericFilterModel.
    /// </summary>
    [Serializable]
    public class SyslogFilterModel : GenericFilterModel
    {
        public SyslogFilterModel() { }
        public SyslogFilterModel(BinaryReader br) : base(br) { }
    }

    /// <summary>
    /// Inherits the complex-only behaviour from GenericFilterModel, like SyslogFilterModel.
    /// </summary>
    [Serializable]
    public class TextLogFilterModel : GenericFilterModel
    {
        public TextLogFilterModel() { }
        public TextLogFilterModel(BinaryReader br) : base(br) { }
    }

    /// <summary>
    /// A Windows advanced audit policy subcategory and the events it logs (id, description).
    /// </summary>
    public class AuditPolicy
    {
        public string Name { get; }
        /// <summary>
        /// Keyed by event id. The constructor keeps the caller's dictionary itself, so changes the
        /// caller makes to it later show here.
        /// </summary>
        public Dictionary<int, string> Descriptions { get; }

        public AuditPolicy(string name, Dictionary<int, string> descriptions)
        {
            Name = name;
            Descriptions = descriptions;
        }
    }
}

namespace ServerManagerLibrary
{
    /// <summary>
    /// The names of the stock event log filters for device (USB, disk) events.
    /// </summary>
    public static class EvtxResources
    {
        /// <summary>
        /// Expression-bodied and get-only, so callers cannot change these names; each get returns
        /// the same text.
        /// </summary>
        public static string FILTER_NAME_EVENT_LOG_SYSTEM_DRIVERFRAMEWORK => "USB - Kernel-ShimEngine 10000";
        public static string FILTER_NAME_EVENT_LOG_SYSTEM_USERPNP => "USB - UserPnp 20001";
        public static string FILTER_NAME_EVENT_LOG_SYSTEM_WPD => "USB - Kernel-WDI 24576";
        public static string FILTER_NAME_EVENT_LOG_KERNEL_PNP => "USB - Kernel-PnP 400, 410, 430";
        public static string FILTER_NAME_EVENT_LOG_PARTITION_DIAGNOSTICS => "USB - Partition Diagnostics 1006";
        public static string FILTER_NAME_EVENT_LOG_NTFS => "USB - NTFS Operational 142";
        public static string FILTER_NAME_EVENT_LOG_STORSVC_DIAGNOSTIC => "USB - Storage Service Diagnostic 1001";
        public static string FILTER_NAME_EVENT_LOG_DEVICESETUPMANAGER_ADMIN_FIRST_CONNECTION => "USB - Device Setup Manager first connection 112";
        public static string FILTER_NAME_EVENT_LOG_DRIVERFRAMEWORKS_USB_CONNECTED_ALL => "USB - Driver Frameworks connected (all)";
        public static string FILTER_NAME_EVENT_LOG_DRIVERFRAMEWORKS_USB_DISCONNECTED_ALL => "USB - Driver Frameworks disconnected (all)";
        public static string FILTER_NAME_EVENT_LOG_DRIVERFRAMEWORKS_USB_CONNECTED => "USB - Driver Frameworks connected";
        public static string FILTER_NAME_EVENT_LOG_DRIVERFRAMEWORKS_USB_DISCONNECTED => "USB - Driver Frameworks disconnected";
        public static string FILTER_NAME_EVENT_LOG_SECURITY_6416 => "USB - New external device recognized 6416";
    }
}

namespace ServerManagerLibrary
{
    /// <summary>
    /// The Windows advanced audit policy, by category: the subcategories and the Security log
    /// events each one logs.
    /// </summary>
    public class AuditPolicies
    {
        /// <summary>
        /// Builds one subcategory from its name and (id, description) pairs. The params array lets
        /// each table line list any number of events.
        /// </summary>
        private static AuditPolicy P(string name, params (int id, string description)[] events)
        {
            // ToDictionary throws ArgumentException on a repeated id within one call, so each
            // subcategory must list an id once. The same id may still appear in other
            // subcategories.
            return new AuditPolicy(name, events.ToDictionary(e => e.id, e => e.description));
        }

        /// <summary>
        /// These are instance property initializers, so every new AuditPolicies builds all the
        /// tables and dictionaries again.
        /// </summary>
        public AuditPolicy[] AccountLogon { get; } =
        {
            P("Credential Validation", (4774, "An account was mapped for logon"), (4775, "An account could not be mapped for logon"), (4776, "The computer attempted to validate the credentials for an account"), (4777, "The domain controller failed to validate the credentials for an account")),
            P("Kerberos Authentication Service", (4768, "A Kerberos authentication ticket (TGT) was requested"), (4771, "Kerberos pre-authentication failed"), (4772, "A Kerberos authentication ticket request failed")),
            P("Kerberos Service Ticket Operations", (4769, "A Kerberos service ticket was requested"), (4770, "A Kerberos service ticket was renewed"), (4773, "A Kerberos service ticket request failed")),
        };

        /// <summary>
        /// Each category is an array of subcategories; an event id maps to its description only
        /// within its own subcategory.
        /// </summary>
        public AuditPolicy[] AccountManagement { get; } =
        {
            P("Application Group Management", (4783, "A basic application group was created"), (4784, "A basic application group was changed"), (4785, "A member was added to a basic application group"), (4786, "A member was removed from a basic application group"), (4787, "A non-member was added to a basic application group"), (4788, "A non-member was removed from a basic application group"), (4789, "A basic application group was deleted"), (4790, "An LDAP query group was created")),
            P("Computer Account Management", (4741, "A computer account was created"), (4742, "A computer account was changed"), (4743, "A computer account was deleted")),
            P("Distribution Group Management", (4744, "A security-disabled local group was created"), (4745, "A security-disabled local group was changed"), (4746, "A member was added to a security-disabled local group"), (4747, "A member was removed from a security-disabled local group"), (4748, "A security-disabled local group was deleted"), (4749, "A security-disabled global group was created"), (4750, "A security-disabled global group was changed"), (4751, "A member was added to a security-disabled global group"), (4752, "A member was removed from a security-disabled global group"), (4753, "A security-disabled global group was deleted"), (4759, "A security-disabled universal group was created"), (4760, "A security-disabled universal group was changed"), (4761, "A member was added to a security-disabled universal group"), (4762, "A member was removed from a security-disabled universal group"), (4763, "A security-disabled universal group was deleted")),
            P("Other Account Management Events", (4782, "The password hash of an account was accessed"), (4793, "The Password Policy Checking API was called")),
            P("Security Group Management", (4727, "A security-enabled global group was created"), (4728, "A member was added to a security-enabled global group"), (4729, "A member was removed from a security-enabled global group"), (4730, "A security-enabled global group was deleted"), (4731, "A security-enabled local group was created"), (4732, "A member was added to a security-enabled local group"), (4733, "A member was removed from a security-enabled local group"), (4734, "A security-enabled local group was deleted"), (4735, "A security-enabled local group was changed"), (4737, "A security-enabled global group was changed"), (4754, "A security-enabled universal group was created"), (4755, "A security-enabled universal group was changed"), (4756, "A member was added to a security-enabled universal group"), (4757, "A member was removed from a security-enabled universal group"), (4758, "A security-enabled universal group was deleted"), (4764, "A group's type was changed"), (4799, "A security-enabled local group membership was enumerated")),
            P("User Account Management", (4720, "A user account was created"), (4722, "A user account was enabled"), (4723, "An attempt was made to change an account's password"), (4724, "An attempt was made to reset an account's password"), (4725, "A user account was disabled"), (4726, "A user account was deleted"), (4738, "A user account was changed"), (4740, "A user account was locked out"), (4765, "SID History was added to an account"), (4766, "An attempt to add SID History to an account failed"), (4767, "A user account was unlocked"), (4780, "The ACL was set on accounts which are members of administrators groups"), (4781, "The name of an account was changed"), (4794, "An attempt was made to set the Directory Services Restore Mode administrator password"), (4798, "A user's local group membership was enumerated"), (5376, "Credential Manager credentials were backed up"), (5377, "Credential Manager credentials were restored from a backup")),
        };

        /// <summary>
        /// 6416 under Plug and Play Events is the event the stock device filter name
        /// FILTER_NAME_EVENT_LOG_SECURITY_6416 also names.
        /// </summary>
        public AuditPolicy[] DetailedTracking { get; } =
        {
            P("DPAPI Activity", (4692, "Backup of data protection master key was attempted"), (4693, "Recovery of data protection master key was attempted"), (4694, "Protection of auditable protected data was attempted"), (4695, "Unprotection of auditable protected data was attempted")),
            P("Plug and Play Events", (6416, "A new external device was recognized by the system"), (6419, "A request was made to disable a device"), (6420, "A device was disabled"), (6421, "A request was made to enable a device"), (6422, "A device was enabled"), (6423, "The installation of this device is forbidden by system policy"), (6424, "The installation of this device was allowed, after having previously been forbidden by policy")),
            P("Process Creation", (4688, "A new process has been created"), (4696, "A primary token was assigned to process")),
            P("Process Termination", (4689, "A process has exited")),
            P("RPC Events", (5712, "A Remote Procedure Call (RPC) was attempted")),
            P("Token Right Adjusted", (4703, "A user right was adjusted")),
        };

        public AuditPolicy[] DSAccess { get; } =
        {
            P("Detailed Directory Service Replication", (4928, "An Active Directory replica source naming context was established"), (4929, "An Active Directory replica source naming context was removed"), (4930, "An Active Directory replica source naming context was modified"), (4931, "An Active Directory replica destination naming context was modified"), (4934, "Attributes of an Active Directory object were replicated"), (4935, "Replication failure begins"), (4936, "Replication failure ends"), (4937, "A lingering object was removed from a replica")),
            P("Directory Service Access", (4661, "A handle to an object was requested"), (4662, "An operation was performed on an object")),
            P("Directory Service Changes", (5136, "A directory service object was modified"), (5137, "A directory service object was created"), (5138, "A directory service object was undeleted"), (5139, "A directory service object was moved"), (5141, "A directory service object was deleted")),
            P("Directory Service Replication", (4932, "Synchronization of a replica of an Active Directory naming context has begun"), (4933, "Synchronization of a replica of an Active Directory naming context has ended")),
        };

        /// <summary>
        /// 4625 is listed under both Account Lockout and Logon, so finding a subcategory from an
        /// event id alone can give more than one answer.
        /// </summary>
        public AuditPolicy[] LogonLogoff { get; } =
        {
            P("Account Lockout", (4625, "An account failed to log on")),
            P("Group Membership", (4627, "Group membership information")),
            P("IPsec Extended Mode", (4978, "During Extended Mode negotiation, IPsec received an invalid negotiation packet"), (4979, "IPsec Main Mode and Extended Mode security associations were established"), (4980, "IPsec Main Mode and Extended Mode security associations were established"), (4981, "IPsec Main Mode and Extended Mode security associations were established"), (4982, "IPsec Main Mode and Extended Mode security associations were established"), (4983, "An IPsec Extended Mode negotiation failed"), (4984, "An IPsec Extended Mode negotiation failed")),
            P("IPsec Main Mode", (4646, "IKE DoS-prevention mode started"), (4650, "An IPsec Main Mode security association was established"), (4651, "An IPsec Main Mode security association was established"), (4652, "An IPsec Main Mode negotiation failed"), (4653, "An IPsec Main Mode negotiation failed"), (4655, "An IPsec Main Mode security association ended")),
            P("IPsec Quick Mode", (4654, "An IPsec Quick Mode negotiation failed"), (5451, "An IPsec Quick Mode security association was established"), (5452, "An IPsec Quick Mode security association ended")),
            P("Logoff", (4634, "An account was logged off"), (4647, "User initiated logoff")),
            P("Logon", (4624, "An account was successfully logged on"), (4625, "An account failed to log on"), (4648, "A logon was attempted using explicit credentials"), (4675, "SIDs were filtered")),
            P("Network Policy Server", (6272, "Network Policy Server granted access to a user"), (6273, "Network Policy Server denied access to a user"), (6274, "Network Policy Server discarded the request for a user"), (6275, "Network Policy Server discarded the accounting request for a user"), (6276, "Network Policy Server quarantined a user"), (6277, "Network Policy Server granted access to a user but put it on probation"), (6278, "Network Policy Server granted full access to a user")),
            P("Other Logon/Logoff Events", (4649, "A replay attack was detected"), (4778, "A session was reconnected to a Window Station"), (4779, "A session was disconnected from a Window Station"), (4800, "The workstation was locked"), (4801, "The workstation was unlocked"), (4802, "The screen saver was invoked"), (4803, "The screen saver was dismissed"), (5378, "The requested credentials delegation was disallowed by policy"), (5632, "A request was made to authenticate to a wireless network"), (5633, "A request was made to authenticate to a wired network")),
            P("Special Logon", (4964, "Special groups have been assigned to a new logon"), (4672, "Special privileges assigned to new logon")),
            P("User / Device Claims", (4626, "User/Device claims information")),
        };

        /// <summary>
        /// 4658 appears in File System, Handle Manipulation, Kernel Object, Registry and Removable
        /// Storage; 4656 and 4663 repeat in several of these too.
        /// </summary>
        public AuditPolicy[] ObjectAccess { get; } =
        {
            P("Application Generated", (4665, "An attempt was made to create an application client context"), (4666, "An application attempted an operation"), (4667, "An application client context was deleted"), (4668, "An application was initialized")),
            P("Certification Services", (4868, "The certificate manager denied a pending certificate request"), (4869, "Certificate Services received a resubmitted certificate request"), (4870, "Certificate Services revoked a certificate"), (4871, "Certificate Services received a request to publish the certificate revocation list"), (4872, "Certificate Services published the certificate revocation list"), (4886, "Certificate Services received a certificate request"), (4887, "Certificate Services approved a certificate request and issued a certificate"), (4888, "Certificate Services denied a certificate request")),
            P("Detailed File Share", (5145, "A network share object was checked to see whether client can be granted desired access")),
            P("File Share", (5140, "A network share object was accessed"), (5142, "A network share object was added"), (5143, "A network share object was modified"), (5144, "A network share object was deleted"), (5168, "SPN check for SMB/SMB2 failed")),
            P("File System", (4656, "A handle to an object was requested"), (4658, "The handle to an object was closed"), (4660, "An object was deleted"), (4663, "An attempt was made to access an object"), (4664, "An attempt was made to create a hard link"), (4670, "Permissions on an object were changed"), (4985, "The state of a transaction has changed"), (5051, "A file was virtualized")),
            P("Filtering Platform Connection", (5031, "The Windows Firewall Service blocked an application from accepting incoming connections on the network"), (5150, "The Windows Filtering Platform blocked a packet"), (5151, "A more restrictive Windows Filtering Platform filter has blocked a packet"), (5154, "The Windows Filtering Platform has permitted an application or service to listen on a port"), (5155, "The Windows Filtering Platform has blocked an application or service from listening on a port"), (5156, "The Windows Filtering Platform has permitted a connection"), (5157, "The Windows Filtering Platform has blocked a connection"), (5158, "The Windows Filtering Platform has permitted a bind to a local port"), (5159, "The Windows Filtering Platform has blocked a bind to a local port")),
            P("Filtering Platform Packet Drop", (5152, "The Windows Filtering Platform blocked a packet"), (5153, "A more restrictive Windows Filtering Platform filter has blocked a packet")),
            P("Handle Manipulation", (4658, "The handle to an object was closed"), (4690, "An attempt was made to duplicate a handle to an object")),
            P("Kernel Object", (4656, "A handle to an object was requested"), (4658, "The handle to an object was closed"), (4660, "An object was deleted"), (4663, "An attempt was made to access an object")),
            P("Other Object Access Events", (4671, "An application attempted to access a blocked ordinal through the TBS"), (4691, "Indirect access to an object was requested"), (4698, "A scheduled task was created"), (4699, "A scheduled task was deleted"), (4700, "A scheduled task was enabled"), (4701, "A scheduled task was disabled"), (4702, "A scheduled task was updated"), (5148, "The Windows Filtering Platform has detected a DoS attack and entered a defensive mode"), (5149, "The DoS attack has subsided and normal processing is being resumed"), (5888, "An object in the COM+ Catalog was modified"), (5889, "An object was deleted from the COM+ Catalog"), (5890, "An object was added to the COM+ Catalog")),
            P("Registry", (4656, "A handle to an object was requested"), (4657, "A registry value was modified"), (4658, "The handle to an object was closed"), (4660, "An object was deleted"), (4663, "An attempt was made to access an object"), (4670, "Permissions on an object were changed"), (5039, "A registry key was virtualized")),
            P("Removable Storage", (4656, "A handle to an object was requested"), (4658, "The handle to an object was closed"), (4663, "An attempt was made to access an object")),
            P("SAM", (4661, "A handle to an object was requested")),
            P("Central Access Policy Staging", (4818, "Proposed Central Access Policy does not grant the same access permissions as the current Central Access Policy")),
        };

        /// <summary>
        /// 4670 here repeats an id also listed under ObjectAccess; each table is separate, so no
        /// dictionary holds it twice.
        /// </summary>
        public AuditPolicy[] PolicyChange { get; } =
        {
            P("Audit Policy Change", (4715, "The audit policy (SACL) on an object was changed"), (4719, "System audit policy was changed"), (4817, "Auditing settings on object were changed"), (4902, "The Per-user audit policy table was created"), (4904, "An attempt was made to register a security event source"), (4905, "An attempt was made to unregister a security event source"), (4906, "The CrashOnAuditFail value has changed"), (4907, "Auditing settings on object were changed"), (4908, "Special Groups Logon table modified"), (4912, "Per User Audit Policy was changed")),
            P("Authentication Policy Change", (4670, "Permissions on an object were changed"), (4706, "A new trust was created to a domain"), (4707, "A trust to a domain was removed"), (4716, "Trusted domain information was modified"), (4713, "Kerberos policy was changed"), (4717, "System security access was granted to an account"), (4718, "System security access was removed from an account"), (4739, "Domain Policy was changed"), (4864, "A namespace collision was detected"), (4865, "A trusted forest information entry was added"), (4866, "A trusted forest information entry was removed"), (4867, "A trusted forest information entry was modified")),
            P("Authorization Policy Change", (4703, "A user right was adjusted"), (4704, "A user right was assigned"), (4705, "A user right was removed"), (4911, "Resource attributes of the object were changed"), (4913, "Central Access Policy on the object was changed")),
            P("Filtering Platform Policy Change", (4709, "IPsec Services was started"), (4710, "IPsec Services was disabled"), (4946, "A change has been made to Windows Firewall exception list. A rule was added"), (4947, "A change has been made to Windows Firewall exception list. A rule was modified"), (4948, "A change has been made to Windows Firewall exception list. A rule was deleted"), (4950, "A Windows Firewall setting has changed")),
            P("MPSSVC Rule-Level Policy Change", (4944, "The following policy was active when the Windows Firewall started"), (4945, "A rule was listed when the Windows Firewall started"), (4954, "Windows Firewall Group Policy settings has changed. The new settings have been applied"), (4956, "Windows Firewall has changed the active profile")),
            P("Other Policy Change Events", (4714, "Encrypted data recovery policy was changed"), (4819, "Central Access Policies on the machine have been changed"), (4826, "Boot Configuration Data loaded"), (4909, "The local policy settings for the TBS were changed"), (4910, "The group policy settings for the TBS were changed"), (5063, "A cryptographic provider operation was attempted"), (5064, "A cryptographic context operation was attempted"), (5065, "A cryptographic context modification was attempted"), (5066, "A cryptographic function operation was attempted"), (5067, "A cryptographic function modification was attempted"), (5068, "A cryptographic function provider operation was attempted"), (5069, "A cryptographic function property operation was attempted"), (5070, "A cryptographic function property modification was attempted"), (5447, "A Windows Filtering Platform filter has been changed"), (6144, "Security policy in the group policy objects has been applied successfully"), (6145, "One or more errors occurred while processing security policy in the group policy objects")),
        };

        /// <summary>
        /// Both subcategories list the same three ids, so an event id cannot tell the two apart.
        /// </summary>
        public AuditPolicy[] PrivilegeUse { get; } =
        {
            P("Non Sensitive Privilege Use", (4673, "A privileged service was called"), (4674, "An operation was attempted on a privileged object"), (4985, "The state of a transaction has changed")),
            P("Sensitive Privilege Use", (4673, "A privileged service was called"), (4674, "An operation was attempted on a privileged object"), (4985, "The state of a transaction has changed")),
        };

        /// <summary>
        /// Ends the categories: the arrays are AccountLogon, AccountManagement, DetailedTracking,
        /// DSAccess, LogonLogoff, ObjectAccess, PolicyChange, PrivilegeUse and System.
        /// </summary>
        public AuditPolicy[] System { get; } =
        {
            P("IPsec Driver", (4960, "IPsec dropped an inbound packet that failed an integrity check"), (4961, "IPsec dropped an inbound packet that failed a replay check"), (4962, "IPsec dropped an inbound packet that failed a replay check"), (4963, "IPsec dropped an inbound clear text packet that should have been secured"), (4965, "IPsec received a packet from a remote computer with an incorrect Security Parameter Index"), (5478, "IPsec Services has started successfully"), (5479, "IPsec Services has been shut down successfully"), (5480, "IPsec Services failed to get the complete list of network interfaces on the computer"), (5483, "IPsec Services failed to initialize RPC server"), (5484, "IPsec Services has experienced a critical failure and has been shut down"), (5485, "IPsec Services failed to process some IPsec filters on a plug-and-play event for network interfaces")),
            P("Other System Events", (5024, "The Windows Firewall Service has started successfully"), (5025, "The Windows Firewall Service has been stopped"), (5027, "The Windows Firewall Service was unable to retrieve the security policy from the local storage"), (5028, "The Windows Firewall Service was unable to parse the new security policy"), (5029, "The Windows Firewall Service failed to initialize the driver"), (5030, "The Windows Firewall Service failed to start"), (5032, "Windows Firewall was unable to notify the user that it blocked an application from accepting incoming connections on the network"), (5033, "The Windows Firewall Driver has started successfully"), (5034, "The Windows Firewall Driver was stopped"), (5035, "The Windows Firewall Driver failed to start"), (5037, "The Windows Firewall Driver detected critical runtime error. Terminating"), (5058, "Key file operation"), (5059, "Key migration operation"), (6400, "BranchCache: Received an incorrectly formatted response while discovering availability of content"), (6401, "BranchCache: Received invalid data from a peer. Data discarded"), (6402, "BranchCache: The message to the hosted cache offering it data is incorrectly formatted"), (6403, "BranchCache: The hosted cache sent an incorrectly formatted response to the client's message to offer it data"), (6404, "BranchCache: Hosted cache could not be authenticated using the provisioned SSL certificate"), (6405, "BranchCache: An instance of an event occurred"), (6406, "A third-party product registered with Windows Firewall"), (6407, "A third-party product updated its registration with Windows Firewall"), (6408, "Registered product failed and Windows Firewall is now controlling the filtering"), (6409, "BranchCache: A service connection point object could not be parsed")),
            P("Security State Change", (4608, "Windows is starting up"), (4616, "The system time was changed"), (4621, "Administrator recovered system from CrashOnAuditFail")),
            P("Security System Extension", (4610, "An authentication package has been loaded by the Local Security Authority"), (4611, "A trusted logon process has been registered with the Local Security Authority"), (4614, "A notification package has been loaded by the Security Account Manager"), (4622, "A security package has been loaded by the Local Security Authority"), (4697, "A service was installed in the system")),
            P("System Integrity", (4612, "Internal resources allocated for the queuing of audit messages have been exhausted, leading to the loss of some audits"), (4615, "Invalid use of LPC port"), (4618, "A monitored security event pattern has occurred"), (4816, "RPC detected an integrity violation while decrypting an incoming message"), (5038, "Code integrity determined that the image hash of a file is not valid"), (5056, "A cryptographic self-test was performed"), (5057, "A cryptographic primitive operation failed"), (5060, "Verification operation failed"), (5061, "Cryptographic operation"), (5062, "A kernel-mode cryptographic self-test was performed"), (6281, "Code Integrity determined that the page hashes of an image file are not valid"), (6410, "Code integrity determined that a file does not meet the security requirements to load into a process")),
        };
    }
}

namespace ServerManagerLibrary
{
    /// <summary>
    /// The severity of a syslog message (RFC 5424), by its value.
    /// </summary>
    public enum SyslogSeverity : byte
    {
        /// <summary>
        /// Values run 0 to 7, lower being more severe. A test for "WARNING or worse" therefore
        /// keeps values 0 through 4.
        /// </summary>
        EMERGENCY = 0,
        ALERT = 1,
        CRITICAL = 2,
        ERROR = 3,
        WARNING = 4,
        NOTICE = 5,
        INFORMATIONAL = 6,
        /// <summary>
        /// The highest value. Any byte above 7 cast to this enum has no name.
        /// </summary>
        DEBUG = 7,
    }
}
