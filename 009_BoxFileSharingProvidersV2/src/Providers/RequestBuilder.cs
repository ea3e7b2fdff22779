/*
 * Turns each service operation into a RestSharp request with a path relative to the API base, an
 * HTTP method, query parameters and a JSON body. WithFields adds the comma-joined fields query and
 * WithBody writes a compact JSON body. Both return the same request, so calls nest. Lock, Unlock
 * and file reads ask for FileFields, so the reply shows the lock state. Dates are sent in one
 * fixed format with a time-zone offset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Box.FileSharing.Providers.V2
{
    /// <summary>
    /// Builds the requests of the service's v2 REST API, relative to the API base.
    /// </summary>
    public static class RequestBuilder
    {
        /// <summary>
        /// Fields asked for where a file is read whole: the standard object lacks the lock and the
        /// allowed access levels.
        /// </summary>
        private static readonly List<string> FileFields = new List<string> { "type", "id", "name", "sha1", "size", "created_at", "modified_at", "created_by", "owned_by", "parent", "path_collection", "shared_link", "allowed_shared_link_access_levels", "lock" };

        public static IRestRequest BuildGetUser()
        {
            return new RestRequest("users/me", Method.GET);
        }

        public static IRestRequest BuildGetFolderInformation(string id)
        {
            // No fields are sent, so the service returns its standard folder object.
            return new RestRequest($"folders/{id}", Method.GET);
        }

        public static IRestRequest BuildGetFileInformation(string id)
        {
            return WithFields(new RestRequest($"files/{id}", Method.GET), FileFields);
        }

        /// <summary>
        /// offset and limit page through the folder, so offset 100 with limit 100 asks for items
        /// 101 to 200; the caller drives the paging.
        /// </summary>
        public static IRestRequest BuildGetFolderItems(string id, int offset, int limit, List<string> fields)
        {
            var request = new RestRequest($"folders/{id}/items", Method.GET);
            request.AddQueryParameter("offset", offset.ToString());
            request.AddQueryParameter("limit", limit.ToString());
            return WithFields(request, fields);
        }

        public static IRestRequest BuildRecentsInformation(int limit, List<string> fields)
        {
            var request = new RestRequest("recent_items", Method.GET);
            request.AddQueryParameter("limit", limit.ToString());
            return WithFields(request, fields);
        }

        public static IRestRequest BuildSearchInformation(string keyword, int limit, string type, List<string> ancestorIds, List<string> fields)
        {
            // query is always sent, even for an empty keyword, while type and ancestor_folder_ids
            // are sent only when given; ancestorIds ["12","34"] becomes ancestor_folder_ids=12,34.
            var request = new RestRequest("search", Method.GET);
            request.AddQueryParameter("query", keyword);
            request.AddQueryParameter("limit", limit.ToString());
            if (!string.IsNullOrEmpty(type))
            {
                request.AddQueryParameter("type", type);
            }
            if (ancestorIds != null && ancestorIds.Count > 0)
            {
                request.AddQueryParameter("ancestor_folder_ids", string.Join(",", ancestorIds));
            }
            return WithFields(request, fields);
        }

        public static IRestRequest BuildCreateFolder(string name, string parentId)
        {
            // Folder "Reports" under parent "123" gives the body
            // {"name":"Reports","parent":{"id":"123"}}.
            return WithBody(new RestRequest("folders", Method.POST), new JObject { ["name"] = name, ["parent"] = new JObject { ["id"] = parentId } });
        }

        public static IRestRequest BuildDeleteFile(string id)
        {
            // A file needs no recursive flag; the folder delete below adds one.
            return new RestRequest($"files/{id}", Method.DELETE);
        }

        /// <summary>
        /// The folder goes with its content.
        /// </summary>
        public static IRestRequest BuildDeleteFolder(string id)
        {
            var request = new RestRequest($"folders/{id}", Method.DELETE);
            request.AddQueryParameter("recursive", "true");
            return request;
        }

        public static IRestRequest BuildUpdateFileInformation(string id, string newName)
        {
            return WithBody(new RestRequest($"files/{id}", Method.PUT), new JObject { ["name"] = newName });
        }

        public static IRestRequest BuildUpdateFolderInformation(string id, string newName)
        {
            return WithBody(new RestRequest($"folders/{id}", Method.PUT), new JObject { ["name"] = newName });
        }

        public static IRestRequest BuildUpdateFileInformationRemoveSharedLink(string id)
        {
            // Assigning null to a JObject property writes a JSON null, so this clears the link
            // just as the null case of BuildSharingRequest does.
            return WithBody(new RestRequest($"files/{id}", Method.PUT), new JObject { ["shared_link"] = null });
        }

        /// <summary>
        /// An empty shared link takes the service's default access.
        /// </summary>
        public static IRestRequest BuildUpdateFolderInformationCreateSharedLink(string id)
        {
            return WithBody(new RestRequest($"folders/{id}", Method.PUT), new JObject { ["shared_link"] = new JObject() });
        }

        /// <summary>
        /// Sets the shared link of a file or folder (type is "files" or "folders"). The access
        /// "default" is left out so the service applies its default; removeUnshareAt clears the expiry.
        /// </summary>
        public static IRestRequest BuildSharingRequest(string type, string id, BoxSharedLinkRequest sharedLinkRequest, bool removeUnshareAt, List<string> fields)
        {
            // No request removes the link.
            if (sharedLinkRequest == null)
            {
                return WithFields(WithBody(new RestRequest($"{type}/{id}", Method.PUT), new JObject { ["shared_link"] = JValue.CreateNull() }), fields);
            }
            var link = new JObject();
            // "default" is matched by its enum name; any other access, such as "open", is sent as
            // given.
            if (sharedLinkRequest.Access != null && sharedLinkRequest.Access != BoxSharedLinkAccessType.@default.ToString())
            {
                link["access"] = sharedLinkRequest.Access;
            }
            // removeUnshareAt wins over UnsharedAt: it sends unshared_at as null even when an
            // expiry is set.
            if (removeUnshareAt)
            {
                link["unshared_at"] = JValue.CreateNull();
            }
            else if (sharedLinkRequest.UnsharedAt.HasValue)
            {
                link["unshared_at"] = Rfc3339(sharedLinkRequest.UnsharedAt.Value);
            }
            if (sharedLinkRequest.Permissions != null)
            {
                // Both permission flags are sent together whenever Permissions is given. Access
                // "open" with no expiry, download allowed and preview allowed gives
                // {"shared_link":{"access":"open","permissions":{"can_download":true,"can_preview":true}}}.
                link["permissions"] = new JObject { ["can_download"] = sharedLinkRequest.Permissions.CanDownload, ["can_preview"] = sharedLinkRequest.Permissions.CanPreview };
            }
            return WithFields(WithBody(new RestRequest($"{type}/{id}", Method.PUT), new JObject { ["shared_link"] = link }), fields);
        }

        public static IRestRequest BuildPreFlightRequestNewFile(string fileName, string parentId, long size)
        {
            // OPTIONS with the name, parent and size lets the service weigh the upload before any
            // content is sent.
            return WithBody(new RestRequest("files/content", Method.OPTIONS), new JObject { ["name"] = fileName, ["parent"] = new JObject { ["id"] = parentId }, ["size"] = size });
        }

        public static IRestRequest BuildPreFlightRequestNewVersion(string fileId, long size)
        {
            // Only the size goes with a new version.
            return WithBody(new RestRequest($"files/{fileId}/content", Method.OPTIONS), new JObject { ["size"] = size });
        }

        public static IRestRequest BuildEventOptions()
        {
            return new RestRequest("events", Method.OPTIONS);
        }

        public static IRestRequest BuildUserEvents(string streamPosition, int limit)
        {
            // Asks for at most limit events of the user's stream, starting at streamPosition.
            var request = new RestRequest("events", Method.GET);
            request.AddQueryParameter("stream_position", streamPosition);
            request.AddQueryParameter("limit", limit.ToString());
            return request;
        }

        public static IRestRequest Lock(string fileId, DateTime? expiresAt, bool isDownloadPrevented)
        {
            // No expiry with downloads blocked gives
            // {"lock":{"type":"lock","is_download_prevented":true}}; a given expiresAt adds an
            // expires_at string.
            var fileLock = new JObject { ["type"] = "lock", ["is_download_prevented"] = isDownloadPrevented };
            if (expiresAt.HasValue)
            {
                fileLock["expires_at"] = Rfc3339(expiresAt.Value);
            }
            return WithFields(WithBody(new RestRequest($"files/{fileId}", Method.PUT), new JObject { ["lock"] = fileLock }), FileFields);
        }

        public static IRestRequest Unlock(string fileId)
        {
            // A null lock removes it, and FileFields makes the reply show the file unlocked.
            return WithFields(WithBody(new RestRequest($"files/{fileId}", Method.PUT), new JObject { ["lock"] = null }), FileFields);
        }

        private static string Rfc3339(DateTime value)
        {
            // InvariantCulture keeps the separators fixed under any locale, and zzz writes the
            // offset as +hh:mm.
            return value.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
        }

        private static IRestRequest WithFields(IRestRequest request, List<string> fields)
        {
            // A null or empty list adds nothing, so the service returns its default fields;
            // ["id","name"] adds fields=id,name.
            if (fields != null && fields.Count > 0)
            {
                request.AddQueryParameter("fields", string.Join(",", fields));
            }
            return request;
        }

        private static IRestRequest WithBody(IRestRequest request, JObject body)
        {
            // Formatting.None keeps the body on one line, sent as application/json.
            return request.AddParameter("application/json", body.ToString(Formatting.None), ParameterType.RequestBody);
        }
    }
}
