using System.Collections.Generic;
using XPlatformShared.Formatting;
using Resources = ServerManagerLibrary.Resources;

namespace ServerManagerCLI
{
    /// <summary>
    /// Represents a command that can be invoked on a remote manager.
    /// </summary>
    public class Command
    {
        /// <summary>
        /// Command's name, used with the prefix -.
        /// </summary>
        public string Arg;

        /// <summary>
        /// Commands name displayed in the CLI usage.
        /// </summary>
        public string Name;

        /// <summary>
        /// Display description in the CLI usage.
        /// </summary>
        public string Description;

        /// <summary>
        /// Command's required arguments.
        /// </summary>
        public List<CommandLineArg> Args = new List<CommandLineArg>();

        /// <summary>
        /// Builds the descriptive string of the command.
        /// </summary>
        public string[] ToRow()
        {
            // Builds a nested table of the command's parameters so it can sit inside the
            // description cell of the outer usage table.
            AsciiTable table = new AsciiTable(false);
            table.AddColumn(Resources.ARGUMENTS);
            table.AddColumn(Resources.NAME);
            table.AddColumn(Resources.DESCRIPTION);
            foreach (CommandLineArg arg in Args)
            {
                table.AddRow(arg.ToRow());
            }

            string help = table.Generate();
            // The trailing line break is trimmed so the nested table does not add an empty line at
            // the bottom of the outer cell.
            if (help.EndsWith("\r\n"))
            {
                help = help.Substring(0, help.Length - 2);
            }

            // Returns the three cells that match the outer table's Arguments, Name and Description
            // columns, in that order.
            return new string[] { "-" + Arg, Name, Description + "\r\n\r\n" + $"{Resources.CLI_PARAMETERS}:" + "\r\n" + help };
        }
    }
}
