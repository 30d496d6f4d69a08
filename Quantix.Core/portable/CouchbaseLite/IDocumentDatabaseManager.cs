/*
 * Contract for checking, deleting, creating or opening document databases by name.
 */
namespace com.ixberel.portable.CouchbaseLite
{
	public interface IDocumentDatabaseManager
	{
		bool DatabaseExists(string name);

		bool DeleteDatabase(string name);

        IDocumentDatabase GetOrCreateDatabase(string name);

        IDocumentDatabase GetExistingDatabase(string name);

	}
}
