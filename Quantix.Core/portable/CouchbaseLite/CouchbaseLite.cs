/*
 * Wraps Couchbase Lite databases, documents and view queries behind the IDocument* interfaces.
 * DocumentManager is the entry point. Each call resolves a database by name through
 * IDocumentDatabaseManager, which caches DocumentDatabase wrappers over Manager.SharedInstance,
 * and then delegates to that DocumentDatabase, which in turn caches CbDocument wrappers by
 * document id. CbDocument, CbRevision and DocumentDatabase look the Couchbase database up again by
 * name through the shared Manager, and queries flow from CbView to CbQuery, whose results are read
 * through CbQueryEnumerator and CbQueryRow. Each of the three manager and database classes holds
 * its own lock; where a method calls a sibling while holding it, as SaveDocument and
 * GetOrCreateDatabase do, the lock is re-entered on the same thread, which C# lock permits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Couchbase.Lite.Storage.CustomSQLite;
using Android.App;

using Document = Couchbase.Lite.Document;
using Manager = Couchbase.Lite.Manager;
using Query = Couchbase.Lite.Query;
using QueryEnumerator = Couchbase.Lite.QueryEnumerator;
using QueryRow = Couchbase.Lite.QueryRow;
using Revision = Couchbase.Lite.Revision;
using View = Couchbase.Lite.View;
using Database = Couchbase.Lite.Database;

namespace com.ixberel.portable.CouchbaseLite
{
    /// <summary>
    /// Facade keyed by database name: every document call resolves the database, creating it if
    /// absent, passes the id through EnforceValidDocumentId, and runs the database operation under
    /// this object's lock. In most methods the database lookup happens before the lock is taken, so
    /// it is serialized only by the database manager's own lock.
    /// </summary>
    public class DocumentManager : CbBase, IDocumentManager
    {
        private readonly IDocumentDatabaseManager documentDatabaseManager;
        private readonly object syncLock;

        public string AccountTokenDefault { get; set; } = "db_default";

        public DocumentManager(IDocumentDatabaseManager documentDatabaseManager)
        {
            this.documentDatabaseManager = documentDatabaseManager;
            syncLock = new object();
        }

        public event NewDocumentSaved newDocumentSaved;

        /// <summary>
        /// Nothing in these classes raises newDocumentSaved except this method, and the
        /// null-conditional invoke makes it a no-op when there are no subscribers.
        /// </summary>
        public void OnNewDocumentSaved(string docType, string docName)
        {
            newDocumentSaved?.Invoke(docType, docName);
        }

        public bool DocumentDatabaseExists(string dbName)
        {
            return documentDatabaseManager.DatabaseExists(dbName);
        }

        /// <summary>
        /// Creates the Couchbase database when absent, whereas GetExistingDocumentDatabase below
        /// returns null when neither the cache nor Couchbase has it.
        /// </summary>
        public IDocumentDatabase GetOrCreateDocumentDatabase(string dbName)
        {
            return documentDatabaseManager.GetOrCreateDatabase(dbName);
        }

        public IDocumentDatabase GetExistingDocumentDatabase(string dbName)
        {
            return documentDatabaseManager.GetExistingDatabase(dbName);
        }

        public bool DeleteDocumentDatabase(string dbName)
        {
            return documentDatabaseManager.DeleteDatabase(dbName);
        }

        /// <summary>
        /// The type is used only when the database has no cached wrapper for the id; a cached
        /// document is returned as is, whatever its stored type. Returns null when the database
        /// wrapper is null.
        /// </summary>
        public IDocument GetOrCreateDocument(string dbName, string id, string type)
        {
            var db = documentDatabaseManager.GetOrCreateDatabase(dbName);
            lock (syncLock)
            {
                return db?.GetOrCreateDocument(EnforceValidDocumentId(id), type);
            }
        }

        /// <summary>
        /// Resolves the database with GetOrCreateDatabase, so asking for a document in an unknown
        /// database creates that database as a side effect.
        /// </summary>
        public IDocument GetExistingDocument(string dbName, string id)
        {
            var db = documentDatabaseManager.GetOrCreateDatabase(dbName);
            lock (syncLock)
            {
                return db?.GetExistingDocument(EnforceValidDocumentId(id));
            }
        }

        /// <summary>
        /// Merges key by key onto the stored properties (see DocumentDatabase.UpdateDocument),
        /// unlike SaveDocument, which replaces the whole document.
        /// </summary>
        public IDocument UpdateDocument(string dbName, string id, IDictionary<string, object> updates)
        {
            var db = documentDatabaseManager.GetOrCreateDatabase(dbName);
            lock (syncLock)
            {
                return db?.UpdateDocument(EnforceValidDocumentId(id), updates);
            }
        }

        /// <summary>
        /// False when the database is null; otherwise whatever DocumentDatabase.DeleteDocument
        /// reports.
        /// </summary>
        public bool DeleteDocument(string dbName, string id)
        {
            var db = documentDatabaseManager.GetOrCreateDatabase(dbName);
            lock (syncLock)
            {
                return db != null && db.DeleteDocument(EnforceValidDocumentId(id));
            }
        }

        /// <summary>
        /// Deletes documents one at a time through DeleteDocument, so the id cache stays in step,
        /// and returns true however many were removed. Example: types ["a","b"] runs the
        /// all-documents scan twice, deleting the doc_type "a" matches and then the "b" matches.
        /// </summary>
        public bool DeleteDocumentsOfTypes(string dbName, IList<string> types)
        {
            var db = documentDatabaseManager.GetOrCreateDatabase(dbName);
            lock (syncLock)
            {
                foreach (var type in types)
                {
                    foreach (var doc in db.GetAllDocumentsOfType(type))
                    {
                        db.DeleteDocument(doc.Id);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Replaces rather than merges. Any stored document with the id is deleted, a fresh one is
        /// created with the type, and its user properties are set to the four fields below, with
        /// the database name also written as account_token. Returns null when id, type or
        /// databaseName is empty, or when a CouchbaseLiteException is raised.
        /// </summary>
        public IDocument SaveDocument(string databaseName, string id, string type,
            IDictionary<string, object> content)
        {
            IDocument doc = null;
            lock (syncLock)
            {
                try
                {
                    if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(type) && !string.IsNullOrEmpty(databaseName))
                    {
                        var db = documentDatabaseManager.GetOrCreateDatabase(databaseName);
                        var docId = EnforceValidDocumentId(id);
                        if (db != null)
                        {
                            // The existence check and the delete go through this class's own
                            // public methods, which take syncLock again; that is a re-entrant
                            // acquire on this thread.
                            if (GetExistingDocument(databaseName, docId) != null)
                            {
                                DeleteDocument(databaseName, docId);
                            }
                            // The delete removed the cached wrapper, so a new CbDocument is built
                            // here, and it writes an initial revision if the Couchbase document
                            // has no properties.
                            var newDoc = GetOrCreateDocument(databaseName, docId, type);
                            // the content is stored as its JSON text, which is how every reader takes it
                            var dc = new Dictionary<string, object>
                            {
                                {"doc_type", type},
                                {"doc_id", docId},
                                {"account_token", databaseName},
                                {"content", Newtonsoft.Json.JsonConvert.SerializeObject(content) }
                            };
                            // Update uses SetUserProperties, so the saved revision holds only
                            // these four keys besides the underscore-prefixed system keys.
                            // Example: content {"n":1} ends up under "content" as the string
                            // {"n":1}.
                            doc = newDoc.Update(dc);
                        }
                    }
                }
                catch (global::Couchbase.Lite.CouchbaseLiteException)
                {
                }
            }
            return doc;
        }

        /// <summary>
        /// An empty databaseName yields an empty list, and empty entries in types are skipped.
        /// Results are appended in the order of types, so repeating a type in the list repeats its
        /// documents.
        /// </summary>
        public IEnumerable<IDocument> GetExistingDocumentsOfTypes(string databaseName, IList<string> types)
        {
            lock (syncLock)
            {
                var docs = new List<IDocument>();
                if (!string.IsNullOrEmpty(databaseName))
                {
                    var db = documentDatabaseManager.GetOrCreateDatabase(databaseName);
                    if (db != null)
                    {
                        foreach (var type in types)
                        {
                            if (!string.IsNullOrEmpty(type))
                            {
                                // The doc_type view emits doc_type as key and the id as value. The
                                // whole view is run once per requested type and filtered in
                                // memory, and each row's value is resolved back to a document by
                                // id.
                                var query = db.GetView("doc_type").CreateQuery().Run();
                                docs.AddRange(query
                                    .Where(row => Equals(row.Key, type))
                                    .Select(row => db.GetExistingDocument(row.Value.ToString())));
                            }
                        }
                    }
                }
                return docs;
            }
        }
    }
    
    /// <summary>
    /// Holds one Couchbase database and a per-instance cache of CbDocument wrappers keyed by
    /// enforced id. Lookups fill the cache from storage, and deletes remove entries so a later
    /// lookup reads storage again. The four single-document methods catch CouchbaseLiteException
    /// and report it as null or false.
    /// </summary>
    public class DocumentDatabase : CbBase, IDocumentDatabase
    {
        private readonly Database database;
        /// <summary>
        /// Only GetOrCreateDocument, GetExistingDocument and UpdateDocument add entries here, and
        /// the two delete methods remove them; GetAllDocuments and GetAllDocumentsOfType return
        /// fresh wrappers that are not cached.
        /// </summary>
        private readonly IDictionary<string, IDocument> documents;
        private readonly object syncLock;

        /// <summary>
        /// GetDatabase opens the named Couchbase database, creating it if absent, before the views
        /// that DocumentManager queries are registered.
        /// </summary>
        public DocumentDatabase(string name)
        {
            syncLock = new object();
            database = Manager.SharedInstance.GetDatabase(name);

            documents = new Dictionary<string, IDocument>();

            // Couchbase Lite rebuilds a view index only when its version string changes. If either
            // map function is edited, its version must be bumped, or old index rows stay in use.
            // The id is the stored "_id", which every document has, also one saved without
            // "doc_id".
            database.GetView("doc_type").SetMap((doc, emit) => emit(doc["doc_type"], doc["_id"]), "2");
            database.GetView("doc_id").SetMap((doc, emit) => emit(doc["_id"], doc["doc_type"]), "2");
        }
        
        public string Name => database.Name;

        /// <summary>
        /// A cached wrapper wins over the given type. On a miss the CbDocument constructor loads or
        /// creates the Couchbase document and may save a first revision. An empty id returns null.
        /// </summary>
        public IDocument GetOrCreateDocument(string id, string type)
        {
            lock (syncLock)
            {
                IDocument doc = null;
                try
                {
                    if (!string.IsNullOrEmpty(id))
                    {
                        id = EnforceValidDocumentId(id);
                        if (!documents.TryGetValue(id, out doc))
                        {
                            doc = new CbDocument(Name, id, type);
                            documents.Add(id, doc);
                        }
                    }
                }
                catch (global::Couchbase.Lite.CouchbaseLiteException)
                {
                }
                return doc;
            }
        }

        /// <summary>
        /// Returns null for an empty id or when Couchbase has no such document; the wrapper's type
        /// is read from the stored doc_type property.
        /// </summary>
        public IDocument GetExistingDocument(string id)
        {
            lock (syncLock)
            {
                IDocument doc = null;
                try
                {
                    if (!string.IsNullOrEmpty(id))
                    {
                        id = EnforceValidDocumentId(id);
                        if (!documents.TryGetValue(id, out doc))
                        {
                            var cbDoc = database.GetExistingDocument(id);
                            if (cbDoc != null)
                            {
                                doc = new CbDocument(Name, id, (string) cbDoc.GetProperty("doc_type"));
                                documents.Add(id, doc);
                            }
                        }
                    }
                }
                catch (global::Couchbase.Lite.CouchbaseLiteException)
                {
                }
                return doc;
            }
        }

        /// <summary>
        /// Each key in updates overwrites or adds that key in a new revision, and untouched keys
        /// are kept. Example: stored {a:1,b:2} with updates {b:3,c:4} saves {a:1,b:3,c:4}. Returns
        /// the wrapper, or null without writing when the id is empty or no document exists.
        /// </summary>
        public IDocument UpdateDocument(string id, IDictionary<string, object> updates)
        {
            lock (syncLock)
            {
                IDocument doc = null;
                try
                {
                    // The assignment inside the condition normalizes the id only when it is
                    // non-empty, and a cached wrapper skips the storage lookup entirely.
                    if (!string.IsNullOrEmpty(id) && !documents.TryGetValue(id = EnforceValidDocumentId(id), out doc))
                    {
                        var cbDoc = database.GetExistingDocument(id);
                        if (cbDoc != null)
                        {
                            doc = new CbDocument(Name, id, (string) cbDoc.GetProperty("doc_type"));
                            documents.Add(id, doc);
                        }
                    }
                    if (doc != null)
                    {
                        database.GetExistingDocument(id).Update(newRevision =>
                        {
                            // The unsaved revision's property dictionary is changed in place;
                            // returning true tells Update to save it.
                            var oldProps = newRevision.Properties;
                            foreach (var key in updates.Keys)
                            {
                                updates.TryGetValue(key, out object value);
                                oldProps[key] = value;
                            }
                            return true;
                        });
                    }
                }
                catch (global::Couchbase.Lite.CouchbaseLiteException)
                {
                }
                return doc;
            }
        }

        public bool DeleteDocument(string id)
        {
            lock (syncLock)
            {
                try
                {
                    if (!string.IsNullOrEmpty(id))
                    {
                        id = EnforceValidDocumentId(id);
                        // The cache entry goes first, so even if the delete raises, the next
                        // lookup reads storage. The method returns true whenever the id is
                        // non-empty and no CouchbaseLiteException occurs.
                        documents.Remove(id);
                        database.GetDocument(id)?.Delete();
                        return true;
                    }
                }
                catch (global::Couchbase.Lite.CouchbaseLiteException)
                {
                }
                return false;
            }
        }

        /// <summary>
        /// Each call returns a new CbView bound to the same database; nothing is cached.
        /// </summary>
        public IView GetView(string viewName)
        {
            return new CbView(database, viewName);
        }

        /// <summary>
        /// Wraps each row's Document through the CbDocument(Document) constructor; the query result
        /// is disposed on exit, after the list is fully built.
        /// </summary>
        public IEnumerable<IDocument> GetAllDocuments()
        {
            lock (syncLock)
            {
                using (var query = database.CreateAllDocumentsQuery().Run())
                {
                    IList<IDocument> docs = new List<IDocument>(query.Count);
                    foreach (var row in query)
                    {
                        docs.Add(new CbDocument(row.Document));
                    }
                    return docs;
                }
            }
        }

        /// <summary>
        /// Filters in memory: every document is loaded and kept only when its doc_type property
        /// equals type as an object, so a missing or non-string doc_type never matches. The
        /// capacity is sized to the total row count, not the match count.
        /// </summary>
        public IEnumerable<IDocument> GetAllDocumentsOfType(string type)
        {
            lock (syncLock)
            {
                using (var query = database.CreateAllDocumentsQuery().Run())
                {
                    IList<IDocument> docs = new List<IDocument>(query.Count);
                    foreach (var row in query.Where(t =>
                                Equals(t.Document.GetProperty("doc_type"), type)))
                    {
                        docs.Add(new CbDocument(row.Document));
                    }
                    return docs;
                }
            }
        }

        /// <summary>
        /// Deletes each match and drops its cache entry; returns true whenever no exception
        /// escapes, even if nothing matched.
        /// </summary>
        public bool DeleteAllDocumentsOfType(string type)
        {
            lock (syncLock)
            {
                using (var query = database.CreateAllDocumentsQuery().Run())
                {
                    foreach (var row in query.Where(t =>
                                Equals(t.Document.GetProperty("doc_type"), type)))
                    {
                        row.Document.Delete();
                        documents.Remove(row.DocumentId);
                    }

                    return true;
                }
            }
        }

        public void Dispose()
        {
            database?.Dispose();
        }
    }

    /// <summary>
    /// Caches one DocumentDatabase per enforced name, so every caller shares one wrapper and its
    /// document cache; Couchbase itself is consulted through Manager.SharedInstance for existence,
    /// creation and deletion.
    /// </summary>
    public class DocumentDatabaseManager : CbBase, IDocumentDatabaseManager
    {
        private IDictionary<string, IDocumentDatabase> databases;
        private readonly object syncLock;

        public DocumentDatabaseManager()
        {
            // Registers the storage plugin from Couchbase.Lite.Storage.CustomSQLite before this
            // manager opens any database through the shared Manager.
            Plugin.Register();
            databases = new Dictionary<string, IDocumentDatabase>();
            syncLock = new object();
        }

        /// <summary>
        /// Disposes each cached wrapper, which disposes its Couchbase database, then drops the
        /// dictionary, leaving the manager with no databases.
        /// </summary>
        public void Dispose()
        {
            lock (syncLock)
            {
                foreach (var db in databases.Values)
                {
                    db.Dispose();
                }
                databases.Clear();
                databases = null;
            }
        }
        
        /// <summary>
        /// Checks Couchbase directly, not the cache, so a database opened by other code still
        /// counts.
        /// </summary>
        public bool DatabaseExists(string name)
        {
            lock (syncLock)
            {
                var databaseName = EnforceValidDbName(name);
                return Manager.SharedInstance.GetExistingDatabase(databaseName) != null;
            }
        }

        /// <summary>
        /// Drops the cached wrapper first, then opens the database (GetDatabase creates it if
        /// absent), deletes it and makes the shared Manager forget it. The result is a fresh
        /// existence check, so true means no database by that name remains.
        /// </summary>
        public bool DeleteDatabase(string name)
        {
            lock (syncLock)
            {
                var databaseName = EnforceValidDbName(name);
                databases.Remove(databaseName);
                var db = Manager.SharedInstance.GetDatabase(databaseName);
                if (db != null)
                {
                    db.Delete();
                    Manager.SharedInstance.ForgetDatabase(db);
                }

                return Manager.SharedInstance.GetExistingDatabase(databaseName) == null;
            }
        }

        /// <summary>
        /// Tries the cache and then storage through GetExistingDatabase, which re-enters this lock;
        /// only when both miss is a new DocumentDatabase built, which creates the Couchbase
        /// database.
        /// </summary>
        public IDocumentDatabase GetOrCreateDatabase(string name)
        {
            lock (syncLock)
            {
                var databaseName = EnforceValidDbName(name);
                var database = GetExistingDatabase(databaseName);

                if (database == null)
                {
                    database = new DocumentDatabase(databaseName);
                    databases.Add(databaseName, database);
                }

                return database;
            }
        }

        /// <summary>
        /// Returns the cached wrapper, else wraps and caches a database that already exists in
        /// Couchbase, else null. The name passes through EnforceValidDbName first, so the cache and
        /// Couchbase use the same key.
        /// </summary>
        public IDocumentDatabase GetExistingDatabase(string name)
        {
            lock (syncLock)
            {
                IDocumentDatabase database = null;
                var databaseName = EnforceValidDbName(name);
                try
                {
                    databases.TryGetValue(databaseName, out database);
                    if (database == null && Manager.SharedInstance.GetExistingDatabase(databaseName) != null)
                    {
                        database = new DocumentDatabase(databaseName);
                        databases.Add(databaseName, database);
                    }
                }
                catch (InvalidOperationException)
                {
                    // database doesn't exist (it shouldn't) -- ignore
                    // https://github.com/couchbase/couchbase-lite-net/issues/458
                }
                return database;
            }
        }
    }

    /// <summary>
    /// Binds an IDocument to one Couchbase Document and, on construction, makes sure the document
    /// has a saved revision.
    /// </summary>
    public class CbDocument : CbBase, IDocument
    {
        protected Document document;

        public CbDocument(Document backingDocument)
        {
            this.document = backingDocument;
            CommonInit();
        }
        
        /// <summary>
        /// Looks the database up by name through the shared Manager, so it must already exist;
        /// GetDocument returns the stored document or a new unsaved one. CommonInit then overwrites
        /// Id and DatabaseName from the Couchbase document.
        /// </summary>
        public CbDocument(string databaseName, string id, string docType)
        {
            this.DatabaseName = databaseName;
            this.Id = id;
            this.DocType = docType;
            var database = Manager.SharedInstance.GetExistingDatabase(databaseName);
            this.document = database.GetDocument(id);
            CommonInit();
        }

        /// <summary>
        /// For a document with no properties yet, it saves a first revision holding doc_type and a
        /// UTC creation time in round-trip "o" format. Otherwise DocType is taken from the stored
        /// doc_type when present and non-null, so with the Document constructor DocType stays null
        /// if that value is missing.
        /// </summary>
        protected void CommonInit()
        {
            this.DatabaseName = document.Database.Name;
            this.Id = document.Id;
            if (document.Properties == null)
            {
                Dictionary<string, object> dict = new Dictionary<string, object>();
                dict.Add("doc_type", this.DocType);
                dict.Add("date_created", DateTime.UtcNow.ToString("o"));
                document.PutProperties(dict);
                return;
            }
            if (document.Properties.TryGetValue("doc_type", out object temp) && temp != null)
            {
                this.DocType = (string) temp;
            }
        }
        
        public string Id { get; private set; }
        public string DocType { get; private set; }
        public string DatabaseName { get; private set; }

        /// <summary>
        /// Each access builds a new CbRevision, which resolves the Couchbase document again by
        /// database name and id.
        /// </summary>
        public IRevision CurrentRevision => new CbRevision(this);

        /// <summary>
        /// Reflects the current revision's properties, including the underscore-prefixed system
        /// keys such as _id and _rev.
        /// </summary>
        public IDictionary<string, object> Properties => document.Properties;

        /// <summary>
        /// Saves a new revision whose user properties are exactly the given dictionary, so keys
        /// absent from it are dropped while system keys are kept. Returns this wrapper.
        /// </summary>
        public IDocument Update(IDictionary<string, object> properties)
        {
            document.Update(rev =>
            {
                var oldProps = rev.UserProperties;
                rev.SetUserProperties(properties);
                return true;
            });
            return this;
        }

        public object GetProperty(string property)
        {
            return document.GetProperty(property);
        }
    }

    /// <summary>
    /// Holds only the database and view name; every CreateQuery call builds an independent CbQuery
    /// over that view.
    /// </summary>
    public class CbView : IView
    {

        protected Database database;
        protected string viewName;


        public CbView(Database database, string viewName)
        {
            this.database = database;
            this.viewName = viewName;
        }

        public ICbQuery CreateQuery()
        {
            return new CbQuery(database, viewName);
        }
        
    }

    /// <summary>
    /// Read-only wrapper for what a view emitted; for the doc_type view, Key is the type and Value
    /// the document id.
    /// </summary>
    public class CbQueryRow : IQueryRow
    {

        protected readonly QueryRow queryRow;

        public CbQueryRow(QueryRow row)
        {
            queryRow = row;
        }

        public object Key => queryRow.Key;
        public object Value => queryRow.Value;
    }

    public class CbAttachment : CbBase, IAttachment
    {
        public CbAttachment(string documentId, string name, string mimetype)
        {
            DocumentId = documentId;
            Name = name;
            MimeType = mimetype;
        }
        
        public string DocumentId { get; }
        public string Name { get; }
        public string MimeType { get; }
        
        public System.Runtime.InteropServices.ComTypes.IStream Stream => throw new NotImplementedException();
    }

    public class CbRevision : CbBase, IRevision
    {
        protected Document document;

        /// <summary>
        /// Resolves the Couchbase database and document by the wrapper's DatabaseName and Id
        /// through the shared Manager, so that database must exist.
        /// </summary>
        public CbRevision(IDocument document)
        {
            var database = Manager.SharedInstance.GetExistingDatabase(document.DatabaseName);
            this.document = database.GetDocument(document.Id);
        }

        public IRevision CreateRevision()
        {
            throw new NotImplementedException();
        }

        public IRevision Save()
        {
            throw new NotImplementedException();
        }

        public void RemoveAttachment(string name)
        {
            throw new NotImplementedException();
        }

        public System.Collections.Generic.IEnumerable<IAttachment> Attachments => throw new NotImplementedException();

        public void SetAttachment(string name, string mimeType, System.Runtime.InteropServices.ComTypes.IStream stream)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Wraps either a view query or the all-documents query, as recorded in IsAllDocumentsQuery,
    /// and exposes the Couchbase query options as pass-through properties.
    /// </summary>
    public class CbQuery : ICbQuery
    {
        protected Database database;
        protected Query query;
        protected QueryRow queryRow;

        public bool IsAllDocumentsQuery { get; }

        public CbQuery(Database database, string viewName)
        {
            this.database = database;
            this.IsAllDocumentsQuery = false;
            query = this.database.GetView(viewName).CreateQuery();
            CommonInit();
        }

        public CbQuery(Database database)
        {
            this.database = database;
            this.IsAllDocumentsQuery = true;
            query = this.database.CreateAllDocumentsQuery();
            CommonInit();
        }

        public object StartKey 
        { 
            get => query.StartKey;
            set => query.StartKey = value; 
        }

        public object EndKey 
        {
            get => query.EndKey;
            set => query.EndKey = value; 
        }

        public string StartKeyDocId 
        {
            get => query.StartKeyDocId;
            set => query.StartKeyDocId = value; 
        }

        public string EndKeyDocId 
        {
            get => query.EndKeyDocId;
            set => query.EndKeyDocId = value; 
        }

        /// <summary>
        /// Exposed as text. The getter returns "True" or "False", and the setter accepts true or
        /// false in any casing through Convert.ToBoolean; null sets false, and any other text
        /// throws FormatException.
        /// </summary>
        public string Descending 
        {
            get => query.Descending.ToString();
            set => query.Descending = Convert.ToBoolean(value); 
        }

        public int Limit 
        {
            get => query.Limit;
            set => query.Limit = value; 
        }

        public int Skip 
        {
            get => query.Skip;
            set => query.Skip = value; 
        }

        /// <summary>
        /// Each Run executes the query with its current options and returns a new enumerator over
        /// that result.
        /// </summary>
        public IQueryEnumerator Run()
        {
            return new CbQueryEnumerator(query.Run());
        }

        /// <summary>
        /// Resets every option to a full ascending scan, so a new query returns all rows until
        /// callers set keys, limit or skip.
        /// </summary>
        protected void CommonInit()
        {
            query.StartKey = null;      // ignore start key
            query.EndKey = null;        // ignore end key
            query.Descending = false;   // do an ascending query is used by default
            query.Limit = int.MaxValue; // do not limit the number of rows
            query.Skip = 0;             // do not skip any rows
        }

        public void Dispose()
        {
            query.Dispose();
        }
    }

    /// <summary>
    /// Adapts a QueryEnumerator to IQueryEnumerator, acting as both the enumerator and its
    /// enumerable.
    /// </summary>
    public class CbQueryEnumerator : IQueryEnumerator
    {
        protected QueryEnumerator queryEnumerator;

        public CbQueryEnumerator(QueryEnumerator queryEnumerator)
        {
            this.queryEnumerator = queryEnumerator;
        }

        public int Count => queryEnumerator.Count;

        /// <summary>
        /// A new CbQueryRow is created on each read of Current, so two reads give different wrapper
        /// objects over the same row.
        /// </summary>
        public IQueryRow Current => new CbQueryRow(queryEnumerator.Current);

        public bool Stale => queryEnumerator.IsStale();

        public bool MoveNext()
        {
            return queryEnumerator.MoveNext();
        }

        public void Reset()
        {
            queryEnumerator.Reset();
        }

        object System.Collections.IEnumerator.Current => Current;

        public void Dispose()
        {
            queryEnumerator.Dispose();
        }

        /// <summary>
        /// Returns itself, so a foreach advances and then disposes this same underlying
        /// QueryEnumerator rather than opening a fresh cursor.
        /// </summary>
        public System.Collections.Generic.IEnumerator<IQueryRow> GetEnumerator()
        {
            return this;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
