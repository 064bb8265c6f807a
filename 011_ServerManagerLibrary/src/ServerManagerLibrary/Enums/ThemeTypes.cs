namespace ServerManagerLibrary
{
    /// <summary>The console's colour themes (its Theme setting holds the number).</summary>
    public enum ThemeTypes : byte
    {
        Light = 0,
        Dark = 1
    }
}
