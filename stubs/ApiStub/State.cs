// Stand-in for the game community's web API: the in-memory state it answers from, seeded from
// data.json. Property names follow the launcher's ServerAuth classes and are written in snake_case.
using System.Text.Json;

namespace ApiStub
{
    public class Player
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Password { get; set; } = "";
        public int Level { get; set; }
        public int Power { get; set; }
        public int Helper { get; set; }
        public string TeamName { get; set; } = "";
        public string RankName { get; set; } = "";
        public int Premium { get; set; }
        public string DiscordID { get; set; } = "";
        public string Email { get; set; } = "";
        public string Ip { get; set; } = "";
        public string LastOnline { get; set; } = "";
        public string Gpci { get; set; } = "";
        public string HardwareID { get; set; } = "";
        public int Connected { get; set; }
        public List<string> Friends { get; set; } = new List<string>();

        public int Banned { get; set; }
        public string BanReason { get; set; } = "";
        public string WhoBannedMe { get; set; } = "";
        public string WhenBanned { get; set; } = "";

        // Set by login.php and check_security_request.php.
        public string SessionKey { get; set; } = "";
        public string LauncherVersion { get; set; } = "";
        public string ComputerId { get; set; } = "";
        public string OsName { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string WindowsUser { get; set; } = "";
        public string DotnetVersion { get; set; } = "";
        public string SessionIp { get; set; } = "";
        public string LastHeartbeat { get; set; } = "";
    }

