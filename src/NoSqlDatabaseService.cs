/*
 * Runs a MongoDB server as a child process and reports the service as configured once the database
 * answers a ping. TrySetConfiguration builds the connection string, launches the child through
 * cmd.exe unless the configuration marks the database as external, and then pings with retries;
 * success sets _configured. The child's Exited handler uses _configured and _killed to choose
 * between three outcomes: ending the host with the child's exit code, marking the service faulted,
 * or ignoring an exit caused by shutdown. Shutdown and Dispose both stop the child with Ctrl+C,
 * then force a kill after ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using Console = NationalInstruments.Skyline.MessageBus.Console;

namespace NationalInstruments.Skyline.NoSqlDatabase
{
    /// <summary>
    /// Implements the NoSqlDatabase Service.
    /// </summary>
    public class NoSqlDatabaseService : ManagedServiceBase
    {
        /// <summary>
        /// Service Internal Name.
        /// </summary>
        public const string Name = "NoSqlDatabase";

        /// <summary>
        /// Number of attempts made by TestDatabaseConnection; only a timeout uses up an attempt and
        /// leads to another try.
        /// </summary>
        private const int NumberOfDatabaseConnectionRetries = 90;
        private static readonly string RotateLogsExePath = Path.Combine(SkylinePathConstants.SharedProgramFilesDirectory, "Skyline", "NoSqlDatabase", "rotatelogs.exe");
        /// <summary>
        /// Used when no --logPath= was given; BuildLaunchMongoCmd creates it when needed.
        /// </summary>
        private static readonly string DefaultMongoLogDir = Path.Combine(SkylinePathConstants.SharedProgramFilesDirectory, "Skyline", "NoSqlDatabase", "log");
        private const string DefaultMongoLogFileName = "log.txt";

        /// <summary>
        /// Fallbacks passed to DatabaseConnectionInfo for when the section lacks Mongo.User,
        /// Mongo.Password or Mongo.Database.
        /// </summary>
        public static readonly string DefaultMongoUser = "dbservice";
        public static readonly string DefaultMongoPassword = "<password>";
        public static readonly string DefaultMongoDatabase = "admin";

        /// <summary>
        /// Stays null for an external database because Launch never runs; KillChild and Dispose
        /// then have no child to act on.
        /// </summary>
        private Process _process;
        /// <summary>
        /// Set only after a successful ping; the Exited handler reads it.
        /// </summary>
        private bool _configured;
        /// <summary>
        /// Set by KillChild before it signals the child, so the Exited handler ignores the exit
        /// this causes.
        /// </summary>
        private bool _killed;
        private bool _disposed;

        private static ManagedServiceBuilder GetServiceBuilder(string serviceName)
        {
            // Requests configuration and asks only for this service's own section.
            return new ManagedServiceBuilder(serviceName)
            {
                NoConfigurationRequest = false,
                ConfigurationSections = new List<string> { Name }
            };
        }

        public NoSqlDatabaseService(string serviceName, ManualResetEvent shutdownEvent) : base(GetServiceBuilder(serviceName), shutdownEvent)
        {
            Initialize();
        }

        protected override Error TrySetConfiguration(List<SkylineMessageLibrary.ConfigurationMessages.SectionKeyValues> sections)
        {
            var section = ConfigurationManagerService.GetSection(sections, Name);

            if (section == null)
            {
                TraceLogger.Error("NoSqlDatabase Configuration Missing. Please check NoSqlDatabase.json in Config directory");
                return new Error(ErrorCodes.InvalidConfiguration);
            }

            var connInfo = new DatabaseConnectionInfo();

            string conn = connInfo.BuildMongoConnectionString(
                section,
                DefaultMongoUser,
                DefaultMongoPassword,
                DefaultMongoDatabase,
                TraceLogger);

            // Null from the builder means a required field was empty, and the builder has already
            // logged that.
            if (string.IsNullOrEmpty(conn))
            {
                TraceLogger.Error("Invalid database configuration. Please check NoSqlDatabase.json in Config directory");
                return new Error(ErrorCodes.InvalidConfiguration);
            }

            var isExternal = ConfigurationManagerService.GetValue(
                section,
                "Mongo.IsExternal",
                null);

            // Any value other than a case-insensitive "true", including a missing key, launches
            // the local child process.
            if (string.IsNullOrEmpty(isExternal) || !isExternal.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                Launch();
            }

            // connInfo.Database is filled in by the BuildMongoConnectionString call above, so this
            // line must come after it.
            var database = new MongoClient(conn).GetDatabase(connInfo.Database);
            Error error = TestDatabaseConnection(database);

            if (error == null)
            {
                // _configured stays false on failure, so a later child exit faults the service
                // instead of ending the host.
                _configured = true;
            }

            return error;
        }

        /// <summary>
        /// Tests the connection to the mongo database.  Mongo will need a little time to startup after the launch,
        /// so we'll retry several times on timeouts to get connected.
        /// </summary>
        /// <param name="database">IMongoDatabase instance under test.</param>
        /// <returns>Error if connection fails, else null.</returns>
        private Error TestDatabaseConnection(IMongoDatabase database)
        {
            for (int i = 0; i < NumberOfDatabaseConnectionRetries; i++)
            {
                try
                {
                    var result = database.RunCommand<MongoDB.Bson.BsonDocument>(
                        new MongoDB.Bson.BsonDocument("ping", 1));

                    // A reply without ok equal to 1 means the server did answer, so the check ends
                    // at once with an error instead of retrying.
                    if (!result.TryGetValue("ok", out MongoDB.Bson.BsonValue ok) || ok != 1)
                    {
                        TraceLogger.Error(string.Format("Unable to authenticate connection to Mongo database. Please check NoSqlDatabase.json in Config directory: ping returned {0}", result));
                        return new Error(ErrorCodes.InvalidConfiguration);
                    }

                    return null;
                }
                catch (TimeoutException ex)
                {
                    // Only the last failed attempt logs the exception details; earlier attempts
                    // log a short retry notice. Exceptions other than TimeoutException are not
                    // caught here.
                    TraceLogger.Error(i < NumberOfDatabaseConnectionRetries - 1
                        ? "Unable to authenticate connection to Mongo database. Retrying."
                        : string.Format("Unable to authenticate connection to Mongo database. Please check NoSqlDatabase.json in Config directory: {0}", ex));
                }
            }

            // Reached only when every attempt timed out.
            return new Error(ErrorCodes.InvalidConfiguration);
        }

        private void Launch()
        {
            // EnableRaisingEvents has to be true for the Exited handler below to fire.
            _process = new Process
            {
                EnableRaisingEvents = true,
                StartInfo =
                {
                    FileName =
                        "cmd.exe",
                    Arguments =
                        BuildLaunchMongoCmd(),
                    UseShellExecute = false,
                    RedirectStandardInput =
                        true,
                    RedirectStandardError =
                        true,
                    RedirectStandardOutput =
                        true,
                    CreateNoWindow =
                        true,
                    ErrorDialog =
                        false,
                    WindowStyle =
                        ProcessWindowStyle.
                            Hidden
                }
            };
            _process.Exited += (object o, EventArgs e) =>
                               {
                                   if (_killed)
                                   {
                                       return;
                                   }

                                   if (_configured)
                                   {
                                       int exitCode = _process.ExitCode;
                                       // Cleared before exiting, so KillChild and Dispose find no
                                       // process to act on.
                                       _process = null;
                                       // Once the service is configured, the host process ends
                                       // with the child's exit code.
                                       Environment.Exit(exitCode);
                                   }
                                   else
                                   {
                                       TraceLogger.Error(
                                           "Mongo exited before NoSqlDatabase was configured");
                                       CurrentState =
                                           ServiceState.Faulted;
                                   }
                               };

            try
            {
                _process.Start();
                // The host never reads the child's output or error streams, so it closes them
                // right after start. The database's output goes through the pipe to rotatelogs
                // inside the command.
                _process.StandardError.Close();
                _process.StandardOutput.Close();
                ProcessMonitor.Instance.AddProcess(_process.Handle);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // If the child cannot be started, the host ends with exit code -2.
                Environment.Exit(-2);
            }
        }

        private string BuildLaunchMongoCmd()
        {
            // /C wraps the whole command in an extra pair of quotes that is closed at the end of
            // the rotatelogs part, so the quoted executable path survives cmd.exe's quote
            // stripping.
            var cmd = "/C \"\""
                + NoSqlDatabaseProgram.FileName + "\"";

            if (NoSqlDatabaseProgram.Arguments != null)
            {
                // The --args= text is appended unquoted, so it can hold several database options.
                cmd += " " + NoSqlDatabaseProgram.Arguments;
            }

            if (NoSqlDatabaseProgram.LogPath == null)
            {
                Directory.CreateDirectory(DefaultMongoLogDir);
                var defaultLogPath = Path.Combine(DefaultMongoLogDir, DefaultMongoLogFileName);
                var noExt = Path.GetFileNameWithoutExtension(DefaultMongoLogFileName);
                var ext = Path.GetExtension(DefaultMongoLogFileName);
                // With the default log.txt this gives log.current.txt in the same directory; that
                // path goes after -L, followed by the base log path, with -n 2 and a 4M size.
                var currentLogFileName = noExt + ".current" + ext;
                var defaultCurrentLogPath = Path.Combine(DefaultMongoLogDir, currentLogFileName);
                cmd += " | \"" + RotateLogsExePath + "\" -n 2 -L \"" + defaultCurrentLogPath + "\" \"" + defaultLogPath + "\" 4M\"";
            }
            else
            {
                var noExt = Path.GetFileNameWithoutExtension(NoSqlDatabaseProgram.LogPath);
                var ext = Path.GetExtension(NoSqlDatabaseProgram.LogPath);
                var currentLogFileName = noExt + ".current" + ext;
                // For --logPath=D:\logs\mongo.log this yields D:\logs\mongo.current.log.
                var currentLogPath = Path.Combine(Path.GetDirectoryName(NoSqlDatabaseProgram.LogPath), currentLogFileName);
                cmd += " | \"" + RotateLogsExePath + "\" -n 2 -L \"" + currentLogPath + "\" \"" + NoSqlDatabaseProgram.LogPath + "\" 4M\"";
            }

            return cmd;
        }

        protected override void Shutdown()
        {
            // The child is stopped before the base shutdown runs.
            KillChild();
            base.Shutdown();
        }

        private void KillChild()
        {
            // Because of _killed, repeated calls such as Shutdown followed by Dispose send Ctrl+C
            // and wait only once.
            if (_process != null && !_killed)
            {
                _killed = true;
                SystemControl.FreeConsoleAndSendCtrlC(_process.Id);

                // A Win32Exception or InvalidOperationException from waiting or killing is
                // swallowed so shutdown continues, for example when the process has already
                // exited.
                try
                {
                    // Waits up to ten seconds for the child to exit after Ctrl+C, then forces it
                    // to end.
                    if (!_process.WaitForExit(10000))
                    {
                        _process.Kill();
                    }
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Because of _disposed, a second Dispose skips the child cleanup but still calls the
            // base.
            if (disposing && !_disposed)
            {
                _disposed = true;
                KillChild();
                _process?.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
