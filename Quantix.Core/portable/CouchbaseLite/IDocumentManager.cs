/*
 * Contract for a facade that reaches databases and documents by database name, adding queries and
 * deletes across several types, a whole-content save, a default account token, and a
 * newDocumentSaved event with a matching OnNewDocumentSaved method.
 */
using System.Collections.Generic;
using System.Collections;

namespace com.ixberel.portable.CouchbaseLite
{
    public interface IDocumentManager
    {
        event NewDocumentSaved newDocumentSaved;

        void OnNewDocumentSaved(string docType, string docName);

        bool DocumentDatabaseExists(string dbName);

        bool DeleteDocumentDatabase(string dbName);

        IDocumentDatabase GetOrCreateDocumentDatabase(string dbName);

        IDocumentDatabase GetExistingDocumentDatabase(string dbName);

        IDocument GetOrCreateDocument(string dbName, string id, string type);

        IDocument GetExistingDocument(string dbName, string id);        

        IEnumerable<IDocument> GetExistingDocumentsOfTypes(string dbName, IList<string> types);

        IDocument UpdateDocument(string dbName, string id, IDictionary<string, object> updates);

        bool DeleteDocument(string dbName, string id);

        bool DeleteDocumentsOfTypes(string dbName, IList<string> types);

        /// <summary>
        /// Takes id, type and a full content dictionary together, whereas UpdateDocument takes only
        /// an id and an updates dictionary.
        /// </summary>
        IDocument SaveDocument(string dbName, string id, string type, IDictionary<string, object> content);

        string AccountTokenDefault { get; set; }
    }
}
