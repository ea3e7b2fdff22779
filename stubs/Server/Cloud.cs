// Stand-in for the cloud file service: its REST API (/2.0), uploads and downloads, kept in the server's data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public class User { public string Id, Name, Login; }
    public class FileVersion { public string Id, Sha1, By; public long Size; public DateTimeOffset At; }
    public class SharedLink { public string Code, Access, UnsharedAt; public bool CanDownload; }
    public class ItemLock { public string Id, By; public DateTimeOffset At; public DateTimeOffset? Expires; public bool NoDownload; }
    public class Session { public string Access, Refresh, UserId; public DateTimeOffset Expires; }
    public class Event { public string Id, Type, ItemId, UserId; public long Pos; public DateTimeOffset At; }
    public class Interaction { public string UserId, ItemId, Kind; public DateTimeOffset At; }

    public class Item
    {
        public string Id, Type, Name, ParentId, CreatedBy, ModifiedBy, OwnedBy;
        public DateTimeOffset CreatedAt, ModifiedAt;
        public int Seq;
        public bool Trashed;
        public List<FileVersion> Versions = new List<FileVersion>();
        public SharedLink Link;
        public ItemLock Lock;
        [JsonIgnore] public bool IsFile => Type == "file";
        [JsonIgnore] public FileVersion Current => Versions.LastOrDefault();
    }

    public class State
    {
        public long NextId = 1000, NextPos = 0;
        public List<User> Users = new List<User>();
        public Dictionary<string, Item> Items = new Dictionary<string, Item>();
        public List<Session> Sessions = new List<Session>();
        public Dictionary<string, string> Codes = new Dictionary<string, string>();
        public List<Event> Events = new List<Event>();
        public List<Interaction> Recents = new List<Interaction>();
    }

    /// <summary>The service's error: an HTTP status with the {type:"error", ...} body.</summary>
    public class ApiError : Exception
    {
        public int Status; public string Code; public JObject Context;
        public ApiError(int status, string code, string message, JObject context = null) : base(message) { Status = status; Code = code; Context = context; }
    }

    public static partial class Cloud
    {
        public const string MainUser = "20001", OtherUser = "20002";
        static readonly object Sync = new object();
        static State S;
        static string StateFile => Path.Combine(Program.DataFolder, "state.json");
        static string Blob(string sha1) => Path.Combine(Program.DataFolder, "blobs", sha1);

        public static void Start(string seed)
        {
            Directory.CreateDirectory(Path.Combine(Program.DataFolder, "blobs"));
            if (File.Exists(StateFile))
            {
                S = JsonConvert.DeserializeObject<State>(File.ReadAllText(StateFile));
                return;
            }
            S = new State();
            S.Users.Add(new User { Id = MainUser, Name = "Test User", Login = "user@example.com" });
            S.Users.Add(new User { Id = OtherUser, Name = "Other User", Login = "other@example.com" });
            var now = Now;
            S.Items["0"] = new Item { Id = "0", Type = "folder", Name = "All Files", CreatedBy = MainUser, ModifiedBy = MainUser, OwnedBy = MainUser, CreatedAt = now, ModifiedAt = now };
            seed = seed ?? Path.Combine(Program.DataFolder, "seed");
            lock (Sync)
            {
                if (Directory.Exists(seed)) Import(seed, "0", MainUser);
                Save();
            }
        }

        static void Save()
        {
            File.WriteAllText(StateFile + ".tmp", JsonConvert.SerializeObject(S));
            if (File.Exists(StateFile)) File.Delete(StateFile);
            File.Move(StateFile + ".tmp", StateFile);
        }

        static DateTimeOffset Now { get { var n = DateTimeOffset.Now; return n.AddTicks(-(n.Ticks % TimeSpan.TicksPerSecond)); } }
        static string Iso(DateTimeOffset? t) => t?.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        static string NewId() => (++S.NextId).ToString();
        static string Random() => Guid.NewGuid().ToString("N");

        public static JObject Error(int status, string code, string message, JObject context = null)
        {
            var o = new JObject { ["type"] = "error", ["status"] = status, ["code"] = code };
            if (context != null) o["context_info"] = context;
            o["message"] = message;
            o["request_id"] = Random().Substring(0, 16);
            return o;
        }

        public static bool Handle(Call c)
        {
            var p = c.Path.TrimEnd('/');
            try
            {
                if (HandleAccess(c, p)) return true;
                if (!p.StartsWith("/2.0/") && !p.StartsWith("/upload/2.0/")) return false;
                var user = Authenticate(c);
                if (user == null) return true;
                var seg = p.Substring(p.IndexOf("/2.0/") + 5).Split('/');
                JToken result;
                int status = 200;
                var m = c.Method;
                lock (Sync)
                {
                    result = Api(c, p.StartsWith("/upload/"), seg, user, ref status);
                    if (m != "GET" || p.EndsWith("/content")) Save();
                }
                if (result is JValue raw && raw.Value is byte[] bytes) c.Send(200, bytes, "application/octet-stream");
                else if (result == null) c.Send(status, new byte[0], "text/plain");
                else c.Send(status, result);
            }
            catch (ApiError e)
            {
                c.Send(e.Status, Error(e.Status, e.Code, e.Message, e.Context));
            }
            return true;
        }

        /// <summary>Checks the bearer token; answers 401 the way the service does and returns null when it is missing or invalid.</summary>
        static User Authenticate(Call c)
        {
            var auth = c.Header("Authorization") ?? "";
            var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : null;
            Session s;
            lock (Sync) s = token == null ? null : S.Sessions.FirstOrDefault(x => x.Access == token);
            if (s != null && s.Expires > DateTimeOffset.Now) lock (Sync) return S.Users.First(u => u.Id == s.UserId);
            c.Ctx.Response.Headers["WWW-Authenticate"] = token == null ? "Bearer realm=\"Service\""
                : "Bearer realm=\"Service\", error=\"invalid_token\", error_description=\"The access token provided is invalid.\"";
            c.Send(401, new byte[0], "text/plain");
            return null;
        }

        static JToken Api(Call c, bool upload, string[] seg, User user, ref int status)
        {
            var m = c.Method;
            string id = seg.Length > 1 ? seg[1] : null;
            if (upload && m == "POST" && seg[0] == "files" && seg.Last() == "content")
            {
                status = 201;
                return Upload(c, seg.Length == 3 ? id : null, user);
            }
            switch (seg[0])
            {
                case "users" when m == "GET" && id == "me" && seg.Length == 2:
                    return UserJson(user);
                case "folders" when m == "POST" && seg.Length == 1:
                    {
                        var body = c.Json() ?? throw new ApiError(400, "bad_request", "Invalid JSON");
                        var parent = Folder((string)body.SelectToken("parent.id"));
                        var f = Create("folder", (string)body["name"], parent, user.Id);
                        status = 201;
                        return Full(f);
                    }
                case "folders" when seg.Length == 2 && m == "GET":
                    {
                        var f = Folder(id);
                        // Any fields query parameter is ignored in this stub, so every answer has
                        // the same standard set, whereas the service returns exactly the fields
                        // asked for.
                        var o = Full(f);
                        var kids = Children(f.Id).ToList();
                        o["item_collection"] = new JObject
                        {
                            ["total_count"] = kids.Count, ["entries"] = new JArray(kids.Take(100).Select(Mini)),
                            ["offset"] = 0, ["limit"] = 100
                        };
                        return o;
                    }
                case "folders" when seg.Length == 3 && seg[2] == "items" && m == "GET":
                    {
                        var kids = Children(Folder(id).Id).ToList();
                        int offset = Int(c.Q("offset"), 0), limit = Math.Min(Int(c.Q("limit"), 100), 1000);
                        return new JObject
                        {
                            ["total_count"] = kids.Count, ["entries"] = new JArray(kids.Skip(offset).Take(limit).Select(Full)),
                            ["offset"] = offset, ["limit"] = limit
                        };
                    }
                case "files" when seg.Length == 2 && m == "GET":
                    return Full(FileItem(id));
                case "files" when seg.Length == 3 && seg[2] == "content" && m == "GET":
                    {
                        var f = FileItem(id);
                        var l = ActiveLock(f);
                        if (l != null && l.NoDownload && l.By != user.Id) throw new ApiError(403, "access_denied_insufficient_permissions", "Download is prevented by the lock");
                        var v = c.Q("version") == null ? f.Current : f.Versions.FirstOrDefault(x => x.Id == c.Q("version")) ?? throw new ApiError(404, "not_found", "Not Found");
                        Interact(user.Id, f.Id, "item_open");
                        // The bytes are answered directly with 200 here, whereas the service
                        // answers 302 with a location to download them from.
                        return new JValue(File.ReadAllBytes(Blob(v.Sha1)));
                    }
                case "files" when m == "OPTIONS" && seg.Last() == "content":
                    return Preflight(c, seg.Length == 3 ? id : null, user);
                case "files" when seg.Length == 2 && m == "PUT":
                case "folders" when seg.Length == 2 && m == "PUT":
                    // If-Match is not checked here for updates, deletes or uploads, whereas the
                    // service answers 412 when the given etag is no longer current.
                    return Update(c.Json() ?? throw new ApiError(400, "bad_request", "Invalid JSON"), seg[0] == "files" ? FileItem(id) : Folder(id), user);
                case "files" when seg.Length == 2 && m == "DELETE":
                case "folders" when seg.Length == 2 && m == "DELETE":
                    {
                        var item = seg[0] == "files" ? FileItem(id) : Folder(id);
                        if (item.Id == "0") throw new ApiError(403, "access_denied_insufficient_permissions", "The root folder cannot be deleted");
                        if (!item.IsFile && Children(item.Id).Any() && c.Q("recursive") != "true")
                            throw new ApiError(400, "folder_not_empty", "Cannot delete - folder not empty");
                        var l = ActiveLock(item);
                        if (l != null && l.By != user.Id) throw new ApiError(403, "access_denied_item_locked", "The item is locked");
                        Trash(item);
                        AddEvent("ITEM_TRASH", item, user.Id);
                        status = 204;
                        return null;
                    }
                case "recent_items" when m == "GET":
                    {
                        int limit = Math.Min(Int(c.Q("limit"), 100), 1000);
                        var entries = S.Recents.Where(r => r.UserId == user.Id).OrderByDescending(r => r.At).GroupBy(r => r.ItemId)
                            .Select(g => g.First()).Where(r => Live(S.Items[r.ItemId])).Take(limit)
                            .Select(r => new JObject
                            {
                                ["type"] = "recent_item", ["interacted_at"] = Iso(r.At), ["interaction_type"] = r.Kind,
                                ["interaction_shared_link"] = null, ["item"] = Full(S.Items[r.ItemId])
                            });
                        // next_marker is always null here, so a caller never gets a further page,
                        // whereas the service pages recent items by marker.
                        return new JObject { ["entries"] = new JArray(entries), ["limit"] = limit, ["next_marker"] = null };
                    }
                case "search" when m == "GET":
                    return Search(c);
                case "events" when m == "GET" && seg.Length == 1:
                    return Events(c);
                case "events" when m == "OPTIONS" && seg.Length == 1:
                    return EventOptions();
            }
            throw new ApiError(404, "not_found", "Not Found");
        }

        static int Int(string s, int fallback) => int.TryParse(s, out var v) && v >= 0 ? v : fallback;

        // ---- store ----

        static Item Find(string id) => id != null && S.Items.TryGetValue(id, out var i) ? i : null;

        static bool Live(Item i)
        {
            for (; i != null; i = Find(i.ParentId)) if (i.Trashed) return false;
            return true;
        }

        static Item Get(string id, string type)
        {
            var i = Find(id);
            if (i == null || i.Type != type) throw new ApiError(404, "not_found", "Not Found");
            if (!Live(i)) throw new ApiError(404, "trashed", "Item is trashed");
            return i;
        }

        static Item Folder(string id) => Get(id, "folder");
        static Item FileItem(string id) => Get(id, "file");

        static IEnumerable<Item> Children(string folderId) =>
            S.Items.Values.Where(i => i.ParentId == folderId && !i.Trashed)
                .OrderBy(i => i.IsFile).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase);

        static IEnumerable<Item> Descendants(string folderId) =>
            Children(folderId).SelectMany(i => new[] { i }.Concat(i.IsFile ? Enumerable.Empty<Item>() : Descendants(i.Id)));

        static void Trash(Item item)
        {
            item.Trashed = true;
            item.Seq++;
        }

        static void CheckName(string name, Item parent, Item self = null)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || name.IndexOfAny(new[] { '/', '\\' }) >= 0 || name == "." || name == ".." || name != name.Trim())
                throw new ApiError(400, "item_name_invalid", "Item name invalid");
            var clash = Children(parent.Id).FirstOrDefault(i => i != self && string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
            if (clash != null)
                throw new ApiError(409, "item_name_in_use", "Item with the same name already exists",
                    new JObject { ["conflicts"] = new JArray(Mini(clash)) });
        }

        static Item Create(string type, string name, Item parent, string userId)
        {
            CheckName(name, parent);
            var now = Now;
            var item = new Item { Id = NewId(), Type = type, Name = name, ParentId = parent.Id, CreatedBy = userId, ModifiedBy = userId, OwnedBy = userId, CreatedAt = now, ModifiedAt = now };
            S.Items[item.Id] = item;
            if (type == "folder") AddEvent("ITEM_CREATE", item, userId);
            return item;
        }

        static string Sha1(byte[] data)
        {
            using (var sha = SHA1.Create()) return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        /// <summary>Stores the bytes as the file's newest version (a new file gets its first one).</summary>
        static void AddVersion(Item f, byte[] data, string userId)
        {
            var sha1 = Sha1(data);
            if (!File.Exists(Blob(sha1))) File.WriteAllBytes(Blob(sha1), data);
            var now = Now;
            f.Versions.Add(new FileVersion { Id = NewId(), Sha1 = sha1, Size = data.Length, By = userId, At = now });
            f.ModifiedAt = now;
            f.ModifiedBy = userId;
            f.Seq = f.Versions.Count == 1 ? 0 : f.Seq + 1;
            AddEvent("ITEM_UPLOAD", f, userId);
            Interact(userId, f.Id, "item_upload");
        }

        static void Interact(string userId, string itemId, string kind) =>
            S.Recents.Add(new Interaction { UserId = userId, ItemId = itemId, Kind = kind, At = DateTimeOffset.Now });

        /// <summary>Copies a local folder tree into a folder: subfolders become folders, files become files (or new versions).</summary>
        static void Import(string dir, string parentId, string userId)
        {
            var parent = Folder(parentId);
            foreach (var d in Directory.GetDirectories(dir).OrderBy(x => x))
            {
                var name = Path.GetFileName(d);
                var f = Children(parent.Id).FirstOrDefault(i => !i.IsFile && i.Name == name) ?? Create("folder", name, parent, userId);
                Import(d, f.Id, userId);
            }
            foreach (var path in Directory.GetFiles(dir).OrderBy(x => x))
                Put(parent, Path.GetFileName(path), File.ReadAllBytes(path), userId);
        }

        static Item Put(Item parent, string name, byte[] data, string userId)
        {
            var f = Children(parent.Id).FirstOrDefault(i => i.IsFile && i.Name == name) ?? Create("file", name, parent, userId);
            AddVersion(f, data, userId);
            return f;
        }

        static ItemLock ActiveLock(Item i) => i.Lock != null && (i.Lock.Expires == null || i.Lock.Expires > DateTimeOffset.Now) ? i.Lock : null;

        static SharedLink ActiveLink(Item i) =>
            i.Link != null && (i.Link.UnsharedAt == null || DateTimeOffset.Parse(i.Link.UnsharedAt, CultureInfo.InvariantCulture) > DateTimeOffset.Now) ? i.Link : null;

        // ---- JSON forms ----

        static User UserOf(string id) => S.Users.FirstOrDefault(u => u.Id == id) ?? S.Users[0];

        static JObject MiniUser(string id)
        {
            var u = UserOf(id);
            return new JObject { ["type"] = "user", ["id"] = u.Id, ["name"] = u.Name, ["login"] = u.Login };
        }

        static JObject UserJson(User u)
        {
            var o = MiniUser(u.Id);
            // Language, quota, upload limit and enterprise are fixed in this stub for every user;
            // the service reports each account's own.
            o["language"] = "en";
            o["status"] = "active";
            o["space_amount"] = 10L << 30;
            o["space_used"] = S.Items.Values.Where(i => i.IsFile && i.OwnedBy == u.Id && Live(i)).Sum(i => i.Current.Size);
            o["max_upload_size"] = 5L << 30;
            o["avatar_url"] = Program.BaseUrl + "/avatars/" + u.Id;
            o["enterprise"] = new JObject { ["type"] = "enterprise", ["id"] = "30001", ["name"] = "Example Enterprise" };
            return o;
        }

        static JObject Mini(Item i)
        {
            var o = new JObject { ["type"] = i.Type, ["id"] = i.Id };
            if (i.IsFile) o["file_version"] = new JObject { ["type"] = "file_version", ["id"] = i.Current?.Id, ["sha1"] = i.Current?.Sha1 };
            o["sequence_id"] = i.Id == "0" ? null : i.Seq.ToString();
            o["etag"] = i.Id == "0" ? null : i.Seq.ToString();
            if (i.IsFile) o["sha1"] = i.Current?.Sha1;
            o["name"] = i.Name;
            return o;
        }

        static JObject Full(Item i)
        {
            var o = Mini(i);
            var path = new List<Item>();
            for (var p = Find(i.ParentId); p != null; p = Find(p.ParentId)) path.Insert(0, p);
            o["description"] = "";
            o["size"] = i.IsFile ? i.Current?.Size ?? 0 : Descendants(i.Id).Where(x => x.IsFile).Sum(x => x.Current?.Size ?? 0);
            o["path_collection"] = new JObject { ["total_count"] = path.Count, ["entries"] = new JArray(path.Select(Mini)) };
            o["created_at"] = Iso(i.CreatedAt);
            o["modified_at"] = Iso(i.ModifiedAt);
            o["trashed_at"] = null;
            o["content_created_at"] = Iso(i.CreatedAt);
            o["content_modified_at"] = Iso(i.ModifiedAt);
            o["created_by"] = MiniUser(i.CreatedBy);
            o["modified_by"] = MiniUser(i.ModifiedBy);
            o["owned_by"] = MiniUser(i.OwnedBy);
            o["shared_link"] = LinkJson(i);
            o["parent"] = i.ParentId == null ? null : Mini(Find(i.ParentId));
            o["item_status"] = Live(i) ? "active" : "trashed";
            o["allowed_shared_link_access_levels"] = new JArray("open", "company", "collaborators");
            if (i.IsFile)
            {
                o["extension"] = Path.GetExtension(i.Name).TrimStart('.');
                o["version_number"] = i.Versions.Count.ToString();
                var l = ActiveLock(i);
                o["lock"] = l == null ? null : new JObject
                {
                    ["type"] = "lock", ["id"] = l.Id, ["created_by"] = MiniUser(l.By), ["created_at"] = Iso(l.At),
                    ["expires_at"] = Iso(l.Expires), ["is_download_prevented"] = l.NoDownload
                };
            }
            else o["has_collaborations"] = false;
            return o;
        }

        static JToken LinkJson(Item i)
        {
            var l = ActiveLink(i);
            if (l == null) return null;
            return new JObject
            {
                ["url"] = Program.BaseUrl + "/s/" + l.Code,
                ["download_url"] = i.IsFile ? Program.BaseUrl + "/s/" + l.Code + "/download" : null,
                ["vanity_url"] = null,
                ["effective_access"] = l.Access,
                ["effective_permission"] = l.CanDownload ? "can_download" : "can_preview",
                ["is_password_enabled"] = false,
                ["unshared_at"] = l.UnsharedAt,
                ["download_count"] = 0,
                ["preview_count"] = 0,
                ["access"] = l.Access,
                ["permissions"] = new JObject { ["can_download"] = l.CanDownload, ["can_preview"] = true, ["can_edit"] = false }
            };
        }

        // ---- changes ----

        /// <summary>PUT files|folders/{id}: rename, shared link (create, change, remove, unshared_at) and, for files, lock/unlock.</summary>
        static JToken Update(JObject body, Item item, User user)
        {
            // Only name, shared_link and lock are acted on; other fields such as parent,
            // description or tags are ignored here, whereas the service moves or changes the item.
            if (item.Id == "0" && body.Count > 0) throw new ApiError(403, "access_denied_insufficient_permissions", "The root folder cannot be changed");
            if (body.TryGetValue("name", out var name) && (string)name != item.Name)
            {
                CheckName((string)name, Find(item.ParentId), item);
                item.Name = (string)name;
                AddEvent("ITEM_RENAME", item, user.Id);
            }
            if (body.TryGetValue("shared_link", out var sl))
            {
                if (sl.Type == JTokenType.Null) item.Link = null;
                else
                {
                    var link = ActiveLink(item) ?? new SharedLink { Code = Random().Substring(0, 20), Access = "open", CanDownload = true };
                    var access = (string)sl["access"];
                    if (!string.IsNullOrEmpty(access))
                    {
                        if (!new[] { "open", "company", "collaborators" }.Contains(access)) throw new ApiError(400, "bad_request", "Invalid shared link access");
                        link.Access = access;
                    }
                    if (sl is JObject so && so.TryGetValue("unshared_at", out var until))
                    {
                        var text = (string)until;
                        if (string.IsNullOrEmpty(text) || text == "null") link.UnsharedAt = null;
                        else if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) || t <= DateTimeOffset.Now)
                            throw new ApiError(400, "bad_request", "Invalid value for unshared_at");
                        else link.UnsharedAt = Iso(t);
                    }
                    var canDownload = sl.SelectToken("permissions.can_download");
                    if (canDownload != null && canDownload.Type != JTokenType.Null) link.CanDownload = (bool)canDownload;
                    item.Link = link;
                }
                AddEvent("ITEM_SHARED_UPDATE", item, user.Id);
            }
            if (item.IsFile && body.TryGetValue("lock", out var lk))
            {
                var current = ActiveLock(item);
                if (current != null && current.By != user.Id) throw new ApiError(403, "access_denied_item_locked", "The item is locked by another user");
                if (lk.Type == JTokenType.Null)
                {
                    item.Lock = null;
                    if (current != null) AddEvent("LOCK_DESTROY", item, user.Id);
                }
                else
                {
                    var exp = lk["expires_at"];
                    item.Lock = new ItemLock
                    {
                        Id = current?.Id ?? NewId(), By = user.Id, At = Now,
                        Expires = string.IsNullOrEmpty((string)exp) ? (DateTimeOffset?)null
                            : DateTimeOffset.TryParse((string)exp, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t
                            : throw new ApiError(400, "bad_request", "Invalid value for expires_at"),
                        NoDownload = (bool?)lk["is_download_prevented"] ?? false
                    };
                    AddEvent("LOCK_CREATE", item, user.Id);
                }
            }
            item.Seq++;
            return Full(item);
        }

        /// <summary>OPTIONS files/content (new file: name, parent.id, size) or files/{id}/content (new version): may the upload go ahead?</summary>
        static JToken Preflight(Call c, string fileId, User user)
        {
            var body = c.Json() ?? throw new ApiError(400, "bad_request", "Invalid JSON");
            if (fileId == null)
            {
                var parent = Folder((string)body.SelectToken("parent.id"));
                CheckName((string)body["name"], parent);
            }
            else
            {
                var f = FileItem(fileId);
                var l = ActiveLock(f);
                if (l != null && l.By != user.Id) throw new ApiError(403, "access_denied_item_locked", "The item is locked by another user");
                if (body["name"] != null && (string)body["name"] != f.Name) CheckName((string)body["name"], Find(f.ParentId), f);
            }
            long size = (long?)body["size"] ?? 0;
            if (size > (long)UserJson(user)["space_amount"] - (long)UserJson(user)["space_used"])
                throw new ApiError(403, "storage_limit_exceeded", "Account storage limit reached");
            var url = Program.BaseUrl + "/upload/2.0/files/" + (fileId == null ? "" : fileId + "/") + "content";
            return new JObject { ["upload_url"] = url, ["upload_token"] = Random() };
        }

        /// <summary>Multipart POST to the upload address: "metadata"/"attributes" JSON and "file"; Content-MD5 holds the sha1 hex.</summary>
        static JToken Upload(Call c, string fileId, User user)
        {
            var parts = Multipart(c);
            if (parts == null || !parts.TryGetValue("file", out var data)) throw new ApiError(400, "bad_request", "Missing file part");
            // Parts are accepted in any order here, whereas the service requires the attributes
            // part to come before the file part.
            var metaBytes = parts.ContainsKey("metadata") ? parts["metadata"] : parts.ContainsKey("attributes") ? parts["attributes"] : null;
            JObject meta;
            try { meta = metaBytes == null ? new JObject() : JObject.Parse(Encoding.UTF8.GetString(metaBytes)); }
            catch (JsonException) { throw new ApiError(400, "bad_request", "Invalid metadata"); }
            var digest = c.Header("Content-MD5");
            if (!string.IsNullOrEmpty(digest) && !digest.Trim().Equals(Sha1(data), StringComparison.OrdinalIgnoreCase))
                throw new ApiError(400, "bad_digest", "The specified content digest does not match the uploaded content");
            Item f;
            if (fileId == null)
            {
                var parent = Folder((string)meta.SelectToken("parent.id"));
                f = Create("file", (string)meta["name"], parent, user.Id);
            }
            else
            {
                f = FileItem(fileId);
                var l = ActiveLock(f);
                if (l != null && l.By != user.Id) throw new ApiError(403, "access_denied_item_locked", "The item is locked by another user");
                if (meta["name"] != null && (string)meta["name"] != f.Name)
                {
                    CheckName((string)meta["name"], Find(f.ParentId), f);
                    f.Name = (string)meta["name"];
                }
            }
            AddVersion(f, data, user.Id);
            return new JObject { ["total_count"] = 1, ["entries"] = new JArray(Full(f)) };
        }

        static Dictionary<string, byte[]> Multipart(Call c)
        {
            var ct = c.Header("Content-Type") ?? "";
            var mb = Regex.Match(ct, "boundary=\"?([^\";]+)\"?");
            if (!mb.Success) return null;
            var body = c.Body;
            var delim = Encoding.ASCII.GetBytes("--" + mb.Groups[1].Value);
            var parts = new Dictionary<string, byte[]>();
            int pos = IndexOf(body, delim, 0);
            while (pos >= 0)
            {
                int start = pos + delim.Length;
                if (start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-') break;
                start += 2;
                int next = IndexOf(body, delim, start), headEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                if (next < 0 || headEnd < 0 || headEnd > next) break;
                var head = Encoding.UTF8.GetString(body, start, headEnd - start);
                var name = Regex.Match(head, "name=\"([^\"]*)\"").Groups[1].Value;
                int dataStart = headEnd + 4, dataEnd = Math.Max(dataStart, next - 2);
                var data = new byte[dataEnd - dataStart];
                Buffer.BlockCopy(body, dataStart, data, 0, data.Length);
                parts[name] = data;
                pos = next;
            }
            return parts;
        }

        static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = from; i <= hay.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }

        /// <summary>GET search?query&type&ancestor_folder_ids&file_extensions&offset&limit: names that contain the query.</summary>
        static JToken Search(Call c)
        {
            var q = c.Q("query");
            if (string.IsNullOrWhiteSpace(q)) throw new ApiError(400, "bad_request", "Missing query");
            var type = c.Q("type");
            var ancestors = (c.Q("ancestor_folder_ids") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var exts = (c.Q("file_extensions") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            int offset = Int(c.Q("offset"), 0), limit = Math.Min(Int(c.Q("limit"), 30), 200);
            // Only names are matched, and hits are ordered by modification time, whereas the
            // service ranks them by relevance unless a sort is given.
            var hits = S.Items.Values.Where(i => i.Id != "0" && Live(i) && i.Name.IndexOf(q.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                .Where(i => string.IsNullOrEmpty(type) || i.Type == type)
                .Where(i => exts.Length == 0 || (i.IsFile && exts.Any(e => i.Name.EndsWith("." + e.TrimStart('.'), StringComparison.OrdinalIgnoreCase))))
                .Where(i => ancestors.Length == 0 || Ancestors(i).Any(a => ancestors.Contains(a)))
                .OrderByDescending(i => i.ModifiedAt).ThenBy(i => i.Name).ToList();
            return new JObject
            {
                ["total_count"] = hits.Count, ["entries"] = new JArray(hits.Skip(offset).Take(limit).Select(Full)),
                ["offset"] = offset, ["limit"] = limit
            };
        }

        static IEnumerable<string> Ancestors(Item i)
        {
            for (var p = Find(i.ParentId); p != null; p = Find(p.ParentId)) yield return p.Id;
        }
    }
}
