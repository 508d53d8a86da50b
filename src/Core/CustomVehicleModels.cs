using System.Collections.Generic;

namespace SAMPLauncher.Core
{
    public class CustomVehicleLocalStatus
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public bool ServerUsesCustomVehicles { get; set; }
        public bool Enabled { get; set; }
        public bool Installed { get; set; }
        public bool Ready { get; set; }
        public bool AsiInstalled { get; set; }
        public bool ConfigInstalled { get; set; }
        public string GamePath { get; set; }
        public string InstallPath { get; set; }
        public string DisabledPath { get; set; }
        public string ManifestPath { get; set; }
        public string RuntimeMapPath { get; set; }
        public string AsiPath { get; set; }
        public string ConfigPath { get; set; }
        public bool UsingLauncherBaseGta { get; set; }
        public int FileCount { get; set; }
        public long TotalBytes { get; set; }
    }

    /// <summary>
    /// A manifest without a "success" key counts as successful, as it does when read by hand.
    /// </summary>
    public class CustomVehicleManifest
    {
        public bool Success { get; set; } = true;
        public string Message { get; set; }
        public string Version { get; set; }
        public List<CustomVehicleManifestFile> Files { get; set; } = new List<CustomVehicleManifestFile>();
    }

    public class CustomVehicleManifestFile
    {
        public string Path { get; set; }
        public string Url { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
    }
}
