using System.Collections.Generic;

namespace com.ixberel.portable.CouchbaseLite
{
    /// <summary>
    /// A typed document inside a named database, read through its current revision or its
    /// properties.
    /// </summary>
    public interface IDocument
    {
        /// <summary>
        /// Gets the id of the doc.
        /// </summary>
        string Id { get; }

        string DocType { get; }

        string DatabaseName { get; }
        /// <summary>
        /// Gets the current revision.
        /// </summary>
        IRevision CurrentRevision { get; }

        IDictionary<string, object> Properties { get; }

        /// <summary>
        /// Returns a document rather than modifying in place, so callers should use the returned
        /// instance.
        /// </summary>
        IDocument Update(IDictionary<string, object> properties);

        object GetProperty(string property);
    }
}
