/*
 * Gives callers one facade over isolated app storage and a document manager, both passed in
 * through the constructor. File and directory calls forward to isolated storage and catch only
 * IOException. On that exception they log it and return a fallback: a null stream, false,
 * DateTimeOffset.MinValue, or nothing for void calls. Callers must therefore check return values
 * instead of expecting exceptions. Document calls forward to the document manager and usually
 * resolve a database by name first. Some of them go through the get-or-create lookup, while others
 * need the database to exist already. The two mission listings filter by fixed document-type
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.ixberel.portable.CouchbaseLite;
using com.ixberel.portable.IsolatedStorage;
using com.ixberel.portable;
using System.Collections.Concurrent;
using com.ixberel.portable.storage.native;
using System.IO;
using EnumFileMode = com.ixberel.portable.IsolatedStorage.EnumFileMode;

namespace com.ixberel.pgcs
{
    public class StorageManager : IStorageManager
    {
        /// <summary>
        /// Type strings passed as the single-entry filter in GetListOfMissionDocuments and
        /// GetListOfMissionPackageDocuments.
        /// </summary>
        protected const string DOC_TYPE_MISSION_MANIFEST = "mission_manifest";
        protected const string DOC_TYPE_MISSION_PACKAGE = "mission_pkg";

        protected IDocumentManager documentManager;
        protected IIsolatedAppStorage isolatedAppStorage;
        protected INativeFileSystem nativeFileSystem;

        public StorageManager(IIsolatedAppStorage localStorage,
                              IDocumentManager documentManager,
                              INativeFileSystem nativeFileSystem)
        {
            this.isolatedAppStorage = localStorage;
            this.documentManager = documentManager;
            this.nativeFileSystem = nativeFileSystem;
        }

        public void CreateDirectory(string path)
        {
            try
            {
                this.isolatedAppStorage.CreateDirectory(path);
            }
            catch (IOException ex)
            {
                // Only IOException is caught here and in the methods below; other exception types
                // still reach the caller.
                Logger.Instance.LogException(ex);
            }
        }

        public Stream CreateFile(string path)
        {
            try
            {
                return this.isolatedAppStorage.CreateFile(path);
            }
            catch (IOException ex)
            {
                Logger.Instance.LogException(ex);
            }
            // Reached only after a logged IOException, so the caller gets null instead of a stream
            // and must check for it.
            return (null);
        }

        public void DeleteDirectory(string path)
        {
            try
            {
                this.isolatedAppStorage.DeleteDirectory(path);
            }
            catch (IOException ex)
            {
                Logger.Instance.LogException(ex);
            }
        }

        public void DeleteFile(string path)
        {
            try
            {
                this.isolatedAppStorage.DeleteFile(path);
            }
            catch (IOException ex)
            {
                Logger.Instance.LogException(ex);
            }
        }

        public bool FileExists(string path)
        {
            try
            {
                return this.isolatedAppStorage.FileExists(path);
            }
            catch (IOException ex)
            {
                Logger.Instance.LogException(ex);
            }
            // A failed check returns the same value as a missing file, so false does not prove the
            // file is absent.
            return false;
        }

        public bool DirectoryExists(string path)
        {
            try
            {
                return this.isolatedAppStorage.DirectoryExists(path);
            }
            catch (IOException ex)
            {
                Logger.Instance.LogException(ex);
            }
            return false;
        }

        public Stream OpenFile(string path, EnumFileMode fileMode)
        {
            try
            {
                return this.isolatedAppStorage.OpenFile(path, fileMode);
            }
            catch (IOException ex)
            {
                Logger.Instance.LogException(ex);
            }
            return null;
        }

        public DateTimeOffset GetLastWriteTime(string path)
        {
            try
            {
                return (this.isolatedAppStorage.GetLastWriteTime(path));
            }
            catch (IOException ex)
            {
                Logger.Instance.LogException(ex);
            }
            // MinValue marks failure and sorts earlier than any real write time, so timestamp
            // comparisons treat the file as the oldest.
            return (DateTimeOffset.MinValue);
        }

        public bool DocumentDatabaseExists(string name)
        {
            return (this.documentManager.DocumentDatabaseExists(name));
        }

        public bool DeleteDocumentDatabase(string name)
        {
            return (this.documentManager.DeleteDocumentDatabase(name));
        }

        public IDocumentDatabase GetOrCreateDocumentDatabase(string name)
        {
            return (this.documentManager.GetOrCreateDocumentDatabase(name));
        }

        public IDocumentDatabase GetExistingDocumentDatabase(string name)
        {
            return (this.documentManager.GetExistingDocumentDatabase(name));
        }

        public IDocument GetOrCreateDocument(string databaseName, string id, string type)
        {
            // The null-conditional yields null instead of throwing when the manager returns no
            // database.
            return (this.documentManager.GetOrCreateDocumentDatabase(databaseName)?.GetOrCreateDocument(id, type));
        }

        public IDocument GetExistingDocument(string databaseName, string id)
        {
            // Uses the existing-database lookup, so an unknown database name gives null rather
            // than a new database.
            return (this.documentManager.GetExistingDocumentDatabase(databaseName)?.GetExistingDocument(id));
        }

        public IEnumerable<IDocument> GetExistingDocumentsOfTypes(string dbName, IList<string> types)
        {
            // Goes through GetOrCreateDocumentDatabase and uses db without a null check, unlike
            // GetOrCreateDocument above.
            var db = this.documentManager.GetOrCreateDocumentDatabase(dbName);
            // Results are concatenated per type in list order, and a type listed twice yields its
            // documents twice. ToList runs every lookup here, not later when the caller
            // enumerates.
            return (types.SelectMany(type => db.GetAllDocumentsOfType(type)).ToList());
        }

        public IEnumerable<IDocument> GetExistingDocumentsOfType(string dbName, string type)
        {
            return (this.documentManager.GetOrCreateDocumentDatabase(dbName).GetAllDocumentsOfType(type).ToList());
        }

        public IDocument UpdateDocument(string databaseName, string id, IDictionary<string, object> updates)
        {
            // Resolves the database with the get-or-create lookup, not the existing-only lookup
            // used by GetExistingDocument.
            return (this.documentManager.GetOrCreateDocumentDatabase(databaseName)?.UpdateDocument(id, updates));
        }

        public bool DeleteDocument(string databaseName, string id)
        {
            var db = this.documentManager.GetExistingDocumentDatabase(databaseName);
            // Short-circuits to false when the database is missing, so DeleteDocument is never
            // called on null.
            return (db != null && db.DeleteDocument(id));
        }

        public bool DeleteDocumentsOfTypes(string dbName, IList<string> types)
        {
            return (this.documentManager.DeleteDocumentsOfTypes(dbName, types));
        }

        public IDocument SaveDocument(string databaseName, string id, string type, IDictionary<string, object> content)
        {
            // Only checks that the database exists; the save itself goes through the manager by
            // name, and a missing database gives null instead of being created.
            if (this.documentManager.GetExistingDocumentDatabase(databaseName) != null)
            {
                return (this.documentManager.SaveDocument(databaseName, id, type, content));
            }
            else
            {
                return (null);
            }
        }

        /// <summary>
        /// Reads and writes the document manager's own value, so a change here is seen by every
        /// later read through that manager.
        /// </summary>
        public string AccountTokenDefault
        {
            get
            {
                return (this.documentManager.AccountTokenDefault);
            }
            set
            {
                this.documentManager.AccountTokenDefault = value;
            }
        }

        public INativeFileSystem NativeFileSystem
        {
            get
            {
                return (this.nativeFileSystem);
            }
        }

        public string MissionSupportedSchemaJson
        {
            get
            {
                // A fixed JSON object whose schema array holds two version strings; the plugin's
                // schema command writes it out unchanged.
                return ("{\"schema\": [\"1.1.1.1\", \"1.501.1.1\"]}");
            }
        }

        public IEnumerable<IDocument> GetListOfMissionDocuments(string dbName, string schemaTemplate = "", string schemaXlate = "")
        {
            List<string> types = new List<string> { DOC_TYPE_MISSION_MANIFEST, };
            // Calls the manager's multi-type lookup directly, with no ToList step, so the caller
            // gets whatever sequence the manager returns.
            var documents = this.documentManager.GetExistingDocumentsOfTypes(dbName, types);
            return documents;
        }

        public IEnumerable<IDocument> GetListOfMissionPackageDocuments(string dbName, string schemaXlate = "")
        {
            List<string> types = new List<string> { DOC_TYPE_MISSION_PACKAGE, };
            // Same lookup as the mission listing, filtered only by the package type string.
            var documents = this.documentManager.GetExistingDocumentsOfTypes(dbName, types);
            return documents;
        }
    }
}
