using System.Text.RegularExpressions;

namespace ServerManagerLibrary
{
    /// <summary>Checks of typed text for the number boxes of the views.</summary>
    public static class RegExUtil
    {
        private static readonly Regex NonDigits = new Regex("[^0-9]+");

        /// <summary>
        /// True when the text holds a character that is not a digit: the typed text a number box
        /// drops (its PreviewTextInput sets Handled to this).
        /// </summary>
        public static bool HasNonDigit(string text)
        {
            return NonDigits.IsMatch(text ?? "");
        }

        /// <summary>True when the text is digits only, e.g. a port.</summary>
        public static bool IsTextAllowed(string text)
        {
            return !NonDigits.IsMatch(text ?? "");
        }
    }
}
