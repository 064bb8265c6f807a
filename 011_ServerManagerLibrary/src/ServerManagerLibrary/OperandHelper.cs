/*
 * Turns a comparison operand stored as text into an OperandTypes value; "==" and "<>" are taken as
 * other spellings of equal and not equal.
 */
namespace ServerManagerLibrary
{
    /// <summary>
    /// Reads the operands the 2018 edition stored as text (">", ">=", "<", "<=", "=", "!=").
    /// </summary>
    public static class OperandHelper
    {
        public static OperandTypes Import(string operand)
        {
            switch (operand?.Trim())
            {
                case ">": return OperandTypes.GreaterThan;
                case "<": return OperandTypes.LessThan;
                case "<=": return OperandTypes.LessThanOrEqual;
                case "=":
                case "==": return OperandTypes.Equal;
                case "!=":
                case "<>": return OperandTypes.NotEqual;
                // Null, empty, ">=" and any text not matched above all land here, so
                // GreaterThanOrEqual is both the fallback and the result for ">=".
                default: return OperandTypes.GreaterThanOrEqual;
            }
        }
    }
}
