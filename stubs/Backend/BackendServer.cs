// Stand-in for SelectOR's backend and its sign-in service (a PostgREST-style server with accounts).
// An HTTP server on 127.0.0.1 only: POST /auth/v1/token signs in an account of the configured list;
// POST /rest/v1/rpc/<fn> runs the functions the program calls, with a JSON file as the store.
// Errors come back as PostgREST's JSON {"code","details","hint","message"}; an unknown function is
// HTTP 404 with code PGRST202.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelectOR.Backend
{
    public sealed class Account { public string id, username, password; public bool superadmin; }

    public sealed class BackendServer : IDisposable
    {
        sealed class Fail : Exception { public int Status; public string Code; public Fail(int s, string c, string m) : base(m) { Status = s; Code = c; } }

        readonly HttpListener _http = new HttpListener();
        readonly string _store, _files;
        readonly List<Account> _accounts;
        readonly Dictionary<string, Account> _sessions = new();
        readonly Dictionary<string, Func<Account, JsonObject, JsonNode>> _fns;
        readonly JsonObject _db;
        // live positions (kept in memory): the last one of each account with the time it came; and each account's last call
        readonly Dictionary<string, (JsonObject Row, DateTime At)> _live = new();
        readonly Dictionary<string, DateTime> _seen = new();
        const double LiveSecs = 30;   // what the program's LiveSmoother expires

        public static List<Account> LoadAccounts(string path)
            => JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(path), new JsonSerializerOptions { IncludeFields = true });

        public BackendServer(int port, string storePath, List<Account> accounts)
        {
            _http.Prefixes.Add($"http://127.0.0.1:{port}/");
            _store = storePath; _files = storePath + ".files"; _accounts = accounts;
            _db = File.Exists(storePath) ? JsonNode.Parse(File.ReadAllText(storePath)).AsObject() : new JsonObject();
            _fns = new()
            {
                ["dispatch_chief_me"] = (me, a) => new JsonObject { ["allowed"] = me.superadmin || In("chiefs", me), ["admin"] = me.superadmin },
                ["dispatch_ticket_issue"] = (me, a) =>
                {
                    if (!me.superadmin && !In("chiefs", me)) throw Denied("dispatch_ticket_issue");
                    var t = Hex(Random(32));
                    Table("tickets").Add(new JsonObject { ["ticket"] = t, ["user_id"] = me.id, ["username"] = me.username, ["at"] = Now() });
                    Save();
                    return t;
                },
                ["dispatch_chiefs_list"] = (me, a) => Admin(me, "dispatch_chiefs_list", () => Members("chiefs")),
                ["dispatch_chief_set_id"] = (me, a) => Admin(me, "dispatch_chief_set_id", () => SetMember("chiefs", (string)a["p_user_id"], (bool?)a["p_on"] == true)),
                ["admin_room_note_save"] = (me, a) => Admin(me, "admin_room_note_save", () => Upsert("notes", a)),
                ["admin_room_note_delete"] = (me, a) => Admin(me, "admin_room_note_delete", () => Delete("notes", a, null)),
                ["room_notes_get"] = (me, a) => Rows("notes", "ruta", (string)a["p_ruta"]),
                ["room_objects_get"] = (me, a) => new JsonObject { ["version"] = (long?)_db["versions"]?[(string)a["p_route"] ?? ""] ?? 0, ["objects"] = Rows("objects", "route", (string)a["p_route"]) },
                ["room_object_save"] = (me, a) => Editor(me, "room_object_save", () => { Bump(a); return Upsert("objects", a); }),
                ["room_object_delete"] = (me, a) => Editor(me, "room_object_delete", () => { Bump(a); return Delete("objects", a, "route"); }),
                ["room_alerts_get"] = (me, a) => Rows("alerts", "route", (string)a["p_route"]),
                ["room_alert_save"] = (me, a) => Editor(me, "room_alert_save", () => Upsert("alerts", a, r => r["at"] = Now())),
                ["room_alert_delete"] = (me, a) => Editor(me, "room_alert_delete", () => Delete("alerts", a, null)),
                ["room_object_editors_list"] = (me, a) => Admin(me, "room_object_editors_list", () => Members("editors")),
                ["room_object_editor_set_id"] = (me, a) => Admin(me, "room_object_editor_set_id", () => SetMember("editors", (string)a["p_id"], (bool?)a["p_on"] == true)),
                ["room_ai_services_list"] = (me, a) => Rows("services", "route", (string)a["p_route"]),
                ["room_ai_service_save_trip"] = (me, a) => Upsert("services", a),
                ["room_ai_service_route"] = (me, a) => Upsert("services", a, create: false),
                ["infraction_save"] = (me, a) => Upsert("infractions", a, r => { r["user_id"] = me.id; r["at"] ??= Now(); }),
                ["infractions_list"] = (me, a) => new JsonArray(Table("infractions").OfType<JsonObject>()
                    .Where(r => (string)r["user_id"] == me.id && (string)r["route"] == (string)a["p_route"]).Select(r => r.DeepClone()).ToArray()),
                ["clima_manifest_get"] = (me, a) => _db["clima"]?.DeepClone(),
                ["clima_file_upload"] = (me, a) => Admin(me, "clima_file_upload", () =>
                {
                    var data = Convert.FromBase64String((string)a["p_data"] ?? "");
                    string sha = Hex(SHA256.Create().ComputeHash(data));
                    Directory.CreateDirectory(_files);
                    File.WriteAllBytes(Path.Combine(_files, sha), data);
                    return new JsonObject { ["name"] = (string)a["p_name"], ["sha"] = sha, ["size"] = data.LongLength };
                }),
                ["clima_file_get"] = (me, a) =>
                {
                    string sha = (string)a["p_sha"] ?? "", f = Path.Combine(_files, sha);
                    if (sha.Length == 0 || !sha.All(Uri.IsHexDigit) || !File.Exists(f)) throw new Fail(400, "P0002", "no such file: " + sha);
                    return Convert.ToBase64String(File.ReadAllBytes(f));
                },
                ["clima_manifest_publish"] = (me, a) => Admin(me, "clima_manifest_publish", () =>
                {
                    var m = new JsonObject
                    {
                        ["ver"] = ((int?)_db["clima"]?["ver"] ?? 0) + 1, ["date"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        ["files"] = a["p_files"]?.DeepClone() ?? new JsonArray(), ["clouds"] = a["p_clouds"]?.DeepClone() ?? new JsonArray(),
                    };
                    _db["clima"] = m;
                    Save();
                    return m.DeepClone();
                }),
                ["live_position_set"] = (me, a) =>
                {
                    var row = new JsonObject { ["id"] = me.id, ["name"] = me.username };
                    foreach (var kv in a) row[kv.Key.StartsWith("p_") ? kv.Key.Substring(2) : kv.Key] = kv.Value?.DeepClone();
                    _live[me.id] = (row, DateTime.UtcNow);
                    return null;
                },
                // online: accounts that called in the last LiveSecs; driving: accounts with a position that young;
                // rows: those positions on p_route, with is_me and their age in seconds
                ["live_positions_get"] = (me, a) =>
                {
                    var now = DateTime.UtcNow;
                    var fresh = _live.Where(p => (now - p.Value.At).TotalSeconds < LiveSecs).ToList();
                    return new JsonObject
                    {
                        ["online"] = _seen.Count(p => (now - p.Value).TotalSeconds < LiveSecs), ["driving"] = fresh.Count,
                        ["rows"] = new JsonArray(fresh.Where(p => (string)p.Value.Row["route"] == (string)a["p_route"]).Select(p =>
                        {
                            var r = p.Value.Row.DeepClone();
                            r["is_me"] = p.Key == me.id; r["age"] = (now - p.Value.At).TotalSeconds;
                            return r;
                        }).ToArray()),
                    };
                },
            };
        }

        public BackendServer Start() { _http.Start(); _ = Loop(); return this; }
        public void Dispose() { try { _http.Close(); } catch { } }

        async Task Loop()
        {
            while (_http.IsListening)
            {
                HttpListenerContext c;
                try { c = await _http.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Serve(c));
            }
        }

        void Serve(HttpListenerContext c)
        {
            int status = 200; string body;
            try
            {
                string path = c.Request.Url.AbsolutePath, text;
                using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) text = r.ReadToEnd();
                var args = string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? throw new Fail(400, "PGRST102", "the body must be a JSON object");
                // PostgREST also calls read-only functions by GET. This stub answers 405 to every
                // method but POST.
                if (c.Request.HttpMethod != "POST") throw new Fail(405, "PGRST117", "only POST is served");
                if (path == "/auth/v1/token") body = SignIn(args).ToJsonString();
                else if (path.StartsWith("/rest/v1/rpc/"))
                {
                    string fn = path.Substring(13), auth = c.Request.Headers["Authorization"] ?? "";
                    Account me;
                    lock (_sessions) _sessions.TryGetValue(auth.StartsWith("Bearer ") ? auth.Substring(7) : "", out me);
                    // A call without a valid token is always refused here. PostgREST can instead
                    // run it as its anonymous role.
                    if (me == null) throw new Fail(401, "PGRST301", "no valid session: sign in first");
                    // Only the name is matched. PostgREST also matches the body's keys to a
                    // function's parameters and gives PGRST202 when they do not fit. Here unknown
                    // or missing arguments are not refused.
                    if (!_fns.TryGetValue(fn, out var f)) throw new Fail(404, "PGRST202", $"Could not find the function public.{fn} in the schema cache");
                    lock (_db) { _seen[me.id] = DateTime.UtcNow; body = f(me, args)?.ToJsonString() ?? "null"; }
                }
                else throw new Fail(404, "PGRST125", "Invalid path specified in request URL");
            }
            catch (Fail f) { status = f.Status; body = Error(f.Code, f.Message); }
            catch (Exception ex) { status = 400; body = Error("22023", ex.Message); }
            try
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                c.Response.StatusCode = status;
                c.Response.ContentType = "application/json; charset=utf-8";
                c.Response.ContentLength64 = bytes.Length;
                c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                c.Response.Close();
            }
            catch { }
        }

        static string Error(string code, string msg) => new JsonObject { ["code"] = code, ["details"] = null, ["hint"] = null, ["message"] = msg }.ToJsonString();

        JsonObject SignIn(JsonObject a)
        {
            var acc = _accounts.FirstOrDefault(x => string.Equals(x.username, (string)a["username"], StringComparison.OrdinalIgnoreCase) && x.password == (string)a["password"])
                ?? throw new Fail(400, "invalid_grant", "Invalid login credentials");
            var token = Hex(Random(32));
            lock (_sessions) _sessions[token] = acc;
            return new JsonObject { ["access_token"] = token, ["token_type"] = "bearer", ["user_id"] = acc.id, ["username"] = acc.username, ["superadmin"] = acc.superadmin };
        }

        // ----- store: tables of rows (the arguments without their p_ prefix, plus id), user sets, versions
        JsonArray Table(string name) => _db[name] as JsonArray ?? (JsonArray)(_db[name] = new JsonArray());
        void Save() { if (Path.GetDirectoryName(Path.GetFullPath(_store)) is string d) Directory.CreateDirectory(d); File.WriteAllText(_store, _db.ToJsonString(new JsonSerializerOptions { WriteIndented = true, TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver() })); }
        static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        static byte[] Random(int n) { var b = new byte[n]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return b; }
        static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        static Fail Denied(string fn) => new Fail(403, "42501", "permission denied for function " + fn);
        static JsonNode Admin(Account me, string fn, Func<JsonNode> f) => me.superadmin ? f() : throw Denied(fn);
        JsonNode Editor(Account me, string fn, Func<JsonNode> f) => me.superadmin || In("editors", me) ? f() : throw Denied(fn);

        JsonArray Rows(string table, string key, string value)
            => new JsonArray(Table(table).OfType<JsonObject>().Where(r => (string)r[key] == value).Select(r => r.DeepClone()).ToArray());

        /// <summary>p_id null = a new row (when create); else the row of that id gets the given fields. Returns the id.</summary>
        long Upsert(string table, JsonObject a, Action<JsonObject> more = null, bool create = true)
        {
            var id = (long?)a["p_id"];
            var row = id == null && create ? null : Table(table).OfType<JsonObject>().FirstOrDefault(r => (long)r["id"] == id) ?? throw new Fail(400, "P0002", $"{table}: no row with id {id}");
            if (row == null) { id = ((long?)_db["seq"] ?? 0) + 1; _db["seq"] = id; Table(table).Add(row = new JsonObject { ["id"] = id }); }
            foreach (var kv in a) if (kv.Key != "p_id") row[kv.Key.StartsWith("p_") ? kv.Key.Substring(2) : kv.Key] = kv.Value?.DeepClone();
            more?.Invoke(row);
            Save();
            return id.Value;
        }

        /// <summary>Deletes the row p_id; with p_id null and a scope key, every row of that scope (p_&lt;key&gt;).</summary>
        JsonNode Delete(string table, JsonObject a, string scope)
        {
            var id = (long?)a["p_id"];
            foreach (var r in Table(table).OfType<JsonObject>().Where(r => id != null ? (long)r["id"] == id : scope != null && (string)r[scope] == (string)a["p_" + scope]).ToList())
                Table(table).Remove(r);
            Save();
            return null;
        }

        void Bump(JsonObject a)
        {
            var v = _db["versions"] as JsonObject ?? (JsonObject)(_db["versions"] = new JsonObject());
            string route = (string)a["p_route"] ?? "";
            v[route] = ((long?)v[route] ?? 0) + 1;
        }

        // ----- user sets (dispatch chiefs, object editors): ids of accounts
        bool In(string set, Account me) => Table(set).Any(x => (string)x == me.id);
        JsonArray Members(string set)
            => new JsonArray(Table(set).Select(x => _accounts.FirstOrDefault(u => u.id == (string)x)).Where(u => u != null)
                .Select(u => (JsonNode)new JsonObject { ["user_id"] = u.id, ["username"] = u.username }).ToArray());

        /// <summary>Adds (on) or removes the account of that id (whole or its first characters); returns {"username"}.</summary>
        JsonNode SetMember(string set, string key, bool on)
        {
            key = (key ?? "").Trim().ToLowerInvariant();
            var found = key.Length == 0 ? new List<Account>() : _accounts.Where(u => u.id.ToLowerInvariant().StartsWith(key)).ToList();
            if (found.Count != 1) throw new Fail(400, "P0001", found.Count == 0 ? "no user with that id" : "that id is not unique");
            var s = Table(set);
            foreach (var x in s.Where(x => (string)x == found[0].id).ToList()) s.Remove(x);
            if (on) s.Add(found[0].id);
            Save();
            return new JsonObject { ["username"] = found[0].username };
        }
    }
}
