using System;

namespace ServerManagerLibrary
{
    /// <summary>A choice offered in a drop-down that stands for a member of an enum (the theme of MiscPropertiesControl).</summary>
    public class PolymorphicType<T> : PolymorphicTypeViewModel where T : struct
    {
        public PolymorphicType(T type, string name) : base(Convert.ToInt32(type), name)
        {
            Type = type;
        }

        public T Type { get; }

        public override string ToString() => Name;
    }
}
