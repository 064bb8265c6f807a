namespace ServerManagerLibrary
{
    /// <summary>
    /// How often a fixed schedule fires.
    /// </summary>
    public enum FrequencyTypes : byte
    {
        /// <summary>Every EveryXMinutes minutes.</summary>
        MinuteIncrements = 1,
        /// <summary>Every EveryXSeconds seconds.</summary>
        Second = 2,
        /// <summary>Every EveryXMinutes minutes, counted from midnight.</summary>
        Minute = 3,
        /// <summary>Every EveryXHours hours, counted from midnight.</summary>
        Hourly = 4,
        /// <summary>Once a day at TimeOfDay.</summary>
        Daily = 5,
        /// <summary>Once a week on DayOfWeek at TimeOfDay.</summary>
        Weekly = 6,
        /// <summary>Once a month on DayOfMonth at TimeOfDay.</summary>
        Monthly = 7,

        EveryXSeconds = Second,
    }
}
