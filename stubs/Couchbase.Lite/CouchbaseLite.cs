// Replacement of the Couchbase Lite 1.x members that the document store calls. A database is a folder under
// the manager's directory and each saved document one JSON file in it, its properties with "_id"
// and "_rev". Views are indexed in memory from their map delegate, again after every change.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Couchbase.Lite
{
	public delegate void EmitDelegate(object key, object value);

	public delegate void MapDelegate(IDictionary<string, object> document, EmitDelegate emit);

	/// <summary>
	/// Returns true to save the changed revision.
	/// </summary>
	public delegate bool UpdateDelegate(UnsavedRevision revision);

	public class CouchbaseLiteException : Exception
	{
	}

	public class Manager
	{
		private readonly string directory;
		private readonly Dictionary<string, Database> databases = new Dictionary<string, Database>();

		private Manager(string directory)
		{
			this.directory = directory;
		}

		/// <summary>
		/// Keeps its databases in the folder CouchbaseLite of the user's local application data.
		/// </summary>
		public static Manager SharedInstance { get; } = new Manager(Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CouchbaseLite"));

		/// <summary>
		/// Opens the database, creating it when it is absent.
		/// </summary>
		public Database GetDatabase(string name)
		{
			lock (databases)
			{
				if (!databases.TryGetValue(name, out var database))
				{
					database = new Database(this, name, FolderOf(name));
					databases.Add(name, database);
				}
				return database;
			}
		}

		/// <summary>
		/// Null when no database of this name is on disk.
		/// </summary>
		public Database GetExistingDatabase(string name)
		{
			return Directory.Exists(FolderOf(name)) ? GetDatabase(name) : null;
		}

		/// <summary>
		/// Drops the open instance, so the next GetDatabase reads the database from disk again.
		/// </summary>
		public void ForgetDatabase(Database database)
		{
			lock (databases)
			{
				databases.Remove(database.Name);
			}
		}

		private string FolderOf(string name)
		{
			return Path.Combine(directory, Uri.EscapeDataString(name) + ".cblite");
		}
	}

	public class Database : IDisposable
	{
		internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

		private readonly Manager manager;
		private readonly string folder;
		private readonly Dictionary<string, Document> documents = new Dictionary<string, Document>();
		private readonly Dictionary<string, View> views = new Dictionary<string, View>();

		/// <summary>
		/// Counts the changes made through this instance: indexes and results built before the
		/// last change are stale.
		/// </summary>
		internal long LastSequence;

		internal Database(Manager manager, string name, string folder)
		{
			this.manager = manager;
			this.folder = folder;
			Name = name;
			Directory.CreateDirectory(folder);
		}

		public string Name { get; }

		public View GetView(string name)
		{
			lock (views)
			{
				if (!views.TryGetValue(name, out var view))
				{
					view = new View(this);
					views.Add(name, view);
				}
				return view;
			}
		}

		/// <summary>
		/// One instance per id; a document never saved, or deleted, has null Properties.
		/// </summary>
		public Document GetDocument(string id)
		{
			lock (documents)
			{
				if (!documents.TryGetValue(id, out var document))
				{
					document = new Document(this, id);
					documents.Add(id, document);
				}
				return document;
			}
		}

		/// <summary>
		/// Null when the document was never saved or is deleted.
		/// </summary>
		public Document GetExistingDocument(string id)
		{
			var document = GetDocument(id);
			return document.Properties == null ? null : document;
		}

		public Query CreateAllDocumentsQuery()
		{
			return new Query(this, null);
		}

		/// <summary>
		/// Removes the folder with every document in it.
		/// </summary>
		public void Delete()
		{
			lock (documents)
			{
				Directory.Delete(folder, true);
				documents.Clear();
				LastSequence++;
			}
		}

		/// <summary>
		/// Closes the database: the manager forgets this instance.
		/// </summary>
		public void Dispose()
		{
			manager.ForgetDatabase(this);
		}

		/// <summary>
		/// The saved documents in id order.
		/// </summary>
		internal IList<Document> AllDocuments()
		{
			return Directory.EnumerateFiles(folder, "*.json")
				.Select(file => Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(file)))
				.OrderBy(id => id, StringComparer.Ordinal)
				.Select(GetExistingDocument).Where(document => document != null).ToList();
		}

		internal string FileOf(string id)
		{
			return Path.Combine(folder, Uri.EscapeDataString(id) + ".json");
		}
	}

	public class Document
	{
		internal Document(Database database, string id)
		{
			Database = database;
			Id = id;
			if (File.Exists(database.FileOf(id)))
			{
				Properties = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(database.FileOf(id)), Database.JsonSettings);
			}
		}

		public Database Database { get; }

		public string Id { get; }

		/// <summary>
		/// The current revision's properties, "_id" and "_rev" among them; null when the document
		/// was never saved or is deleted.
		/// </summary>
		public IDictionary<string, object> Properties { get; private set; }

		public object GetProperty(string key)
		{
			object value = null;
			Properties?.TryGetValue(key, out value);
			return value;
		}

		public SavedRevision PutProperties(IDictionary<string, object> properties)
		{
			return Save(properties);
		}

		/// <summary>
		/// The delegate changes a copy of the current properties; it is saved as the next revision
		/// when the delegate returns true.
		/// </summary>
		public SavedRevision Update(UpdateDelegate update)
		{
			var revision = new UnsavedRevision(Properties ?? new Dictionary<string, object>());
			return update(revision) ? Save(revision.Properties) : null;
		}

		/// <summary>
		/// Removes the stored file: the document is then as if never saved.
		/// </summary>
		public void Delete()
		{
			File.Delete(Database.FileOf(Id));
			Properties = null;
			Database.LastSequence++;
		}

		/// <summary>
		/// Writes the properties with "_id" and the next "_rev" as JSON, and takes them back as
		/// stored.
		/// </summary>
		private SavedRevision Save(IDictionary<string, object> properties)
		{
			var generation = Properties == null ? 1 : int.Parse(((string)Properties["_rev"]).Split('-')[0]) + 1;
			var json = JsonConvert.SerializeObject(new Dictionary<string, object>(properties)
			{
				["_id"] = Id,
				["_rev"] = generation + "-" + Guid.NewGuid().ToString("N")
			});
			File.WriteAllText(Database.FileOf(Id), json);
			Properties = JsonConvert.DeserializeObject<Dictionary<string, object>>(json, Database.JsonSettings);
			Database.LastSequence++;
			return new SavedRevision(Properties);
		}
	}

	public class Revision
	{
		public IDictionary<string, object> Properties { get; protected set; }

		/// <summary>
		/// The properties whose keys do not start with "_".
		/// </summary>
		public IDictionary<string, object> UserProperties =>
			Properties.Where(p => !p.Key.StartsWith("_")).ToDictionary(p => p.Key, p => p.Value);
	}

	public class SavedRevision : Revision
	{
		internal SavedRevision(IDictionary<string, object> properties)
		{
			Properties = properties;
		}
	}

	public class UnsavedRevision : Revision
	{
		internal UnsavedRevision(IDictionary<string, object> properties)
		{
			Properties = new Dictionary<string, object>(properties);
		}

		/// <summary>
		/// Replaces every property whose key does not start with "_".
		/// </summary>
		public void SetUserProperties(IDictionary<string, object> userProperties)
		{
			Properties = Properties.Where(p => p.Key.StartsWith("_")).Concat(userProperties).ToDictionary(p => p.Key, p => p.Value);
		}
	}

	public class View
	{
		private readonly Database database;
		private MapDelegate map;
		private string version;
		private List<QueryRow> index;
		private long indexedSequence = -1;

		internal View(Database database)
		{
			this.database = database;
		}

		/// <summary>
		/// A new version drops the index, which the next query builds from this map.
		/// </summary>
		public bool SetMap(MapDelegate map, string version)
		{
			this.map = map;
			if (version == this.version)
			{
				return false;
			}
			this.version = version;
			indexedSequence = -1;
			return true;
		}

		public Query CreateQuery()
		{
			return new Query(database, this);
		}

		/// <summary>
		/// The rows the map emits for the saved documents; none while no map is set.
		/// </summary>
		internal IList<QueryRow> Rows()
		{
			if (indexedSequence != database.LastSequence)
			{
				var rows = new List<QueryRow>();
				foreach (var document in map == null ? new List<Document>() : database.AllDocuments())
				{
					map(document.Properties, (key, value) => rows.Add(new QueryRow(key, value, document)));
				}
				index = rows;
				indexedSequence = database.LastSequence;
			}
			return index;
		}
	}

	public class Query : IDisposable
	{
		private readonly Database database;
		private readonly View view;

		/// <summary>
		/// A null view makes the all-documents query, which keys each saved document by its id.
		/// </summary>
		internal Query(Database database, View view)
		{
			this.database = database;
			this.view = view;
		}

		public object StartKey { get; set; }

		public object EndKey { get; set; }

		public string StartKeyDocId { get; set; }

		public string EndKeyDocId { get; set; }

		public bool Descending { get; set; }

		public int Limit { get; set; } = int.MaxValue;

		public int Skip { get; set; }

		/// <summary>
		/// The rows by key, then document id (reversed when Descending), from StartKey to EndKey
		/// both included, less the first Skip, at most Limit. A null key bounds nothing.
		/// </summary>
		public QueryEnumerator Run()
		{
			var direction = Descending ? -1 : 1;
			var rows = (view == null
					? database.AllDocuments().Select(document => new QueryRow(document.Id, document.Properties["_rev"], document))
					: view.Rows())
				.OrderBy(row => row.Key, Comparer<object>.Create(Collate)).ThenBy(row => row.DocumentId, StringComparer.Ordinal)
				.ToList();
			if (Descending)
			{
				rows.Reverse();
			}
			return new QueryEnumerator(database, rows
				.Where(row => StartKey == null || Compare(row, StartKey, StartKeyDocId) * direction >= 0)
				.Where(row => EndKey == null || Compare(row, EndKey, EndKeyDocId) * direction <= 0)
				.Skip(Skip).Take(Limit).ToList());
		}

		public void Dispose()
		{
		}

		private static int Compare(QueryRow row, object key, string documentId)
		{
			var result = Collate(row.Key, key);
			return result != 0 || documentId == null ? result : string.CompareOrdinal(row.DocumentId, documentId);
		}

		/// <summary>
		/// Null first, anything else by its invariant text.
		/// </summary>
		private static int Collate(object a, object b)
		{
			if (a == null || b == null)
			{
				return (a == null ? 0 : 1) - (b == null ? 0 : 1);
			}
			return string.CompareOrdinal(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture));
		}
	}

	public class QueryRow
	{
		internal QueryRow(object key, object value, Document document)
		{
			Key = key;
			Value = value;
			Document = document;
		}

		public object Key { get; }

		public object Value { get; }

		public Document Document { get; }

		public string DocumentId => Document.Id;
	}

	/// <summary>
	/// The rows of one run, walked by index or enumerated afresh.
	/// </summary>
	public class QueryEnumerator : IEnumerator<QueryRow>, IEnumerable<QueryRow>
	{
		private readonly Database database;
		private readonly long sequence;
		private readonly IList<QueryRow> rows;
		private int position = -1;

		internal QueryEnumerator(Database database, IList<QueryRow> rows)
		{
			this.database = database;
			this.rows = rows;
			sequence = database.LastSequence;
		}

		public int Count => rows.Count;

		public QueryRow Current => rows[position];

		object IEnumerator.Current => Current;

		public bool MoveNext()
		{
			return ++position < rows.Count;
		}

		public void Reset()
		{
			position = -1;
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// True once the database has changed since the run.
		/// </summary>
		public bool IsStale()
		{
			return database.LastSequence != sequence;
		}

		public IEnumerator<QueryRow> GetEnumerator()
		{
			return rows.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}

namespace Couchbase.Lite.Storage.CustomSQLite
{
	/// <summary>
	/// Chooses the storage engine before the manager is first used. The replacement has one
	/// storage, the JSON files, so there is nothing to choose.
	/// </summary>
	public static class Plugin
	{
		public static void Register()
		{
		}
	}
}
