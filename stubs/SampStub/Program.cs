// Stand-in for samp.exe, the SA-MP game client that the launcher starts from the GTA folder
// (SAMP.LaunchProcess: arguments "host:port", working directory = GTA folder). It records what it
// was started with into samp_launch.txt in its working folder and exits 0.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace SampStub
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string folder = Environment.CurrentDirectory;
            string nickname = "";

            try
            {
                // The launcher writes the nickname here before it starts the client (Mono keeps its
                // own registry under ~/.mono/registry).
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\SAMP"))
                    nickname = key?.GetValue("PlayerName") as string ?? "";
            }
            catch (Exception ex)
            {
                nickname = "";
                Console.Error.WriteLine("Could not read HKCU\\Software\\SAMP\\PlayerName: " + ex.Message);
            }

            var text = new StringBuilder();
            text.AppendLine("arguments=" + string.Join(" ", args));
            text.AppendLine("working_folder=" + folder);
            text.AppendLine("nickname=" + nickname);
            text.AppendLine("started_at=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            // What the launcher hands the game's loader plugin through the environment, if anything.
            var names = new List<string>();
            foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
            {
                string name = entry.Key as string ?? "";
                if (name.StartsWith("ELVORO_", StringComparison.Ordinal))
                    names.Add(name);
            }
            names.Sort(StringComparer.Ordinal);
            foreach (string name in names)
                text.AppendLine("env." + name + "=" + Environment.GetEnvironmentVariable(name));

            File.WriteAllText(Path.Combine(folder, "samp_launch.txt"), text.ToString());
            return 0;
        }
    }
}
