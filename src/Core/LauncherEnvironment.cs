using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace SAMPLauncher.Core
{
    /// <summary>
    /// Launcher settings, read from the appSettings of SAMPLauncher.exe.config. Each value can be
    /// set at run time, which is how tests point the launcher at their own server.
    /// </summary>
    public static class LauncherEnvironment
    {
        public static string Mode { get; set; } = Setting("Mode", "local");
        public static string ApiBaseUrl { get; set; } = Setting("ApiBaseUrl", "http://127.0.0.1:8090/api/");
        public static string WebBaseUrl { get; set; } = Setting("WebBaseUrl", "http://127.0.0.1:8090/");
        public static string GameServerHost { get; set; } = Setting("GameServerHost", "127.0.0.1");
        public static int GameServerPort { get; set; } = int.Parse(Setting("GameServerPort", "7777"));

        public static bool IsLive => string.Equals(Mode, "live", StringComparison.OrdinalIgnoreCase);

        public static string ApiUrl(string path) => ApiBaseUrl.TrimEnd('/') + "/" + (path ?? "").TrimStart('/');

        private static string Setting(string key, string fallback)
        {
            string value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }
    }

    public static class LauncherVersion
    {
        public const string Current = "1.4.0";
    }

    public static class LauncherSecurity
    {
        /// <summary>
        /// An asset may only come from the API or web host the launcher is set to, over https in
        /// live mode and over http or https otherwise.
        /// </summary>
        public static bool IsTrustedAssetUrl(string url)
        {
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out Uri uri))
                return false;

            if (uri.Scheme != Uri.UriSchemeHttps && (LauncherEnvironment.IsLive || uri.Scheme != Uri.UriSchemeHttp))
                return false;

            foreach (string trusted in new[] { LauncherEnvironment.ApiBaseUrl, LauncherEnvironment.WebBaseUrl })
            {
                if (Uri.TryCreate(trusted ?? "", UriKind.Absolute, out Uri baseUri) &&
                    string.Equals(baseUri.Host, uri.Host, StringComparison.OrdinalIgnoreCase) &&
                    baseUri.Port == uri.Port)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Writes the bytes to a temporary file beside the target and lets the validator check it;
        /// only an accepted file replaces the target, so a refused download leaves the old file.
        /// </summary>
        public static void WriteBytesAtomically(string target, byte[] bytes, Func<string, bool> validator)
        {
            string temp = target + ".download";
            File.WriteAllBytes(temp, bytes);

            if (validator != null && !validator(temp))
            {
                File.Delete(temp);
                throw new InvalidDataException("Downloaded file failed verification: " + Path.GetFileName(target));
            }

            if (File.Exists(target))
                File.Delete(target);

            File.Move(temp, target);
        }
    }

    /// <summary>
    /// Hands the game's loader plugin what it needs from this launch through the process
    /// environment.
    /// </summary>
    public static class LauncherAsiBridge
    {
        private static string _launchSession = "";

        public static void PrepareLaunchSession(string gamePath)
        {
            _launchSession = Guid.NewGuid().ToString("N");
        }

        public static void ApplyToProcessStartInfo(ProcessStartInfo psi, string gamePath)
        {
            psi.EnvironmentVariables["ELVORO_LAUNCH_SESSION"] = _launchSession;
            psi.EnvironmentVariables["ELVORO_GAME_PATH"] = gamePath;
            psi.EnvironmentVariables["ELVORO_RUNTIME_MAP"] = CustomVehicleAssets.GetRuntimeMapPath();
            psi.EnvironmentVariables["ELVORO_API_BASE"] = LauncherEnvironment.ApiBaseUrl;
        }
    }

    public static class ScanFeatures
    {
        public static string Sha256File(string path)
        {
            using var sha = SHA256.Create();
            using var stream = File.OpenRead(path);
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
