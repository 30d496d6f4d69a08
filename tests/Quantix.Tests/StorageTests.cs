/*
 * Drives the document store through the HTTP API of the running web server and, in a few tests,
 * through IStorageManager and the database classes directly. Post sends a JSON command body and
 * Get sends a query string, both to the same API path. Save reduces a reply to its status line,
 * and Load asserts a 200 and parses the body as the stored document. Most tests share one account,
 * so documents saved by one test are present in the lists and views read by another. The restart
 * test uses its own account and pauses the server while it closes and reopens the store.
 */
using com.ixberel.pgcs;
using com.ixberel.portable.CouchbaseLite;
using com.ixberel.portable.EmbeddedWebServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Xunit;

namespace Quantix.Tests
{
    /// <summary>
    /// The document store and its HTTP API through the running web server.
    /// </summary>
    public class StorageTests
    {
        private const string Api = "/av.pgcs.storage/api/";
        private const string Account = "quantix_tests";

        private static (string Head, string Body) Post(object request)
        {
            return Http.Post(Api, JsonConvert.SerializeObject(request));
        }

        private static (string Head, string Body) Get(string query)
        {
            return Http.Get($"{Api}?{query}");
        }

        private static string Save(string cmd, string account, string id, string type, string content)
        {
            // The property names of the anonymous object become the JSON keys, so the parameters
            // name the API fields. Only the first line of the reply head, the status line, is
            // kept.
            return Post(new { cmd, account_token = account, doc_id = id, doc_type = type, content }).Head.Split('\n')[0];
        }

        private static JObject Load(string account, string id)
        {
            var reply = Get($"cmd=doc_load&account_token={account}&doc_id={id}");
            Assert.StartsWith("HTTP/1.1 200 OK", reply.Head);
            return JObject.Parse(reply.Body);
        }

        [Fact]
        public void SavesAndLoadsADocument()
        {
            Assert.StartsWith("HTTP/1.1 200 OK", Save("doc_save", Account, "Field-North", "field", "{\"acres\":40}"));
            var document = Load(Account, "Field-North");
            Assert.Equal("{\"acres\":40}", (string)document["content"]);
            Assert.Equal("field", (string)document["doc_type"]);
            // The id is stored lower-cased: Field-North comes back as field-north.
            Assert.Equal("field-north", (string)document["_id"]);
            // The test expects one save to leave the document at its second revision.
            Assert.StartsWith("2-", (string)document["_rev"]);
        }

        [Fact]
        public void TextBeyondAsciiTravelsWholeBothWays()
        {
            // The body and the answer hold more UTF-8 bytes than characters; both are counted in bytes.
            Assert.StartsWith("HTTP/1.1 200 OK", Save("doc_save", Account, "Field-Prairie", "field", "Prairie d\u00e9t\u00e9"));
            // The text has 12 characters but 14 UTF-8 bytes, because each é takes two bytes.
            Assert.Equal("Prairie d\u00e9t\u00e9", (string)Load(Account, "Field-Prairie")["content"]);
        }

        [Fact]
        public void UpdatesOnlyTheNamedKeysOfAnExistingDocument()
        {
            Save("doc_save", Account, "Plan-7", "flight_plan", "{\"legs\":1}");
            // doc_updates names only content, so doc_type keeps the value written by the save
            // above.
            var update = new { cmd = "doc_update", account_token = Account, doc_id = "Plan-7", doc_updates = new { content = "{\"legs\":2}" } };
            Assert.StartsWith("HTTP/1.1 200 OK", Post(update).Head);
            var document = Load(Account, "Plan-7");
            Assert.Equal("{\"legs\":2}", (string)document["content"]);
            Assert.Equal("flight_plan", (string)document["doc_type"]);
            // A document that was never saved is not created by an update.
            var missing = new { cmd = "doc_update", account_token = Account, doc_id = "no-such-plan", doc_updates = new { content = "{}" } };
            // Only the status line is searched, so 400 has to be the status code.
            Assert.Contains(" 400 ", Post(missing).Head.Split('\n')[0]);
        }

