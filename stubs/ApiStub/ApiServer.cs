// Stand-in for the game community's web API that the launcher calls (SAMPLauncher.Core.ServerAuth,
// CustomVehicleAssets, LauncherUpdateGuard). An HttpListener on 127.0.0.1 answering every call from
// the in-memory StubState and the request; nothing is canned.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ApiStub
{
    public sealed class ApiServer : IDisposable
    {
        /// <summary>The launcher's own JSON settings: snake_case names, case-insensitive reading.</summary>
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        private static readonly string[] CheckTypes = { "processes", "modules", "gta_folder", "compare_files" };
        private static readonly string[] Risks = { "LOW", "MEDIUM", "HIGH", "CRITICAL" };
        private static readonly string[] ImageKinds = { "screenshots", "launching", "random", "buttons" };

        // Evidence browser text kinds and the scan check type each one also lists.
        private static readonly Dictionary<string, string> TextKinds = new Dictionary<string, string>
        {
            ["modules"] = "modules", ["processes"] = "processes", ["gta"] = "gta_folder", ["compare"] = "compare_files"
        };

        private enum Access { Open, Player, Admin }

        private readonly Dictionary<string, (Access Access, Func<Call, object> Handle)> _endpoints;
        private HttpListener _listener;

        /// <summary>Loads the state from <paramref name="dataFilePath"/> (default: data.json beside ApiStub.exe).
        /// Custom-vehicle assets are read from the folder custom_vehicle_assets beside the data file.</summary>
        public ApiServer(string dataFilePath = null)
        {
            DataFilePath = Path.GetFullPath(string.IsNullOrWhiteSpace(dataFilePath) ? DefaultDataFile : dataFilePath);
            AssetFolder = Path.Combine(Path.GetDirectoryName(DataFilePath) ?? ".", "custom_vehicle_assets");
            State = StubState.Load(DataFilePath);

            _endpoints = new Dictionary<string, (Access, Func<Call, object>)>(StringComparer.OrdinalIgnoreCase)
            {
                ["login"] = (Access.Open, Login),
                ["version"] = (Access.Open, Version),
                ["players"] = (Access.Player, Players),
                ["check_security_request"] = (Access.Player, CheckSecurityRequest),
                ["upload_security_result"] = (Access.Player, UploadSecurityResult),
                ["reference_hashes"] = (Access.Player, ReferenceHashes),
                ["search_player"] = (Access.Admin, SearchPlayer),
                ["search_players"] = (Access.Admin, SearchPlayers),
                ["recent_searches"] = (Access.Admin, RecentSearches),
                ["player_detail"] = (Access.Admin, PlayerDetail),
                ["ban_player"] = (Access.Admin, c => Ban(c, confirmOnly: false)),
                ["confirm_ban"] = (Access.Admin, c => Ban(c, confirmOnly: true)),
                ["unban_player"] = (Access.Admin, Unban),
                ["banned_players"] = (Access.Admin, BannedPlayers),
                ["recent_unbans"] = (Access.Admin, RecentUnbans),
                ["flag_player"] = (Access.Admin, FlagPlayer),
                ["unflag_player"] = (Access.Admin, UnflagPlayer),
                ["flagged_players"] = (Access.Admin, FlaggedPlayers),
                ["admin_logs"] = (Access.Admin, AdminLogs),
                ["admin_logs_unread"] = (Access.Admin, AdminLogsUnread),
                ["clear_admin_logs"] = (Access.Admin, ClearAdminLogs),
                ["reference_files"] = (Access.Admin, ReferenceFiles),
                ["add_reference_file"] = (Access.Admin, AddReferenceFile),
                ["delete_reference_file"] = (Access.Admin, DeleteReferenceFile),
                ["request_security_check"] = (Access.Admin, RequestSecurityCheck),
                ["security_history"] = (Access.Admin, SecurityHistory),
                ["security_result"] = (Access.Admin, SecurityResultDetail),
                ["risk_notifications"] = (Access.Admin, RiskNotifications),
                ["admin_overview"] = (Access.Admin, AdminOverview),
                ["evidence_images"] = (Access.Admin, EvidenceImages),
                ["list_evidence"] = (Access.Admin, ListEvidence),
                ["name_url_changes"] = (Access.Admin, NameUrlChanges),
                ["script_log_channel_message"] = (Access.Admin, ScriptLogChannelMessage),
            };
        }

        public static string DefaultDataFile =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");

        public string DataFilePath { get; }
        public string AssetFolder { get; }

        /// <summary>The live state; lock on it (or <see cref="SyncRoot"/>) when changing it while calls run.</summary>
        public StubState State { get; private set; }
        public object SyncRoot => State;

        public int Port { get; private set; }
        public bool IsRunning => _listener != null && _listener.IsListening;

        /// <summary>"http://127.0.0.1:{port}/"; the launcher's ApiBaseUrl is <see cref="ApiBaseUrl"/>.</summary>
        public string BaseUrl => "http://127.0.0.1:" + Port + "/";
        public string ApiBaseUrl => BaseUrl + "api/";

        /// <summary>A TCP port on 127.0.0.1 that was free a moment ago.</summary>
        public static int GetFreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Starts listening on http://127.0.0.1:{port}/; port 0 picks a free one. Returns the port.</summary>
        public int Start(int port = 0)
        {
            if (IsRunning) throw new InvalidOperationException("ApiServer is already running on port " + Port + ".");
            Port = port > 0 ? port : GetFreePort();
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            HttpListener listener = _listener;
            var loop = new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "ApiStub " + Port };
            loop.Start();
            return Port;
        }

        public void Stop()
        {
            HttpListener listener = _listener;
            _listener = null;
            if (listener == null) return;
            try { listener.Stop(); listener.Close(); } catch (Exception) { /* already closed */ }
        }

        public void Dispose() => Stop();

        /// <summary>Throws away every change and reads the data file again.</summary>
        public void Reload()
        {
            lock (SyncRoot) State = StubState.Load(DataFilePath);
        }

        private void AcceptLoop(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { break; } // stopped
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        // ------------------------------------------------------------------ HTTP plumbing

        private void Serve(HttpListenerContext ctx)
        {
            try
            {
                string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
                string method = ctx.Request.HttpMethod.ToUpperInvariant();
                string host = ctx.Request.Url.Scheme + "://" + ctx.Request.Url.Authority + "/";

                if (path.StartsWith("/evidence/", StringComparison.OrdinalIgnoreCase) && method == "GET")
                {
                    ServeEvidenceImage(ctx, path.Substring("/evidence/".Length));
                    return;
                }

                if (path.Equals("/api/custom_vehicle_assets.php", StringComparison.OrdinalIgnoreCase))
                {
                    WriteJson(ctx, 200, Manifest());
                    return;
                }

                if (path.Equals("/api/custom_vehicle_runtime_map.php", StringComparison.OrdinalIgnoreCase))
                {
                    WriteJson(ctx, 200, RuntimeMap());
                    return;
                }

                if (path.StartsWith("/api/custom_vehicle_assets/", StringComparison.OrdinalIgnoreCase))
                {
                    ServeAsset(ctx, path.Substring("/api/custom_vehicle_assets/".Length));
                    return;
                }

                string name = path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) && path.EndsWith(".php", StringComparison.OrdinalIgnoreCase)
                    ? path.Substring(5, path.Length - 9)
                    : null;

                if (name == null || !_endpoints.TryGetValue(name, out var endpoint))
                {
                    WriteJson(ctx, 404, Fail("Unknown endpoint: " + method + " " + path));
                    return;
                }

                if (method != "POST")
                {
                    WriteJson(ctx, 405, Fail(path + " takes a POST with a JSON body."));
                    return;
                }

                JsonElement body;
                try
                {
                    string text;
                    using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                        text = reader.ReadToEnd();
                    using (JsonDocument doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text))
                        body = doc.RootElement.Clone();
                    if (body.ValueKind != JsonValueKind.Object) throw new JsonException("not an object");
                }
                catch (Exception)
                {
                    WriteJson(ctx, 400, Fail("The request body is not a JSON object."));
                    return;
                }

                var call = new Call
                {
                    Body = body,
                    Host = host,
                    RemoteIp = ctx.Request.RemoteEndPoint?.Address.ToString() ?? ""
                };

                object reply;
                lock (SyncRoot)
                {
                    reply = Authorize(call, endpoint.Access) ?? endpoint.Handle(call);
                }
                WriteJson(ctx, 200, reply);
            }
            catch (Exception ex)
            {
                try { WriteJson(ctx, 500, Fail("Server error: " + ex.Message)); } catch (Exception) { /* client gone */ }
            }
        }

        private object Authorize(Call call, Access access)
        {
            if (access == Access.Open) return null;
            Player me = State.FindPlayer(call.Str("player_name"));
            string key = call.Str("session_key");
            if (me == null || string.IsNullOrEmpty(me.SessionKey) || string.IsNullOrEmpty(key) || me.SessionKey != key)
                return Fail("Session expired. Please log in again.");
            if (me.Banned != 0)
                return Fail("This account is banned.");
            if (access == Access.Admin && me.Power <= 0)
                return Fail("Admin access required.");
            call.Me = me;
            return null;
        }

        private static void WriteJson(HttpListenerContext ctx, int status, object value)
        {
            Write(ctx, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, Json)));
        }

        private static void Write(HttpListenerContext ctx, int status, string contentType, byte[] bytes)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
        }

        /// <summary>One API call: its JSON body, the caller once the session is checked, and where it came from.</summary>
        private sealed class Call
        {
            public JsonElement Body;
            public Player Me;
            public string Host = "";
            public string RemoteIp = "";

            public string Str(string key)
            {
                if (!Body.TryGetProperty(key, out JsonElement v)) return "";
                return v.ValueKind switch
                {
                    JsonValueKind.String => v.GetString() ?? "",
                    JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.GetRawText(),
                    _ => ""
                };
            }

            public long Long(string key) => long.TryParse(Str(key).Trim(), out long n) ? n : 0;

            public int Int(string key) => int.TryParse(Str(key).Trim(), out int n) ? n : 0;

            public bool Bool(string key)
            {
                string s = Str(key).Trim();
                return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1";
            }
        }

        private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        private static string S(string value) => value ?? "";

        private static object Fail(string message) => new { Success = false, Message = message };

        private static object Ok(string message) => new { Success = true, Message = message };

        private static bool Has(string text, string part) =>
            S(text).IndexOf(part ?? "", StringComparison.OrdinalIgnoreCase) >= 0;

        private static bool Same(string a, string b) => string.Equals(S(a).Trim(), S(b).Trim(), StringComparison.OrdinalIgnoreCase);

        private void Log(string action, string admin, string target, string details) =>
            State.AdminLogs.Add(new AdminLogEntry { Id = State.NextId(), Action = action, AdminName = S(admin), TargetName = S(target), Details = S(details), CreatedAt = Now() });

        /// <summary>The target of an admin call: target_id when given, otherwise target_name.</summary>
        private Player Target(Call c)
        {
            int id = c.Int("target_id");
            return id > 0 ? State.FindPlayer(id) : State.FindPlayer(c.Str("target_name"));
        }

        private static string Reason(Call c) => c.Str("reason").Trim();

        private const string ShortReason = "Please enter a reason of at least 3 characters.";

        // ------------------------------------------------------------------ login, version, players

        private object Login(Call c)
        {
            string name = c.Str("player_name").Trim();
            string password = c.Str("password");
            if (name.Length == 0 || password.Length == 0)
                return Fail("Enter your player name and password.");

            Player p = State.FindPlayer(name);
            if (p == null || p.Password != password)
                return Fail("Wrong player name or password.");
            if (p.Banned != 0)
                return Fail("This account is banned" + (string.IsNullOrWhiteSpace(p.BanReason) ? "." : ": " + p.BanReason));

            p.SessionKey = NewSessionKey();
            p.LauncherVersion = c.Str("launcher_version");
            p.ComputerId = c.Str("computer_id");
            p.OsName = c.Str("os_name");
            p.MachineName = c.Str("machine_name");
            p.WindowsUser = c.Str("windows_user");
            p.DotnetVersion = c.Str("dotnet_version");
            p.SessionIp = c.RemoteIp;

            return new { Success = true, Message = "Welcome, " + p.Name + ".", SessionKey = p.SessionKey, PlayerName = p.Name, Power = p.Power };
        }

        private static string NewSessionKey()
        {
            var bytes = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        private object Version(Call c)
        {
            VersionRecord v = State.Version;
            string asked = c.Str("version").Trim();
            string message = "";
            if (asked.Length > 0)
            {
                if (CompareVersions(asked, v.MinimumRequiredVersion) < 0)
                    message = "Launcher " + asked + " is below the minimum required version " + v.MinimumRequiredVersion + ".";
                else if (CompareVersions(asked, v.LatestVersion) < 0)
                    message = "Launcher " + v.LatestVersion + " is available (you have " + asked + ").";
                else
                    message = "Launcher " + asked + " is up to date.";
            }

            string url = S(v.DownloadUrl);
            if (url.Length > 0 && !Uri.IsWellFormedUriString(url, UriKind.Absolute))
                url = c.Host + url.TrimStart('/');

            return new
            {
                Success = true, Message = message, LatestVersion = S(v.LatestVersion), MinimumRequiredVersion = S(v.MinimumRequiredVersion),
                ExpectedHash = S(v.ExpectedHash), v.UpdateRequired, v.Required, v.ForceUpdate, DownloadUrl = url, Changelog = S(v.Changelog)
            };
        }

        /// <summary>Compares dotted versions part by part as numbers; missing or non-numeric parts count as 0.</summary>
        public static int CompareVersions(string a, string b)
        {
            int[] pa = S(a).Trim().TrimStart('v', 'V').Split('.').Select(x => int.TryParse(x, out int n) ? n : 0).ToArray();
            int[] pb = S(b).Trim().TrimStart('v', 'V').Split('.').Select(x => int.TryParse(x, out int n) ? n : 0).ToArray();
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                int x = i < pa.Length ? pa[i] : 0, y = i < pb.Length ? pb[i] : 0;
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }

        private static object PlayerItem(Player p) => new { p.Id, PlayerName = p.Name, p.Level };

        private object Players(Call c)
        {
            string mode = c.Str("mode").Trim().ToLowerInvariant();
            IEnumerable<Player> list;
            switch (mode)
            {
                case "":
                case "all": list = State.Players.Where(p => p.Connected != 0); break;
                case "admins": list = State.Players.Where(p => p.Connected != 0 && p.Power > 0); break;
                case "friends":
                    list = State.Players.Where(p => c.Me.Friends.Any(f => Same(f, p.Name))); break;
                default: return Fail("Unknown players mode: " + mode);
            }
            var players = list.Select(PlayerItem).ToList();
            return new { Success = true, Message = players.Count + " player(s).", Players = players };
        }

        // ------------------------------------------------------------------ search and detail

        private object SearchPlayer(Call c)
        {
            string name = c.Str("name").Trim();
            if (name.Length == 0) return Fail("Enter a player name to search for.");

            Player p = State.FindPlayer(name) ?? State.Players.FirstOrDefault(x => Has(x.Name, name));
            if (p == null) return Fail("No player found matching '" + name + "'.");

            State.RecentSearches.Add(new RecentSearch { TargetName = p.Name, AdminName = c.Me.Name, CreatedAt = Now() });
            Log("player_search", c.Me.Name, p.Name, "Searched for '" + name + "'");
            return new { Success = true, Message = "Found " + p.Name + ".", p.Id, PlayerName = p.Name };
        }

        private object SearchPlayers(Call c)
        {
            string name = c.Str("name").Trim();
            if (name.Length == 0) return Fail("Enter a player name to search for.");
            var players = State.Players.Where(p => Has(p.Name, name)).Select(PlayerItem).ToList();
            return new { Success = true, Message = players.Count + " player(s) found.", Players = players };
        }

        private object RecentSearches(Call c)
        {
            var searches = Enumerable.Reverse(State.RecentSearches).Take(10)
                .Select(s => new { s.TargetName, s.AdminName, s.CreatedAt }).ToList();
            return new { Success = true, Message = "", Searches = searches };
        }

        private object PlayerDetail(Call c)
        {
            if (c.Int("target_id") <= 0 && c.Str("target_name").Trim().Length == 0)
                return Fail("Choose a player first.");
            Player p = Target(c);
            if (p == null) return Fail("Player not found.");

            return new
            {
                Success = true, Message = "", p.Id, PlayerName = p.Name, p.Level, p.Connected,
                Launcher = string.IsNullOrEmpty(p.LastHeartbeat) ? 0 : 1, LastHeartbeat = S(p.LastHeartbeat),
                Banned = p.Banned != 0 ? 1 : 0, BanReason = S(p.BanReason), p.Power, p.Helper,
                TeamName = S(p.TeamName), RankName = S(p.RankName), p.Premium, DiscordID = S(p.DiscordID), Email = S(p.Email),
                LauncherVersion = S(p.LauncherVersion), ComputerId = S(p.ComputerId), OsName = S(p.OsName),
                MachineName = S(p.MachineName), WindowsUser = S(p.WindowsUser), DotnetVersion = S(p.DotnetVersion),
                SessionIp = S(p.SessionIp), Gpci = S(p.Gpci), HardwareID = S(p.HardwareID), Ip = S(p.Ip), LastOnline = S(p.LastOnline)
            };
        }

        // ------------------------------------------------------------------ bans

        private object Ban(Call c, bool confirmOnly)
        {
            string reason = Reason(c);
            if (reason.Length < 3) return Fail(ShortReason);
            Player p = State.FindPlayer(c.Int("target_id"));
            if (p == null) return Fail("Player not found.");
            if (p.Banned != 0) return Fail(p.Name + " is already banned.");
            if (p == c.Me) return Fail("You cannot ban yourself.");

            if (confirmOnly)
                return Ok("Ready to ban " + p.Name + " for: " + reason);

            p.Banned = 1;
            p.BanReason = reason;
            p.WhoBannedMe = c.Me.Name;
            p.WhenBanned = Now();
            p.SessionKey = "";
            Log("player_ban", c.Me.Name, p.Name, reason);
            return Ok(p.Name + " has been banned.");
        }

        private object Unban(Call c)
        {
            string reason = Reason(c);
            if (reason.Length < 3) return Fail(ShortReason);
            Player p = Target(c);
            if (p == null) return Fail("Player not found.");
            if (p.Banned == 0) return Fail(p.Name + " is not banned.");

            p.Banned = 0;
            p.BanReason = "";
            p.WhoBannedMe = "";
            p.WhenBanned = "";
            State.RecentUnbans.Add(new RecentUnban { TargetName = p.Name, AdminName = c.Me.Name, CreatedAt = Now(), Details = reason });
            Log("player_unban", c.Me.Name, p.Name, reason);
            return Ok(p.Name + " has been unbanned.");
        }

        private object BannedPlayers(Call c)
        {
            string search = c.Str("search").Trim();
            var players = State.Players.Where(p => p.Banned != 0 && Has(p.Name, search))
                .Select(p => new
                {
                    p.Id, PlayerName = p.Name, BanReason = S(p.BanReason), WhoBannedMe = S(p.WhoBannedMe),
                    WhenBanned = S(p.WhenBanned), Ip = S(p.Ip), LastOnline = S(p.LastOnline)
                }).ToList();
            return new { Success = true, Message = players.Count + " banned player(s).", Players = players };
        }

        private object RecentUnbans(Call c)
        {
            var items = Enumerable.Reverse(State.RecentUnbans).Select(u => new { u.TargetName, u.AdminName, u.CreatedAt, u.Details }).ToList();
            return new { Success = true, Message = "", Items = items };
        }

        // ------------------------------------------------------------------ flags

        private object FlagPlayer(Call c)
        {
            string reason = Reason(c);
            if (reason.Length < 3) return Fail(ShortReason);
            Player p = State.FindPlayer(c.Int("target_id"));
            if (p == null) return Fail("Player not found.");

            var flag = new Flag
            {
                Id = State.NextId(), TargetId = p.Id, TargetName = p.Name, ForceLauncher = c.Bool("force_launcher"),
                Reason = reason, AdminName = c.Me.Name, CreatedAt = Now()
            };
            State.Flags.Add(flag);
            Log("player_flag", c.Me.Name, p.Name, reason + (flag.ForceLauncher ? " (launcher required)" : ""));
            return Ok(p.Name + " has been flagged.");
        }

        private object UnflagPlayer(Call c)
        {
            int id = c.Int("flag_id");
            Flag flag = State.Flags.FirstOrDefault(f => f.Id == id);
            if (flag == null) return Fail("Flag not found.");
            State.Flags.Remove(flag);
            Log("player_unflag", c.Me.Name, flag.TargetName, "Removed flag #" + flag.Id + ": " + flag.Reason);
            return Ok("Flag removed from " + flag.TargetName + ".");
        }

        private object FlaggedPlayers(Call c)
        {
            string search = c.Str("search").Trim();
            var flags = Enumerable.Reverse(State.Flags)
                .Where(f => Has(f.TargetName, search) || Has(f.Reason, search) || Has(f.AdminName, search))
                .Select(f => new { f.Id, f.TargetId, f.TargetName, f.ForceLauncher, f.Reason, f.AdminName, f.CreatedAt }).ToList();
            return new { Success = true, Message = flags.Count + " flag(s).", Flags = flags };
        }

        // ------------------------------------------------------------------ admin log

        private object AdminLogs(Call c)
        {
            var logs = Enumerable.Reverse(State.AdminLogs)
                .Select(l => new { l.Action, l.AdminName, l.TargetName, l.Details, l.CreatedAt }).ToList();
            if (State.AdminLogs.Count > 0)
                State.AdminLogsReadUpTo[c.Me.Name.ToLowerInvariant()] = State.AdminLogs.Max(l => l.Id);
            return new { Success = true, Message = "", Logs = logs };
        }

        private object AdminLogsUnread(Call c)
        {
            State.AdminLogsReadUpTo.TryGetValue(c.Me.Name.ToLowerInvariant(), out int readUpTo);
            int count = State.AdminLogs.Count(l => l.Id > readUpTo);
            return new { Success = true, Message = "", Count = count };
        }

        private object ClearAdminLogs(Call c)
        {
            int removed = State.AdminLogs.Count;
            State.AdminLogs.Clear();
            string reason = Reason(c);
            return Ok("Cleared " + removed + " admin log entr" + (removed == 1 ? "y" : "ies") + (reason.Length > 0 ? " (" + reason + ")." : "."));
        }

        private object ScriptLogChannelMessage(Call c)
        {
            AdminLogEntry last = State.AdminLogs.LastOrDefault();
            if (last == null) return Ok("No messages.");
            return Ok("[" + last.CreatedAt + "] " + last.AdminName + " " + last.Action + " " + last.TargetName +
                      (string.IsNullOrEmpty(last.Details) ? "" : ": " + last.Details));
        }

        // ------------------------------------------------------------------ reference files

        private static object ReferenceItem(ReferenceFile r) =>
            new { r.Id, ReferenceName = S(r.ReferenceName), FileName = S(r.FileName), Sha256 = S(r.Sha256), r.FileSize, UploadedBy = S(r.UploadedBy), CreatedAt = S(r.CreatedAt), Notes = S(r.Notes) };

        private object ReferenceFiles(Call c)
        {
            var files = State.ReferenceFiles.Select(ReferenceItem).ToList();
            return new { Success = true, Message = files.Count + " reference file(s).", Files = files };
        }

        private object AddReferenceFile(Call c)
        {
            string name = c.Str("reference_name").Trim();
            string file = c.Str("file_name").Trim();
            string sha = c.Str("sha256").Trim().ToLowerInvariant();
            long size = c.Long("file_size");
            if (name.Length == 0) return Fail("Enter a reference name.");
            if (file.Length == 0) return Fail("Enter a file name.");
            if (sha.Length != 64 || !sha.All(Uri.IsHexDigit)) return Fail("SHA-256 must be 64 hex characters.");
            if (size < 0) return Fail("File size cannot be negative.");
            if (State.ReferenceFiles.Any(r => Same(r.FileName, file) && r.Sha256 == sha))
                return Fail("That hash is already a reference for " + file + ".");

            var reference = new ReferenceFile
            {
                Id = State.NextId(), ReferenceName = name, FileName = file, Sha256 = sha, FileSize = size,
                UploadedBy = c.Me.Name, CreatedAt = Now(), Notes = c.Str("notes").Trim()
            };
            State.ReferenceFiles.Add(reference);
            Log("reference_add", c.Me.Name, file, name + " " + sha);
            return Ok("Reference '" + name + "' added (#" + reference.Id + ").");
        }

        private object DeleteReferenceFile(Call c)
        {
            int id = c.Int("reference_id");
            ReferenceFile r = State.ReferenceFiles.FirstOrDefault(x => x.Id == id);
            if (r == null) return Fail("Reference file not found.");
            State.ReferenceFiles.Remove(r);
            Log("reference_delete", c.Me.Name, r.FileName, r.ReferenceName + " " + r.Sha256);
            return Ok("Reference '" + r.ReferenceName + "' deleted.");
        }

        private object ReferenceHashes(Call c)
        {
            string file = c.Str("file_name").Trim();
            if (file.Length == 0) return Fail("Enter a file name.");
            var refs = State.ReferenceFiles.Where(r => Same(r.FileName, file)).Select(ReferenceItem).ToList();
            return new { Success = true, Message = refs.Count + " reference(s) for " + file + ".", References = refs };
        }

        // ------------------------------------------------------------------ security scans

        private object RequestSecurityCheck(Call c)
        {
            string type = c.Str("check_type").Trim().ToLowerInvariant();
            if (!CheckTypes.Contains(type)) return Fail("Unknown check type: " + type);
            Player p = State.FindPlayer(c.Int("target_id"));
            if (p == null) return Fail("Player not found.");

            var request = new SecurityRequest { Id = State.NextId(), TargetId = p.Id, TargetName = p.Name, CheckType = type, AdminName = c.Me.Name, CreatedAt = Now() };
            State.SecurityRequests.Add(request);
            Log("security_request", c.Me.Name, p.Name, type + " (request #" + request.Id + ")");
            return Ok("Security check '" + type + "' requested for " + p.Name + ".");
        }

        private object CheckSecurityRequest(Call c)
        {
            c.Me.LastHeartbeat = Now();
            SecurityRequest request = State.SecurityRequests.FirstOrDefault(r => r.TargetId == c.Me.Id && r.Status == "pending");
            if (request == null)
                return new { Success = true, Message = "No pending request.", HasRequest = false, RequestId = 0, TargetName = "", CheckType = "" };

            request.Status = "delivered";
            return new { Success = true, Message = "", HasRequest = true, RequestId = request.Id, request.TargetName, request.CheckType };
        }

        private object UploadSecurityResult(Call c)
        {
            int id = c.Int("request_id");
            SecurityRequest request = State.SecurityRequests.FirstOrDefault(r => r.Id == id && r.TargetId == c.Me.Id);
            if (request == null) return Fail("Security request not found.");
            if (request.Status == "completed") return Fail("This security request already has a result.");
            string type = c.Str("check_type").Trim().ToLowerInvariant();
            if (type.Length > 0 && type != request.CheckType) return Fail("Check type does not match the request.");
            string risk = c.Str("risk").Trim().ToUpperInvariant();
            if (!Risks.Contains(risk)) return Fail("Risk must be LOW, MEDIUM, HIGH or CRITICAL.");

            request.Status = "completed";
            var result = new SecurityResult
            {
                Id = State.NextId(), RequestId = request.Id, PlayerId = c.Me.Id, PlayerName = c.Me.Name, CheckType = request.CheckType,
                Risk = risk, ResultText = c.Str("result_text"), AdminName = request.AdminName, CompletedAt = Now()
            };
            State.SecurityResults.Add(result);
            return Ok("Result #" + result.Id + " saved.");
        }

        private string ImageUrl(Call c, string image) => c.Host + "evidence/" + Uri.EscapeDataString(image) + ".png";

        private object SecurityHistory(Call c)
        {
            Player p = State.FindPlayer(c.Int("target_id"));
            if (p == null) return Fail("Player not found.");

            var screenshots = State.Screenshots.Where(s => Same(s.PlayerName, p.Name)).OrderByDescending(s => s.CompletedAt, StringComparer.Ordinal)
                .Select(s => new { s.Destination, s.CaptureType, OpenUrl = ImageUrl(c, s.Image), s.AdminName, s.CompletedAt }).ToList();

            var results = Enumerable.Reverse(State.SecurityResults).Where(r => r.PlayerId == p.Id).ToList();
            object Of(string type) => results.Where(r => r.CheckType == type)
                .Select(r => new { r.Id, r.Risk, r.CheckType, r.AdminName, r.CompletedAt }).ToList();

            return new
            {
                Success = true, Message = "", Screenshots = screenshots, Modules = Of("modules"), Processes = Of("processes"),
                GtaFolder = Of("gta_folder"), Compare = Of("compare_files")
            };
        }

        private object SecurityResultDetail(Call c)
        {
            int id = c.Int("result_id");
            SecurityResult r = State.SecurityResults.FirstOrDefault(x => x.Id == id);
            if (r == null) return Fail("Security result not found.");
            return new { Success = true, Message = "", r.PlayerName, r.CheckType, r.Risk, ResultText = S(r.ResultText) };
        }

        private static string Summary(string text)
        {
            string line = S(text).Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
            return line.Length > 80 ? line.Substring(0, 77) + "..." : line;
        }

        private object RiskNotifications(Call c)
        {
            var risks = Enumerable.Reverse(State.SecurityResults).Where(r => r.Risk == "MEDIUM" || r.Risk == "HIGH" || r.Risk == "CRITICAL")
                .Select(r => new { ResultId = r.Id, r.PlayerName, r.Risk, r.CheckType, r.AdminName, r.CompletedAt, Summary = Summary(r.ResultText) }).ToList();
            return new { Success = true, Message = risks.Count + " risk notification(s).", Risks = risks };
        }

        private object AdminOverview(Call c)
        {
            List<SecurityResult> results = State.SecurityResults;
            return new
            {
                Success = true,
                Message = "",
                TotalPlayers = State.Players.Count,
                OnlinePlayers = State.Players.Count(p => p.Connected != 0),
                BannedPlayers = State.Players.Count(p => p.Banned != 0),
                FlaggedPlayers = State.Flags.Select(f => f.TargetId).Distinct().Count(),
                ModuleChecks = results.Count(r => r.CheckType == "modules"),
                ProcessChecks = results.Count(r => r.CheckType == "processes"),
                Screenshots = State.Screenshots.Count,
                Admins = State.Players.Count(p => p.Power > 0),
                Helpers = State.Players.Count(p => p.Helper > 0),
                CriticalRisks = results.Count(r => r.Risk == "CRITICAL"),
                HighRisks = results.Count(r => r.Risk == "HIGH")
            };
        }

        // ------------------------------------------------------------------ evidence browser, name changes

        private object EvidenceImages(Call c)
        {
            string kind = c.Str("kind").Trim().ToLowerInvariant();
            if (!ImageKinds.Contains(kind)) return Fail("Unknown evidence kind: " + kind);
            var items = State.Evidence.Where(e => e.Kind == kind && !string.IsNullOrWhiteSpace(e.Image))
                .OrderByDescending(e => e.CreatedAt, StringComparer.Ordinal)
                .Select(e => new { e.Id, e.PlayerName, e.Title, Text = S(e.Text), ImageUrl = ImageUrl(c, e.Image), e.CreatedAt }).ToList();
            return new { Success = true, Message = items.Count + " image(s).", Items = items };
        }

        private object ListEvidence(Call c)
        {
            string kind = c.Str("kind").Trim().ToLowerInvariant();
            if (!TextKinds.TryGetValue(kind, out string checkType)) return Fail("Unknown evidence kind: " + kind);

            var seeded = State.Evidence.Where(e => e.Kind == kind)
                .Select(e => new { e.Id, e.PlayerName, e.Title, Text = S(e.Text), ImageUrl = "", e.CreatedAt });
            var scans = State.SecurityResults.Where(r => r.CheckType == checkType)
                .Select(r => new { r.Id, r.PlayerName, Title = checkType + " scan (" + r.Risk + ")", Text = S(r.ResultText), ImageUrl = "", CreatedAt = r.CompletedAt });
            var items = seeded.Concat(scans).OrderByDescending(e => e.CreatedAt, StringComparer.Ordinal).ToList();
            return new { Success = true, Message = items.Count + " item(s).", Items = items };
        }

        private object NameUrlChanges(Call c)
        {
            string search = c.Str("search").Trim();
            var changes = State.NameUrlChanges.Where(x => Has(x.Player, search) || Has(x.Old, search) || Has(x.New, search))
                .OrderByDescending(x => x.Time, StringComparer.Ordinal)
                .Select(x => new { x.Player, x.Type, x.Old, x.New, x.Time }).ToList();
            return new { Success = true, Message = changes.Count + " change(s).", Changes = changes };
        }

        // ------------------------------------------------------------------ custom vehicles (GET, no session)

        private IEnumerable<(string Relative, string FullPath)> AssetFiles()
        {
            if (!Directory.Exists(AssetFolder)) yield break;
            string root = Path.GetFullPath(AssetFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                yield return (file.Substring(root.Length).Replace('\\', '/'), file);
        }

        private object Manifest()
        {
            var files = AssetFiles().Select(f =>
            {
                byte[] bytes = File.ReadAllBytes(f.FullPath);
                return new { Path = "vehicles/" + f.Relative, Sha256 = Sha256Hex(bytes), Size = (long)bytes.Length };
            }).ToList();
            string version;
            lock (SyncRoot) version = S(State.CustomVehicleVersion);
            return new { Success = true, Message = files.Count + " file(s).", Version = version, Files = files };
        }

        private void ServeAsset(HttpListenerContext ctx, string relative)
        {
            relative = relative.Replace('\\', '/').TrimStart('/');
            if (relative.Contains(".."))
            {
                WriteJson(ctx, 400, Fail("Bad asset path."));
                return;
            }
            if (relative.StartsWith("vehicles/", StringComparison.OrdinalIgnoreCase))
                relative = relative.Substring("vehicles/".Length);

            var match = AssetFiles().FirstOrDefault(f => string.Equals(f.Relative, relative, StringComparison.OrdinalIgnoreCase));
            if (match.FullPath == null)
            {
                WriteJson(ctx, 404, Fail("No such asset: " + relative));
                return;
            }
            Write(ctx, 200, "application/octet-stream", File.ReadAllBytes(match.FullPath));
        }

        private object RuntimeMap()
        {
            lock (SyncRoot)
            {
                var vehicles = State.RuntimeVehicles.Select(v => new
                {
                    v.DbVehicleId, v.ServerVehicleSlot, v.SampVehicleId, v.FallbackModel, v.CustomModelId,
                    AssetKey = S(v.AssetKey), DisplayName = S(v.DisplayName), v.IsActive
                }).ToList();
                return new { Success = true, Message = vehicles.Count + " vehicle(s).", Version = S(State.RuntimeMapVersion), GeneratedAt = Now(), Vehicles = vehicles };
            }
        }

        public static string Sha256Hex(byte[] bytes)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        // ------------------------------------------------------------------ evidence images

        private void ServeEvidenceImage(HttpListenerContext ctx, string file)
        {
            string name = file.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? file.Substring(0, file.Length - 4) : "";
            bool known;
            lock (SyncRoot)
                known = name.Length > 0 && (State.Screenshots.Any(s => s.Image == name) || State.Evidence.Any(e => e.Image == name));
            if (!known)
            {
                WriteJson(ctx, 404, Fail("No such image: " + file));
                return;
            }
            Write(ctx, 200, "image/png", MakePng(name));
        }

        /// <summary>A small striped PNG whose colours come from the name, so each image differs.</summary>
        public static byte[] MakePng(string name, int width = 96, int height = 54)
        {
            uint h = 2166136261;
            foreach (char ch in name ?? "") h = (h ^ ch) * 16777619;
            byte r = (byte)(h >> 16), g = (byte)(h >> 8), b = (byte)h;

            var raw = new byte[height * (1 + width * 3)];
            int i = 0;
            for (int y = 0; y < height; y++)
            {
                raw[i++] = 0; // filter: none
                for (int x = 0; x < width; x++)
                {
                    bool light = ((x + y) / 8) % 2 == 0 || x < 2 || y < 2 || x >= width - 2 || y >= height - 2;
                    raw[i++] = light ? (byte)(r / 2 + 128) : r;
                    raw[i++] = light ? (byte)(g / 2 + 128) : g;
                    raw[i++] = light ? (byte)(b / 2 + 128) : b;
                }
            }

            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                var header = new byte[13];
                BigEndian(header, 0, (uint)width);
                BigEndian(header, 4, (uint)height);
                header[8] = 8; // bit depth
                header[9] = 2; // truecolour RGB
                PngChunk(png, "IHDR", header);
                PngChunk(png, "IDAT", Zlib(raw));
                PngChunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        private static byte[] Zlib(byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                ms.WriteByte(0x78);
                ms.WriteByte(0x9C);
                using (var deflate = new DeflateStream(ms, CompressionMode.Compress, true))
                    deflate.Write(data, 0, data.Length);
                uint a = 1, b = 0;
                foreach (byte d in data)
                {
                    a = (a + d) % 65521;
                    b = (b + a) % 65521;
                }
                var adler = new byte[4];
                BigEndian(adler, 0, (b << 16) | a);
                ms.Write(adler, 0, 4);
                return ms.ToArray();
            }
        }

        private static void PngChunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            for (int n = 4; n < 8 + data.Length; n++)
            {
                crc ^= n < 8 ? head[n] : data[n - 8];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            var tail = new byte[4];
            BigEndian(tail, 0, crc ^ 0xFFFFFFFF);
            s.Write(tail, 0, 4);
        }

        private static void BigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }
    }
}
