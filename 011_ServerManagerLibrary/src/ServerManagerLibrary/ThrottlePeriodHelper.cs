namespace ServerManagerLibrary
{
    /// <summary>
    /// The unit of a period (ThrottlePeriodTypes) as the unit of a waiting time.
    /// </summary>
    public static class ThrottlePeriodHelper
    {
        public static ClearFrequencyUnits Convert(ThrottlePeriodTypes units)
        {
            switch (units)
            {
                case ThrottlePeriodTypes.SECOND: return ClearFrequencyUnits.Seconds;
                case ThrottlePeriodTypes.HOUR: return ClearFrequencyUnits.Hours;
                case ThrottlePeriodTypes.DAY: return ClearFrequencyUnits.Days;
                default: return ClearFrequencyUnits.Minutes;
            }
        }
    }
}
