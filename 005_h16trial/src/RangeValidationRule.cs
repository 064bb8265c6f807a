using ServerManagerLibrary;
using System.Globalization;
using System.Windows.Controls;

namespace ServerManager
{
    public class RangeValidationRule : ValidationRule
    {
        public int MinValue { get; set; }
        public int MaxValue { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            int num;
            // Any text that is not a whole integer fails here, including decimals and blanks.
            if (!int.TryParse(value.ToString(), out num))
            {
                return new ValidationResult(false, Resources.VALIDATION_ERROR_NOT_AN_INTEGER);
            }
            // Both bounds are inclusive: with MinValue 1 and MaxValue 10, 1 and 10 pass, 0 and 11
            // fail.
            if (num < MinValue)
            {
                return new ValidationResult(false, $"{Resources.VALIDATION_ERROR_GREATER_THAN}  {MinValue}");
            }
            if (num > MaxValue)
            {
                return new ValidationResult(false, $"{Resources.VALIDATION_ERROR_LESS_THAN}  {MaxValue}");
            }
            return ValidationResult.ValidResult;
        }

    }
}
