namespace ServerManagerLibrary
{
    /// <summary>
    /// Lines that start the explanatory footer Windows appends to some Security event messages;
    /// the message is cut where the footer begins.
    /// </summary>
    public static class SecurityFooters
    {
        public const string THE_SUBJECT = "This event is generated";
        public const string TOKEN_ELEVATION_TYPE = "Token Elevation Type indicates";
    }
}