        [Fact]
        public void ListsSavedMissionsAndMissionPackages()
        {
            Assert.StartsWith("HTTP/1.1 200 OK", Save("doc_save_mission", Account, "Mission-A", "mission_manifest", "{\"rows\":12}"));
            Save("doc_save_mission", Account, "Package-A", "mission_pkg", "{\"mission\":\"mission-a\"}");
            Save("doc_save", Account, "Field-South", "field", "{}");
            // A document made and not yet filled has no doc_id, and one made without a type has a
            // null type; neither stops a list.
            var storageManager = Composition.Container.GetInstance<IStorageManager>();
            // This document is only created and never filled, yet listing by its type must still
            // find it.
            storageManager.GetOrCreateDocument(Account, "Field-West", "field");
            storageManager.GetOrCreateDocument(Account, "Untyped-1", null);
            Assert.Contains(storageManager.GetExistingDocumentsOfTypes(Account, new List<string> { "field" }), document => document.Id == "field-west");

            // Only the document saved through doc_save_mission as a mission_manifest comes back;
            // the field documents and the package are left out.
            var missions = (JArray)JObject.Parse(Get($"cmd=doc_get_missions&account_token={Account}").Body)["missions"];
            var mission = Assert.Single(missions);
            Assert.Equal("{\"rows\":12}", (string)mission["content"]);

            var packages = (JArray)JObject.Parse(Get($"cmd=doc_get_mission_packages&account_token={Account}").Body)["mission_pkgs"];
            // doc_id keeps the case it was saved with, while _id is lower-cased.
            Assert.Equal("Package-A", (string)Assert.Single(packages)["doc_id"]);

            // A query of the type view takes its order, skip and limit: the second type from the end.
            var query = storageManager.GetOrCreateDocumentDatabase(Account).GetView("doc_type").CreateQuery();
            query.Descending = "true";
            query.Skip = 1;
            query.Limit = 1;
            // The using block disposes the rows once they have been read.
            using (var rows = query.Run())
            {
                Assert.Equal("mission_manifest", Assert.Single(rows).Key);
            }
        }

        [Fact]
        public void AnswersTheSupportedMissionSchemas()
        {
            var reply = Get("cmd=doc_get_mission_schema");
            Assert.Contains("Content-Type: application/json", reply.Head);
            // The list of schemas is fixed and is compared in order.
            Assert.Equal(new[] { "1.1.1.1", "1.501.1.1" }, JObject.Parse(reply.Body)["schema"].ToObject<string[]>());
        }

        [Fact]
        public void RefusesASaveWithoutDocumentId()
        {
            var save = new { cmd = "doc_save", account_token = Account, doc_type = "field", content = "{}" };
            // The body has every field except doc_id, and the save is refused with 400.
            Assert.Contains(" 400 ", Post(save).Head.Split('\n')[0]);
        }

        [Fact]
        public void StoresSavedContentAsTheJsonTextReadersTake()
        {
            var storageManager = Composition.Container.GetInstance<IStorageManager>();
            // Makes sure the account's database exists before SaveDocument writes into it without
            // going through HTTP.
            storageManager.GetOrCreateDocumentDatabase(Account);
            var content = new Dictionary<string, object> { { "vehicle", "boom-1" }, { "flights", 3 } };
            Assert.NotNull(storageManager.SaveDocument(Account, "State-1", "app_vehicle_state", content));
            // The dictionary is stored as compact JSON text with its keys in the order they were
            // added, which is the same form an HTTP save of a string gives.
            Assert.Equal("{\"vehicle\":\"boom-1\",\"flights\":3}", (string)Load(Account, "State-1")["content"]);
        }

        [Fact]
        public void DocumentsOutliveARestartOfTheServerAndTheStore()
        {
            // A separate account keeps this test's single mission_manifest out of the lists the
            // other tests check, and keeps their documents out of this one.
            const string account = "quantix_tests_restart";
            Save("doc_save_mission", account, "Kept-1", "mission_manifest", "{\"field\":\"north\"}");

            // Setting Run to false pauses the web server while the store is closed and reopened.
            // The finally block turns it back on so that later tests find it serving.
            EwsComposer.WebServer.Run = false;
            try
            {
                // The store closes its databases; a new one over the same folder reads them from disk.
                var closing = new DocumentDatabaseManager();
                closing.GetExistingDatabase(account);
                closing.Dispose();
                // A fresh DocumentDatabaseManager has nothing open, so it has to load the
                // account's database from its folder on disk.
                var reopened = new DocumentManager(new DocumentDatabaseManager());
                Assert.Equal("{\"field\":\"north\"}", reopened.GetExistingDocument(account, "Kept-1").GetProperty("content"));
                Assert.Single(reopened.GetExistingDocumentsOfTypes(account, new List<string> { "mission_manifest" }));
            }
            finally
            {
                EwsComposer.WebServer.Run = true;
            }
            // After the restart, the server's own store still answers for the document.
            Assert.Equal("{\"field\":\"north\"}", (string)Load(account, "Kept-1")["content"]);
        }
    }
}
