/*
 * Declares one contract for two kinds of storage: path-based file and directory operations that
 * create, open, delete and query files and folders, and document-database operations where each
 * document is addressed by a database name plus an id. Document lookups come in get-or-create and
 * existing-only forms, and documents can also be fetched or deleted by type.
 */
using System;
using System.IO;
using com.ixberel.portable.IsolatedStorage;
using System.Collections.Generic;
using com.ixberel.portable.CouchbaseLite;
using com.ixberel.portable.storage.native;
using EnumFileMode = com.ixberel.portable.IsolatedStorage.EnumFileMode;

namespace com.ixberel.pgcs {
    public interface IStorageManager {

        void CreateDirectory(String path);
        Stream CreateFile(String path);
        void DeleteDirectory(String path);
        void DeleteFile(String path);
        bool FileExists(String path);
        bool DirectoryExists(String path);
        /// <summary>
        /// The mode type is the IsolatedStorage EnumFileMode, fixed by the alias above, which wins
        /// over any same-named type in the other imported namespaces.
        /// </summary>
        Stream OpenFile(String path, EnumFileMode fileMode);
        DateTimeOffset GetLastWriteTime(string path);
        bool DocumentDatabaseExists(string dbName);
        bool DeleteDocumentDatabase(string dbName);
        IDocumentDatabase GetOrCreateDocumentDatabase(string dbName);
        IDocumentDatabase GetExistingDocumentDatabase(string dbName);
        /// <summary>
        /// Only the creating overload takes a type, which is needed when no document exists yet.
        /// </summary>
        IDocument GetOrCreateDocument(string dbName, string id, string type);
        IDocument GetExistingDocument(string dbName, string id);
        IEnumerable<IDocument> GetExistingDocumentsOfTypes(string dbName, IList<string> types);
        IEnumerable<IDocument> GetExistingDocumentsOfType(string dbName, String type);
        IDocument UpdateDocument(string dbName, string id, IDictionary<string, object> updates);
        bool DeleteDocument(string dbName, string id);
        bool DeleteDocumentsOfTypes(string dbName, IList<string> types);
        IDocument SaveDocument(String dbName, String id, String type, IDictionary<String, object> content);

        /// <summary>
        /// This is the only settable member; the other two properties are read-only.
        /// </summary>
        string AccountTokenDefault { get; set; }
        INativeFileSystem NativeFileSystem { get; }
        string MissionSupportedSchemaJson { get; }

        /// <summary>
        /// These optional defaults are copied into each caller when the caller is built, so
        /// changing them here reaches existing callers only after they are rebuilt.
        /// </summary>
        IEnumerable<IDocument> GetListOfMissionDocuments(string dbName, string schemaTemplate = "", string schemaXlate = "");
        IEnumerable<IDocument> GetListOfMissionPackageDocuments(string dbName, string schemaXlate = "");

    }
}
