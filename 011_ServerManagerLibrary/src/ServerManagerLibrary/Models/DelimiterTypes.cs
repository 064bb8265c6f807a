namespace ServerManagerLibrary
{
    /// <summary>
    /// How the lines of a text log are joined into entries.
    /// </summary>
    public enum DelimiterTypes : byte
    {
        /// <summary>An entry starts at a line that begins with (or matches) Delimiter.</summary>
        DELIMITER = 0,
        /// <summary>An entry starts at a line that begins with one of the ';'-separated prefixes in Delimiter.</summary>
        PREDEFINED = 1,
        /// <summary>An entry ends at a line that ends with (or matches) EndDelimiter.</summary>
        BEGIN_END = 2,
        /// <summary>The file is one line; entries end with EndDelimiter.</summary>
        SINGLE_LINE = 3,

        Header = DELIMITER,
        NewEntry = DELIMITER,
        Service = PREDEFINED,
        NewCustomLine = PREDEFINED,
        EndOfLine = BEGIN_END,
        Custom = BEGIN_END,
        EndOfFile = SINGLE_LINE,
        SingleLine = SINGLE_LINE,
    }
}
