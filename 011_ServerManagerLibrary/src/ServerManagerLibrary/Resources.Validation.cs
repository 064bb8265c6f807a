/*
 * Supplies the fixed English messages that range validation shows when input is not a whole number
 * or falls outside its lower or upper bound.
 */
namespace ServerManagerLibrary
{
    /// <summary>The messages of the console's range validation (RangeValidationRule).</summary>
    public static partial class Resources
    {
        public static string VALIDATION_ERROR_NOT_AN_INTEGER => "Enter a whole number.";
        public static string VALIDATION_ERROR_GREATER_THAN => "Enter a number greater than or equal to";
        public static string VALIDATION_ERROR_LESS_THAN => "Enter a number less than or equal to";
    }
}
