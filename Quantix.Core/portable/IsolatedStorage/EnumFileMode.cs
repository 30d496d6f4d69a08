/*
 * File open modes; the last three are aliases of earlier values.
 */
namespace com.ixberel.portable.IsolatedStorage
{
	public enum EnumFileMode
	{
		Append,
		Create,
		CreateNew,
		Open,
		OpenOrCreate,
		Truncate,
		OpenExisting = Open,
		Overwrite = Truncate,
		OpenCreate = OpenOrCreate
	}
}
