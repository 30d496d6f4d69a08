namespace com.ixberel.pgcs.Quantix
{
	/// <summary>
	/// Marks the keeper of the survey fields (FieldManager).
	/// </summary>
	public interface IFieldManager
	{
	}
}
