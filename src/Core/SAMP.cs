/*
 * Finds the GTA San Andreas folder the launcher uses, keeps the player name in the SA-MP registry
 * key, and starts the SA-MP client. The folder comes first from a text file in the launcher's
 * roaming AppData folder, written by SetLauncherGamePath after it checks that gta_sa.exe and
 * samp.exe exist. Otherwise it comes from the directory of the gta_sa_exe registry value. Paths
 * pass through NormalizeDirectoryPath, so they are compared and stored as full paths without
 * trailing separators. Most methods catch exceptions and return null, false, "none", "Player",
 * "Unknown" or "UNKNOWN" instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SAMPLauncher.Core
{
    /// <summary>
    /// Carries authentication fields on top of BasicResponse; nothing in this file reads or sets
    /// them.
    /// </summary>
    public class AuthResponse : BasicResponse
    {
        public string SessionKey { get; set; }
        public string PlayerName { get; set; }
        public int Power { get; set; }
        public string HeartbeatSecret { get; set; }
        public string HeartbeatChallenge { get; set; }
        public string Challenge { get; set; }
        public bool ReloginRequired { get; set; }
        public string Reason { get; set; }
    }

    public static class SAMP
    {
        /// <summary>
        /// Opened under the current user's hive by GetRegistryGamePath, GetPlayerName and
        /// SetPlayerName.
        /// </summary>
        private const string SAMP_REGISTRY_KEY = @"Software\SAMP";
        private const string LauncherSettingsFolderName = "elvoro-launcher";
        private const string SelectedGamePathFileName = "selected_gta_path.txt";

        /// <summary>
        /// Rebuilt on each access from the roaming AppData folder.
        /// </summary>
        private static string LauncherSettingsDirectory
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    LauncherSettingsFolderName);
            }
        }

        private static string SelectedGamePathFile
        {
            get { return Path.Combine(LauncherSettingsDirectory, SelectedGamePathFileName); }
        }

        /// <summary>
        /// Lies inside the same settings folder that holds the selected-path file.
        /// </summary>
        public static string GetDefaultLauncherGamePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                LauncherSettingsFolderName,
                "gtasa");
        }

        /// <summary>
        /// Both sides are normalized and compared case-insensitively, so a trailing separator or
        /// different letter case still matches. With no game path, current is empty and the result
        /// is false.
        /// </summary>
        public static bool IsUsingLauncherBaseGta()
        {
            try
            {
                string current = NormalizeDirectoryPath(GetGamePath());
                string defaultPath = NormalizeDirectoryPath(GetDefaultLauncherGamePath());

                return !string.IsNullOrWhiteSpace(current) &&
                       !string.IsNullOrWhiteSpace(defaultPath) &&
                       string.Equals(current, defaultPath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A launcher-selected folder wins over the registry, and null is returned when neither
        /// exists.
        /// </summary>
        public static string GetGamePath()
        {
            try
            {
                string selectedPath = GetLauncherSelectedGamePath();
                if (!string.IsNullOrWhiteSpace(selectedPath))
                {
                    return selectedPath;
                }

                return GetRegistryGamePath();
            }
            catch
            {
                return null;
            }
        }

        public static string GetLauncherSelectedGamePath()
        {
            try
            {
                if (!File.Exists(SelectedGamePathFile))
                {
                    return null;
                }

                // Whitespace and then surrounding quotes are removed. The folder's existence is
                // not checked again on read, so a deleted folder is still returned.
                string path = File.ReadAllText(SelectedGamePathFile).Trim();
                path = path.Trim('"');

                if (string.IsNullOrWhiteSpace(path))
                {
                    return null;
                }

                return NormalizeDirectoryPath(path);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the same precedence as GetGamePath and reports which source supplied the folder.
        /// </summary>
        public static string GetGamePathSource()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(GetLauncherSelectedGamePath()))
                {
                    return "launcher";
                }

                if (!string.IsNullOrWhiteSpace(GetRegistryGamePath()))
                {
                    return "samp_registry";
                }
            }
            catch
            {
            }

            return "none";
        }

        /// <summary>
        /// Returns success, a user-facing message and the normalized path. Checks run in order, so
        /// the first failure found is the one reported.
        /// </summary>
        public static (bool, string, string) SetLauncherGamePath(string path)
        {
            try
            {
                string normalized = NormalizeDirectoryPath(path);

                if (string.IsNullOrWhiteSpace(normalized))
                {
                    return (false, "Please select your GTA San Andreas folder.", "");
                }

                if (!Directory.Exists(normalized))
                {
                    return (false, "Selected GTA folder does not exist.", normalized);
                }

                string gtaExe = Path.Combine(normalized, "gta_sa.exe");
                string sampExe = Path.Combine(normalized, "samp.exe");

                if (!File.Exists(gtaExe))
                {
                    return (false, "Selected folder is missing gta_sa.exe.", normalized);
                }

                if (!File.Exists(sampExe))
                {
                    return (false, "Selected folder is missing samp.exe. Please install SA-MP into this GTA folder first.", normalized);
                }

                // The settings folder may not exist yet, and the file holds only the normalized
                // path.
                Directory.CreateDirectory(LauncherSettingsDirectory);
                File.WriteAllText(SelectedGamePathFile, normalized);
                return (true, "GTA folder saved. EM Launcher will use this folder when launching the game.", normalized);
            }
            catch (Exception ex)
            {
                // Unlike the other failures, this one returns the raw input, or empty when it was
                // null.
                return (false, "Unable to save GTA folder: " + ex.Message, path ?? "");
            }
        }

        /// <summary>
        /// Once the file is gone, GetGamePath falls back to the registry.
        /// </summary>
        public static void ClearLauncherGamePath()
        {
            try
            {
                if (File.Exists(SelectedGamePathFile))
                {
                    File.Delete(SelectedGamePathFile);
                }
            }
            catch
            {
            }
        }

        private static string GetRegistryGamePath()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SAMP_REGISTRY_KEY))
                {
                    if (key == null) return null;
                    // The value holds the full path of gta_sa.exe, so its directory is taken. A
                    // value that is not a string gives null.
                    string gtaPath = key.GetValue("gta_sa_exe") as string;
                    return gtaPath != null ? NormalizeDirectoryPath(Path.GetDirectoryName(gtaPath) ?? "") : null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Trims, strips quotes and resolves relative parts through Path.GetFullPath. If that
        /// throws, the trimmed text is kept. Trailing separators are removed, so "C:\Games\GTA\"
        /// becomes "C:\Games\GTA".
        /// </summary>
        private static string NormalizeDirectoryPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "";
            }

            string normalized = path.Trim().Trim('"');

            try
            {
                normalized = Path.GetFullPath(normalized);
            }
            catch
            {
            }

            return normalized.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        public static string GetPlayerName()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SAMP_REGISTRY_KEY))
                {
                    // A missing key or a value that is not a string gives "Player".
                    return key?.GetValue("PlayerName") as string ?? "Player";
                }
            }
            catch { return "Player"; }
        }

        public static void SetPlayerName(string name)
        {
            try
            {
                // CreateSubKey makes the key if it is missing. Errors are ignored, so the name may
                // silently go unsaved.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SAMP_REGISTRY_KEY))
                {
                    key?.SetValue("PlayerName", name);
                }
            }
            catch { }
        }

        /// <summary>
        /// Checks both executables at the resolved folder on each call, since a stored path may
        /// have gone stale.
        /// </summary>
        public static bool IsInstalled()
        {
            string gamePath = GetGamePath();
            if (gamePath == null) return false;
            return File.Exists(Path.Combine(gamePath, "samp.exe")) &&
                   File.Exists(Path.Combine(gamePath, "gta_sa.exe"));
        }

        public static bool IsRunning()
        {
            // Any process named gta_sa counts, wherever it was started from.
            return Process.GetProcessesByName("gta_sa").Length > 0;
        }

        /// <summary>
        /// "Unknown" means no folder or an error, and "Not Found" means the folder lacks samp.dll.
        /// </summary>
        public static string GetSAMPVersion()
        {
            try
            {
                string gamePath = GetGamePath();
                if (gamePath == null) return "Unknown";
                string sampDll = Path.Combine(gamePath, "samp.dll");
                if (!File.Exists(sampDll)) return "Not Found";
                return FileVersionInfo.GetVersionInfo(sampDll).FileVersion ?? "Unknown";
            }
            catch { return "Unknown"; }
        }

        public static bool Launch(string serverIP, int serverPort, string nickname, string password = "")
        {
            return LaunchProcess(serverIP, serverPort, nickname, password) != null;
        }

        public static Process LaunchProcess(string serverIP, int serverPort, string nickname, string password = "")
        {
            try
            {
                string gamePath = GetGamePath();
                if (gamePath == null) return null;

                string sampExe = Path.Combine(gamePath, "samp.exe");
                if (!File.Exists(sampExe)) return null;

                // The arguments built here carry only the address, so the nickname is written to
                // the registry before the client starts.
                SetPlayerName(nickname);

                LauncherAsiBridge.PrepareLaunchSession(gamePath);

                string args = $"{serverIP}:{serverPort}";

                // The working directory is the game folder, so the client runs relative to its own
                // install.
                var psi = new ProcessStartInfo
                {
                    FileName = sampExe,
                    Arguments = args,
                    WorkingDirectory = gamePath,
                    UseShellExecute = false
                };

                // The bridge adjusts the start info only after the base fields are filled in.
                LauncherAsiBridge.ApplyToProcessStartInfo(psi, gamePath);
                // Returns null on any failure, and Launch turns that into false.
                return Process.Start(psi);
            }
            catch { return null; }
        }

        /// <summary>
        /// Generates a 32-char ID from the game drive's volume label and root plus the game path.
        /// </summary>
        public static string GetComputerId()
        {
            try
            {
                string gamePath = GetGamePath();
                if (gamePath == null) return "UNKNOWN";

                // For "D:\Games\GTA" the root is "D:\", so the hashed text is the volume label,
                // then "D:\", then the full game path. The hex SHA-256 string has 64 characters,
                // and the first 32 are kept. A different game folder or volume label on the same
                // machine gives a different ID.
                string driveLetter = Path.GetPathRoot(gamePath) ?? "C:\\";
                var drive = new DriveInfo(driveLetter);
                string raw = drive.VolumeLabel + driveLetter;

                using (var sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(raw + gamePath));
                    return BitConverter.ToString(hash).Replace("-", "").Substring(0, 32);
                }
            }
            catch { return "UNKNOWN"; }
        }
    }
}
