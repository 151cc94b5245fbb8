// Stand-in for the Echo platform's Azure Functions: the functions the code posts to (encrypted JSON bodies, Auth0-Token or subscription key), answered from the in-memory store.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EchoBackend
{
    /// <summary>
    /// Bodies arrive encrypted (EncryptionUtility) or, where the code sends them so, as plain JSON. Every answer of a
    /// function is encrypted text, errors included, because the code decrypts the text before it checks the status.
    /// The two AI functions answer text derived from their input and the stored dialogues (no language model):
    /// RequestBackstoryOptimization tidies the given backstory (or builds one from the name and description), and
    /// RequestAICharacterMemory summarises the latest stored dialogue of that user and scenario.
    /// </summary>
    internal sealed class PlatformFunctions
    {
        private enum Access
        {
            Token,
            TokenOrKey,
            Key,
            Open
        }

        private sealed class Call
        {
            public BackendRequest Request;
            public JObject Body;
            public JObject User;
            public JObject KeyOrganization;
        }

        private readonly BackendStore _store;
        private readonly string _baseUrl;
        private readonly Dictionary<string, (Access access, Func<Call, BackendResponse> handler)> _functions;

        public PlatformFunctions(BackendStore store, string baseUrl)
        {
            _store = store;
            _baseUrl = baseUrl;
            _functions = new Dictionary<string, (Access, Func<Call, BackendResponse>)>(StringComparer.Ordinal)
            {
                ["GetOrganizationDetails"] = (Access.Token, GetOrganizationDetails),
                ["GetAccountDetails"] = (Access.Open, GetAccountDetails),
                ["GetModelList"] = (Access.Token, call => OrganizationList(call, "models", "modelContent")),
                ["GetInteractableList"] = (Access.Token, call => OrganizationList(call, "interactables", "interactableContent")),
                ["GetInteractableCreateDataList"] = (Access.Token, call => OrganizationList(call, "interactableCreateData", "interactableContent")),
                ["GetInteractableGroupList"] = (Access.Token, call => OrganizationList(call, "interactableGroups", "groupContent")),
                ["GetScenarioList"] = (Access.Token, call => OrganizationList(call, "scenarios", "scenarioContent")),
                ["GetPublishedScenarioList"] = (Access.Token, GetPublishedScenarioList),
                ["GetScenarioTemplateList"] = (Access.Token, call => OrganizationList(call, "templates", "scenarioContent")),
                ["GetScenarioCreationDataList"] = (Access.Token, call => OrganizationList(call, "creationData", "scenarioContent")),
                ["GetAICharacterVoices"] = (Access.TokenOrKey, GetAICharacterVoices),
                ["GetPlayThroughData"] = (Access.Token, GetPlayThroughData),
                ["UploadScenario"] = (Access.Token, call => UploadScenario(call, "scenarios")),
                ["UploadScenarioTemplate"] = (Access.Token, call => UploadScenario(call, "templates")),
                ["UploadScenarioCreationData"] = (Access.Token, UploadScenarioCreationData),
                ["DeleteScenario"] = (Access.Token, call => DeleteScenario(call, "scenarios")),
                ["DeleteScenarioTemplate"] = (Access.Token, call => DeleteScenario(call, "templates")),
                ["DeleteScenarioCreationData"] = (Access.Token, call => DeleteScenario(call, "creationData")),
                ["PublishScenario"] = (Access.Token, call => PublishScenario(call, true)),
                ["UnPublishScenario"] = (Access.Token, call => PublishScenario(call, false)),
                ["UploadPlayThroughData"] = (Access.Token, UploadPlayThroughData),
                ["UploadDialogueData"] = (Access.Token, UploadDialogueData),
                ["EmailPlayThroughData"] = (Access.Token, EmailPlayThroughData),
                ["GetPublicContentStorageInfo"] = (Access.Token, GetPublicContentStorageInfo),
                ["GetPublicModelData"] = (Access.Token, call => PublicList(call, "models", "modelContent")),
                ["GetPublicInteractableData"] = (Access.Token, call => PublicList(call, "interactables", "interactableContent")),
                ["GetPublicInteractableCreateData"] = (Access.Token, call => PublicList(call, "interactableCreateData", "interactableContent")),
                ["GetPublicInteractableGroupData"] = (Access.Token, call => PublicList(call, "interactableGroups", "groupContent")),
                ["UploadFile"] = (Access.Token, UploadFile),
                ["DeleteFile"] = (Access.Token, DeleteFile),
                ["GetFileList"] = (Access.Token, GetFileList),
                ["GetPublicFileList"] = (Access.Token, GetPublicFileList),
                ["UploadFileForAICharacter"] = (Access.Token, UploadFileForAICharacter),
                ["DeleteFileForAICharacter"] = (Access.Token, DeleteFileForAICharacter),
                ["IncrementAICharacterInteraction"] = (Access.Token, IncrementAICharacterInteraction),
                ["GetAICharacterInteractionAmount"] = (Access.Token, GetAICharacterInteractionAmount),
                ["UploadSystemLog"] = (Access.Token, UploadSystemLog),
                ["CheckLicense"] = (Access.Token, RelayLicense),
                ["ActivateLicense"] = (Access.Token, RelayLicense),
                ["UpdatePassword"] = (Access.Key, UpdatePassword),
                ["RequestNewPassword"] = (Access.Key, RequestNewPassword),
                ["RequestBackstoryOptimization"] = (Access.Token, RequestBackstoryOptimization),
                ["RequestAICharacterMemory"] = (Access.Token, RequestAICharacterMemory)
            };
        }

        public BackendResponse Invoke(string name, BackendRequest request)
        {
            if (!_functions.TryGetValue(name, out var function))
            {
                return BackendResponse.Text(404, "Not Found");
            }

            if (request.Method != "POST")
            {
                return BackendResponse.Text(405, "Method Not Allowed");
            }

            var call = new Call { Request = request };
            string text = BackendCrypto.TryDecrypt(request.BodyText, out string decrypted) ? decrypted : request.BodyText;
            try
            {
                call.Body = string.IsNullOrWhiteSpace(text) ? new JObject() : BackendStore.ParseObject(text);
            }
            catch (JsonException)
            {
                return Fail(400, "Invalid request body: expected a JSON object.");
            }

            string token = request.Header("Auth0-Token");
            call.User = _store.UserByToken(token);
            switch (function.access)
            {
                case Access.Token when call.User == null:
                    return Fail(401, string.IsNullOrEmpty(token) ? "Missing Auth0-Token." : "Invalid Auth0-Token.");
                case Access.TokenOrKey when call.User == null && !KeyIsValid(request, out call.KeyOrganization):
                case Access.Key when !KeyIsValid(request, out call.KeyOrganization):
                    return Fail(401, "Access denied due to missing or invalid subscription key.");
            }

            return function.handler(call);
        }

        public BackendResponse Authenticate(BackendRequest request)
        {
            return KeyIsValid(request, out _)
                ? BackendResponse.Text(200, "Authenticated")
                : BackendResponse.Json(401, "{\"statusCode\":401,\"message\":\"Access denied due to invalid subscription key. Make sure to provide a valid key for an active subscription.\"}");
        }

        public BackendResponse GetLatestAppVersion(BackendRequest request)
        {
            return KeyIsValid(request, out _)
                ? BackendResponse.Text(200, (string)_store.Root["platform"]?["latestAppVersion"] ?? string.Empty)
                : BackendResponse.Json(401, "{\"statusCode\":401,\"message\":\"Access denied due to invalid subscription key. Make sure to provide a valid key for an active subscription.\"}");
        }

        /// <summary>Auth0's /userinfo: the profile and the echoplatform.app claims of the user whose access token is given.</summary>
        public BackendResponse UserInfo(BackendRequest request)
        {
            string authorization = request.Header("Authorization") ?? string.Empty;
            string token = authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? authorization.Substring(7).Trim() : null;
            JObject user = _store.UserByToken(token);
            if (user == null)
            {
                return BackendResponse.Text(401, "Unauthorized");
            }

            JObject organization = _store.OrganizationOf(user);
            const string claims = "https://echoplatform.app/";
            var info = new JObject
            {
                ["sub"] = user["user_id"],
                ["name"] = user["name"],
                ["nickname"] = user["nickname"],
                ["given_name"] = user["given_name"],
                ["family_name"] = user["family_name"],
                ["email"] = user["email"],
                ["email_verified"] = user["email_verified"],
                ["picture"] = user["picture"],
                ["locale"] = user["locale"],
                ["updated_at"] = user["updated_at"],
                [claims + "organization_id"] = ((int)user["organization_id"]).ToString(CultureInfo.InvariantCulture),
                [claims + "organization_name"] = organization?["organization"],
                [claims + "license_type"] = user["license_type"],
                [claims + "language"] = user["language"],
                [claims + "roles"] = user["roles"]?.DeepClone() ?? new JArray()
            };
            return BackendResponse.Json(200, info.ToString(Formatting.None));
        }

        #region Organisation and account

        private BackendResponse GetOrganizationDetails(Call call)
        {
            string id = (string)call.Body["id"];
            string name = (string)call.Body["name"];
            JObject organization = int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
                ? _store.OrganizationById(number)
                : null;
            if (organization == null || (string)organization["organization"] != name)
            {
                return Fail(404, $"Organization '{name}' ({id}) not found.");
            }

            if (_store.OrganizationOf(call.User) != organization)
            {
                return Fail(403, $"The user has no access to organization '{name}'.");
            }

            var details = new JObject
            {
                ["id"] = organization["id"],
                ["organization"] = organization["organization"],
                ["storage"] = organization["storage"],
                ["identity_color"] = organization["identity_color"],
                ["organization_content"] = organization["organization_content"] is JObject content ? content.ToString(Formatting.None) : (string)organization["organization_content"],
                ["database_name"] = organization["database_name"],
                ["database_user"] = organization["database_user"],
                ["database_password"] = organization["database_password"],
                ["api_url"] = _baseUrl + "/api/",
                ["streaming_api_url"] = _baseUrl + "/stream/",
                ["api_subscription_key"] = organization["api_subscription_key"],
                ["blob_storage_url"] = _baseUrl + "/blob",
                ["blob_storage_sas_token"] = organization["blob_storage_sas_token"],
                ["max_daily_ai_interactions"] = organization["max_daily_ai_interactions"]
            };
            return Success(new JArray(details));
        }

        private BackendResponse GetAccountDetails(Call call)
        {
            JObject user = _store.UserByEmail((string)call.Body["email"]);
            if (user?["account"] == null)
            {
                return Fail(404, $"No account found for '{(string)call.Body["email"]}'.");
            }

            return Success(user["account"]);
        }

        #endregion

        #region Organisation database

        private BackendResponse OrganizationList(Call call, string listName, string contentField)
        {
            if (!Database(call, out JObject organization, out BackendResponse error))
            {
                return error;
            }

            return Success(Wire(BackendStore.List(organization, listName), contentField));
        }

        private BackendResponse GetPublishedScenarioList(Call call)
        {
            if (!Database(call, out JObject organization, out BackendResponse error))
            {
                return error;
            }

            var published = new JArray(BackendStore.List(organization, "scenarios").Where(scenario => (bool?)scenario["published"] == true));
            return Success(Wire(published, "scenarioContent"));
        }

        private BackendResponse GetAICharacterVoices(Call call)
        {
            if (!Database(call, out JObject organization, out BackendResponse error))
            {
                return error;
            }

            return Success(organization["voices"] ?? _store.Root["voices"] ?? new JArray());
        }

        private BackendResponse GetPlayThroughData(Call call)
        {
            if (!Database(call, out JObject organization, out BackendResponse error))
            {
                return error;
            }

            string player = (string)call.Body["player_identifier"];
            var playthroughs = new JArray(BackendStore.List(organization, "playthroughs").Where(entry => (string)entry["playerIdentifier"] == player));
            return Success(Wire(playthroughs, "playThroughContent"));
        }

        private BackendResponse UploadScenario(Call call, string listName)
        {
            if (!Database(call, out JObject organization, out BackendResponse error))
            {
                return error;
            }

            string identifier = (string)call.Body["scenario_identifier"];
            if (string.IsNullOrEmpty(identifier) || !TryParseObject((string)call.Body["scenario_content"], out JObject content))
            {
                return Fail(400, "Missing input parameter: scenario_identifier or scenario_content.");
            }

            JArray list = BackendStore.List(organization, listName);
            JObject existing = Find(list, "scenarioIdentifier", identifier);
            var scenario = new JObject
            {
                ["scenarioIdentifier"] = identifier,
                ["modelIdentifier"] = (string)call.Body["model_identifier"],
                ["lastUpdated"] = Now().ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                ["published"] = (bool?)existing?["published"] ?? false,
                ["scenarioContent"] = content
            };
            Replace(list, existing, scenario);
            return Success($"Scenario {identifier} saved.");
        }

        private BackendResponse UploadScenarioCreationData(Call call)
        {
            if (!Database(call, out JObject organization, out BackendResponse error))
            {
                return error;
            }

            string identifier = (string)call.Body["scenario_identifier"];
            if (string.IsNullOrEmpty(identifier) || !TryParseObject((string)call.Body["scenario_content"], out JObject content))
            {
                return Fail(400, "Missing input parameter: scenario_identifier or scenario_content.");
            }

            JArray list = BackendStore.List(organization, "creationData");
            Replace(list, Find(list, "scenarioIdentifier", identifier), new JObject
            {
                ["scenarioIdentifier"] = identifier,
                ["scenarioContent"] = content
            });
            return Success($"Creation data of scenario {identifier} saved.");
        }

        private BackendResponse DeleteScenario(Call call, string listName)
        {
            if (!Database(call, out JObject organization, out BackendResponse error))
            {
                return error;
            }

            string identifier = (string)call.Body["scenario_identifier"];
            JObject existing = Find(BackendStore.List(organization, listName), "scenarioIdentifier", identifier);
            if (existing == null)
            {
                return Fail(404, $"Scenario {identifier} not found.");
            }

            existing.Remove();
            return Success($"Scenario {identifier} deleted.");
        }

        private BackendResponse PublishScenario(Call call, bool published)
        {
            if (!Database(call, out JObject organization, out BackendResponse error))
            {
                return error;
            }

            string identifier = (string)call.Body["scenario_identifier"];
            JObject existing = Find(BackendStore.List(organization, "scenarios"), "scenarioIdentifier", identifier);
            if (existing == null)
            {
                return Fail(404, $"Scenario {identifier} not found.");
            }

            existing["published"] = published;
            return Success($"Scenario {identifier} {(published ? "published" : "unpublished")}.");
        }

        private BackendResponse UploadPlayThroughData(Call call)
        {
            if (!Database(call, out JObject organization, out BackendResponse error))
            {
                return error;
            }

            string identifier = (string)call.Body["playthrough_identifier"];
            if (string.IsNullOrEmpty(identifier) || !TryParseObject((string)call.Body["playthrough_content"], out JObject content))
            {
                return Fail(400, "Missing input parameter: playthrough_identifier or playthrough_content.");
            }

            JArray list = BackendStore.List(organization, "playthroughs");
            JObject existing = Find(list, "playThroughIdentifier", identifier);
            Replace(list, existing, new JObject
            {
                ["playThroughDate"] = DateTime.Parse((string)call.Body["playthrough_date"], CultureInfo.InvariantCulture).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                ["playerIdentifier"] = (string)call.Body["player_identifier"],
                ["playThroughIdentifier"] = identifier,
                ["playThroughContent"] = content,
                ["dialogues"] = existing?["dialogues"]?.DeepClone() ?? new JArray()
            });
            return Success($"Playthrough {identifier} saved.");
        }

        private BackendResponse UploadDialogueData(Call call)
        {
            if (!Database(call, out JObject organization, out BackendResponse error))
            {
                return error;
            }

            string identifier = (string)call.Body["playthrough_identifier"];
            JObject playthrough = Find(BackendStore.List(organization, "playthroughs"), "playThroughIdentifier", identifier);
            if (playthrough == null)
            {
                return Fail(404, $"Playthrough {identifier} not found.");
            }

            var dialogue = new JObject
            {
                ["uploaded"] = Now().ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                ["content"] = (string)call.Body["dialogue_content"]
            };
            foreach (JProperty option in call.Body.Properties().Where(p => !p.Name.StartsWith("database_", StringComparison.Ordinal)
                && p.Name != "playthrough_identifier" && p.Name != "dialogue_content"))
            {
                dialogue[option.Name] = option.Value.DeepClone();
            }

            BackendStore.List(playthrough, "dialogues").Add(dialogue);
            return Success($"Dialogue of playthrough {identifier} saved.");
        }

        private BackendResponse EmailPlayThroughData(Call call)
        {
            if (!Database(call, out JObject organization, out BackendResponse error))
            {
                return error;
            }

            string identifier = (string)call.Body["playthrough_identifier"];
            JObject playthrough = Find(BackendStore.List(organization, "playthroughs"), "playThroughIdentifier", identifier);
            string email = (string)call.Body["email"];
            if (playthrough == null)
            {
                return Fail(404, $"Playthrough {identifier} not found.");
            }

            if (string.IsNullOrEmpty(email))
            {
                return Fail(400, "Missing input parameter: email.");
            }

            Send(email, "Your Echo playthrough", $"Dear {(string)call.Body["username"]},\n\nPlaythrough {identifier} of {(string)playthrough["playThroughDate"]}:\n{playthrough["playThroughContent"]?.ToString(Formatting.None)}");
            return Success($"Playthrough {identifier} sent to {email}.");
        }

        #endregion

        #region Public content

        private BackendResponse GetPublicContentStorageInfo(Call call)
        {
            string licenseType = (string)call.Body["license_type"];
            string contentType = (string)call.Body["content_type"];
            JObject storage = _store.PublicStorage(licenseType, contentType);
            if (storage == null)
            {
                return Fail(404, $"No public storage for content type '{contentType}' and license type '{licenseType}'.");
            }

            return Success(new JObject
            {
                ["storageUrl"] = storage["storageUrl"],
                ["storageName"] = storage["storageName"],
                ["contentType"] = storage["content_type"],
                ["sasToken"] = storage["sasToken"]
            });
        }

        private BackendResponse PublicList(Call call, string listName, string contentField)
        {
            string licenseType = (string)call.Body["license_type"];
            string contentType = (string)call.Body["content_type"];
            JObject data = _store.PublicStorage(licenseType, contentType) == null ? null : _store.PublicData(contentType);
            if (data == null)
            {
                return Fail(404, $"No public content of type '{contentType}' for license type '{licenseType}'.");
            }

            return Success(Wire(BackendStore.List(data, listName), contentField));
        }

        #endregion

        #region Files

        private BackendResponse UploadFile(Call call)
        {
            if (!FileOwner(call, out JObject organization, out BackendResponse error))
            {
                return error;
            }

            string fileName = (string)call.Body["file_name"];
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String((string)call.Body["file_bytes"] ?? string.Empty);
            }
            catch (FormatException)
            {
                return Fail(400, "file_bytes is not Base64.");
            }

            if (string.IsNullOrEmpty(fileName))
            {
                return Fail(400, "Missing input parameter: file_name.");
            }

            string path = FilePath(organization, call.Body);
            _store.PutBlob(path, bytes);
            string storage = (string)organization["storage"];
            return Success(new JObject
            {
                ["file_name"] = path.Substring(storage.Length + 1),
                ["url"] = $"{_baseUrl}/blob/{path}"
            });
        }

        private BackendResponse DeleteFile(Call call)
        {
            if (!FileOwner(call, out JObject organization, out BackendResponse error))
            {
                return error;
            }

            string path = FilePath(organization, call.Body);
            if (!_store.DeleteBlob(path))
            {
                return Fail(404, $"File '{(string)call.Body["file_name"]}' not found.");
            }

            return Success($"File '{(string)call.Body["file_name"]}' deleted.");
        }

        private BackendResponse GetFileList(Call call)
        {
            if (!FileOwner(call, out JObject organization, out BackendResponse error))
            {
                return error;
            }

            string storage = (string)organization["storage"];
            string storageName = (string)call.Body["storage_name"];
            if (storageName != null && storageName != storage)
            {
                return Fail(403, $"The organization has no access to storage '{storageName}'.");
            }

            string folder = ((string)call.Body["folder_name"] ?? string.Empty).Trim('/');
            List<string> paths = _store.ListBlobs($"{storage}/{folder}");
            return Success(new JArray(paths.Select(path => path.Substring(storage.Length + 1))));
        }

        private BackendResponse GetPublicFileList(Call call)
        {
            string licenseType = (string)call.Body["license_type"];
            string contentType = (string)call.Body["content_type"];
            JObject storage = _store.PublicStorage(licenseType, contentType);
            if (storage == null)
            {
                return Fail(404, $"No public storage for content type '{contentType}' and license type '{licenseType}'.");
            }

            string root = (string)storage["storageName"];
            string folder = ((string)call.Body["folder_name"] ?? string.Empty).Trim('/');
            List<string> paths = _store.ListBlobs($"{root}/{folder}");
            return Success(new JArray(paths.Select(path => path.Substring(root.Length + 1))));
        }

        /// <summary>Files of an assistant live under assistants/{assistant_id}/ in the organisation's storage; other files at their name.</summary>
        private static string FilePath(JObject organization, JObject body)
        {
            string fileName = ((string)body["file_name"] ?? string.Empty).Trim('/');
            string assistant = (string)body["assistant_id"];
            return string.IsNullOrEmpty(assistant)
                ? $"{(string)organization["storage"]}/{fileName}"
                : $"{(string)organization["storage"]}/assistants/{assistant}/{fileName}";
        }

        private bool FileOwner(Call call, out JObject organization, out BackendResponse error)
        {
            organization = _store.OrganizationOf(call.User);
            string named = (string)call.Body["organization_name"];
            error = organization == null || named != (string)organization["organization"]
                ? Fail(403, $"The user has no access to the files of organization '{named}'.")
                : null;
            return error == null;
        }

        #endregion

        #region AI

        private BackendResponse UploadFileForAICharacter(Call call)
        {
            JObject organization = _store.OrganizationOf(call.User);
            string assistant = (string)call.Body["assistant_id"];
            string fileName = (string)call.Body["file_name"];
            string content = (string)call.Body["file_base64"];
            if (string.IsNullOrEmpty(assistant) || string.IsNullOrEmpty(fileName) || content == null)
            {
                return Fail(400, "Missing input parameter: assistant_id, file_name or file_base64.");
            }

            if (!(organization["assistantFiles"] is JObject stores))
            {
                stores = new JObject();
                organization["assistantFiles"] = stores;
            }

            JArray files = BackendStore.List(stores, assistant);
            Replace(files, Find(files, "file_name", fileName), new JObject
            {
                ["file_name"] = fileName,
                ["file_base64"] = content,
                ["uploaded"] = Now().ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)
            });
            StreamingApi.ShareAssistantFile(organization, assistant, fileName, true);
            return Success($"File '{fileName}' added to the vector store of assistant {assistant}.");
        }

        private BackendResponse DeleteFileForAICharacter(Call call)
        {
            JObject organization = _store.OrganizationOf(call.User);
            string assistant = (string)call.Body["assistant_id"];
            string fileName = (string)call.Body["file_name"];
            JObject stores = organization["assistantFiles"] as JObject;
            JArray files = stores?[assistant ?? string.Empty] as JArray;
            JObject file = files == null ? null : Find(files, "file_name", fileName);
            if (file == null)
            {
                return Fail(404, $"File '{fileName}' not found in the vector store of assistant {assistant}.");
            }

            file.Remove();
            StreamingApi.ShareAssistantFile(organization, assistant, fileName, false);
            if (files.Count == 0 && (bool?)call.Body["delete_vector_store_if_empty"] == true)
            {
                stores.Remove(assistant);
                return Success($"File '{fileName}' deleted; the empty vector store of assistant {assistant} was deleted.");
            }

            return Success($"File '{fileName}' deleted from the vector store of assistant {assistant}.");
        }

        private BackendResponse IncrementAICharacterInteraction(Call call)
        {
            if (!NamedOrganization(call, out JObject organization, out BackendResponse error))
            {
                return error;
            }

            int amount = (int?)call.Body["interaction_amount"] ?? 0;
            if (!(organization["aiInteractions"] is JObject counts))
            {
                counts = new JObject();
                organization["aiInteractions"] = counts;
            }

            string today = Now().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            int total = ((int?)counts[today] ?? 0) + amount;
            counts[today] = total;
            return Success($"AI character interactions of {(string)organization["organization"]} today: {total}");
        }

        private BackendResponse GetAICharacterInteractionAmount(Call call)
        {
            if (!NamedOrganization(call, out JObject organization, out BackendResponse error))
            {
                return error;
            }

            string today = Now().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            int total = (int?)organization["aiInteractions"]?[today] ?? 0;
            return Success(total.ToString(CultureInfo.InvariantCulture));
        }

        private BackendResponse RequestBackstoryOptimization(Call call)
        {
            string backstory = (string)call.Body["backstory"];
            string description = (string)call.Body["description"];
            string name = (string)call.Body["assistant_name"];
            if (!string.IsNullOrWhiteSpace(backstory))
            {
                return Success(new JObject { ["updated_backstory"] = Tidy(backstory) });
            }

            if (!string.IsNullOrWhiteSpace(description))
            {
                string opening = ((string)call.Body["language"] ?? "en").StartsWith("nl", StringComparison.OrdinalIgnoreCase)
                    ? $"Mijn naam is {name}."
                    : $"My name is {name}.";
                return Success(new JObject { ["generated_backstory"] = Tidy($"{opening} {description}") });
            }

            return Fail(400, "Missing input parameter: backstory or description.");
        }

        private BackendResponse RequestAICharacterMemory(Call call)
        {
            if (!NamedOrganization(call, out JObject organization, out BackendResponse error))
            {
                return error;
            }

            string user = (string)call.Body["user_id"];
            string scenario = (string)call.Body["scenario_identifier"];
            var dialogues = BackendStore.List(organization, "playthroughs")
                .Where(entry => (string)entry["playerIdentifier"] == user && (string)entry["playThroughContent"]?["scenarioIdentifier"] == scenario)
                .SelectMany(entry => BackendStore.List((JObject)entry, "dialogues").Select(dialogue => (playthrough: entry, dialogue)))
                .Where(pair => (bool?)pair.dialogue["generate_summary"] != false)
                .OrderBy(pair => (string)pair.dialogue["uploaded"], StringComparer.Ordinal)
                .ToList();
            if (dialogues.Count == 0)
            {
                return Success(new JObject { ["message"] = $"No previous dialogue with {(string)call.Body["assistant_name"]} found." });
            }

            var (playthrough, latest) = dialogues[dialogues.Count - 1];
            string content = (string)latest["content"] ?? string.Empty;
            string excerpt = content.Length > 500 ? content.Substring(content.Length - 500) : content;
            return Success(new JObject
            {
                ["summary"] = $"Previous conversation with {(string)call.Body["assistant_name"]} on {(string)playthrough["playThroughDate"]} " +
                    $"({dialogues.Count} stored dialogue(s)). Last part: {excerpt}"
            });
        }

        #endregion

        #region Logs, licences and passwords

        private BackendResponse UploadSystemLog(Call call)
        {
            var entry = (JObject)call.Body.DeepClone();
            entry["received"] = Now().ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            BackendStore.List(_store.Root, "systemLogs").Add(entry);
            return Success("Log stored.");
        }

        /// <summary>The platform relays licence requests to LicenseSpring and passes its refusal on as "Unexpected error: {error}".</summary>
        private BackendResponse RelayLicense(Call call)
        {
            JObject refusal = LicenseServer.LicenseSpringServer.RefuseUserLicense(
                (string)call.Body["username"], (string)call.Body["hardware_id"], (string)call.Body["product"]);
            return Success("Unexpected error: " + refusal.ToString(Formatting.None));
        }

        private BackendResponse UpdatePassword(Call call)
        {
            JObject user = _store.UserByEmail((string)call.Body["username"]);
            string newPassword = (string)call.Body["newPassword"];
            if (user == null || (string)user["password"] != (string)call.Body["oldPassword"])
            {
                return Fail(400, "Invalid username or password.");
            }

            if (string.IsNullOrEmpty(newPassword))
            {
                return Fail(400, "Missing input parameter: newPassword.");
            }

            user["password"] = newPassword;
            return Success("Password updated.");
        }

        private BackendResponse RequestNewPassword(Call call)
        {
            JObject user = _store.UserByEmail((string)call.Body["username"]);
            if (user == null)
            {
                return Fail(404, $"User '{(string)call.Body["username"]}' not found.");
            }

            Send((string)user["email"], "Reset your Echo password", $"Dear {(string)user["name"]},\n\nA new password was requested for your account.");
            return Success("Password reset e-mail sent.");
        }

        #endregion

        #region Helpers

        /// <summary>The organisation whose database credentials the body carries; it must be the caller's.</summary>
        private bool Database(Call call, out JObject organization, out BackendResponse error)
        {
            string databaseUser = (string)call.Body["database_user"];
            organization = _store.OrganizationByDatabase((string)call.Body["database_name"]);
            error = null;
            if (organization == null
                || (string)organization["database_user"] != databaseUser
                || (string)organization["database_password"] != (string)call.Body["database_password"])
            {
                error = Fail(401, $"Login failed for user '{databaseUser}'.");
            }
            else if (call.User != null ? _store.OrganizationOf(call.User) != organization : call.KeyOrganization != null && call.KeyOrganization != organization)
            {
                error = Fail(403, "The caller has no access to this organization's database.");
            }

            return error == null;
        }

        /// <summary>The caller's organisation, which the body names in "organization".</summary>
        private bool NamedOrganization(Call call, out JObject organization, out BackendResponse error)
        {
            organization = _store.OrganizationOf(call.User);
            string named = (string)call.Body["organization"];
            error = organization == null || named != (string)organization["organization"]
                ? Fail(403, $"The user has no access to organization '{named}'.")
                : null;
            return error == null;
        }

        /// <summary>A platform key for the host that was called, or (on the organisation's api) that organisation's key.</summary>
        private bool KeyIsValid(BackendRequest request, out JObject organization)
        {
            string key = request.Header("Ocp-Apim-Subscription-Key");
            organization = _store.OrganizationBySubscriptionKey(key);
            if (organization != null)
            {
                return request.Host == "api";
            }

            string platformKey = (string)_store.Root["platform"]?["subscriptionKeys"]?[request.Host];
            return !string.IsNullOrEmpty(key) && key == platformKey;
        }

        /// <summary>The wire form of a list: each item's content object as a JSON string, as ScenarioJsonUtility parses it.</summary>
        private static JArray Wire(JArray items, string contentField)
        {
            var wire = new JArray();
            foreach (JObject item in items.OfType<JObject>())
            {
                var copy = (JObject)item.DeepClone();
                copy.Remove("dialogues");
                if (copy[contentField] is JObject content)
                {
                    copy[contentField] = content.ToString(Formatting.None);
                }

                wire.Add(copy);
            }

            return wire;
        }

        private static JObject Find(JArray list, string key, string value)
        {
            return list.OfType<JObject>().FirstOrDefault(item => (string)item[key] == value);
        }

        private static void Replace(JArray list, JObject existing, JObject item)
        {
            if (existing == null)
            {
                list.Add(item);
            }
            else
            {
                existing.Replace(item);
            }
        }

        private static bool TryParseObject(string json, out JObject value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            try
            {
                value = BackendStore.ParseObject(json);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>Whitespace collapsed, each sentence starting with a capital and ending with a full stop.</summary>
        private static string Tidy(string text)
        {
            string collapsed = Regex.Replace(text.Trim(), @"\s+", " ");
            var builder = new StringBuilder();
            foreach (string sentence in Regex.Split(collapsed, @"(?<=[.!?])\s+"))
            {
                if (sentence.Length == 0)
                {
                    continue;
                }

                string line = char.ToUpperInvariant(sentence[0]) + sentence.Substring(1);
                if (!".!?".Contains(line[line.Length - 1]))
                {
                    line += ".";
                }

                builder.Append(builder.Length == 0 ? string.Empty : " ").Append(line);
            }

            return builder.ToString();
        }

        private void Send(string to, string subject, string body)
        {
            BackendStore.List(_store.Root, "outbox").Add(new JObject
            {
                ["to"] = to,
                ["subject"] = subject,
                ["body"] = body,
                ["sent"] = Now().ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)
            });
        }

        /// <summary>The platform's clock: W. Europe time (UTC where that zone is unknown), as the daily AI limit is counted.</summary>
        private static DateTime Now()
        {
            try
            {
                return TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "W. Europe Standard Time");
            }
            catch (TimeZoneNotFoundException)
            {
                return DateTime.UtcNow;
            }
            catch (InvalidTimeZoneException)
            {
                return DateTime.UtcNow;
            }
        }

        private static BackendResponse Success(JToken value) => BackendResponse.Encrypted(200, value.ToString(Formatting.None));

        private static BackendResponse Success(string message) => BackendResponse.Encrypted(200, message);

        private static BackendResponse Fail(int status, string message) => BackendResponse.Encrypted(status, message);

        #endregion
    }
}
