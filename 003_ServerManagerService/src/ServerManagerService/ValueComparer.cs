using System;
using System.Globalization;
using System.Text.RegularExpressions;
using ServerManagerLibrary;

namespace ServerManagerService
{
    /// <summary>
    /// Compares a value read by a monitor (an SNMP variable, a query's value) with the template's
    /// value: as numbers when both are numbers, otherwise as text, where only Equal and NotEqual
    /// apply (with a regular expression, Equal means the expression matches).
    /// </summary>
    public static class ValueComparer
    {
        public static bool IsMatch(OperandTypes operand, string actual, string expected, bool matchCase, bool useRegEx)
        {
            actual = actual ?? string.Empty;
            expected = expected ?? string.Empty;
            if (!useRegEx
                && decimal.TryParse(actual, NumberStyles.Any, CultureInfo.InvariantCulture, out var a)
                && decimal.TryParse(expected, NumberStyles.Any, CultureInfo.InvariantCulture, out var e))
            {
                switch (operand)
                {
                    case OperandTypes.GreaterThan: return a > e;
                    case OperandTypes.GreaterThanOrEqual: return a >= e;
                    case OperandTypes.LessThan: return a < e;
                    case OperandTypes.LessThanOrEqual: return a <= e;
                    case OperandTypes.Equal: return a == e;
                    default: return a != e;
                }
            }
            bool equal;
            if (useRegEx)
            {
                equal = Regex.IsMatch(actual, expected, matchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
            }
            else
            {
                equal = string.Equals(actual, expected, matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
            }
            return operand == OperandTypes.NotEqual ? !equal : equal;
        }
    }
}
