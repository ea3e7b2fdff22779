// Stand-in for the cloud file service's sign-in page, OAuth token service, event stream with long poll, shared-link pages, plus test admin endpoints.
//
// Admin endpoints (no auth; "user" is a user id or login and defaults to the other user, 20002 other@example.com):
//   POST /admin/token?user=U                          -> a token pair for U, to call the /2.0 API as that user
//   POST /admin/expire-tokens[?refresh=true]          -> every access token expires now (refresh=true: refresh tokens die too)
//   POST /admin/upload?parent=ID&name=N[&user=U]      body = the bytes -> new file, or a new version when N exists in the folder
//   POST /admin/lock?file=ID[&user=U][&expires_at=T][&is_download_prevented=true]
//   POST /admin/unlock?file=ID[&user=U]
//   POST /admin/rename?id=ID&name=N[&user=U]          (file or folder)
//   POST /admin/delete?id=ID[&user=U]                 (file or folder, moved to the trash)
//   POST /admin/seed?path=LOCALDIR[&parent=ID][&user=U] -> copies a local folder tree in
//   GET  /admin/find?path=/Folder/name.pptx           -> the item's JSON (404 when absent)
//   POST /admin/longpoll-timeout?seconds=N            -> how long a realtime long poll waits before "reconnect" (default 60)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public static partial class Cloud
    {
        /// <summary>Where the sign-in page sends the browser when the request names no redirect_uri: the address the add-in's sign-in forms watch for.</summary>
        const string DefaultRedirect = "https://www.box.com/";
        const int TokenLifetime = 3600;
        static int longPollSeconds = 60;
        static readonly Dictionary<string, long> Channels = new Dictionary<string, long>();

        static bool HandleAccess(Call c, string p)
        {
            if (p == "/api/oauth2/authorize" && c.Method == "GET") Authorize(c);
            else if (p == "/oauth2/token" && c.Method == "POST") Token(c);
            else if (p == "/oauth2/revoke" && c.Method == "POST")
            {
                // Unlike the real revoke endpoint, which requires the client_id and client_secret,
                // this stub reads only the token and never checks the client.
                var token = c.Form().TryGetValue("token", out var t) ? t : null;
                lock (Sync)
                {
                    S.Sessions.RemoveAll(s => s.Access == token || s.Refresh == token);
                    Save();
                }
                c.Send(200, new byte[0], "text/plain");
            }
            else if ((p.StartsWith("/realtime/subscribe") || p.StartsWith("/realtime/check")) && c.Method == "GET") LongPoll(c);
            else if (p.StartsWith("/s/") && c.Method == "GET") SharedPage(c, p.Substring(3));
            else if (p.StartsWith("/admin/"))
            {
                JToken r;
                lock (Sync)
                {
                    r = Admin(c, p.Substring(7));
                    Save();
                }
                c.Send(200, r);
            }
            else return false;
            return true;
        }

        // ---- sign-in and tokens ----

        static void Authorize(Call c)
        {
            // Unlike the real sign-in page, which asks the user to sign in and grant access before
            // redirecting, this stub checks only that response_type is code and client_id is
            // non-empty, then redirects at once with a code for the user named by the login query
            // (or the main user).
            if (c.Q("response_type") != "code" || string.IsNullOrEmpty(c.Q("client_id")))
            {
                c.Text(400, "invalid_request: response_type=code and client_id are required");
                return;
            }
            string code = Random();
            lock (Sync)
            {
                S.Codes[code] = FindUser(c.Q("login") ?? MainUser).Id;
                Save();
            }
            var to = c.Q("redirect_uri") ?? DefaultRedirect;
            c.Redirect(to + (to.Contains("?") ? "&" : "?") + "code=" + code + "&state=" + Uri.EscapeDataString(c.Q("state") ?? ""));
        }

        static void Token(Call c)
        {
            var f = c.Form();
            string get(string k) => f.TryGetValue(k, out var v) ? v : null;
            JObject fail(string error, string text) => new JObject { ["error"] = error, ["error_description"] = text };
            // Any non-empty client_id and client_secret pass here, while the real token endpoint
            // rejects a client it does not know; the code exchange also ignores redirect_uri.
            if (string.IsNullOrEmpty(get("client_id")) || string.IsNullOrEmpty(get("client_secret")))
            {
                c.Send(400, fail("invalid_client", "The client credentials are invalid"));
                return;
            }
            lock (Sync)
            {
                string userId = null;
                if (get("grant_type") == "authorization_code")
                {
                    if (get("code") != null && S.Codes.TryGetValue(get("code"), out userId)) S.Codes.Remove(get("code"));
                    else { c.Send(400, fail("invalid_grant", "Auth code doesn't exist or is invalid for the client")); return; }
                }
                else if (get("grant_type") == "refresh_token")
                {
                    var old = S.Sessions.FirstOrDefault(s => s.Refresh != null && s.Refresh == get("refresh_token"));
                    if (old == null) { c.Send(400, fail("invalid_grant", "Invalid refresh token")); return; }
                    S.Sessions.Remove(old);
                    userId = old.UserId;
                }
                else { c.Send(400, fail("unsupported_grant_type", "Grant type is unsupported")); return; }
                c.Send(200, NewSession(userId));
                Save();
            }
        }

        static JObject NewSession(string userId)
        {
            var s = new Session { Access = Random(), Refresh = Random(), UserId = userId, Expires = DateTimeOffset.Now.AddSeconds(TokenLifetime) };
            S.Sessions.Add(s);
            return new JObject
            {
                ["access_token"] = s.Access, ["expires_in"] = TokenLifetime, ["restricted_to"] = new JArray(),
                ["refresh_token"] = s.Refresh, ["token_type"] = "bearer"
            };
        }

        static User FindUser(string idOrLogin) =>
            S.Users.FirstOrDefault(u => u.Id == idOrLogin || string.Equals(u.Login, idOrLogin, StringComparison.OrdinalIgnoreCase))
            ?? throw new ApiError(404, "not_found", "No such user");

        // ---- events ----

        static void AddEvent(string type, Item item, string userId)
        {
            S.Events.Add(new Event { Id = Guid.NewGuid().ToString(), Pos = ++S.NextPos, Type = type, ItemId = item.Id, UserId = userId, At = Now });
            Monitor.PulseAll(Sync);
        }

        /// <summary>GET events?stream_position=now|N&limit: the events after N, and where to read next.</summary>
        static JToken Events(Call c)
        {
            var pos = c.Q("stream_position");
            int limit = Math.Min(Int(c.Q("limit"), 100), 500);
            if (pos == null || pos == "now")
                return new JObject { ["chunk_size"] = 0, ["next_stream_position"] = S.NextPos, ["entries"] = new JArray() };
            if (!long.TryParse(pos, out var from)) throw new ApiError(400, "bad_request", "Invalid stream_position");
            var list = S.Events.Where(e => e.Pos > from).Take(limit).ToList();
            return new JObject
            {
                ["chunk_size"] = list.Count,
                ["next_stream_position"] = list.Count > 0 ? list.Last().Pos : Math.Max(from, S.NextPos),
                ["entries"] = new JArray(list.Select(e => new JObject
                {
                    ["type"] = "event", ["event_id"] = e.Id, ["event_type"] = e.Type, ["created_at"] = Iso(e.At), ["recorded_at"] = Iso(e.At),
                    ["created_by"] = MiniUser(e.UserId), ["session_id"] = null, ["source"] = Full(S.Items[e.ItemId])
                }))
            };
        }

        static JToken EventOptions()
        {
            var url = Program.BaseUrl + "/realtime/subscribe?channel=" + Random() + "&stream_position=" + S.NextPos;
            return new JObject
            {
                ["chunk_size"] = 1,
                ["entries"] = new JArray(new JObject { ["type"] = "realtime_server", ["url"] = url, ["ttl"] = "10", ["max_retries"] = "10", ["retry_timeout"] = longPollSeconds + 10 })
            };
        }

        /// <summary>The realtime address: waits until an event newer than what this channel last saw arrives ("new_change"), or times out ("reconnect").</summary>
        static void LongPoll(Call c)
        {
            var channel = c.Q("channel") ?? "";
            long.TryParse(c.Q("stream_position"), out var from);
            string message;
            lock (Sync)
            {
                if (Channels.TryGetValue(channel, out var seen)) from = Math.Max(from, seen);
                var deadline = DateTime.UtcNow.AddSeconds(longPollSeconds);
                for (var left = deadline - DateTime.UtcNow; S.NextPos <= from && left > TimeSpan.Zero; left = deadline - DateTime.UtcNow)
                    Monitor.Wait(Sync, left);
                message = S.NextPos > from ? "new_change" : "reconnect";
                if (message == "new_change") Channels[channel] = S.NextPos;
            }
            c.Send(200, new JObject { ["message"] = message });
        }

        // ---- shared links ----

        /// <summary>/s/CODE shows what the link opens (a file's name or a folder's list); /s/CODE/download gives the bytes when the link lets it.</summary>
        static void SharedPage(Call c, string rest)
        {
            var parts = rest.Split('/');
            Item item;
            lock (Sync) item = S.Items.Values.FirstOrDefault(i => ActiveLink(i)?.Code == parts[0] && Live(i));
            // Only links with open access are served; any other access level gets 404 here, where
            // the real service would ask the visitor to sign in.
            if (item == null || (item.Link.Access != "open"))
            {
                c.Text(404, "This shared link is not available.");
                return;
            }
            if (parts.Length > 1 && parts[1] == "download")
            {
                if (!item.IsFile || !item.Link.CanDownload) c.Text(403, "Download is not allowed for this link.");
                else c.Send(200, System.IO.File.ReadAllBytes(Blob(item.Current.Sha1)), "application/octet-stream");
                return;
            }
            lock (Sync)
                c.Text(200, item.IsFile ? item.Name + "\n" : item.Name + "/\n" + string.Concat(Children(item.Id).Select(i => "  " + i.Name + "\n")));
        }

        // ---- admin ----

        static JToken Admin(Call c, string what)
        {
            var user = FindUser(c.Q("user") ?? OtherUser);
            JToken put(JObject body, Item item) => Update(body, item, user);
            switch (what)
            {
                case "token": return NewSession(user.Id);
                case "expire-tokens":
                    foreach (var s in S.Sessions)
                    {
                        s.Expires = DateTimeOffset.Now.AddSeconds(-1);
                        if (c.Q("refresh") == "true") s.Refresh = null;
                    }
                    return new JObject { ["expired"] = S.Sessions.Count };
                case "upload": return Full(Put(Folder(c.Q("parent") ?? "0"), c.Q("name"), c.Body, user.Id));
                case "lock":
                    return put(new JObject
                    {
                        ["lock"] = new JObject { ["type"] = "lock", ["expires_at"] = c.Q("expires_at"), ["is_download_prevented"] = c.Q("is_download_prevented") == "true" }
                    }, FileItem(c.Q("file")));
                case "unlock": return put(new JObject { ["lock"] = null }, FileItem(c.Q("file")));
                case "rename":
                    {
                        var item = Find(c.Q("id")) ?? throw new ApiError(404, "not_found", "Not Found");
                        return put(new JObject { ["name"] = c.Q("name") }, Get(item.Id, item.Type));
                    }
                case "delete":
                    {
                        var item = Find(c.Q("id")) ?? throw new ApiError(404, "not_found", "Not Found");
                        if (item.Id == "0") throw new ApiError(403, "access_denied_insufficient_permissions", "The root folder cannot be deleted");
                        Trash(Get(item.Id, item.Type));
                        AddEvent("ITEM_TRASH", item, user.Id);
                        return new JObject { ["deleted"] = item.Id };
                    }
                case "seed":
                    if (!System.IO.Directory.Exists(c.Q("path") ?? "")) throw new ApiError(400, "bad_request", "No such local folder");
                    Import(c.Q("path"), c.Q("parent") ?? "0", user.Id);
                    return Full(Folder(c.Q("parent") ?? "0"));
                case "find":
                    {
                        var item = S.Items["0"];
                        foreach (var name in (c.Q("path") ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                            item = Children(item.Id).FirstOrDefault(i => i.Name == name) ?? throw new ApiError(404, "not_found", "Not Found");
                        return Full(item);
                    }
                case "longpoll-timeout":
                    longPollSeconds = Int(c.Q("seconds"), 60);
                    return new JObject { ["seconds"] = longPollSeconds };
            }
            throw new ApiError(404, "not_found", "No admin endpoint " + what);
        }
    }
}