    public class ReferenceFile
    {
        public int Id { get; set; }
        public string ReferenceName { get; set; } = "";
        public string FileName { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long FileSize { get; set; }
        public string UploadedBy { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string Notes { get; set; } = "";
    }

    /// <summary>A screenshot taken of a player; Image names the PNG served at /evidence/{Image}.png.</summary>
    public class ScreenshotRecord
    {
        public string PlayerName { get; set; } = "";
        public string Destination { get; set; } = "";
        public string CaptureType { get; set; } = "";
        public string Image { get; set; } = "";
        public string AdminName { get; set; } = "";
        public string CompletedAt { get; set; } = "";
    }

    /// <summary>Evidence browser item: Kind is screenshots/launching/random/buttons (Image) or modules/processes/gta/compare (Text).</summary>
    public class EvidenceRecord
    {
        public int Id { get; set; }
        public string Kind { get; set; } = "";
        public string PlayerName { get; set; } = "";
        public string Title { get; set; } = "";
        public string Text { get; set; } = "";
        public string Image { get; set; } = "";
        public string CreatedAt { get; set; } = "";
    }

    public class NameChange
    {
        public string Player { get; set; } = "";
        public string Type { get; set; } = "";
        public string Old { get; set; } = "";
        public string New { get; set; } = "";
        public string Time { get; set; } = "";
    }

    public class VersionRecord
    {
        public string LatestVersion { get; set; } = "";
        public string MinimumRequiredVersion { get; set; } = "";
        public string ExpectedHash { get; set; } = "";
        public bool UpdateRequired { get; set; }
        public bool Required { get; set; }
        public bool ForceUpdate { get; set; }
        /// <summary>An absolute URL, or a path that is made absolute against the stub's own address.</summary>
        public string DownloadUrl { get; set; } = "";
        public string Changelog { get; set; } = "";
    }

    public class RuntimeVehicle
    {
        public int DbVehicleId { get; set; }
        public int ServerVehicleSlot { get; set; }
        public int SampVehicleId { get; set; }
        public int FallbackModel { get; set; }
        public int CustomModelId { get; set; }
        public string AssetKey { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public int IsActive { get; set; } = 1;
    }

    public class AdminLogEntry
    {
        public int Id { get; set; }
        public string Action { get; set; } = "";
        public string AdminName { get; set; } = "";
        public string TargetName { get; set; } = "";
        public string Details { get; set; } = "";
        public string CreatedAt { get; set; } = "";
    }

    public class RecentSearch
    {
        public string TargetName { get; set; } = "";
        public string AdminName { get; set; } = "";
        public string CreatedAt { get; set; } = "";
    }

    public class RecentUnban
    {
        public string TargetName { get; set; } = "";
        public string AdminName { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string Details { get; set; } = "";
    }

    public class Flag
    {
        public int Id { get; set; }
        public int TargetId { get; set; }
        public string TargetName { get; set; } = "";
        public bool ForceLauncher { get; set; }
        public string Reason { get; set; } = "";
        public string AdminName { get; set; } = "";
        public string CreatedAt { get; set; } = "";
    }

    /// <summary>A scan an admin asked a player's launcher to run; Status is pending, delivered or completed.</summary>
    public class SecurityRequest
    {
        public int Id { get; set; }
        public int TargetId { get; set; }
        public string TargetName { get; set; } = "";
        public string CheckType { get; set; } = "";
        public string AdminName { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string Status { get; set; } = "pending";
    }

    public class SecurityResult
    {
        public int Id { get; set; }
        public int RequestId { get; set; }
        public int PlayerId { get; set; }
        public string PlayerName { get; set; } = "";
        public string CheckType { get; set; } = "";
        public string Risk { get; set; } = "";
        public string ResultText { get; set; } = "";
        public string AdminName { get; set; } = "";
        public string CompletedAt { get; set; } = "";
    }

    /// <summary>
    /// Everything the stub knows. Public so a test can change it (for example
    /// <c>server.State.Version.MinimumRequiredVersion = "9.0.0"</c>) before calling; the server
    /// locks on this object while it answers.
    /// </summary>
    public class StubState
    {
        public List<Player> Players { get; set; } = new List<Player>();
        public List<ReferenceFile> ReferenceFiles { get; set; } = new List<ReferenceFile>();
        public List<ScreenshotRecord> Screenshots { get; set; } = new List<ScreenshotRecord>();
        public List<EvidenceRecord> Evidence { get; set; } = new List<EvidenceRecord>();
        public List<NameChange> NameUrlChanges { get; set; } = new List<NameChange>();
        public VersionRecord Version { get; set; } = new VersionRecord();
        public string CustomVehicleVersion { get; set; } = "";
        public string RuntimeMapVersion { get; set; } = "";
        public List<RuntimeVehicle> RuntimeVehicles { get; set; } = new List<RuntimeVehicle>();

        public List<AdminLogEntry> AdminLogs { get; set; } = new List<AdminLogEntry>();
        public List<RecentSearch> RecentSearches { get; set; } = new List<RecentSearch>();
        public List<RecentUnban> RecentUnbans { get; set; } = new List<RecentUnban>();
        public List<Flag> Flags { get; set; } = new List<Flag>();
        public List<SecurityRequest> SecurityRequests { get; set; } = new List<SecurityRequest>();
        public List<SecurityResult> SecurityResults { get; set; } = new List<SecurityResult>();

        /// <summary>Per admin (lower-case name): the highest admin log id that admin has read.</summary>
        public Dictionary<string, int> AdminLogsReadUpTo { get; set; } = new Dictionary<string, int>();

        /// <summary>Last id handed out; new ids count up from here and are never reused.</summary>
        public int LastId { get; set; }

        public int NextId() => ++LastId;

        public Player FindPlayer(string name) =>
            string.IsNullOrWhiteSpace(name) ? null : Players.FirstOrDefault(p => string.Equals(p.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

        public Player FindPlayer(int id) => Players.FirstOrDefault(p => p.Id == id);

        public static StubState Load(string dataFilePath)
        {
            StubState state = JsonSerializer.Deserialize<StubState>(File.ReadAllText(dataFilePath), ApiServer.Json) ?? new StubState();
            state.Normalize();
            return state;
        }

        /// <summary>Fills anything the data file left out, so no list or record is null.</summary>
        private void Normalize()
        {
            Players ??= new List<Player>();
            ReferenceFiles ??= new List<ReferenceFile>();
            Screenshots ??= new List<ScreenshotRecord>();
            Evidence ??= new List<EvidenceRecord>();
            NameUrlChanges ??= new List<NameChange>();
            Version ??= new VersionRecord();
            RuntimeVehicles ??= new List<RuntimeVehicle>();
            AdminLogs ??= new List<AdminLogEntry>();
            RecentSearches ??= new List<RecentSearch>();
            RecentUnbans ??= new List<RecentUnban>();
            Flags ??= new List<Flag>();
            SecurityRequests ??= new List<SecurityRequest>();
            SecurityResults ??= new List<SecurityResult>();
            AdminLogsReadUpTo ??= new Dictionary<string, int>();
            foreach (Player p in Players)
                p.Friends ??= new List<string>();

            IEnumerable<int> ids = Players.Select(x => x.Id)
                .Concat(ReferenceFiles.Select(x => x.Id)).Concat(Evidence.Select(x => x.Id))
                .Concat(AdminLogs.Select(x => x.Id)).Concat(Flags.Select(x => x.Id))
                .Concat(SecurityRequests.Select(x => x.Id)).Concat(SecurityResults.Select(x => x.Id));
            LastId = Math.Max(LastId, Math.Max(100, ids.DefaultIfEmpty(0).Max()));
        }
    }
}
