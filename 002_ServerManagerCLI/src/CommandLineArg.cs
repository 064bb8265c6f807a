using System.Collections.Generic;
using System.Text;
using Resources = ServerManagerLibrary.Resources;

namespace ServerManagerCLI
{
    /// <summary>
    /// Represents a command line argument.
    /// </summary>
    public class CommandLineArg
    {
        /// <summary>
        /// The command line argument key.
        /// </summary>
        public string Arg;

        /// <summary>
        /// Friendly name of the command line parameter.
        /// </summary>
        public string Name;

        /// <summary>
        /// Parameter's description.
        /// </summary>
        public string Description;

        /// <summary>
        /// Possible values.
        /// </summary>
        public string PossibleValues;

        /// <summary>
        /// If omitted, what is the default.
        /// </summary>
        public string DefaultValue;

        /// <summary>
        /// <c>true</c> if the argument is optional, <c>false</c> otherwise.
        /// </summary>
        public bool IsOptional;

        /// <summary>
        /// Returns a string[] containing the argument, its name and the description of the expected values.
        /// </summary>
        /// <returns>string[].</returns>
        public string[] ToRow()
        {
            // The lines are collected first and joined afterwards, so empty possible or default
            // values add no line at all.
            List<string> lines = new List<string>();
            lines.Add(Description);
            if (!string.IsNullOrEmpty(PossibleValues))
            {
                lines.Add($"{Resources.CLI_POSSIBLE_VALUES}: {PossibleValues}");
            }

            if (!string.IsNullOrEmpty(DefaultValue))
            {
                lines.Add($"{Resources.CLI_DEFAULT_VALUE}: {DefaultValue}");
            }

            // This line is always added, so every row shows whether the argument is optional, even
            // when nothing else is set.
            lines.Add($"{Resources.CLI_OPTIONAL}: {IsOptional}");
            StringBuilder row = new StringBuilder();
            foreach (string s in lines)
            {
                row.AppendLine(s);
            }

            // AppendLine ends every line with the platform newline, which is "\r\n" on .NET
            // Framework, so the last one is cut off below.
            string help = row.ToString();
            if (help.EndsWith("\r\n"))
            {
                help = help.Substring(0, help.Length - 2);
            }

            // The cells match the Arguments, Name and Description columns of the table the row is
            // added to.
            return new string[] { $"-{Arg}", Name, help ?? "" };
        }
    }
}
