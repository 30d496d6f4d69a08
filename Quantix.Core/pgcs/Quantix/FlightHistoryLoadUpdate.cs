namespace com.ixberel.pgcs.Quantix
{
	/// <summary>
	/// Progress of a flight history search: whether it is loading, whether it is done, and how many
	/// of the histories found are loaded.
	/// </summary>
	public delegate void FlightHistoryLoadUpdate(bool loading, bool done, int total, int loaded);
}
