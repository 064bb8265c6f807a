namespace ServerManager
{
	/// <summary>
	/// The kinds of pop-up notification a toast can show.
	/// </summary>
	public enum ToastTypes {Success, Info, Notice, Error}
}
