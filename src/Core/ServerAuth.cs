using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace SAMPLauncher.Core
{
    /// <summary>
    /// The launcher's client for the community web API. Every call posts JSON to one endpoint under
    /// LauncherEnvironment.ApiUrl and reads the JSON reply; a call that cannot reach the server or
    /// read its reply answers Success = false with a message instead of throwing.
    /// </summary>
    public static class ServerAuth
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true
        };

        private static async Task<T> PostAsync<T>(string endpoint, object payload) where T : BasicResponse, new()
        {
            try
            {
                using var content = new StringContent(JsonSerializer.Serialize(payload, Json), Encoding.UTF8, "application/json");
                using var response = await Http.PostAsync(LauncherEnvironment.ApiUrl(endpoint), content);
                string text = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<T>(text, Json) ?? new T { Success = false, Message = "The server sent an empty reply." };
            }
            catch (Exception ex)
            {
                return new T { Success = false, Message = "Unable to reach the server: " + ex.Message };
            }
        }

        /// <summary>
        /// Posts the call's own fields together with the signed-in player's name and session key.
        /// </summary>
        private static Task<T> SessionAsync<T>(string endpoint, string playerName, string sessionKey, object args = null) where T : BasicResponse, new()
        {
            JsonObject payload = args == null ? new JsonObject() : JsonSerializer.SerializeToNode(args, Json).AsObject();
            payload["player_name"] = playerName;
            payload["session_key"] = sessionKey;
            return PostAsync<T>(endpoint, payload);
        }

        public static Task<AuthResponse> LoginAsync(string playerName, string password)
        {
            return PostAsync<AuthResponse>("login.php", new
            {
                PlayerName = playerName,
                Password = password,
                LauncherVersion = LauncherVersion.Current,
                ComputerId = SAMP.GetComputerId(),
                OsName = Environment.OSVersion.ToString(),
                MachineName = Environment.MachineName,
                WindowsUser = Environment.UserName,
                DotnetVersion = Environment.Version.ToString()
            });
        }

        public static Task<VersionResponse> CheckVersionAsync() =>
            PostAsync<VersionResponse>("version.php", new { Version = LauncherVersion.Current });

        /// <summary>
        /// The SHA-256 of the running launcher file, or "" when it cannot be read.
        /// </summary>
        public static string GetLauncherHash()
        {
            try { return ScanFeatures.Sha256File(typeof(ServerAuth).Assembly.Location); }
            catch { return ""; }
        }

        public static Task<PlayersResponse> GetPlayersAsync(string playerName, string sessionKey, string mode) =>
            SessionAsync<PlayersResponse>("players.php", playerName, sessionKey, new { Mode = mode });

        public static Task<PlayerSearchResponse> SearchPlayerAsync(string playerName, string sessionKey, string name) =>
            SessionAsync<PlayerSearchResponse>("search_player.php", playerName, sessionKey, new { Name = name });

        public static Task<PlayersResponse> SearchPlayersAsync(string playerName, string sessionKey, string name) =>
            SessionAsync<PlayersResponse>("search_players.php", playerName, sessionKey, new { Name = name });

        public static Task<PlayerDetailResponse> GetPlayerDetailAsync(string playerName, string sessionKey, int targetId) =>
            SessionAsync<PlayerDetailResponse>("player_detail.php", playerName, sessionKey, new { TargetId = targetId });

        public static Task<PlayerDetailResponse> GetPlayerDetailAsync(string playerName, string sessionKey, string targetName) =>
            SessionAsync<PlayerDetailResponse>("player_detail.php", playerName, sessionKey, new { TargetName = targetName });

        public static Task<RecentSearchesResponse> GetRecentSearchesAsync(string playerName, string sessionKey) =>
            SessionAsync<RecentSearchesResponse>("recent_searches.php", playerName, sessionKey);

        public static Task<BannedPlayersResponse> GetBannedPlayersAsync(string playerName, string sessionKey, string search) =>
            SessionAsync<BannedPlayersResponse>("banned_players.php", playerName, sessionKey, new { Search = search });

        public static Task<BasicResponse> BanPlayerAsync(string playerName, string sessionKey, int targetId, string reason) =>
            SessionAsync<BasicResponse>("ban_player.php", playerName, sessionKey, new { TargetId = targetId, Reason = reason });

        public static Task<BasicResponse> ConfirmBannedPlayerAsync(string playerName, string sessionKey, int targetId, string reason) =>
            SessionAsync<BasicResponse>("confirm_ban.php", playerName, sessionKey, new { TargetId = targetId, Reason = reason });

        public static Task<BasicResponse> UnbanPlayerAsync(string playerName, string sessionKey, int targetId, string reason) =>
            SessionAsync<BasicResponse>("unban_player.php", playerName, sessionKey, new { TargetId = targetId, Reason = reason });

        public static Task<BasicResponse> UnbanPlayerAsync(string playerName, string sessionKey, string targetName, string reason) =>
            SessionAsync<BasicResponse>("unban_player.php", playerName, sessionKey, new { TargetName = targetName, Reason = reason });

        public static Task<RecentUnbansResponse> GetRecentUnbansAsync(string playerName, string sessionKey) =>
            SessionAsync<RecentUnbansResponse>("recent_unbans.php", playerName, sessionKey);

        public static Task<BasicResponse> FlagPlayerAsync(string playerName, string sessionKey, int targetId, string reason, bool forceLauncher) =>
            SessionAsync<BasicResponse>("flag_player.php", playerName, sessionKey, new { TargetId = targetId, Reason = reason, ForceLauncher = forceLauncher });

        public static Task<BasicResponse> UnflagPlayerAsync(string playerName, string sessionKey, int flagId) =>
            SessionAsync<BasicResponse>("unflag_player.php", playerName, sessionKey, new { FlagId = flagId });

        public static Task<FlaggedPlayersResponse> GetFlaggedPlayersAsync(string playerName, string sessionKey, string search) =>
            SessionAsync<FlaggedPlayersResponse>("flagged_players.php", playerName, sessionKey, new { Search = search });

        public static Task<RiskNotificationsResponse> GetRiskNotificationsAsync(string playerName, string sessionKey) =>
            SessionAsync<RiskNotificationsResponse>("risk_notifications.php", playerName, sessionKey);

        public static Task<AdminOverviewResponse> GetAdminOverviewAsync(string playerName, string sessionKey) =>
            SessionAsync<AdminOverviewResponse>("admin_overview.php", playerName, sessionKey);

        public static Task<AdminLogsResponse> GetAdminLogsAsync(string playerName, string sessionKey) =>
            SessionAsync<AdminLogsResponse>("admin_logs.php", playerName, sessionKey);

        public static Task<CountResponse> GetAdminLogUnreadCountAsync(string playerName, string sessionKey) =>
            SessionAsync<CountResponse>("admin_logs_unread.php", playerName, sessionKey);

        public static Task<BasicResponse> ClearAdminLogsAsync(string playerName, string sessionKey, string reason = "") =>
            SessionAsync<BasicResponse>("clear_admin_logs.php", playerName, sessionKey, new { Reason = reason });

        public static Task<ReferenceFilesResponse> GetReferenceFilesAsync(string playerName, string sessionKey) =>
            SessionAsync<ReferenceFilesResponse>("reference_files.php", playerName, sessionKey);

        public static Task<BasicResponse> AddReferenceFileAsync(string playerName, string sessionKey, string referenceName, string fileName, string sha256, long fileSize, string notes) =>
            SessionAsync<BasicResponse>("add_reference_file.php", playerName, sessionKey, new { ReferenceName = referenceName, FileName = fileName, Sha256 = sha256, FileSize = fileSize, Notes = notes });

        public static Task<BasicResponse> DeleteReferenceFileAsync(string playerName, string sessionKey, int referenceId) =>
            SessionAsync<BasicResponse>("delete_reference_file.php", playerName, sessionKey, new { ReferenceId = referenceId });

        public static Task<ReferenceHashesResponse> GetReferenceHashesAsync(string playerName, string sessionKey, string fileName) =>
            SessionAsync<ReferenceHashesResponse>("reference_hashes.php", playerName, sessionKey, new { FileName = fileName });

        public static Task<BasicResponse> RequestSecurityCheckAsync(string playerName, string sessionKey, int targetId, string checkType) =>
            SessionAsync<BasicResponse>("request_security_check.php", playerName, sessionKey, new { TargetId = targetId, CheckType = checkType });

        public static Task<SecurityCheckResponse> CheckSecurityRequestAsync(string playerName, string sessionKey) =>
            SessionAsync<SecurityCheckResponse>("check_security_request.php", playerName, sessionKey);

        public static Task<BasicResponse> UploadSecurityResultAsync(string playerName, string sessionKey, int requestId, string checkType, string risk, string resultText) =>
            SessionAsync<BasicResponse>("upload_security_result.php", playerName, sessionKey, new { RequestId = requestId, CheckType = checkType, Risk = risk, ResultText = resultText });

        public static Task<SecurityHistoryResponse> GetSecurityHistoryAsync(string playerName, string sessionKey, int targetId) =>
            SessionAsync<SecurityHistoryResponse>("security_history.php", playerName, sessionKey, new { TargetId = targetId });

        public static Task<SecurityResultDetailResponse> GetSecurityResultDetailAsync(string playerName, string sessionKey, int resultId) =>
            SessionAsync<SecurityResultDetailResponse>("security_result.php", playerName, sessionKey, new { ResultId = resultId });

        public static Task<EvidenceListResponse> GetEvidenceImagesAsync(string playerName, string sessionKey, string kind) =>
            SessionAsync<EvidenceListResponse>("evidence_images.php", playerName, sessionKey, new { Kind = kind });

        public static Task<EvidenceListResponse> ListEvidenceAsync(string playerName, string sessionKey, string kind) =>
            SessionAsync<EvidenceListResponse>("list_evidence.php", playerName, sessionKey, new { Kind = kind });

        public static Task<NameURLChangesResponse> GetNameURLChangesAsync(string playerName, string sessionKey, string search) =>
            SessionAsync<NameURLChangesResponse>("name_url_changes.php", playerName, sessionKey, new { Search = search });

        public static Task<ScriptLogChannelMessageResponse> GetScriptLogChannelMessageAsync(string playerName, string sessionKey) =>
            SessionAsync<ScriptLogChannelMessageResponse>("script_log_channel_message.php", playerName, sessionKey);
    }

    public class BasicResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public class CountResponse : BasicResponse
    {
        public int Count { get; set; }
    }

    public class VersionResponse : BasicResponse
    {
        public string LatestVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public string ExpectedHash { get; set; }
        public bool UpdateRequired { get; set; }
        public bool Required { get; set; }
        public bool ForceUpdate { get; set; }
        public string DownloadUrl { get; set; }
        public string Changelog { get; set; }
    }

    public class PlayerSearchItem
    {
        public int Id { get; set; }
        public string PlayerName { get; set; }
        public int Level { get; set; }
    }

    public class PlayersResponse : BasicResponse
    {
        public List<PlayerSearchItem> Players { get; set; } = new List<PlayerSearchItem>();
    }

    public class PlayerSearchResponse : BasicResponse
    {
        public int Id { get; set; }
        public string PlayerName { get; set; }
    }

    public class PlayerDetailResponse : BasicResponse
    {
        public int Id { get; set; }
        public string PlayerName { get; set; }
        public int Level { get; set; }
        public int Connected { get; set; }
        public int Launcher { get; set; }
        public string LastHeartbeat { get; set; }
        public int Banned { get; set; }
        public string BanReason { get; set; }
        public int Power { get; set; }
        public int Helper { get; set; }
        public string TeamName { get; set; }
        public string RankName { get; set; }
        public int Premium { get; set; }
        public string DiscordID { get; set; }
        public string Email { get; set; }
        public string LauncherVersion { get; set; }
        public string ComputerId { get; set; }
        public string OsName { get; set; }
        public string MachineName { get; set; }
        public string WindowsUser { get; set; }
        public string DotnetVersion { get; set; }
        public string SessionIp { get; set; }
        public string Gpci { get; set; }
        public string HardwareID { get; set; }
        public string Ip { get; set; }
        public string LastOnline { get; set; }
    }

    public class RecentSearchItem
    {
        public string TargetName { get; set; }
        public string AdminName { get; set; }
        public string CreatedAt { get; set; }
    }

    public class RecentSearchesResponse : BasicResponse
    {
        public List<RecentSearchItem> Searches { get; set; } = new List<RecentSearchItem>();
    }

    public class BannedPlayerItem
    {
        public int Id { get; set; }
        public string PlayerName { get; set; }
        public string BanReason { get; set; }
        public string WhoBannedMe { get; set; }
        public string WhenBanned { get; set; }
        public string Ip { get; set; }
        public string LastOnline { get; set; }
    }

    public class BannedPlayersResponse : BasicResponse
    {
        public List<BannedPlayerItem> Players { get; set; } = new List<BannedPlayerItem>();
    }

    public class RecentUnbanItem
    {
        public string TargetName { get; set; }
        public string AdminName { get; set; }
        public string CreatedAt { get; set; }
        public string Details { get; set; }
    }

    public class RecentUnbansResponse : BasicResponse
    {
        public List<RecentUnbanItem> Items { get; set; } = new List<RecentUnbanItem>();
    }

    public class FlagItem
    {
        public int Id { get; set; }
        public int TargetId { get; set; }
        public string TargetName { get; set; }
        public bool ForceLauncher { get; set; }
        public string Reason { get; set; }
        public string AdminName { get; set; }
        public string CreatedAt { get; set; }
    }

    public class FlaggedPlayersResponse : BasicResponse
    {
        public List<FlagItem> Flags { get; set; } = new List<FlagItem>();
    }

    public class RiskItem
    {
        public int ResultId { get; set; }
        public string PlayerName { get; set; }
        public string Risk { get; set; }
        public string CheckType { get; set; }
        public string AdminName { get; set; }
        public string CompletedAt { get; set; }
        public string Summary { get; set; }
    }

    public class RiskNotificationsResponse : BasicResponse
    {
        public List<RiskItem> Risks { get; set; } = new List<RiskItem>();
    }

    public class AdminOverviewResponse : BasicResponse
    {
        public int TotalPlayers { get; set; }
        public int OnlinePlayers { get; set; }
        public int BannedPlayers { get; set; }
        public int FlaggedPlayers { get; set; }
        public int ModuleChecks { get; set; }
        public int ProcessChecks { get; set; }
        public int Screenshots { get; set; }
        public int Admins { get; set; }
        public int Helpers { get; set; }
        public int CriticalRisks { get; set; }
        public int HighRisks { get; set; }
    }

    public class AdminLogItem
    {
        public string Action { get; set; }
        public string AdminName { get; set; }
        public string TargetName { get; set; }
        public string Details { get; set; }
        public string CreatedAt { get; set; }
    }

    public class AdminLogsResponse : BasicResponse
    {
        public List<AdminLogItem> Logs { get; set; } = new List<AdminLogItem>();
    }

    public class ReferenceFileItem
    {
        public int Id { get; set; }
        public string ReferenceName { get; set; }
        public string FileName { get; set; }
        public string Sha256 { get; set; }
        public long FileSize { get; set; }
        public string UploadedBy { get; set; }
        public string CreatedAt { get; set; }
        public string Notes { get; set; }
    }

    public class ReferenceFilesResponse : BasicResponse
    {
        public List<ReferenceFileItem> Files { get; set; } = new List<ReferenceFileItem>();
    }

    public class ReferenceHashesResponse : BasicResponse
    {
        public List<ReferenceFileItem> References { get; set; } = new List<ReferenceFileItem>();
    }

    public class SecurityCheckResponse : BasicResponse
    {
        public bool HasRequest { get; set; }
        public int RequestId { get; set; }
        public string TargetName { get; set; }
        public string CheckType { get; set; }
    }

    public class SecurityHistoryItem
    {
        public int Id { get; set; }
        public string Risk { get; set; }
        public string CheckType { get; set; }
        public string AdminName { get; set; }
        public string CompletedAt { get; set; }
    }

    public class ScreenshotHistoryItem
    {
        public string Destination { get; set; }
        public string CaptureType { get; set; }
        public string OpenUrl { get; set; }
        public string AdminName { get; set; }
        public string CompletedAt { get; set; }
    }

    public class SecurityHistoryResponse : BasicResponse
    {
        public List<ScreenshotHistoryItem> Screenshots { get; set; } = new List<ScreenshotHistoryItem>();
        public List<SecurityHistoryItem> Modules { get; set; } = new List<SecurityHistoryItem>();
        public List<SecurityHistoryItem> Processes { get; set; } = new List<SecurityHistoryItem>();
        public List<SecurityHistoryItem> GtaFolder { get; set; } = new List<SecurityHistoryItem>();
        public List<SecurityHistoryItem> Compare { get; set; } = new List<SecurityHistoryItem>();
    }

    public class SecurityResultDetailResponse : BasicResponse
    {
        public string PlayerName { get; set; }
        public string CheckType { get; set; }
        public string Risk { get; set; }
        public string ResultText { get; set; }
    }

    public class EvidenceItem
    {
        public int Id { get; set; }
        public string PlayerName { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public string ImageUrl { get; set; }
        public string CreatedAt { get; set; }
    }

    public class EvidenceListResponse : BasicResponse
    {
        public List<EvidenceItem> Items { get; set; } = new List<EvidenceItem>();
    }

    public class PlayerChangeItem
    {
        public string Player { get; set; }
        public string Type { get; set; }
        public string Old { get; set; }
        public string New { get; set; }
        public string Time { get; set; }
    }

    public class NameURLChangesResponse : BasicResponse
    {
        public List<PlayerChangeItem> Changes { get; set; } = new List<PlayerChangeItem>();
    }

    public class ScriptLogChannelMessageResponse : BasicResponse
    {
    }

    /// <summary>
    /// One file row read from a player's GTA folder scan report.
    /// </summary>
    public class PlayerFileCandidate
    {
        public string FileName { get; set; }
        public string Sha256 { get; set; }
        public string Risk { get; set; }
        public string Path { get; set; }
    }
}
