using ServerManagerLibrary;
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ServerManagerService
{
    /// <summary>
    /// Tests items of type T against a filter model. A complex filter is a tree of criteria
    /// groups read left to right: each child joins the result so far with its Logical ("AND" or
    /// "OR"; the first child has none), a group marked IsEndOfGroup only closes a bracket, and a
    /// group with Not negates its bracket. Each criteria is tested by the subclass (IsMatch(c, e)),
    /// which compares the item's value with the helpers below.
    /// </summary>
    public abstract class BaseFilterService<B, T> where B : BaseFilterCriteriaModel
    {
        protected FilterModel Model { get; }

        protected BaseFilterService(FilterModel model)
        {
            Model = model;
        }

        /// <summary>Tests one criteria against the item.</summary>
        public abstract bool IsMatch(GenericComplexCriteria c, T e);

        /// <summary>True when the item passes the filter; a filter without criteria passes everything.</summary>
        public bool IsMatch(T e)
        {
            var complex = (Model?.TypeModel as BaseSubTypeFilterModel)?.TypeModel as BaseComplexFilterModel
                ?? Model?.TypeModel as BaseComplexFilterModel;
            if (complex == null)
            {
                return true;
            }
            return IsMatch(complex.Group, e) ?? true;
        }

        private bool? IsMatch(CriteriaGroup group, T e)
        {
            bool? result = null;
            foreach (var child in group.Children)
            {
                bool? match;
                if (child is CriteriaGroup g)
                {
                    if (g.IsEndOfGroup)
                    {
                        continue;
                    }
                    match = IsMatch(g, e);
                    if (match.HasValue && g.Not)
                    {
                        match = !match.Value;
                    }
                }
                else if (child is GenericComplexCriteria c)
                {
                    match = IsMatch(c, e);
                }
                else
                {
                    continue;
                }

                if (!match.HasValue)
                {
                    continue;
                }
                if (!result.HasValue)
                {
                    result = match;
                }
                else if (string.Equals(child.Logical, "OR", StringComparison.OrdinalIgnoreCase))
                {
                    result = result.Value || match.Value;
                }
                else
                {
                    result = result.Value && match.Value;
                }
            }
            return result;
        }

        protected bool IsMatch(GenericComplexCriteria c, bool value)
        {
            bool expected;
            if (!bool.TryParse(c.GenericPropertyModel.Value, out expected))
            {
                return false;
            }
            return Compare(c.Operand, value.CompareTo(expected));
        }

        protected bool IsMatch(GenericComplexCriteria c, DateTime value)
        {
            DateTime expected;
            if (!DateTime.TryParse(c.GenericPropertyModel.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out expected))
            {
                return false;
            }
            return Compare(c.Operand, value.CompareTo(expected));
        }

        protected bool IsMatch(GenericComplexCriteria c, int value)
        {
            int expected;
            if (!int.TryParse(c.GenericPropertyModel.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out expected))
            {
                return false;
            }
            return Compare(c.Operand, value.CompareTo(expected));
        }

        protected bool IsMatch(GenericComplexCriteria c, string value)
        {
            var expected = c.GenericPropertyModel.Value ?? string.Empty;
            var comparison = c.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            if (c.UseRegEx)
            {
                var options = c.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase;
                var found = Regex.IsMatch(value, expected, options);
                return c.Operand == BaseCriteria.DOES_NOT_CONTAIN || c.Operand == "!=" || c.Operand == "<>" ? !found : found;
            }
            if (c.Operand == BaseCriteria.CONTAINS)
            {
                return value.IndexOf(expected, comparison) >= 0;
            }
            if (c.Operand == BaseCriteria.DOES_NOT_CONTAIN)
            {
                return value.IndexOf(expected, comparison) < 0;
            }
            return Compare(c.Operand, string.Compare(value, expected, comparison));
        }

        /// <summary>Reads a comparison result (value against expected) through the operand.</summary>
        private static bool Compare(string operand, int order)
        {
            switch (operand)
            {
                case "=":
                case "==":
                    return order == 0;
                case "!=":
                case "<>":
                    return order != 0;
                case ">":
                    return order > 0;
                case ">=":
                    return order >= 0;
                case "<":
                    return order < 0;
                case "<=":
                    return order <= 0;
                default:
                    return false;
            }
        }
    }
}
