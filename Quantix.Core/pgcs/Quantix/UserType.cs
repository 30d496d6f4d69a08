namespace com.ixberel.pgcs.Quantix
{
	/// <summary>
	/// The kind of user the controller reports on login. Only an engineer opens the engineering
	/// page.
	/// </summary>
	public enum UserType
	{
		Engineer
	}
}
