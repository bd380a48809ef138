using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

namespace NationalInstruments.Skyline.NoSqlDatabase.Tests
{
    /// <summary>
    /// Runs the program as the README does, with its own data and shared folders in a temporary folder.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        public const int SigInt = 2;
        public const int SigKill = 9;
        public const int SigTerm = 15;
        public static readonly string Mongod = Path.Combine(AppContext.BaseDirectory, "mongod");
        private readonly StringBuilder _output = new StringBuilder();
        private readonly List<int> _groups = new List<int>();
        private Process _process;

        /// <param name="settings">The NoSqlDatabase section's contents, {0} standing for a free port; null for none.</param>
        public Host(string settings)
        {
            Port = FreePort();
            Directory.CreateDirectory(Path.Combine(Data, "Config"));
            if (settings != null)
            {
                File.WriteAllText(Path.Combine(Data, "Config", "NoSqlDatabase.json"), "{\"NoSqlDatabase\": {" + string.Format(settings, Port) + "}}");
            }

            string rotateLogs = Path.Combine("Skyline", "NoSqlDatabase", "rotatelogs.exe");
            Directory.CreateDirectory(Path.Combine(Shared, "Skyline", "NoSqlDatabase"));
            File.Copy(Path.Combine(Stubs, "Shared", rotateLogs), Path.Combine(Shared, rotateLogs));
        }

        public static string Stubs => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));

        public string Folder { get; } = Directory.CreateTempSubdirectory().FullName;

        public string Data => Path.Combine(Folder, "data");

        public string Shared => Path.Combine(Folder, "shared");

        public int Port { get; }

        public string Output
        {
            get
            {
                lock (_output)
                {
                    return _output.ToString();
                }
            }
        }

        public string MongodArgs => $"--port {Port} --user dbservice --password secret";

        public Process Start(params string[] args) => _process = Spawn(Path.Combine(AppContext.BaseDirectory, "NoSqlDatabase"), args);

        public Process Spawn(string file, params string[] args)
        {
            var info = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true };
            info.Environment["SKYLINE_DATA"] = Data;
            info.Environment["SKYLINE_SHARED_PROGRAM_FILES"] = Shared;
            info.Environment["PATH"] = Stubs + ":" + info.Environment["PATH"];
            var process = new Process { StartInfo = info };
            process.OutputDataReceived += (sender, e) => Append(e.Data);
            process.ErrorDataReceived += (sender, e) => Append(e.Data);
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            _groups.Add(process.Id);
            return process;
        }

        public void WaitFor(string text)
        {
            Assert.True(SpinWait.SpinUntil(() => Output.Contains(text), 60000), "no \"" + text + "\" in:\n" + Output);
        }

        public int Exit()
        {
            Assert.True(_process.WaitForExit(30000), Output);
            _process.WaitForExit();
            return _process.ExitCode;
        }

        public void Signal(int processId, int signal) => Assert.Equal(0, kill(processId, signal));

        /// <summary>
        /// The process id of the program's child (the cmd.exe stand-in), the leader of its own process group.
        /// </summary>
        public int Child()
        {
            int child = Processes().Single(p => p.Parent == _process.Id).Id;
            _groups.Add(child);
            return child;
        }

        /// <summary>
        /// The process id of the database that the program's child runs.
        /// </summary>
        public int Database(int child) => Processes().Single(p => p.Parent == child && File.ReadAllText($"/proc/{p.Id}/cmdline").StartsWith(Mongod)).Id;

        public bool GroupAlive(int group) => Processes().Any(p => p.Group == group && p.State != "Z");

        public void Dispose()
        {
            foreach (int process in _groups)
            {
                kill(-process, SigKill);
                kill(process, SigKill);
            }

            Directory.Delete(Folder, true);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static IEnumerable<(int Id, string State, int Parent, int Group)> Processes()
        {
            foreach (string folder in Directory.GetDirectories("/proc").Where(folder => char.IsDigit(Path.GetFileName(folder)[0])))
            {
                string stat;
                try
                {
                    stat = File.ReadAllText(Path.Combine(folder, "stat"));
                }
                catch (IOException)
                {
                    continue;
                }

                string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                yield return (int.Parse(stat.Substring(0, stat.IndexOf(' '))), fields[0], int.Parse(fields[1]), int.Parse(fields[2]));
            }
        }

        [DllImport("libc")]
        private static extern int kill(int pid, int signal);

        private void Append(string line)
        {
            lock (_output)
            {
                _output.AppendLine(line);
            }
        }
    }
}
