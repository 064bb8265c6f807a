namespace ServerManagerLibrary
{
    public static class ResultTypesExtensions
    {
        /// <summary>
        /// The alert flags of ResultTypes; the rest of a value is the result kind.
        /// </summary>
        public const ResultTypes ALERT_FLAGS = ResultTypes.AlertIfResultEmpty | ResultTypes.SendPreviousAlertId | ResultTypes.AlertIfResponseIsNotExist | ResultTypes.AlertIfInternalError | ResultTypes.ClearAlertsIfResponseIsGood;
    }
}
