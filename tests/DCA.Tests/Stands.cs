/*
 * Shared fixtures for the tests: Printers runs a bash script to start and stop the printer
 * processes once per printers collection. Dca creates license folders and runs dca_console.dll
 * through dotnet with captured output. Cloud starts pat_cloud.dll with a generated ini and reads
 * back the JSON lines it logs. Tests build a Folder from Cloud.License, call Dca.Run, then inspect
 * Cloud.Calls; disposing a Cloud kills its process tree. Each fixture works in its own temporary
 * directory, and none of them deletes it.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace DCA.Tests
{
    // starts the printer stand-ins (stubs/printers) once for the tests that run the DCA against them
    public class Printers : IDisposable
    {
        /// <summary>
        /// Resolved once, when Printers is first touched; tests also use it to read the printers'
        /// page files.
        /// </summary>
        public static readonly string Root = find_root();
        readonly string run_dir = Directory.CreateTempSubdirectory("printers").FullName;

        static string find_root()
        {
            string dir = AppContext.BaseDirectory;
            // Walks up from the test binary folder until a folder holds PATDCA.slnx. If none does,
            // GetDirectoryName eventually returns null and Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "PATDCA.slnx")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>
        /// xUnit builds one instance per printers collection, so the printers start before its
        /// first test and stop after its last.
        /// </summary>
        public Printers() { script("start"); }

        public void Dispose() { script("stop"); }

        void script(string action)
        {
            using Process p = Process.Start("bash", new[] { Path.Combine(Root, "stubs/printers/printers.sh"), action, run_dir });
            // The script gets the action and the same run_dir for both start and stop.
            p.WaitForExit();
            // A non-zero exit fails the fixture, and with it every test in the collection.
            if (p.ExitCode != 0) throw new Exception("printers.sh " + action + " failed");
        }
    }

    [CollectionDefinition("printers")]
    public class PrintersCollection : ICollectionFixture<Printers> { }

    // tests that set DeviceWalker's static state run alone, apart from the printer tests that set it too
    [CollectionDefinition("static", DisableParallelization = true)]
    public class StaticCollection { }

    // the DCA as its users start it: dca_console FOLDER MODE [ACTION...]
    public static class Dca
    {
        public static string Folder(string license)
        {
            // Each call makes a new temp folder holding only license.lic, so runs do not see each
            // other's output.
            string folder = Directory.CreateTempSubdirectory("dca").FullName;
            File.WriteAllText(Path.Combine(folder, "license.lic"), license);
            return folder;
        }

        public static string Run(string folder, params string[] args)
        {
            // The folder becomes dca_console's first argument, and the run gets 300 seconds.
            return Start(Path.Combine(AppContext.BaseDirectory, "dca_console.dll"), new[] { folder }.Concat(args), 300);
        }

        public static string Start(string dll, IEnumerable<string> args, int seconds, IDictionary<string, string> env = null)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            info.ArgumentList.Add(dll);
            foreach (string arg in args) info.ArgumentList.Add(arg);
            // Given entries override the inherited environment of the child.
            foreach (var e in env ?? new Dictionary<string, string>()) info.Environment[e.Key] = e.Value;
            using Process p = Process.Start(info);
            // Reading stdout asynchronously before waiting keeps the child from blocking on a full
            // pipe.
            Task<string> output = p.StandardOutput.ReadToEndAsync();
            // On timeout the whole process tree is killed, and the result holds whatever was
            // printed before the kill.
            if (!p.WaitForExit(seconds * 1000)) p.Kill(true);
            return output.Result;
        }

        public static string Csv(string folder, string name)
        {
            string path = Path.Combine(folder, name);
            // Returns "" when the file is missing, so callers can still split the result.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
    }

    // the PAT Cloud stand-in with a config of the test's own; Calls() reads what it recorded
    public class Cloud : IDisposable
    {
        public readonly string Folder = Directory.CreateTempSubdirectory("cloud").FullName;
        public readonly int Port;
        readonly Process process;

        public Cloud(int port, string config, int rtc_port = 0)
        {
            Port = port;
            // The [Server] keys come first, followed by the test's own sections.
            File.WriteAllText(Path.Combine(Folder, "pat_cloud.ini"), "[Server]\nlog=pat_cloud.log\nupdate_folder=update\nupload_folder=upload\nrtc_commands=rtc_commands.txt\nmessage=DCA active\n" + config);
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { UseShellExecute = false };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "pat_cloud.dll"), Path.Combine(Folder, "pat_cloud.ini"), port.ToString() })
                info.ArgumentList.Add(arg);
            // The RTC port is passed only when positive, so the server gets either two or three
            // arguments.
            if (rtc_port > 0) info.ArgumentList.Add(rtc_port.ToString());
            process = Process.Start(info);
            // Polls the HTTP port up to 100 times, 100 ms apart, for about 10 s. If the port never
            // opens, the constructor returns anyway and the test fails on its first call.
            for (int i = 0; i < 100; i++)
            {
                try { new System.Net.Sockets.TcpClient("127.0.0.1", port).Dispose(); return; }
                catch (System.Net.Sockets.SocketException) { Thread.Sleep(100); }
            }
        }

        /// <summary>
        /// https_url=skip leaves only the HTTP endpoint; the ping test swaps it for NA.
        /// </summary>
        public string License => "[PATDCA]\nhttp_url=http://127.0.0.1:" + Port + "/CloudService_v9/Application/Service2.svc\nhttps_url=skip\n";

        public List<JsonElement> Calls(string op)
        {
            string log = Path.Combine(Folder, "pat_cloud.log");
            // Returns an empty list before anything is logged, or after a test deleted the log.
            if (!File.Exists(log)) return new List<JsonElement>();
            // Each log line must parse as one JSON object with an op field; the list keeps log
            // order.
            return File.ReadAllLines(log).Select(l => JsonDocument.Parse(l).RootElement)
                .Where(e => e.GetProperty("op").GetString() == op).ToList();
        }

        public void Dispose()
        {
            // Kills the whole tree, then waits so the port is free once Dispose returns.
            process.Kill(true);
            process.WaitForExit();
        }
    }
}
