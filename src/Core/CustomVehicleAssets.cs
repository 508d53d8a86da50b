/*
 * Keeps a set of downloaded vehicle model files and a companion ASI plugin in the game folder in
 * step with a server manifest, and reports their local state. The state lives only on disk: an
 * active or ".disabled" model folder under "modloader", an ASI file that may carry a ".disabled"
 * suffix, a one-line setting file, and a logs folder; the only in-memory state is one shared
 * HttpClient. SetEnabled toggles the state by renaming the folder and the ASI file, then saves the
 * setting. DownloadOrUpdateAsync enables the mod, fetches the manifest, downloads stale files,
 * copies bundled client files, refreshes the runtime map and then restores a disabled state if
 * needed. The enable and successful sync paths end by rereading disk through GetStatus, and sync
 * and status passes first move root debug files into the logs folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SAMPLauncher.Core
{
    /// <summary>
    /// Static holder with no fields besides constants and the shared HttpClient, so every call
    /// derives its answer from the file system at that moment.
    /// </summary>
    public static class CustomVehicleAssets
    {
        /// <summary>
        /// Both spellings are probed in this order; index 0 is the default path in GetAsiPath and
        /// FindInstalledAsiPath. On a case-insensitive file system both entries resolve to the same
        /// file.
        /// </summary>
        private static readonly string[] AsiFileNames = new[] { "elvoro.asi", "ELVORO.asi" };

        /// <summary>
        /// All four must exist in the config folder for ConfigInstalled to be true, and only these
        /// four are copied from the bundled config folder.
        /// </summary>
        private static readonly string[] LanmerioConfigFiles = new[] { "handling.cfg", "vehicles.ide", "carmods.dat", "veh_mods.ide" };
        private const string FolderName = "vehicles";
        /// <summary>
        /// Renaming the active folder to this name turns the models off without deleting them;
        /// SetEnabled(true) renames it back.
        /// </summary>
        private const string DisabledFolderName = "vehicles.disabled";
        /// <summary>
        /// Still recognised by GetStatus and SetEnabled, and stripped as a path prefix by
        /// NormalizeRelativePath, so files listed under this folder land in the current install
        /// folder.
        /// </summary>
        private const string LegacyFolderName = "ELVORO_CustomVehicles";
        private const string LegacyDisabledFolderName = "ELVORO_CustomVehicles.disabled";
        /// <summary>
        /// Holds "1" or "0" as written by SaveEnabledSetting; LoadEnabledSetting also accepts
        /// "true" and "enabled".
        /// </summary>
        private const string SettingsFileName = "custom_vehicles_enabled.txt";
        /// <summary>
        /// The raw manifest text is saved under this name both at the game root and inside the
        /// install folder.
        /// </summary>
        private const string ManifestFileName = "elvoro_custom_models.json";
        private const string RuntimeMapFileName = "ELVOROVehicleRuntimeMap.json";
        private const string LanmerioConfigFolderName = "lanmerio";
        private const string LogsFolderName = "elvoro_logs";
        /// <summary>
        /// The leading space lets callers append it to a message directly, and
        /// RefreshRuntimeMapAsync detects success by exact equality with this constant, so changing
        /// it changes both.
        /// </summary>
        private const string RuntimeMapUpdatedStatus = " Runtime map updated.";
        /// <summary>
        /// One client for the manifest, every asset file and the runtime map; a request longer than
        /// 45 seconds throws, which the callers turn into a failure status or a "NOT updated"
        /// suffix.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };

        /// <summary>
        /// Fixed file names that CleanupRootArtifacts moves from the game root into the archive
        /// folder; the numbered step, report and events files are matched by wildcard patterns
        /// instead.
        /// </summary>
        private static readonly string[] RootDebugArtifacts = new[]
        {
            "ELVOROVehicleRuntimeMap.raw.json",
            "ELVOROVehicleRuntimeMap.api.raw.json",
            "ELVOROVehicleRuntimeMap.debug.txt",
            "ELVOROVehicleRuntimeMap.download.debug.txt",
            "ELVOROVehicleRuntimeMap.source.url.txt",
            "ELVOROVehicleLoader.ini.step12l.backup",
            "ELVOROVehicleLoader.log",
            "ELVOROVehicleLoader.production_report.txt",
            "ELVOROVehicleLoader.production_events.txt"
        };

        /// <summary>
        /// Returns "" for a blank path; otherwise it creates the logs folder as a side effect, so
        /// every log write that builds its path through here also makes sure the folder exists.
        /// </summary>
        private static string GetLogsPath(string gamePath)
        {
            if (string.IsNullOrWhiteSpace(gamePath)) return "";

            string path = Path.Combine(gamePath, LogsFolderName);
            Directory.CreateDirectory(path);

            return path;
        }

        /// <summary>
        /// An empty game path gives an empty file path, which the writers below treat as "skip".
        /// </summary>
        private static string GetLogFilePath(string gamePath, string fileName)
        {
            string logs = GetLogsPath(gamePath);
            return string.IsNullOrWhiteSpace(logs) ? "" : Path.Combine(logs, fileName);
        }

        /// <summary>
        /// Replaces the whole file each time and writes null contents as an empty file; any error
        /// is swallowed so a log write never breaks the caller.
        /// </summary>
        private static void WriteElvoroLogFile(string gamePath, string fileName, string contents)
        {
            try
            {
                string path = GetLogFilePath(gamePath, fileName);
                if (string.IsNullOrWhiteSpace(path)) return;

                File.WriteAllText(path, contents ?? "");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends one line with a local timestamp in the form "[yyyy-MM-dd HH:mm:ss] message" to
        /// launcher.log; errors are ignored.
        /// </summary>
        private static void AppendElvoroLauncherLog(string gamePath, string message)
        {
            try
            {
                string path = GetLogFilePath(gamePath, "launcher.log");
                if (string.IsNullOrWhiteSpace(path)) return;

                File.AppendAllText(
                    path,
                    "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + message + Environment.NewLine
                );
            }
            catch
            {
            }
        }

        /// <summary>
        /// Moves loader debug and report files from the game root into
        /// elvoro_logs\cleanup_archive_runtime, replacing older archived copies of the same name.
        /// GetStatus, DownloadOrUpdateAsync, RefreshRuntimeMapAsync and TryDownloadRuntimeMapAsync
        /// call it, so these files are swept away on every status read and sync. A failure on one
        /// file does not stop the others, and any outer failure is swallowed.
        /// </summary>
        public static void CleanupRootArtifacts(string gamePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(gamePath) || !Directory.Exists(gamePath))
                    return;

                string archive = Path.Combine(
                    GetLogsPath(gamePath),
                    "cleanup_archive_runtime"
                );

                // Local helper sharing gamePath and archive; the existing archived file is deleted
                // first because File.Move without an overwrite flag throws when the destination
                // exists.
                void MoveIfExists(string fileName)
                {
                    try
                    {
                        string source = Path.Combine(gamePath, fileName);
                        if (!File.Exists(source))
                            return;

                        string target = Path.Combine(archive, fileName);

                        if (File.Exists(target))
                            File.Delete(target);

                        File.Move(source, target);
                    }
                    catch
                    {
                    }
                }

                // The archive folder must exist before any move, since File.Move does not create
                // the destination folder.
                Directory.CreateDirectory(archive);

                foreach (string fileName in RootDebugArtifacts)
                    MoveIfExists(fileName);

                // A name can match more than one pattern (such as a "step...report" file); each
                // pattern is a fresh enumeration and MoveIfExists returns when the source is
                // already gone, so a second match is harmless.
                foreach (string filePath in Directory.EnumerateFiles(
                    gamePath,
                    "ELVOROVehicleLoader.step*.txt"
                ))
                    MoveIfExists(Path.GetFileName(filePath));

                foreach (string filePath in Directory.EnumerateFiles(
                    gamePath,
                    "ELVOROVehicleLoader.*report*.txt"
                ))
                    MoveIfExists(Path.GetFileName(filePath));

                foreach (string filePath in Directory.EnumerateFiles(
                    gamePath,
                    "ELVOROVehicleLoader.*events*.txt"
                ))
                    MoveIfExists(Path.GetFileName(filePath));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns "" when no game path is known, so callers must test for empty; the folder itself
        /// is not created here.
        /// </summary>
        public static string GetInstallPath()
        {
            string gamePath = SAMP.GetGamePath() ?? "";
            return string.IsNullOrWhiteSpace(gamePath)
                ? ""
                : Path.Combine(gamePath, "modloader", FolderName);
        }

        /// <summary>
        /// Same rule as GetInstallPath, for the ".disabled" model folder name.
        /// </summary>
        public static string GetDisabledPath()
        {
            string gamePath = SAMP.GetGamePath() ?? "";
            return string.IsNullOrWhiteSpace(gamePath)
                ? ""
                : Path.Combine(gamePath, "modloader", DisabledFolderName);
        }

        /// <summary>
        /// Always points at the first ASI name whether or not that file exists; GetStatus reports
        /// the file actually present through FindInstalledAsiPath.
        /// </summary>
        public static string GetAsiPath()
        {
            string gamePath = SAMP.GetGamePath() ?? "";
            return string.IsNullOrWhiteSpace(gamePath)
                ? ""
                : Path.Combine(gamePath, AsiFileNames[0]);
        }

        /// <summary>
        /// Folder that receives the four bundled config files from TryInstallClientFiles.
        /// </summary>
        public static string GetLanmerioConfigPath()
        {
            string gamePath = SAMP.GetGamePath() ?? "";
            return string.IsNullOrWhiteSpace(gamePath)
                ? ""
                : Path.Combine(gamePath, LanmerioConfigFolderName);
        }

        /// <summary>
        /// Root copy of the runtime map; TryDownloadRuntimeMapAsync also writes a second copy
        /// inside the install folder.
        /// </summary>
        public static string GetRuntimeMapPath()
        {
            string gamePath = SAMP.GetGamePath() ?? "";
            return string.IsNullOrWhiteSpace(gamePath)
                ? ""
                : Path.Combine(gamePath, RuntimeMapFileName);
        }

        /// <summary>
        /// Runs the full GetStatus, including the file enumeration and the root cleanup moves.
        /// </summary>
        public static CustomVehicleLocalStatus GetQuickLocalStatus()
        {
            return GetStatus();
        }

        /// <summary>
        /// Does all of its work synchronously on the calling thread and returns an already
        /// completed task.
        /// </summary>
        public static Task<CustomVehicleLocalStatus> ReportStatusAsync()
        {
            return Task.FromResult(GetStatus());
        }

        public static CustomVehicleLocalStatus ApplyEnabledState(bool enabled)
        {
            return SetEnabled(enabled);
        }

        /// <summary>
        /// A sync keeps the user's enabled choice because preserveEnabledState is true; a disabled
        /// mod is updated and then disabled again.
        /// </summary>
        public static async Task<CustomVehicleLocalStatus> SyncAsync()
        {
            return await DownloadOrUpdateAsync(preserveEnabledState: true);
        }

        /// <summary>
        /// Builds a snapshot of the local install from disk. Enabled needs three things at once:
        /// the saved setting on, an active ASI file, and no ".disabled" ASI file. Installed depends
        /// only on the ASI files, not on the model folder. Example: setting "1", elvoro.asi present
        /// and elvoro.asi.disabled also present gives Installed true, Enabled false and Ready
        /// false.
        /// </summary>
        public static CustomVehicleLocalStatus GetStatus()
        {
            try
            {
                string gamePath = SAMP.GetGamePath() ?? "";
                if (string.IsNullOrWhiteSpace(gamePath))
                {
                    return new CustomVehicleLocalStatus
                    {
                        Success = false,
                        Message = "GTA San Andreas path was not found.",
                        ServerUsesCustomVehicles = true
                    };
                }

                // Side effect of every status read: loader debug files at the game root are moved
                // into the logs archive.
                CleanupRootArtifacts(gamePath);

                string modloaderPath = Path.Combine(gamePath, "modloader");
                string installPath = Path.Combine(modloaderPath, FolderName);
                string disabledPath = Path.Combine(modloaderPath, DisabledFolderName);
                string legacyInstallPath = Path.Combine(modloaderPath, LegacyFolderName);
                string legacyDisabledPath = Path.Combine(modloaderPath, LegacyDisabledFolderName);
                string manifestPath = Path.Combine(gamePath, ManifestFileName);
                string runtimeMapPath = Path.Combine(gamePath, RuntimeMapFileName);

                bool settingEnabled = LoadEnabledSetting(gamePath);
                // The current folder name wins; the legacy name is used only when the current one
                // is absent.
                string foundInstallPath = Directory.Exists(installPath)
                    ? installPath
                    : Directory.Exists(legacyInstallPath) ? legacyInstallPath : "";

                string foundDisabledPath = Directory.Exists(disabledPath)
                    ? disabledPath
                    : Directory.Exists(legacyDisabledPath) ? legacyDisabledPath : "";

                // AsiFilesAllExist returns true as soon as any one of the ASI names exists as a
                // file.
                bool asiInstalledForStatus = AsiFilesAllExist(gamePath);
                bool asiDisabledForStatus = AsiFileDisabledExists(gamePath);
                bool installed = asiInstalledForStatus || asiDisabledForStatus;

                bool enabled = settingEnabled && asiInstalledForStatus && !asiDisabledForStatus;
                // Counts the active folder when there is one, otherwise the disabled folder, so a
                // disabled install still reports its file count and size.
                string probeInstallPath = !string.IsNullOrWhiteSpace(foundInstallPath) ? foundInstallPath : foundDisabledPath;

                int fileCount = 0;
                long totalBytes = 0;

                if (!string.IsNullOrWhiteSpace(probeInstallPath) && Directory.Exists(probeInstallPath))
                {
                    foreach (string file in Directory.EnumerateFiles(
                        probeInstallPath,
                        "*",
                        SearchOption.AllDirectories))
                    {
                        // The count is raised before the length is read, so a file whose length
                        // cannot be read still counts but adds no bytes.
                        try
                        {
                            fileCount++;
                            totalBytes += new FileInfo(file).Length;
                        }
                        catch
                        {
                        }
                    }
                }

                string asiPath = FindInstalledAsiPath(gamePath);
                string lanmerioConfigPath = Path.Combine(gamePath, LanmerioConfigFolderName);
                bool lanmerioInstalled = LanmerioConfigFilesAllExist(lanmerioConfigPath);
                // Ready matches enabled, which already requires an active ASI; missing config
                // files do not make Ready false.
                bool ready = enabled && asiInstalledForStatus;

                // InstallPath and DisabledPath always report the current folder names, even when
                // only a legacy folder was found.
                return new CustomVehicleLocalStatus
                {
                    Success = true,
                    Message = BuildStatusMessage(enabled, installed, fileCount, asiInstalledForStatus, lanmerioInstalled),
                    ServerUsesCustomVehicles = true,
                    Enabled = enabled,
                    Installed = installed,
                    Ready = ready,
                    AsiInstalled = asiInstalledForStatus,
                    ConfigInstalled = lanmerioInstalled,
                    GamePath = gamePath,
                    InstallPath = installPath,
                    DisabledPath = disabledPath,
                    ManifestPath = manifestPath,
                    RuntimeMapPath = runtimeMapPath,
                    AsiPath = asiPath,
                    ConfigPath = lanmerioConfigPath,
                    UsingLauncherBaseGta = SAMP.IsUsingLauncherBaseGta(),
                    FileCount = fileCount,
                    TotalBytes = totalBytes
                };
            }
            catch (Exception ex)
            {
                // Any exception, such as an access error while enumerating, becomes a failure
                // status carrying the exception message.
                return new CustomVehicleLocalStatus
                {
                    Success = false,
                    Message = ex.Message,
                    ServerUsesCustomVehicles = true
                };
            }
        }

        /// <summary>
        /// Renames the model folder, renames the ASI file, copies bundled client files when
        /// enabling, saves the setting, then rereads state through GetStatus. When enabling, the
        /// first source found among the disabled, legacy disabled and legacy active folders is
        /// renamed to the active name; every later check then sees the active folder and skips. If
        /// the active folder already exists, nothing is moved and any disabled copy stays beside
        /// it.
        /// </summary>
        public static CustomVehicleLocalStatus SetEnabled(bool enabled)
        {
            try
            {
                string gamePath = SAMP.GetGamePath() ?? "";
                if (string.IsNullOrWhiteSpace(gamePath))
                {
                    return new CustomVehicleLocalStatus
                    {
                        Success = false,
                        Message = "GTA San Andreas path was not found.",
                        ServerUsesCustomVehicles = true
                    };
                }

                string modloaderPath = Path.Combine(gamePath, "modloader");
                string installPath = Path.Combine(modloaderPath, FolderName);
                string disabledPath = Path.Combine(modloaderPath, DisabledFolderName);
                string legacyInstallPath = Path.Combine(modloaderPath, LegacyFolderName);
                string legacyDisabledPath = Path.Combine(modloaderPath, LegacyDisabledFolderName);

                // Directory.Move needs the parent of the destination to exist, so "modloader" is
                // created first.
                Directory.CreateDirectory(modloaderPath);

                if (enabled)
                {
                    if (!Directory.Exists(installPath) && Directory.Exists(disabledPath))
                        Directory.Move(disabledPath, installPath);

                    if (!Directory.Exists(installPath) && Directory.Exists(legacyDisabledPath))
                        Directory.Move(legacyDisabledPath, installPath);

                    if (!Directory.Exists(installPath) && Directory.Exists(legacyInstallPath))
                        Directory.Move(legacyInstallPath, installPath);
                }
                else
                {
                    // Directory.Move throws when the destination exists, so a stale disabled
                    // folder is deleted before the active one is renamed over it. A legacy active
                    // folder keeps the legacy naming when disabled; a later enable moves it to the
                    // current active name.
                    if (Directory.Exists(installPath))
                    {
                        if (Directory.Exists(disabledPath))
                            Directory.Delete(disabledPath, recursive: true);

                        Directory.Move(installPath, disabledPath);
                    }
                    else if (Directory.Exists(legacyInstallPath))
                    {
                        if (Directory.Exists(legacyDisabledPath))
                            Directory.Delete(legacyDisabledPath, recursive: true);

                        Directory.Move(legacyInstallPath, legacyDisabledPath);
                    }
                }

                // The ASI rename runs even when no model folder was found, so the plugin state
                // follows the requested state on its own.
                SetAsiEnabledState(gamePath, enabled);
                // The bundled copy is installed only after the disabled ASI was renamed back, so
                // no stale ".disabled" copy is left beside the fresh one.
                if (enabled)
                    TryInstallClientFiles(gamePath);
                // The setting is saved last; a failed save is swallowed, and the GetStatus call
                // below then reads whatever the file still holds.
                SaveEnabledSetting(gamePath, enabled);

                // Success and the flags come from the fresh status; only the message is replaced.
                var status = GetStatus();
                status.Message = enabled ? "Custom Vehicles enabled." : "Custom Vehicles disabled.";
                return status;
            }
            catch (Exception ex)
            {
                return new CustomVehicleLocalStatus
                {
                    Success = false,
                    Message = ex.Message,
                    ServerUsesCustomVehicles = true
                };
            }
        }

        /// <summary>
        /// With preserveEnabledState false the mod always ends enabled. With true and the setting
        /// off, the files are synced into the active folder and SetEnabled(false) at the end
        /// renames that folder over the old disabled one. A thrown error at any step, including a
        /// network timeout or a rejected URL, ends in the catch block with a failure status; files
        /// already written stay on disk.
        /// </summary>
        public static async Task<CustomVehicleLocalStatus> DownloadOrUpdateAsync(
            bool preserveEnabledState = false)
        {
            // The fresh active folder that a sync of a disabled mod fills; a failed sync removes it
            // again, so enabling later still moves the disabled models back.
            string? syncFolder = null;
            try
            {
                string gamePath = SAMP.GetGamePath() ?? "";
                if (string.IsNullOrWhiteSpace(gamePath))
                {
                    return new CustomVehicleLocalStatus
                    {
                        Success = false,
                        Message = "GTA San Andreas path was not found.",
                        ServerUsesCustomVehicles = true
                    };
                }

                // Read before SetEnabled(true) runs, because that call saves "1" and would hide
                // the earlier choice.
                bool wasEnabled = LoadEnabledSetting(gamePath);

                CleanupRootArtifacts(gamePath);

                // Enabling first moves a disabled folder back to the active name, so files already
                // on disk pass FileLooksCurrent and are not downloaded again.
                if (!preserveEnabledState || wasEnabled)
                {
                    SetEnabled(true);
                }

                string installPath = GetInstallPath();
                // In this case SetEnabled was skipped, so the old models stay in the disabled
                // folder and the active folder starts empty; every manifest file is then
                // downloaded into it.
                if (preserveEnabledState && !wasEnabled && !Directory.Exists(installPath))
                    syncFolder = installPath;
                Directory.CreateDirectory(installPath);

                string manifestUrl = LauncherEnvironment.ApiUrl("custom_vehicle_assets.php");
                // A network error or timeout throws here and is reported by the catch block with
                // the "download failed" prefix.
                string manifestJson = await Http.GetStringAsync(manifestUrl);
                var manifest = ParseManifest(manifestJson);

                // Null means neither parse in ParseManifest worked; Success false means the server
                // reported failure.
                if (manifest is null || !manifest.Success)
                {
                    if (syncFolder != null)
                        Directory.Delete(syncFolder, recursive: true);
                    // Built directly rather than through GetStatus; Enabled reports the state this
                    // call aimed for, and a SetEnabled(true) already done is not undone.
                    return new CustomVehicleLocalStatus
                    {
                        Success = false,
                        Message = manifest?.Message ?? "Custom vehicle manifest could not be loaded.",
                        ServerUsesCustomVehicles = true,
                        Enabled = !preserveEnabledState || wasEnabled,
                        InstallPath = installPath,
                        GamePath = gamePath
                    };
                }

                // The raw response text is saved, not a re-serialised object, and this happens
                // before any file is downloaded.
                File.WriteAllText(Path.Combine(gamePath, ManifestFileName), manifestJson);
                File.WriteAllText(Path.Combine(installPath, ManifestFileName), manifestJson);

                AppendElvoroLauncherLog(
                    gamePath,
                    "custom vehicle manifest updated files=" + manifest.Files.Count.ToString()
                );

                int downloaded = 0;

                // Per entry: skip empty or unsafe paths, skip files that already match, require a
                // hash in live mode, pick the URL, check it, download, write through a temporary
                // file that is verified with the same size and hash rules.
                foreach (var item in manifest.Files)
                {
                    if (string.IsNullOrWhiteSpace(item.Path))
                        continue;

                    string relative = NormalizeRelativePath(item.Path);
                    if (string.IsNullOrWhiteSpace(relative))
                        continue;

                    string target = Path.Combine(installPath, relative);
                    // Creates subfolders named in the relative path, for example the "wheels"
                    // folder for "wheels\a.dff".
                    Directory.CreateDirectory(Path.GetDirectoryName(target) ?? installPath);

                    // A file that matches the listed size and hash is kept; with neither size nor
                    // hash listed, mere existence counts as current.
                    if (FileLooksCurrent(target, item))
                        continue;

                    // Only live mode demands a hash; the exception stops the whole loop, leaving
                    // earlier downloads in place.
                    if (LauncherEnvironment.IsLive && string.IsNullOrWhiteSpace(item.Sha256))
                        throw new InvalidOperationException("Manifest file is missing SHA256: " + relative);

                    // Without an explicit URL the relative path is sent with forward slashes, so
                    // "wheels\x.txd" becomes the API path "custom_vehicle_assets/wheels/x.txd".
                    string url = string.IsNullOrWhiteSpace(item.Url)
                        ? LauncherEnvironment.ApiUrl("custom_vehicle_assets/" + relative.Replace('\\', '/'))
                        : item.Url;

                    // A false result from LauncherSecurity.IsTrustedAssetUrl aborts the whole sync
                    // through the catch block.
                    if (!LauncherSecurity.IsTrustedAssetUrl(url))
                        throw new InvalidOperationException("Custom vehicle asset URL is not trusted: " + relative);

                    // The whole file is buffered in memory before writing.
                    var bytes = await Http.GetByteArrayAsync(url);

                    // The lambda gives WriteBytesAtomically the same size and hash comparison,
                    // applied to the temporary file path it passes in.
                    LauncherSecurity.WriteBytesAtomically(
                        target,
                        bytes,
                        tempFilePath => FileLooksCurrent(tempFilePath, item));

                    // Counts files actually written; the number appears in the final message.
                    downloaded++;

                    AppendElvoroLauncherLog(gamePath, "downloaded custom vehicle file " + relative);
                }

                // Bundled client files are copied over the game folder on every sync; the result
                // only changes the message text.
                bool installedClientFiles = TryInstallClientFiles(gamePath);
                // A runtime map failure does not fail the sync; its status text is appended to the
                // message.
                string runtimeMapStatus = await TryDownloadRuntimeMapAsync(gamePath, installPath);

                // Restores the disabled state: SetEnabled(false) deletes the old disabled folder,
                // renames the synced active folder over it, and renames the freshly copied
                // elvoro.asi to its ".disabled" name.
                if (preserveEnabledState && !wasEnabled)
                {
                    SetEnabled(false);
                }

                // Success is forced to true after the fact, whatever GetStatus reported.
                var status = GetStatus();
                status.Success = true;
                string asiMsg = installedClientFiles ? " Client ASI/config installed." : "";
                // Example: three files downloaded, client files copied and map written give
                // "Custom Vehicles updated. Downloaded 3 file(s). Client ASI/config installed.
                // Runtime map updated."
                status.Message = downloaded > 0
                    ? $"Custom Vehicles updated. Downloaded {downloaded} file(s).{asiMsg}{runtimeMapStatus}"
                    : "Custom Vehicles are already up to date." + asiMsg + runtimeMapStatus;

                CleanupRootArtifacts(gamePath);

                return status;
            }
            catch (Exception ex)
            {
                // Only a folder created by this sync is removed; an active folder that existed
                // before keeps any files already written.
                if (syncFolder != null && Directory.Exists(syncFolder))
                    Directory.Delete(syncFolder, recursive: true);
                // The failure status still carries paths and counts from disk; only Success and
                // Message are replaced.
                var status = GetStatus();
                status.Success = false;
                status.Message = "Custom vehicle download failed: " + ex.Message;
                return status;
            }
        }

        /// <summary>
        /// Returns true only when the runtime map was written; a missing game path or a "NOT
        /// updated" status gives false.
        /// </summary>
        public static async Task<bool> RefreshRuntimeMapAsync()
        {
            // Works whether or not the mod is enabled; TryDownloadRuntimeMapAsync creates the
            // active model folder if it is missing.
            string gamePath = SAMP.GetGamePath() ?? "";
            if (string.IsNullOrWhiteSpace(gamePath))
                return false;

            CleanupRootArtifacts(gamePath);

            string installPath = GetInstallPath();
            string status = await TryDownloadRuntimeMapAsync(gamePath, installPath);

            CleanupRootArtifacts(gamePath);

            // Any "NOT updated" text, or the empty string for a missing path, differs from the
            // constant and gives false.
            return status == RuntimeMapUpdatedStatus;
        }

        /// <summary>
        /// Returns a message suffix that starts with a space so callers can append it straight to
        /// their status text; empty means the game path was missing. Every other outcome, including
        /// failure, returns text.
        /// </summary>
        private static async Task<string> TryDownloadRuntimeMapAsync(string gamePath, string installPath)
        {
            // Collected through every step and written to
            // ELVOROVehicleRuntimeMap.download.debug.txt in the logs folder on each outcome after
            // the path check.
            var debugLines = new List<string>();

            try
            {
                if (string.IsNullOrWhiteSpace(gamePath) || !Directory.Exists(gamePath))
                    return "";

                debugLines.Add("Runtime map refresh started: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                debugLines.Add("Game path: " + gamePath);
                debugLines.Add("Launcher mode: " + LauncherEnvironment.Mode);
                debugLines.Add("API base: " + LauncherEnvironment.ApiBaseUrl);
                debugLines.Add("Web base: " + LauncherEnvironment.WebBaseUrl);

                string? text = null;
                string usedUrl = "";

                // The first URL whose response starts with "{" after leading whitespace wins;
                // errors and other bodies move on to the next URL.
                foreach (string url in RuntimeMapCandidateUrls())
                {
                    if (string.IsNullOrWhiteSpace(url))
                        continue;

                    debugLines.Add("Trying: " + url);

                    try
                    {
                        string response = await Http.GetStringAsync(url);

                        // Only the first character is checked, so a JSON array or an HTML page is
                        // skipped, while malformed JSON starting with "{" is accepted and left to
                        // NormalizeRuntimeMapJson.
                        if (!string.IsNullOrWhiteSpace(response) &&
                            response.TrimStart().StartsWith("{")) 
                        {
                            text = response;
                            usedUrl = url;
                            debugLines.Add("Success: " + url);
                            break;
                        }

                        debugLines.Add("Skipped non-json/empty response from: " + url);
                    }
                    catch (Exception ex)
                    {
                        debugLines.Add("Failed: " + url + " -> " + ex.Message);
                    }
                }

                if (string.IsNullOrWhiteSpace(text))
                {
                    debugLines.Add("Runtime map was not downloaded from " + LauncherEnvironment.ApiUrl("custom_vehicle_runtime_map.php"));
                    TryWriteRuntimeMapDownloadDebug(gamePath, debugLines);
                    return " Runtime map NOT updated; check elvoro_logs\\ELVOROVehicleRuntimeMap.download.debug.txt.";
                }

                try
                {
                    // The raw response and its source URL are kept in the logs folder before any
                    // rewriting, overwriting the previous run.
                    WriteElvoroLogFile(gamePath, "ELVOROVehicleRuntimeMap.api.raw.json", text);
                    WriteElvoroLogFile(gamePath, "ELVOROVehicleRuntimeMap.source.url.txt", usedUrl);
                }
                catch
                {
                }

                // NormalizeRuntimeMapJson returns the input text unchanged when it cannot rewrite
                // it, so an unrecognised body is still written as the map.
                string outputJson = NormalizeRuntimeMapJson(text);

                if (string.IsNullOrWhiteSpace(outputJson))
                {
                    debugLines.Add("NormalizeRuntimeMapJson returned empty output.");
                    TryWriteRuntimeMapDownloadDebug(gamePath, debugLines);
                    return " Runtime map NOT updated; normalize failed.";
                }

                // The root copy is overwritten in place; the install-folder copy below gets the
                // same text.
                string gameTarget = Path.Combine(gamePath, RuntimeMapFileName);
                File.WriteAllText(gameTarget, outputJson);
                debugLines.Add("Wrote: " + gameTarget);

                if (!string.IsNullOrWhiteSpace(installPath))
                {
                    Directory.CreateDirectory(installPath);
                    string installTarget = Path.Combine(installPath, RuntimeMapFileName);
                    File.WriteAllText(installTarget, outputJson);
                    debugLines.Add("Wrote: " + installTarget);
                }

                TryWriteRuntimeMapDownloadDebug(gamePath, debugLines);
                CleanupRootArtifacts(gamePath);

                return RuntimeMapUpdatedStatus;
            }
            catch (Exception ex)
            {
                // Any failure, including a write error, is logged to the debug file and returns
                // the same "NOT updated" text as a failed download.
                try
                {
                    debugLines.Add("Runtime map refresh exception: " + ex.Message);
                    if (!string.IsNullOrWhiteSpace(gamePath))
                        TryWriteRuntimeMapDownloadDebug(gamePath, debugLines);
                }
                catch
                {
                }

                return " Runtime map NOT updated; check elvoro_logs\\ELVOROVehicleRuntimeMap.download.debug.txt.";
            }
        }

        /// <summary>
        /// Yields one URL; the caller's loop takes them in order and stops at the first JSON reply.
        /// </summary>
        private static IEnumerable<string> RuntimeMapCandidateUrls()
        {
            yield return LauncherEnvironment.ApiUrl("custom_vehicle_runtime_map.php");
        }

        /// <summary>
        /// Overwrites the previous download debug file in the logs folder; errors are swallowed.
        /// </summary>
        private static void TryWriteRuntimeMapDownloadDebug(string gamePath, List<string> lines)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(gamePath))
                    return;

                WriteElvoroLogFile(
                    gamePath,
                    "ELVOROVehicleRuntimeMap.download.debug.txt",
                    string.Join(Environment.NewLine, lines)
                );
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates the folder if missing and hands the path to the shell, which opens it in the
        /// system file browser; this needs UseShellExecute true.
        /// </summary>
        public static void OpenFolder()
        {
            string path = GetInstallPath();
            if (string.IsNullOrWhiteSpace(path))
                path = SAMP.GetGamePath() ?? "";

            if (string.IsNullOrWhiteSpace(path))
                return;

            Directory.CreateDirectory(path);

            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Two passes: typed deserialisation with case-insensitive names, then a tolerant walk of
        /// the JSON tree that accepts alternative key names. The typed result is returned whenever
        /// it is non-null, so the second pass runs only when deserialisation throws or the text is
        /// the JSON literal null. Returns null when both passes fail.
        /// </summary>
        private static CustomVehicleManifest? ParseManifest(string json)
        {
            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var parsed = JsonSerializer.Deserialize<CustomVehicleManifest>(json, options);
                if (parsed is not null) return parsed;
            }
            catch
            {
            }

            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                var manifest = new CustomVehicleManifest
                {
                    Success = !root.TryGetProperty("success", out var s) || s.ValueKind != JsonValueKind.False,
                    Message = root.TryGetProperty("message", out var m) ? m.GetString() : null,
                    Version = root.TryGetProperty("version", out var v) ? v.GetString() : null
                };

                if (root.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in files.EnumerateArray())
                    {
                        var file = new CustomVehicleManifestFile
                        {
                            Path = ReadJsonString(el, "path") ?? ReadJsonString(el, "file") ?? ReadJsonString(el, "name") ?? "",
                            Url = ReadJsonString(el, "url") ?? ReadJsonString(el, "download_url") ?? "",
                            Sha256 = ReadJsonString(el, "sha256") ?? ReadJsonString(el, "hash") ?? "",
                            Size = ReadJsonLong(el, "size") ?? ReadJsonLong(el, "bytes") ?? 0
                        };
                        if (!string.IsNullOrWhiteSpace(file.Path)) manifest.Files.Add(file);
                    }
                }

                return manifest;
            }
            catch { return null; }
        }

        /// <summary>
        /// Null for non-object elements, missing keys or non-string values, so a numeric "path"
        /// falls through to the next alias.
        /// </summary>
        private static string? ReadJsonString(JsonElement el, string name)
        {
            return el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }

        /// <summary>
        /// Accepts whole numbers and numeric strings; a fractional number such as 12.5 fails
        /// TryGetInt64 and gives null.
        /// </summary>
        private static long? ReadJsonLong(JsonElement el, string name)
        {
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var value)) return null;
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var i)) return i;
            if (value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out var s)) return s;
            return null;
        }

        /// <summary>
        /// An out-of-range value gives null instead of a truncated number, so the next alias in a
        /// ?? chain is tried; 3000000000 becomes null.
        /// </summary>
        private static int? ReadJsonInt(JsonElement el, string name)
        {
            long? value = ReadJsonLong(el, name);
            if (value is null) return null;
            if (value.Value < int.MinValue || value.Value > int.MaxValue) return null;
            return (int)value.Value;
        }

        /// <summary>
        /// Rewrites the server reply into one fixed layout: takes the first array found under the
        /// known keys, reads each row's fields through alias chains, sorts rows into exported and
        /// skipped with a reason, and serialises the result with the exported list under two keys.
        /// The original text is returned unchanged when the root is not an object, no array is
        /// found, or parsing throws.
        /// </summary>
        private static string NormalizeRuntimeMapJson(string text)
        {
            var debugLines = new List<string>();

            try
            {
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;

                // A non-object root, such as a bare array, passes through unchanged and no debug
                // file is written.
                if (root.ValueKind != JsonValueKind.Object)
                    return text;

                JsonElement source;
                string sourceName = "";

                // Priority is "vehicles", then "bindings", "vehicle_bindings", "data"; a key whose
                // value is not an array falls through to the next name.
                if (root.TryGetProperty(FolderName, out source) && source.ValueKind == JsonValueKind.Array)
                    sourceName = FolderName;
                else if (root.TryGetProperty("bindings", out source) && source.ValueKind == JsonValueKind.Array)
                    sourceName = "bindings";
                else if (root.TryGetProperty("vehicle_bindings", out source) && source.ValueKind == JsonValueKind.Array)
                    sourceName = "vehicle_bindings";
                else if (root.TryGetProperty("data", out source) && source.ValueKind == JsonValueKind.Array)
                    sourceName = "data";
                else
                {
                    debugLines.Add("No vehicles/bindings/vehicle_bindings/data array found in API response.");
                    TryWriteRuntimeMapDebug(debugLines);
                    return text;
                }

                var exported = new List<Dictionary<string, object>>();
                var skipped = new List<Dictionary<string, object>>();
                // One-based position that also counts non-object items; used to spot ids that
                // merely repeat the array position.
                int ordinal = 0;

                foreach (var item in source.EnumerateArray())
                {
                    ordinal++;

                    if (item.ValueKind != JsonValueKind.Object)
                        continue;

                    int dbVehicleId =
                        ReadJsonInt(item, "db_vehicle_id") ??
                        ReadJsonInt(item, "sql_vehicle_id") ??
                        ReadJsonInt(item, "vehicle_sql_id") ??
                        ReadJsonInt(item, "dbid") ??
                        0;

                    // With no slot field the database id is reused, so a row with only db id 7
                    // gets slot 7.
                    int serverVehicleSlot =
                        ReadJsonInt(item, "server_vehicle_slot") ??
                        ReadJsonInt(item, "vehicle_slot") ??
                        ReadJsonInt(item, "server_slot") ??
                        ReadJsonInt(item, "slot") ??
                        dbVehicleId;

                    // JsonElement.TryGetProperty is case-sensitive, which is why both "vrid" and
                    // "vrID" are listed.
                    int sampVehicleId =
                        ReadJsonInt(item, "samp_vehicle_id") ??
                        ReadJsonInt(item, "samp_id") ??
                        ReadJsonInt(item, "vrid") ??
                        ReadJsonInt(item, "vrID") ??
                        ReadJsonInt(item, "live_vehicle_id") ??
                        ReadJsonInt(item, "runtime_vehicle_id") ??
                        0;

                    // A generic vehicle id is used only when it differs from the db id, the slot
                    // and the position. Example: position 3, db 10, slot 10, vehicleid 3 is
                    // rejected and the row is skipped as missing a live id; vehicleid 57 is
                    // accepted.
                    if (sampVehicleId <= 0)
                    {
                        int authoredVehicleId =
                            ReadJsonInt(item, "vehicleid") ??
                            ReadJsonInt(item, "vehicle_id") ??
                            0;

                        if (authoredVehicleId > 0 &&
                            authoredVehicleId != dbVehicleId &&
                            authoredVehicleId != serverVehicleSlot &&
                            authoredVehicleId != ordinal)
                            sampVehicleId = authoredVehicleId;
                    }

                    int fallbackModel =
                        ReadJsonInt(item, "fallback_model") ??
                        ReadJsonInt(item, "base_model") ??
                        ReadJsonInt(item, "fallback") ??
                        ReadJsonInt(item, "model") ??
                        ReadJsonInt(item, "cartype") ??
                        ReadJsonInt(item, "CarType") ??
                        0;

                    // Defaults to 0 and is never checked, so a row with no custom model id can
                    // still be exported.
                    int customModelId =
                        ReadJsonInt(item, "custom_model_id") ??
                        ReadJsonInt(item, "model_id") ??
                        ReadJsonInt(item, "launcher_model_id") ??
                        ReadJsonInt(item, "custom") ??
                        ReadJsonInt(item, "custom_model") ??
                        ReadJsonInt(item, "modeltype") ??
                        ReadJsonInt(item, "Modeltype") ??
                        0;

                    string assetKey =
                        ReadJsonString(item, "asset_key") ??
                        ReadJsonString(item, "asset") ??
                        ReadJsonString(item, "custom_asset_key") ??
                        ReadJsonString(item, "custom_vehicle_asset") ??
                        "";

                    // Falls back to the asset key, so a row with neither gets "" (and is skipped
                    // anyway for its empty key).
                    string displayName =
                        ReadJsonString(item, "display_name") ??
                        ReadJsonString(item, "name") ??
                        ReadJsonString(item, "vehicle_name") ??
                        assetKey;

                    // A missing flag counts as active and only exactly 0 means inactive. JSON
                    // booleans are not numbers to ReadJsonInt, so "active": false falls through to
                    // the default 1.
                    int isActive =
                        ReadJsonInt(item, "is_active") ??
                        ReadJsonInt(item, "active") ??
                        ReadJsonInt(item, "spawned") ??
                        1;

                    // The first failing check sets the reason. Example: db 12, slot 12, live id 4
                    // at position 4 gives "samp_vehicle_id_looks_like_array_index"; a fallback
                    // model of 399, outside 400 to 611 inclusive, gives "invalid_fallback_model".
                    string skipReason = "";

                    if (dbVehicleId <= 0)
                        skipReason = "missing_db_vehicle_id";
                    else if (serverVehicleSlot <= 0)
                        skipReason = "missing_server_vehicle_slot";
                    else if (sampVehicleId <= 0)
                        skipReason = "missing_live_samp_vehicle_id";
                    else if (sampVehicleId == ordinal && dbVehicleId != ordinal && serverVehicleSlot != ordinal)
                        skipReason = "samp_vehicle_id_looks_like_array_index";
                    else if (fallbackModel < 400 || fallbackModel > 611)
                        skipReason = "invalid_fallback_model";
                    else if (string.IsNullOrWhiteSpace(assetKey))
                        skipReason = "missing_asset_key_not_custom";
                    else if (isActive == 0)
                        skipReason = "inactive";

                    if (!string.IsNullOrWhiteSpace(skipReason))
                    {
                        // Skipped rows keep their parsed values for the debug file and the
                        // "skipped" array; the display name is not included.
                        skipped.Add(new Dictionary<string, object>
                        {
                            ["ordinal"] = ordinal,
                            ["reason"] = skipReason,
                            ["db_vehicle_id"] = dbVehicleId,
                            ["server_vehicle_slot"] = serverVehicleSlot,
                            ["samp_vehicle_id"] = sampVehicleId,
                            ["fallback_model"] = fallbackModel,
                            ["custom_model_id"] = customModelId,
                            ["asset_key"] = assetKey.Trim()
                        });

                        continue;
                    }

                    // Exported rows always use these key names, with is_custom fixed at 1,
                    // whatever aliases the server used.
                    exported.Add(new Dictionary<string, object>
                    {
                        ["db_vehicle_id"] = dbVehicleId,

                        ["server_vehicle_slot"] = serverVehicleSlot,

                        ["samp_vehicle_id"] = sampVehicleId,

                        ["fallback_model"] = fallbackModel,

                        ["custom_model_id"] = customModelId,

                        ["asset_key"] = assetKey.Trim(),
                        ["display_name"] = displayName.Trim(),
                        ["is_custom"] = 1,

                        ["normal_411_policy"] = "stock_unless_custom_metadata"
                    });
                }

                debugLines.Add("Runtime map source array: " + sourceName);
                debugLines.Add("Runtime map exported bindings: " + exported.Count.ToString());
                debugLines.Add("Runtime map skipped rows: " + skipped.Count.ToString());

                foreach (var skip in skipped)
                {
                    debugLines.Add(
                        "Skipped ordinal=" + skip["ordinal"]?.ToString() +
                        " reason=" + skip["reason"]?.ToString() +
                        " db=" + skip["db_vehicle_id"]?.ToString() +
                        " slot=" + skip["server_vehicle_slot"]?.ToString() +
                        " samp=" + skip["samp_vehicle_id"]?.ToString() +
                        " asset=" + skip["asset_key"]?.ToString()
                    );
                }

                // TryWriteRuntimeMapDebug looks up the game path again itself and overwrites
                // ELVOROVehicleRuntimeMap.debug.txt.
                TryWriteRuntimeMapDebug(debugLines);

                // "success" follows the same rule as the manifest; "version" and "generated_at"
                // are copied only when they are strings, else defaults are used. The same exported
                // list sits under "vehicles" and "bindings", so a reader of either key sees it,
                // and vehicle_count counts exported rows only.
                var payload = new Dictionary<string, object>
                {
                    ["success"] = !root.TryGetProperty("success", out var successElement) || successElement.ValueKind != JsonValueKind.False,
                    ["version"] = root.TryGetProperty("version", out var versionElement) && versionElement.ValueKind == JsonValueKind.String
                        ? versionElement.GetString() ?? ""
                        : "elvoro_runtime_map_clean",
                    ["generated_at"] = root.TryGetProperty("generated_at", out var generatedElement) && generatedElement.ValueKind == JsonValueKind.String
                        ? generatedElement.GetString() ?? ""
                        : DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["generated_by"] = "launcher_runtime_map_preserve_live_samp_id",
                    ["normal_411_policy"] = "stock_unless_custom_metadata",
                    ["vehicle_count"] = exported.Count,
                    ["skipped_count"] = skipped.Count,

                    [FolderName] = exported,

                    ["bindings"] = exported,

                    ["skipped"] = skipped
                };

                return JsonSerializer.Serialize(payload, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
            }
            catch (Exception ex)
            {
                debugLines.Add("NormalizeRuntimeMapJson exception: " + ex.Message);
                TryWriteRuntimeMapDebug(debugLines);
                return text;
            }
        }

        /// <summary>
        /// Uses SAMP.GetGamePath itself instead of a parameter; writes nothing when no game path is
        /// known.
        /// </summary>
        private static void TryWriteRuntimeMapDebug(List<string> lines)
        {
            try
            {
                string gamePath = SAMP.GetGamePath() ?? "";
                if (string.IsNullOrWhiteSpace(gamePath))
                    return;

                WriteElvoroLogFile(
                    gamePath,
                    "ELVOROVehicleRuntimeMap.debug.txt",
                    string.Join(Environment.NewLine, lines)
                );
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps a manifest path to a path under the install folder: both slash kinds become the
        /// local separator, leading separators are stripped, and any ".." anywhere or a path still
        /// rooted (a drive letter) returns empty so the caller skips the entry.
        /// </summary>
        private static string NormalizeRelativePath(string value)
        {
            // Example: " /vehicles/car.dff " becomes "vehicles\car.dff" on Windows, then loses the
            // leading separator and the "vehicles" prefix, giving "car.dff".
            value = (value ?? "").Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar)
                .Trim();

            while (value.StartsWith(Path.DirectorySeparatorChar.ToString()))
                value = value.Substring(1);

            // The test is on the substring, so a file name such as "car..dff" is rejected as well.
            if (value.Contains("..") || Path.IsPathRooted(value))
                return "";

            string legacyPrefix = LegacyFolderName + Path.DirectorySeparatorChar;
            string folderPrefix = FolderName + Path.DirectorySeparatorChar;

            // One leading "vehicles\" prefix and then one legacy-folder prefix are removed, so
            // "vehicles/car.dff" and "ELVORO_CustomVehicles/car.dff" both land at "car.dff"
            // inside the install folder. The order means "vehicles\ELVORO_CustomVehicles\x" is
            // reduced to "x" too.
            if (value.StartsWith(folderPrefix, StringComparison.OrdinalIgnoreCase))
                value = value.Substring(folderPrefix.Length);

            if (value.StartsWith(legacyPrefix, StringComparison.OrdinalIgnoreCase))
                value = value.Substring(legacyPrefix.Length);

            return value;
        }

        /// <summary>
        /// Missing file gives false; the length is compared only when the manifest size is above 0,
        /// and the SHA-256 only when a hash is listed. With neither, an existing file counts as
        /// current. Any read error gives false, which makes the caller download again.
        /// </summary>
        private static bool FileLooksCurrent(string target, CustomVehicleManifestFile item)
        {
            try
            {
                if (!File.Exists(target))
                    return false;

                if (item.Size > 0)
                {
                    var info = new FileInfo(target);
                    if (info.Length != item.Size)
                        return false;
                }

                if (!string.IsNullOrWhiteSpace(item.Sha256))
                {
                    using var sha = SHA256.Create();
                    using var stream = File.OpenRead(target);
                    // BitConverter gives "AB-CD-..." in upper case; dashes are removed and the
                    // text lowered to compare with the trimmed manifest hash.
                    string calc = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    return string.Equals(calc, item.Sha256.Trim().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase);
                }

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// With no setting file, the mod counts as enabled exactly when the active model folder
        /// exists. Any other content, such as "yes", reads as false, and a read error reads as
        /// true.
        /// </summary>
        private static bool LoadEnabledSetting(string gamePath)
        {
            try
            {
                string path = Path.Combine(gamePath, SettingsFileName);
                if (!File.Exists(path))
                    return Directory.Exists(Path.Combine(gamePath, "modloader", FolderName));

                string raw = File.ReadAllText(path).Trim();
                return raw == "1" ||
                       raw.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                       raw.Equals("enabled", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Writes a form LoadEnabledSetting accepts; a failed write is ignored.
        /// </summary>
        private static void SaveEnabledSetting(string gamePath, bool enabled)
        {
            try
            {
                string path = Path.Combine(gamePath, SettingsFileName);
                File.WriteAllText(path, enabled ? "1" : "0");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies from the bundled ClientPlugins folder into the game folder, overwriting: each ASI
        /// name found in the bundle, the whole "base" tree, and the four config files. It ignores
        /// the enabled state, so callers disable afterwards when needed. Returns true if anything
        /// was copied; an exception midway keeps true for earlier copies.
        /// </summary>
        private static bool TryInstallClientFiles(string gamePath)
        {
            bool installedAny = false;

            try
            {
                if (string.IsNullOrWhiteSpace(gamePath) || !Directory.Exists(gamePath))
                    return false;

                foreach (string asiFileName in AsiFileNames)
                {
                    // A missing bundled file is skipped silently, leaving any ASI already in the
                    // game folder untouched.
                    string sourceAsi = FindBundledFile(Path.Combine("ClientPlugins", asiFileName));
                    if (!string.IsNullOrWhiteSpace(sourceAsi) && File.Exists(sourceAsi))
                    {
                        File.Copy(sourceAsi, Path.Combine(gamePath, asiFileName), overwrite: true);
                        installedAny = true;
                    }
                }

                string sourceBase = FindBundledDirectory(Path.Combine("ClientPlugins", "base"));
                if (!string.IsNullOrWhiteSpace(sourceBase) && Directory.Exists(sourceBase))
                {
                    // Merges into the existing "base" folder; files only in the target are kept.
                    CopyDirectory(sourceBase, Path.Combine(gamePath, "base"));
                    installedAny = true;
                }

                string sourceIni = FindBundledDirectory(Path.Combine("ClientPlugins", LanmerioConfigFolderName));
                if (!string.IsNullOrWhiteSpace(sourceIni) && Directory.Exists(sourceIni))
                {
                    string targetDir = Path.Combine(gamePath, LanmerioConfigFolderName);
                    Directory.CreateDirectory(targetDir);

                    foreach (string fileName in LanmerioConfigFiles)
                    {
                        string source = Path.Combine(sourceIni, fileName);
                        if (File.Exists(source))
                        {
                            File.Copy(source, Path.Combine(targetDir, fileName), overwrite: true);
                            installedAny = true;
                        }
                    }
                }
            }
            catch
            {
            }

            return installedAny;
        }

        /// <summary>
        /// Tries the app base folder, the working folder, then the domain base folder; the first
        /// existing file wins and "" means none.
        /// </summary>
        private static string FindBundledFile(string relativePath)
        {
            string[] roots = new[]
            {
                Path.Combine(AppContext.BaseDirectory, relativePath),
                Path.Combine(Environment.CurrentDirectory, relativePath),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath)
            };

            foreach (string path in roots)
            {
                if (File.Exists(path))
                    return path;
            }
            return "";
        }

        /// <summary>
        /// Same search order as FindBundledFile, but for folders.
        /// </summary>
        private static string FindBundledDirectory(string relativePath)
        {
            string[] roots = new[]
            {
                Path.Combine(AppContext.BaseDirectory, relativePath),
                Path.Combine(Environment.CurrentDirectory, relativePath),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath)
            };

            foreach (string path in roots)
            {
                if (Directory.Exists(path))
                    return path;
            }
            return "";
        }

        /// <summary>
        /// Returns true as soon as any one ASI name exists as an active file.
        /// </summary>
        private static bool AsiFilesAllExist(string gamePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(gamePath) || !Directory.Exists(gamePath))
                    return false;

                foreach (string asiFileName in AsiFileNames)
                {
                    if (File.Exists(Path.Combine(gamePath, asiFileName)))
                        return true;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// True when any ".disabled" ASI exists; GetStatus then reports disabled even if an active
        /// file is also present.
        /// </summary>
        private static bool AsiFileDisabledExists(string gamePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(gamePath) || !Directory.Exists(gamePath))
                    return false;

                foreach (string asiFileName in AsiFileNames)
                {
                    if (File.Exists(Path.Combine(gamePath, asiFileName + ".disabled")))
                        return true;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// For each name the active file is checked before its disabled form; with neither found,
        /// the expected path of the first name is returned though it does not exist.
        /// </summary>
        private static string FindInstalledAsiPath(string gamePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(gamePath) || !Directory.Exists(gamePath))
                    return "";

                foreach (string asiFileName in AsiFileNames)
                {
                    string active = Path.Combine(gamePath, asiFileName);
                    if (File.Exists(active))
                        return active;

                    string disabled = active + ".disabled";
                    if (File.Exists(disabled))
                        return disabled;
                }

                return Path.Combine(gamePath, AsiFileNames[0]);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Renames at most one file, then returns. Enabling: a name whose active file exists is
        /// left alone and the next name is tried; elvoro.asi.disabled alone becomes elvoro.asi.
        /// Disabling: a stale disabled copy is deleted first, because File.Move throws when the
        /// target exists.
        /// </summary>
        private static void SetAsiEnabledState(string gamePath, bool enabled)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(gamePath) || !Directory.Exists(gamePath))
                    return;

                foreach (string asiFileName in AsiFileNames)
                {
                    string active = Path.Combine(gamePath, asiFileName);
                    string disabled = active + ".disabled";

                    if (enabled)
                    {
                        if (!File.Exists(active) && File.Exists(disabled))
                        {
                            File.Move(disabled, active);
                            return;
                        }
                    }
                    else
                    {
                        if (File.Exists(active))
                        {
                            if (File.Exists(disabled))
                                File.Delete(disabled);

                            File.Move(active, disabled);
                            return;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Recreates the folder tree, including empty folders, and copies every file with
        /// overwrite. Relative paths come from cutting the source prefix and leading separators, so
        /// "C:\src\a\b.dat" under "C:\src" becomes "a\b.dat".
        /// </summary>
        private static void CopyDirectory(string sourceDir, string targetDir)
        {
            Directory.CreateDirectory(targetDir);

            foreach (string dir in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
            {
                string rel = dir.Substring(sourceDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                Directory.CreateDirectory(Path.Combine(targetDir, rel));
            }

            foreach (string file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                string rel = file.Substring(sourceDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string target = Path.Combine(targetDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target) ?? targetDir);
                File.Copy(file, target, overwrite: true);
            }
        }

        /// <summary>
        /// All four files are required; one missing file, a missing folder or an error gives false.
        /// </summary>
        private static bool LanmerioConfigFilesAllExist(string configPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(configPath) || !Directory.Exists(configPath))
                    return false;

                foreach (string fileName in LanmerioConfigFiles)
                {
                    if (!File.Exists(Path.Combine(configPath, fileName)))
                        return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks in priority order: not installed, ASI missing, disabled, config missing, ready.
        /// Installed is true whenever the ASI is active, so the second message appears only when
        /// just a ".disabled" ASI exists. A disabled install reports "currently disabled" even if
        /// its config files are also missing.
        /// </summary>
        private static string BuildStatusMessage(bool enabled, bool installed, int fileCount, bool asiInstalled, bool configInstalled)
        {
            if (!asiInstalled && !installed)
                return "Custom Vehicles are not installed. Required file missing: elvoro.asi.";

            if (!asiInstalled)
                return "Custom Vehicles files exist, but elvoro.asi is missing.";

            if (!enabled)
                return "Custom Vehicles are installed, but currently disabled.";

            if (!configInstalled)
                return "Custom Vehicles are installed, but IM:RP config files are missing.";

            return "Custom Vehicles are enabled and ready.";
        }
    }
}
