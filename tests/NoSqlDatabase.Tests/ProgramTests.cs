using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace NationalInstruments.Skyline.NoSqlDatabase.Tests
{
    /// <summary>
    /// The program run as a process, as the README starts it.
    /// </summary>
    public class ProgramTests
    {
        private const string Settings = "\"Mongo.Port\": \"{0}\", \"Mongo.User\": \"dbservice\", \"Mongo.Password\": \"secret\"";
        private const string Running = "NoSqlDatabase state: Running";
        private const string Faulted = "NoSqlDatabase state: Faulted";
        private const string Authenticated = "authenticated as dbservice";

        [Fact]
        public void InvalidPathExitsWithOneAfterReportingUnknownArguments()
        {
            using (var host = new Host(null))
            {
                host.Start("--path=" + Host.Mongod, "--verbose", "--path=/nonexistent");
                Assert.Equal(1, host.Exit());
                Assert.Contains("ignoring unknown argument: --verbose", host.Output);
                Assert.Contains("Invalid path: /nonexistent", host.Output);
            }

            using (var host = new Host(null))
            {
                host.Start();
                Assert.Equal(1, host.Exit());
                Assert.Contains("Invalid path: ", host.Output);
            }
        }

        [Fact]
        public void MissingSettingsFaultTheServiceAndSigintStopsTheHost()
        {
            using (var host = new Host(null))
            {
                Process process = host.Start("--path=" + Host.Mongod);
                host.WaitFor("NoSqlDatabase service (" + Environment.MachineName + ") is running.");
                host.WaitFor("InvalidConfiguration");
                host.WaitFor(Faulted);
                Stop(host, process);
            }
        }

        [Fact]
        public void LaunchesPingsAndStopsTheDatabaseLoggingBesideLogPath()
        {
            using (var host = new Host(Settings))
            {
                string logPath = Path.Combine(host.Folder, "db.log");
                Process process = host.Start("--path=" + Host.Mongod, "--args=" + host.MongodArgs, "--logPath=" + logPath);
                host.WaitFor(Running);
                int child = host.Child();

                var watch = Stopwatch.StartNew();
                Stop(host, process);
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "stopping took " + watch.Elapsed);
                Assert.True(SpinWait.SpinUntil(() => !host.GroupAlive(child), 10000));
                Assert.Contains(Authenticated, File.ReadAllText(logPath));
                Assert.Contains(Authenticated, File.ReadAllText(Path.Combine(host.Folder, "db.current.log")));
            }
        }

        [Fact]
        public void LogsToTheDefaultFolderAndEndsWithTheExitCodeOfTheChild()
        {
            using (var host = new Host(Settings))
            {
                host.Start("--path=" + Host.Mongod, "--args=" + host.MongodArgs);
                host.WaitFor(Running);
                host.Signal(host.Child(), Host.SigTerm);

                Assert.Equal(128 + Host.SigTerm, host.Exit());
                string log = Path.Combine(host.Shared, "Skyline", "NoSqlDatabase", "log");
                Assert.Contains(Authenticated, File.ReadAllText(Path.Combine(log, "log.txt")));
                Assert.Contains(Authenticated, File.ReadAllText(Path.Combine(log, "log.current.txt")));
            }

            using (var host = new Host(Settings))
            {
                host.Start("--path=" + Host.Mongod, "--args=" + host.MongodArgs);
                host.WaitFor(Running);
                host.Signal(host.Database(host.Child()), Host.SigTerm);
                Assert.Equal(0, host.Exit());
            }
        }

        [Fact]
        public void DatabaseEndingBeforeConfigurationFaultsTheService()
        {
            using (var host = new Host(Settings))
            {
                Process process = host.Start("--path=/bin/true");
                host.WaitFor("Mongo exited before NoSqlDatabase was configured");
                host.WaitFor(Faulted);
                Stop(host, process);
            }
        }

        [Fact]
        public void ExternalDatabaseIsPingedUntilItAnswersAndNotLaunched()
        {
            string custom = "\"Mongo.CustomConnectionString\": \"mongodb://dbservice:secret@localhost:{0}/?serverSelectionTimeoutMS=200\"";
            using (var host = new Host(custom + ", \"Mongo.IsExternal\": \"TRUE\""))
            {
                Process process = host.Start("--path=" + Host.Mongod);
                host.WaitFor("Retrying.");
                host.Spawn(Host.Mongod, host.MongodArgs.Split(' '));
                host.WaitFor(Running);

                Assert.Contains(Authenticated, host.Output);
                Assert.False(Directory.Exists(Path.Combine(host.Shared, "Skyline", "NoSqlDatabase", "log")));
                Stop(host, process);
            }
        }

        [Fact]
        public void FailedAuthenticationWritesTheCrashLog()
        {
            using (var host = new Host(Settings.Replace("secret", "wrong") + ", \"Mongo.IsExternal\": \"true\""))
            {
                host.Spawn(Host.Mongod, host.MongodArgs.Split(' '));
                host.Start("--path=" + Host.Mongod);

                Assert.NotEqual(0, host.Exit());
                string crashLog = File.ReadAllText(Path.Combine(host.Data, "Logs", "crashlog_nosqldatabase.txt"));
                Assert.Matches(@"\d+/\d+/\d{4} \d+:\d+:\d+", crashLog);
                Assert.Contains("NoSqlDatabase " + Environment.MachineName, crashLog);
                Assert.Contains("MongoAuthenticationException", crashLog);
            }
        }

        private static void Stop(Host host, Process process)
        {
            host.Signal(process.Id, Host.SigInt);
            Assert.Equal(0, host.Exit());
            foreach (string line in new[] { "Stopping NoSqlDatabase " + Environment.MachineName, "All services stopped", "done" })
            {
                Assert.Contains(line, host.Output);
            }
        }
    }
}
