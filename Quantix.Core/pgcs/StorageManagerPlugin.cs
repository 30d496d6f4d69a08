/*
 * Serves storage commands carried in simple web requests and answers with an HTTP status, headers
 * and a JSON body or a failure response. Switching Run from false to true fills the dispatcher
 * table once. Each entry maps a command string to a handler that takes the request, a cancellation
 * token and a string dictionary. GET handlers read the command and arguments from the query
 * parameters, and POST handlers read them from the supplied dictionary. Each handler checks that
 * the command equals its own constant, calls IStorageManager, and writes a success header and
 * body. GetAccountToken writes each non-empty token it sees back as the manager's default, so
 * later requests without a token reuse the last one given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using com.ixberel.portable.application.framework;
using com.ixberel.portable.http;
using com.ixberel.portable.IsolatedStorage;
using com.ixberel.portable;
using com.ixberel.portable.CouchbaseLite;

namespace com.ixberel.pgcs
{
    public partial class StorageManagerPlugin : PluginBase
    {
        /// <summary>
        /// The handlers' only route to storage; it also holds the default account token that
        /// GetAccountToken reads and sets.
        /// </summary>
        protected IStorageManager storageManager;

        protected const string CMD_CREATE_DIRECTORY = "directory_create";
        protected const string CMD_CREATE_FILE = "file_create";
        protected const string CMD_DELETE_DIRECTORY = "directory_delete";
        protected const string CMD_DELETE_FILE = "file_delete";
        protected const string CMD_FILE_EXISTS = "file_exists";
        protected const string CMD_DIRECTORY_EXISTS = "directory_exists";
        protected const string CMD_GET_LAST_WRITE_TIME = "file_get_last_write_time";
        protected const string FILE_MODE = "file_mode";
        protected const string PATH = "path";

        protected const string CMD_DOCUMENT_DATABASE_EXISTS = "doc_db_exists";
        protected const string CMD_DELETE_DOCUMENT_DATABASE = "doc_db_delete";
        protected const string CMD_GET_OR_CREATE_DOCUMENT_DATABASE = "doc_db_get_or_create";
        /// <summary>
        /// The load, update, save and mission constants are keys in the dispatcher table, and each
        /// matching handler compares the request's command against the same constant.
        /// </summary>
        protected const string CMD_LOAD_DOCUMENT = "doc_load";
        protected const string CMD_SAVE_DOCUMENT = "doc_save";
        protected const string CMD_UPDATE_DOCUMENT = "doc_update";
        protected const string CMD_DELETE_DOCUMENT = "doc_delete";
        /// <summary>
        /// Key of a request field whose value must be a JSON object string listing the fields to
        /// change.
        /// </summary>
        protected const string UPDATES = "doc_updates";
        protected const string CMD_GET_MISSION_SCHEMA = "doc_get_mission_schema";
        protected const string CMD_GET_MISSIONS = "doc_get_missions";
        protected const string CMD_GET_MISSION_PACKAGES = "doc_get_mission_packages";
        protected const string CMD_SAVE_MISSION = "doc_save_mission";

        public override int Priority { get; set; } = 1;

        public StorageManagerPlugin(IStorageManager storageManager)
            : base()
        {
            Attributes = new PluginAttributes("av", "pgcs", "storage", 2,
                                              "Manages storage.",
                                              null, null, "", true
                );
            this.storageManager = storageManager;
        }

        public override bool Run
        {
            get
            {
                return (run);
            }
            set
            {
                // Logs on every assignment of false, even when the plugin is already stopped.
                if (value == false)
                {
                    Logger.Instance.LogMessage("PluginStorageManager stopped running.");
                }
                // Only a false-to-true switch triggers initialization, and the table method also
                // returns early when the table has entries, so restarting does not re-add
                // commands.
                if (run == false && value == true)
                {
                    ConditionallyInitializeDispatcherTable();
                }
                // Assigned after initialization, so the table is filled before Run reads true.
                run = value;
            }
        }

        public override IPluginAttributes Attributes { get; }

        public override IPlugin GetNewInstance()
        {
            // Returns this same object, so every caller shares one storageManager and one
            // dispatcher table.
            return this;
        }

        /// <summary>
        /// Handles GET doc_load, taking the command, account token and doc_id from the query
        /// parameters rather than from jsonDictionary. It answers 200 with the document's
        /// Properties serialized as indented JSON.
        /// </summary>
        protected EnumHttpStatusCode LoadDocument(ISimpleWebRequest simpleWebRequest, CancellationToken cancellationToken, IDictionary<string, string> jsonDictionary)
        {
            // Starts at NotFound, so a cancelled request, a non-GET request, a missing argument
            // and an unknown id all get 404, not 400.
            var status = EnumHttpStatusCode.NotFound;

            if (cancellationToken.IsCancellationRequested == false 
                && simpleWebRequest.RequestType == EnumRequestType.Get)
            {
                string command = GetCommand(simpleWebRequest.GetParams);
                // Side effect: a non-empty token in the query becomes the manager's default for
                // later requests.
                string accountToken = GetAccountToken(simpleWebRequest.GetParams);
                string id = GetDocumentId(simpleWebRequest.GetParams);

                if ((string.IsNullOrEmpty(command) == false
                    && command.Equals(CMD_LOAD_DOCUMENT))
                    && (string.IsNullOrEmpty(accountToken) == false)
                    && (string.IsNullOrEmpty(id) == false))
                {
                    IDocument document = storageManager.GetExistingDocument(accountToken, id);
                    if (document != null)
                    {
                        status = EnumHttpStatusCode.OK;
                        string docString = JsonConvert.SerializeObject(document.Properties, Formatting.Indented);
                        if (string.IsNullOrEmpty(docString) == false)
                        {
                            // The length is the UTF-8 byte count, not the character count, so a
                            // body containing 'é' counts that character as 2.
                            WriteSuccessHeader(simpleWebRequest.OutputStreamWriter, Encoding.UTF8.GetByteCount(docString).ToString(), "application/json");
                            simpleWebRequest.OutputStreamWriter.Write(docString);
                            // Flush sends the header and body before the status is returned.
                            simpleWebRequest.OutputStreamWriter.Flush();
                        }
                    }
                }
            }
            // The failure header is written only here, after every check, so each failing path
            // writes it once.
            if (status != EnumHttpStatusCode.OK)
            {
                WriteFailureHeaderAndBody(status, simpleWebRequest.OutputStreamWriter);
            }
            return (status);
        }

        /// <summary>
        /// Handles POST doc_save by reading the command from the body dictionary; the actual work
        /// is SaveDocumentProtected, which SaveMission also uses.
        /// </summary>
        protected EnumHttpStatusCode SaveDocument(ISimpleWebRequest simpleWebRequest, CancellationToken cancellationToken, IDictionary<string, string> jsonDictionary)
        {
            var status = EnumHttpStatusCode.BadRequest;

            if (cancellationToken.IsCancellationRequested == false 
                && simpleWebRequest.RequestType == EnumRequestType.Post)
            {
                status = EnumHttpStatusCode.BadRequest;
                string command = GetCommand(jsonDictionary);
                if (string.IsNullOrEmpty(command) == false 
                    && command.Equals(CMD_SAVE_DOCUMENT))
                {
                    status = SaveDocumentProtected(simpleWebRequest, jsonDictionary);
                }
            }
            if (status != EnumHttpStatusCode.OK)
            {
                WriteFailureHeaderAndBody(status, simpleWebRequest.OutputStreamWriter);
            }
            return (status);
        }

        /// <summary>
        /// Replaces a whole document: any existing document with this id is deleted and recreated
        /// with the given type, then filled with four fields. It needs a non-empty id, type and
        /// content and a successful read-back. Otherwise it returns BadRequest and writes nothing,
        /// leaving the failure response to its caller.
        /// </summary>
        protected EnumHttpStatusCode SaveDocumentProtected(ISimpleWebRequest simpleWebRequest, IDictionary<string, string> jsonDictionary)
        {
            var status = EnumHttpStatusCode.BadRequest;
            var id = GetDocumentId(jsonDictionary);

            if (string.IsNullOrEmpty(id) == false)
            {
                // An absent token falls back to the stored default inside GetAccountToken.
                string accountToken = GetAccountToken(jsonDictionary);
                string docType = GetDocumentType(jsonDictionary);
                string content = GetContent(jsonDictionary);

                if (string.IsNullOrEmpty(docType) == false && string.IsNullOrEmpty(content) == false)
                {
                    IDocument document;
                
                    document = storageManager.GetExistingDocument(accountToken, id);
                    if(document != null)
                    {
                        // After this delete, a failure in a later step leaves no document under
                        // this id, and nothing here restores the old one.
                        storageManager.DeleteDocument(accountToken, id);
                    }
                    document = storageManager.GetOrCreateDocument(accountToken, id, docType);
                    if (document != null)
                    {
                        // content is stored as the raw request string, not parsed JSON;
                        // account_token is the normalized value.
                        Dictionary<string, object> hashMap = new Dictionary<string, object>() 
                        {
                            {"doc_type", docType}, {"doc_id", id}, {"account_token", accountToken}, {"content", content}
                        };

                        IDocument newDocument = storageManager.UpdateDocument(accountToken, id, hashMap);
                        if (newDocument != null)
                        {
                            // Reads the document back, so 200 is only sent when the saved document
                            // can be loaded again.
                            document = storageManager.GetExistingDocument(accountToken, id);
                            if (document != null)
                            {
                                status = EnumHttpStatusCode.OK;
                                // Success sends a header with length 0 and an empty content type,
                                // and no body.
                                WriteSuccessHeader(simpleWebRequest.OutputStreamWriter, "0", string.Empty);
                            }
                        }
                    }
                }
            }
            return (status);
        }

        /// <summary>
        /// Handles POST doc_update, where doc_updates holds a JSON object string. Newtonsoft.Json
        /// turns it into a dictionary that is passed to the manager, and the manager resolves the
        /// database with its get-or-create lookup.
        /// </summary>
        protected EnumHttpStatusCode UpdateDocument(ISimpleWebRequest simpleWebRequest, CancellationToken cancellationToken, IDictionary<string, string> jsonDictionary)
        {
            var status = EnumHttpStatusCode.BadRequest;

            if (cancellationToken.IsCancellationRequested == false
                && simpleWebRequest.RequestType == EnumRequestType.Post)
            {
                string command = GetCommand(jsonDictionary);
                string id = GetDocumentId(jsonDictionary);
                string updates = null;
                // TryGetValue leaves updates null when the key is missing, and the emptiness check
                // below then rejects the request.
                jsonDictionary.TryGetValue(UPDATES, out updates);

                // All four conditions must hold or the answer is 400; a doc_updates value that is
                // not valid JSON makes DeserializeObject throw, and nothing in this method catches
                // it.
                if (string.IsNullOrEmpty(command) == false
                    && command.Equals(CMD_UPDATE_DOCUMENT)
                    && string.IsNullOrEmpty(id) == false
                    && string.IsNullOrEmpty(updates) == false)
                {
                    // Only the keys in doc_updates change; the document must already exist.
                    var updatesDictionary = JsonConvert.DeserializeObject<Dictionary<string, object>>(updates);
                    // The token is resolved only after the checks pass, so a rejected request
                    // leaves the default token unchanged.
                    if (storageManager.UpdateDocument(GetAccountToken(jsonDictionary), id, updatesDictionary) != null)
                    {
                        status = EnumHttpStatusCode.OK;
                        WriteSuccessHeader(simpleWebRequest.OutputStreamWriter, "0", string.Empty);
                    }
                }
            }
            if (status != EnumHttpStatusCode.OK)
            {
                WriteFailureHeaderAndBody(status, simpleWebRequest.OutputStreamWriter);
            }
            return (status);
        }

        /// <summary>
        /// Handles GET doc_get_mission_schema by writing the storage manager's fixed schema JSON.
        /// On failure it returns BadRequest without writing any response, and GetMissions and
        /// GetMissionPackages do the same.
        /// </summary>
        protected EnumHttpStatusCode GetMissionSchema(ISimpleWebRequest simpleWebRequest, CancellationToken cancellationToken, IDictionary<string, string> requestJson)
        {
            EnumHttpStatusCode status = EnumHttpStatusCode.BadRequest;
            if (cancellationToken.IsCancellationRequested == false
                && simpleWebRequest.RequestType == EnumRequestType.Get)
            {
                var command = this.GetCommand(simpleWebRequest.GetParams);
                if (string.IsNullOrEmpty(command) == false
                    && command.Equals(CMD_GET_MISSION_SCHEMA))
                {
                    var schemaJson = storageManager.MissionSupportedSchemaJson;
                    
                    status = EnumHttpStatusCode.OK;
                    WriteSuccessHeader(simpleWebRequest.OutputStreamWriter, Encoding.UTF8.GetByteCount(schemaJson).ToString(), "application/json");
                    simpleWebRequest.OutputStreamWriter.Write(schemaJson);
                    simpleWebRequest.OutputStreamWriter.Flush();
                }
            }

            return (status);
        }

        /// <summary>
        /// Builds the missions envelope by hand from each document's indented Properties JSON. With
        /// two documents the array holds doc1, then a comma and a line break, then doc2; with none,
        /// the body is {"missions" : []}.
        /// </summary>
        protected EnumHttpStatusCode GetMissions(ISimpleWebRequest simpleWebRequest, CancellationToken cancellationToken, IDictionary<string, string> requestJson)
        {
            EnumHttpStatusCode status = EnumHttpStatusCode.BadRequest;
            if (cancellationToken.IsCancellationRequested == false
                && simpleWebRequest.RequestType == EnumRequestType.Get)
            {
                string command = GetCommand(simpleWebRequest.GetParams);
                if (string.IsNullOrEmpty(command) == false
                    && command.Equals(CMD_GET_MISSIONS))
                {
                    // Both values come from the query with spaces replaced by underscores, and
                    // both are passed on to GetListOfMissionDocuments.
                    string schema = GetSchema(simpleWebRequest.GetParams);
                    string schemaXlate = GetSchemaXlate(simpleWebRequest.GetParams);

                    var documents = storageManager.GetListOfMissionDocuments(GetAccountToken(simpleWebRequest.GetParams), schema, schemaXlate);
                    StringBuilder stringBuilderJson = new StringBuilder("{\"missions\" : [");
                    // A null result is treated like an empty list, and the envelope is still
                    // written.
                    if (documents != null)
                    {
                        int i = 0;
                        foreach (var document in documents)
                        {
                            string docString = JsonConvert.SerializeObject(document.Properties, Formatting.Indented);
                            if (string.IsNullOrEmpty(docString) == false)
                            {
                                // i counts only documents actually appended, so no leading comma
                                // appears even if the first document serialized to an empty
                                // string.
                                if ((i++) > 0)
                                {
                                    stringBuilderJson.AppendLine(",");
                                }
                                stringBuilderJson.Append(docString);
                            }
                        }
                    }
                    stringBuilderJson.Append("]}");
                    string jsonListOfMissions = stringBuilderJson.ToString();

                    // Always OK once the command matches, even for an empty list.
                    status = EnumHttpStatusCode.OK;
                    WriteSuccessHeader(simpleWebRequest.OutputStreamWriter, Encoding.UTF8.GetByteCount(jsonListOfMissions).ToString(), "application/json");
                    simpleWebRequest.OutputStreamWriter.Write(jsonListOfMissions);
                    simpleWebRequest.OutputStreamWriter.Flush();
                }
            }

            return (status);
        }

        /// <summary>
        /// Same shape as GetMissions, but it lists package documents under the mission_pkgs key and
        /// reads only schema_xlate from the query.
        /// </summary>
        protected EnumHttpStatusCode GetMissionPackages(ISimpleWebRequest simpleWebRequest, CancellationToken cancellationToken, IDictionary<string, string> requestJson)
        {
            EnumHttpStatusCode status = EnumHttpStatusCode.BadRequest;
            if (cancellationToken.IsCancellationRequested == false
                && simpleWebRequest.RequestType == EnumRequestType.Get)
            {
                string command = GetCommand(simpleWebRequest.GetParams);
                if (string.IsNullOrEmpty(command) == false
                    && command.Equals(CMD_GET_MISSION_PACKAGES))
                {
                    string schemaXlate = GetSchemaXlate(simpleWebRequest.GetParams);

                    var documents = storageManager.GetListOfMissionPackageDocuments(GetAccountToken(simpleWebRequest.GetParams), schemaXlate);
                    StringBuilder stringBuilderJson = new StringBuilder("{\"mission_pkgs\" : [");
                    if (documents != null)
                    {
                        int i = 0;
                        foreach (var document in documents)
                        {
                            string docString = JsonConvert.SerializeObject(document.Properties, Formatting.Indented);
                            if (string.IsNullOrEmpty(docString) == false)
                            {
                                if ((i++) > 0)
                                {
                                    stringBuilderJson.AppendLine(",");
                                }
                                stringBuilderJson.Append(docString);
                            }
                        }
                    }
                    stringBuilderJson.Append("]}");
                    string jsonListOfMissions = stringBuilderJson.ToString();

                    status = EnumHttpStatusCode.OK;
                    WriteSuccessHeader(simpleWebRequest.OutputStreamWriter, Encoding.UTF8.GetByteCount(jsonListOfMissions).ToString(), "application/json");
                    simpleWebRequest.OutputStreamWriter.Write(jsonListOfMissions);
                    simpleWebRequest.OutputStreamWriter.Flush();
                }
            }

            return (status);
        }
        
        /// <summary>
        /// Matches SaveDocument except for the command it accepts, so a mission is stored with
        /// whatever doc_type the request carries.
        /// </summary>
        protected EnumHttpStatusCode SaveMission(ISimpleWebRequest simpleWebRequest, CancellationToken cancellationToken, IDictionary<string, string> jsonDictionary)
        {
            var status = EnumHttpStatusCode.BadRequest;

            if (cancellationToken.IsCancellationRequested == false
                && simpleWebRequest.RequestType == EnumRequestType.Post)
            {
                status = EnumHttpStatusCode.BadRequest;
                string command = GetCommand(jsonDictionary);
                if (string.IsNullOrEmpty(command) == false
                    && command.Equals(CMD_SAVE_MISSION))
                {
                    status = SaveDocumentProtected(simpleWebRequest, jsonDictionary);
                }
            }
            if (status != EnumHttpStatusCode.OK)
            {
                WriteFailureHeaderAndBody(status, simpleWebRequest.OutputStreamWriter);
            }
            return (status);
        }

        /// <summary>
        /// A supplied token is lowercased, trimmed and stripped of spaces, so ' Team A ' becomes
        /// 'teama', and it is then stored as the default. Without a token the stored default is
        /// used with spaces turned into underscores instead, so 'Team A' becomes 'team_a'.
        /// </summary>
        protected string GetAccountToken(IDictionary<string, string> jsonDictionary)
        {
            string accountToken = null;

            if (jsonDictionary.TryGetValue("account_token", out accountToken) == true && string.IsNullOrEmpty(accountToken) == false)
            {
                accountToken = accountToken.ToLower().Trim().Replace(" ", "");
                // Shared state: every later request that omits account_token uses this value.
                storageManager.AccountTokenDefault = accountToken;
            }
            else
            {
                accountToken = storageManager.AccountTokenDefault.ToLower().Trim().Replace(" ", "_");
            }
            return (accountToken);
        }

        protected string GetDocumentType(IDictionary<string, string> jsonDictionary)
        {
            string docType = null;
            // Returned exactly as sent, with no trimming, unlike the id.
            jsonDictionary.TryGetValue("doc_type", out docType);
            return (docType);
        }

        protected string GetDocumentId(IDictionary<string, string> jsonDictionary)
        {
            string docId = null;
            jsonDictionary.TryGetValue("doc_id", out docId);
            // Trims and turns inner spaces into underscores, so ' my doc ' becomes 'my_doc'; a
            // missing key stays null.
            return (docId?.Trim().Replace(" ", "_"));
        }

        protected string GetContent(IDictionary<string, string> jsonDictionary)
        {
            var content = (string)null;
            // Returned raw, so surrounding whitespace is kept in the stored content.
            jsonDictionary.TryGetValue("content", out content);
            return (content);
        }

        protected string GetSchemaXlate(IDictionary<string, string> jsonDictionary)
        {
            string schemaXlate = null;
            jsonDictionary.TryGetValue("schema_xlate", out schemaXlate);
            // Same normalization as the document id, and null when the key is absent.
            return (schemaXlate?.Trim().Replace(" ", "_"));
        }

        protected string GetSchema(IDictionary<string, string> jsonDictionary)
        {
            string schema = null;
            jsonDictionary.TryGetValue("schema", out schema);
            return (schema?.Trim().Replace(" ", "_"));
        }

        /// <summary>
        /// Fills the table only when it is empty; each key is the command string its handler also
        /// checks against the request.
        /// </summary>
        protected override void ConditionallyInitializeDispatcherTable()
        {
            if (this.dispatcherTable.Count == 0)
            {
                this.dispatcherTable.Add(CMD_LOAD_DOCUMENT, this.LoadDocument);
                this.dispatcherTable.Add(CMD_UPDATE_DOCUMENT, this.UpdateDocument);
                this.dispatcherTable.Add(CMD_SAVE_DOCUMENT, this.SaveDocument);

                this.dispatcherTable.Add(CMD_GET_MISSION_SCHEMA, this.GetMissionSchema);
                this.dispatcherTable.Add(CMD_GET_MISSIONS, this.GetMissions);
                this.dispatcherTable.Add(CMD_GET_MISSION_PACKAGES, this.GetMissionPackages);
                this.dispatcherTable.Add(CMD_SAVE_MISSION, this.SaveMission);
            }
        }
    }
}
