using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A tab of a properties document that lists the simple settings (text, numbers, yes/no, a choice
    /// of an enum) of one model, or of several edited together: a setting the models differ in shows
    /// empty and is left as it is until it is given a value.
    /// </summary>
    public class ModelFieldsTabViewModel : BaseViewModel
    {
        /// <summary>What every model has and no one edits.</summary>
        private static readonly string[] EXCLUDED = { "Id", "IsDirty", "IsNew", "Parent" };

        /// <summary>
        /// The settings named (in that order), or all of them when none are named: then a type that
        /// comes with the settings of its own (TypeModel) is left to the document, which picks both.
        /// </summary>
        public ModelFieldsTabViewModel(string header, IEnumerable<object> models, params string[] names)
        {
            Header = header;
            var list = models.Where(m => m != null).ToList();
            var properties = list.Count == 0 ? new PropertyInfo[0] : list[0].GetType().GetProperties().Where(p => p.CanRead && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0 && IsSimple(p.PropertyType));
            Fields = names.Length == 0
                ? properties.Where(p => !EXCLUDED.Contains(p.Name) && !(p.Name == "Type" && p.DeclaringType.GetProperty("TypeModel") != null)).Select(p => new ModelFieldViewModel(null, p, list)).Concat(NestedFields(list)).ToList()
                : names.Select(n => properties.FirstOrDefault(p => p.Name == n)).Where(p => p != null).Select(p => new ModelFieldViewModel(null, p, list)).ToList();
        }

        /// <summary>The simple settings of the models' own settings models (thresholds, ...), named "Model.Setting".</summary>
        private static IEnumerable<ModelFieldViewModel> NestedFields(List<object> list)
        {
            if (list.Count == 0)
                return new ModelFieldViewModel[0];
            return list[0].GetType().GetProperties()
                .Where(p => typeof(BaseModel).IsAssignableFrom(p.PropertyType) && p.GetIndexParameters().Length == 0 && !EXCLUDED.Contains(p.Name))
                .Select(p => new { p.Name, Values = list.Select(m => p.GetValue(m)).ToList() })
                .Where(n => n.Values.All(v => v != null && v.GetType() == n.Values[0].GetType()))
                .SelectMany(n => new ModelFieldsTabViewModel(null, n.Values).Fields.Where(f => !f.Name.Contains(".")).Select(f => new ModelFieldViewModel(n.Name, f)));
        }

        public string Header { get; }

        public List<ModelFieldViewModel> Fields { get; }

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(TimeSpan);
        }

        public override string ToString() => Header;
    }

    /// <summary>One setting of the models a ModelFieldsTabViewModel lists: its name and its value as text.</summary>
    public class ModelFieldViewModel : BaseViewModel
    {
        private readonly PropertyInfo property;
        private readonly List<object> models;

        /// <summary>The setting of the models; a prefix names the settings model it belongs to.</summary>
        public ModelFieldViewModel(string prefix, PropertyInfo property, List<object> models)
        {
            this.property = property;
            this.models = models;
            Name = prefix == null ? property.Name : prefix + "." + property.Name;
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            Choices = type.IsEnum ? Enum.GetNames(type) : type == typeof(bool) ? new[] { bool.FalseString, bool.TrueString } : new string[0];
        }

        internal ModelFieldViewModel(string prefix, ModelFieldViewModel field) : this(prefix, field.property, field.models) { }

        public string Name { get; }

        /// <summary>The values offered (an enum's members, yes or no); empty for a setting typed in.</summary>
        public string[] Choices { get; }

        /// <summary>The models' value; empty when they differ. Text that is not a value of the setting's type throws.</summary>
        public string Value
        {
            get
            {
                var values = models.Select(m => Convert.ToString(property.GetValue(m), CultureInfo.CurrentCulture)).Distinct().ToList();
                return values.Count == 1 ? values[0] : string.Empty;
            }
            set
            {
                if (value == Value)
                    return;
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                object converted = string.IsNullOrEmpty(value) && (type != property.PropertyType || type == typeof(string)) ? null
                    : type.IsEnum ? Enum.Parse(type, value, true)
                    : type == typeof(TimeSpan) ? TimeSpan.Parse(value, CultureInfo.CurrentCulture)
                    : Convert.ChangeType(value, type, CultureInfo.CurrentCulture);
                foreach (var model in models)
                    property.SetValue(model, converted);
                NotifyPropertyChanged();
            }
        }
    }
}
