namespace ServerManagerService {
	/// <summary>
	/// NoWarning is 0, so a default value means no warning.
	/// </summary>
	public enum _LeapIndicator {
		// warning of an impending leap second to be inserted or deleted in the last minute of the current day.
		NoWarning, 
		
		LastMinute61, 
		
		LastMinute59, 
		
		// server clock not synchronized
		Alarm 
	}
}
