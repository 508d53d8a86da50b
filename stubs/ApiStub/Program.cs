// Stand-in for the game community's web API, run as a program:
//   mono ApiStub.exe [port] [--data path/to/data.json]      (port defaults to 8090)
// Serves http://127.0.0.1:{port}/ until Enter or Ctrl+C; with stdin closed or in the background it
// runs until it is killed.
using System.Runtime.InteropServices;

namespace ApiStub
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 8090;
            string data = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
                else if (int.TryParse(args[i], out int p) && p > 0 && p < 65536) port = p;
                else
                {
                    Console.Error.WriteLine("usage: ApiStub.exe [port] [--data data.json]");
                    return 2;
                }
            }

            using (var server = new ApiServer(data))
            {
                server.Start(port);
                Console.WriteLine("ApiStub listening on " + server.BaseUrl + " (API: " + server.ApiBaseUrl + ", data: " + server.DataFilePath + ")");

                var stop = new ManualResetEvent(false);
                if (InteractiveForeground())
                {
                    Console.WriteLine("Press Enter or Ctrl+C to stop.");
                    // Ctrl+C keeps its default effect (ends the process); hooking CancelKeyPress would
                    // make Mono take over (and clear) the terminal.
                    // Read the raw stream rather than Console.ReadLine, which makes Mono set up (and clear) the terminal.
                    new Thread(() => { if (new StreamReader(Console.OpenStandardInput()).ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
                }
                stop.WaitOne();
                Console.WriteLine("ApiStub stopped.");
            }
            return 0;
        }

        /// <summary>
        /// True when stdin is a terminal this process may read: not redirected or closed, and (on
        /// Unix) the process is in the terminal's foreground group, since reading the terminal from
        /// a background job ("mono ApiStub.exe &amp;") would stop the process.
        /// </summary>
        private static bool InteractiveForeground()
        {
            if (Console.IsInputRedirected) return false;
            if (Environment.OSVersion.Platform != PlatformID.Unix) return true;
            try { return tcgetpgrp(0) == getpgrp(); }
            catch (Exception) { return false; }
        }

        [DllImport("libc")] private static extern int tcgetpgrp(int fd);
        [DllImport("libc")] private static extern int getpgrp();
    }
}
