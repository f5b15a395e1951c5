// Stand-in for the game's own server: the program that runs it on this machine (see BackendServer).
using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;

namespace Backend
{
    /// <summary>
    /// Runs the game's server until stopped (Ctrl+C). Arguments: --url URL (the address to listen
    /// at; default: the apiRoot of the game's EnvironmentConfig.json), --data DIR (the folder that
    /// keeps what the game sends and holds what the server serves; default: program-backend under
    /// the system temp folder).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string url = null;
            string folder = Path.Combine(Path.GetTempPath(), "program-backend");
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--url" && i + 1 < args.Length)
                    url = args[++i];
                else if (args[i] == "--data" && i + 1 < args.Length)
                    folder = args[++i];
            }
            url ??= (string)JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "backend", "EnvironmentConfig.json")))["apiRoot"];

            using var server = new BackendServer(url, folder);
            Console.WriteLine($"[backend] listening at {server.Url}, keeping what the game sends in {server.Folder}");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.Wait();
            return 0;
        }
    }
}
