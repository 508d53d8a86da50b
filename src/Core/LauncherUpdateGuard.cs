/*
 * Decides from the server's version response whether the launcher may continue, and enforces that
 * decision at startup. CheckAsync asks ServerAuth for version data and turns exceptions or
 * unsuccessful replies into an allowed result flagged CheckFailed. It blocks when the server sends
 * a hash that differs from the launcher's own hash, and otherwise compares the current, minimum
 * and latest versions to set Allowed and UpdateAvailable. EnforceBeforeStartupAsync lets startup
 * go on unless a completed check said no. In that case it shows the details and opens the download
 * link through OpenDownloadUrl.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SAMPLauncher.Core
{
    /// <summary>
    /// Defaults describe an allowed launcher already at the current version, so the failure results
    /// in CheckAsync, which set only a few fields, still carry sensible version values.
    /// </summary>
    public class LauncherUpdateDecision
    {
        public bool Allowed { get; set; } = true;
        /// <summary>
        /// Only true when the server could not be asked or did not report success;
        /// EnforceBeforeStartupAsync treats such a result as permission to start.
        /// </summary>
        public bool CheckFailed { get; set; }
        public bool UpdateAvailable { get; set; }
        public bool ForceUpdate { get; set; }
        public string Message { get; set; } = "";
        public string LatestVersion { get; set; } = LauncherVersion.Current;
        public string MinimumRequired { get; set; } = LauncherVersion.Current;
        public string DownloadUrl { get; set; } = "";
        public string Changelog { get; set; } = "";
    }

    public static class LauncherUpdateGuard
    {
        public static async Task<LauncherUpdateDecision> CheckAsync()
        {
            VersionResponse result;

            try
            {
                result = await ServerAuth.CheckVersionAsync();
            }
            catch (Exception ex)
            {
                return new LauncherUpdateDecision
                {
                    Allowed = true,
                    CheckFailed = true,
                    Message = "Unable to check launcher updates: " + ex.Message
                };
            }

            // A null or unsuccessful reply is handled like an exception: allowed, flagged as
            // failed, and the server's message is kept when it has one.
            if (result == null || !result.Success)
            {
                return new LauncherUpdateDecision
                {
                    Allowed = true,
                    CheckFailed = true,
                    Message = result?.Message ?? "Unable to check launcher updates."
                };
            }

            string currentVersion = Normalize(LauncherVersion.Current);
            string latestVersion = Normalize(result.LatestVersion);

            // Both hashes are trimmed and lowercased, and the check runs only when the server sent
            // a nonblank expected hash. A null local hash becomes empty and so mismatches any
            // nonblank expected hash.
            string expectedHash = (result.ExpectedHash ?? "").Trim().ToLowerInvariant();
            string actualHash = (ServerAuth.GetLauncherHash() ?? "").Trim().ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(expectedHash) &&
                !string.Equals(expectedHash, actualHash, StringComparison.OrdinalIgnoreCase))
            {
                // A hash mismatch blocks before any version comparison, with ForceUpdate set and
                // UpdateAvailable cleared.
                return new LauncherUpdateDecision
                {
                    Allowed = false,
                    CheckFailed = false,
                    UpdateAvailable = false,
                    ForceUpdate = true,
                    Message = "Launcher integrity verification failed. Please update or reinstall EM Launcher before logging in or launching the game.",
                    LatestVersion = result.LatestVersion,
                    MinimumRequired = result.MinimumRequiredVersion,
                    DownloadUrl = result.DownloadUrl,
                    Changelog = result.Changelog
                };
            }

            string minimumRequired = Normalize(result.MinimumRequiredVersion);

            // Example: current 1.2.0 with minimum 1.3.0 is required whatever the flags say.
            // Current 1.2.0 with latest 1.4.0 and minimum 1.0.0 is required only if a server flag
            // is set, and is otherwise just an available update. Flags have no effect once current
            // is at or above latest.
            bool belowMinimum = CompareVersions(currentVersion, minimumRequired) < 0;
            bool latestIsNewer = CompareVersions(currentVersion, latestVersion) < 0;
            bool requiredUpdate = belowMinimum ||
                                  ((result.UpdateRequired || result.Required || result.ForceUpdate) && latestIsNewer);

            // A fallback message is picked only when the server sent none, checking the required
            // case first.
            string message = result.Message;
            if (string.IsNullOrWhiteSpace(message))
            {
                message = requiredUpdate
                    ? "A launcher update is required before you can continue."
                    : latestIsNewer
                        ? "A launcher update is available."
                        : "Launcher is up to date.";
            }

            // UpdateAvailable excludes the required case, while ForceUpdate is copied from the
            // server unchanged.
            return new LauncherUpdateDecision
            {
                Allowed = !requiredUpdate,
                CheckFailed = false,
                UpdateAvailable = !requiredUpdate && latestIsNewer,
                ForceUpdate = result.ForceUpdate,
                Message = message,
                LatestVersion = result.LatestVersion,
                MinimumRequired = result.MinimumRequiredVersion,
                DownloadUrl = result.DownloadUrl,
                Changelog = result.Changelog
            };
        }

        public static async Task<bool> EnforceBeforeStartupAsync()
        {
            LauncherUpdateDecision decision = await CheckAsync();

            // The caller gets true to continue and false to stop startup.
            if (decision.CheckFailed || decision.Allowed)
            {
                return true;
            }

            // Blank server fields are left out, but the current version is always listed.
            string text = decision.Message;
            text += "\n\nCurrent version: " + LauncherVersion.Current;

            if (!string.IsNullOrWhiteSpace(decision.MinimumRequired))
            {
                text += "\nMinimum required: " + decision.MinimumRequired;
            }

            if (!string.IsNullOrWhiteSpace(decision.LatestVersion))
            {
                text += "\nLatest version: " + decision.LatestVersion;
            }

            if (!string.IsNullOrWhiteSpace(decision.Changelog))
            {
                text += "\n\nChangelog:\n" + decision.Changelog;
            }

            MessageBox.Show(
                text,
                "Update Required",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            // Runs after the modal box is closed.
            OpenDownloadUrl(decision.DownloadUrl);
            return false;
        }

        public static void OpenDownloadUrl(string downloadUrl)
        {
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                return;
            }

            Uri uri;
            // Only absolute http or https addresses are opened, and anything else is dropped
            // without notice.
            if (!Uri.TryCreate(downloadUrl.Trim(), UriKind.Absolute, out uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                return;
            }

            try
            {
                // UseShellExecute hands the address to the system's default handler.
                Process.Start(new ProcessStartInfo
                {
                    FileName = uri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch
            {
                // Ignore browser launch errors. The text is already shown.
            }
        }

        /// <summary>
        /// Blank input becomes "0.0.0", and one leading "v" or "V" is removed, so " v1.2.3 "
        /// becomes "1.2.3".
        /// </summary>
        private static string Normalize(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return "0.0.0";
            }

            version = version.Trim();
            if (version.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                version = version.Substring(1);
            }

            return version;
        }

        /// <summary>
        /// When both strings parse as System.Version, the numeric parts are compared, so "1.10.0"
        /// is newer than "1.9.0". A value such as "1.2.3-beta" fails to parse, and the ordinal
        /// case-insensitive text comparison is used, where "1.10" sorts before "1.9".
        /// </summary>
        private static int CompareVersions(string left, string right)
        {
            left = Normalize(left);
            right = Normalize(right);

            Version leftVersion;
            Version rightVersion;

            if (Version.TryParse(left, out leftVersion) && Version.TryParse(right, out rightVersion))
            {
                return leftVersion.CompareTo(rightVersion);
            }

            return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }
}
