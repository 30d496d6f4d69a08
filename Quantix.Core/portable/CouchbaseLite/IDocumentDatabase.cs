/*
 * Contract for a named, disposable document store: get-or-create, lookup, update and delete of
 * documents by id, bulk listing and deletion by type, and view retrieval by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace com.ixberel.portable.CouchbaseLite
{
    public interface IDocumentDatabase : IDisposable
    {
        string Name { get; }

        /// <summary>
        /// Gets or creates a Document in the current DocumentDatbase
        /// </summary>
        /// <returns>The document.</returns>
        /// <param name="id">Identifier.</param>
        IDocument GetOrCreateDocument(string id, string type);

        /// <summary>
        /// Takes only an id, with no type to assign as GetOrCreateDocument has.
        /// </summary>
        IDocument GetExistingDocument(string id);

        IDocument UpdateDocument(string id, IDictionary<string, object> updates);

        bool DeleteDocument(string id);

        IView GetView(string viewName);

        IEnumerable<IDocument> GetAllDocuments();

        IEnumerable<IDocument> GetAllDocumentsOfType(string type);

        bool DeleteAllDocumentsOfType(string type);
    }
}
