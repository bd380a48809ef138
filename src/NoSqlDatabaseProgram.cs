/*
 * Hosts the database service as a console process. Main initializes system control, hooks crash
 * logging and a shutdown action, parses command-line options into static properties, creates the
 * service and then blocks on a stop event until it is signaled. The service reads the parsed path,
 * arguments and log path later, when it builds its child command, so ParseArgs has to run before
 * Start. Unhandled exceptions are appended to a crash log that names the running service when
 * there is one.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineUtilities;
using Console = NationalInstruments.Skyline.MessageBus.Console;

namespace NationalInstruments.Skyline.NoSqlDatabase
{
    internal class NoSqlDatabaseProgram
    {
        private ManagedServiceBase _service;

        /// <summary>
        /// Executable path from --path=; ParseArgs ends the process with exit code 1 when it is
        /// empty or no file exists there.
        /// </summary>
        internal static string FileName { get; private set; }

        internal static string Arguments { get; private set; }

        /// <summary>
        /// Null when --logPath= is absent, which makes the service fall back to its default log
        /// directory.
        /// </summary>
        internal static string LogPath { get; private set; }

        public static int Main(string[] args)
        {
            SystemControl.Initialize();
            var prog = new NoSqlDatabaseProgram();

            AppDomain.CurrentDomain.UnhandledException +=
                prog.ExceptionHandler;

            SystemControl.RegisterShutdownAction(prog.Stop);

            bool started;
            // The event is handed to the service as its shutdown event; WaitOne blocks Main until
            // it is set, and the using block disposes it afterwards.
            using (var stopEvent = new ManualResetEvent(false))
            {
                prog.ParseArgs(args);

                started = prog.Start(stopEvent);

                stopEvent.WaitOne();
            }

            Console.WriteLine("done");
            SystemControl.Shutdown();
            // Start always returns true, so reaching this line yields exit code 0.
            return started ? 0 : -1;
        }

        [SuppressMessage(
            "StyleCop.CSharp.MaintainabilityRules",
            "SA1400:Access modifier should be declared",
            Justification =
            "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        private void ParseArgs(string[] args)
        {
            // Prefixes match case-sensitively. When an option appears more than once, the last one
            // wins because each match overwrites the property.
            foreach (string arg in args)
            {
                if (arg.StartsWith("--path=", StringComparison.Ordinal))
                {
                    FileName = arg.Substring("--path=".Length);
                }
                else if (arg.StartsWith(
                         "--args=",
                         StringComparison.Ordinal))
                {
                    Arguments = arg.Substring("--args=".Length);
                }
                else if (arg.StartsWith(
                         "--logPath=",
                         StringComparison.Ordinal))
                {
                    LogPath = arg.Substring("--logPath=".Length);
                }
                else
                {
                    Console.WriteLine(
                        "ignoring unknown argument: {0}",
                        arg);
                }
            }

            // Checked after the loop, so the order of the options doesn't matter.
            if (string.IsNullOrEmpty(FileName) || !File.Exists(FileName))
            {
                Console.WriteLine("Invalid path: {0}", FileName);
                Environment.Exit(1);
            }
        }

        [SuppressMessage(
            "StyleCop.CSharp.MaintainabilityRules",
            "SA1400:Access modifier should be declared",
            Justification =
            "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        private bool Start(ManualResetEvent stopEvent)
        {
            AddService(new NoSqlDatabaseService(
                NoSqlDatabaseService.Name,
                stopEvent));

            return true;
        }

        private void ExceptionHandler(
            object sender,
            UnhandledExceptionEventArgs args)
        {
            var ex = (Exception)args.ExceptionObject;

            // FileMode.Append creates the file if needed and adds each crash after the earlier
            // ones.
            using (var log = new FileStream(
                       Path.Combine(
                           SkylinePathConstants.LogDirectory,
                           "crashlog_nosqldatabase.txt"),
                       FileMode.Append))
            {
                var sb = new StringBuilder();
                sb.AppendLine(
                    "=================================================");
                sb.AppendLine(
                    DateTime.Now.ToString(
                        System.Globalization.CultureInfo
                            .InvariantCulture));
                // _service is null when the crash happens before AddService, so this line then
                // holds only a space.
                sb.AppendLine(
                    _service?.ServiceName + " " + _service?.InstanceName);
                sb.AppendLine(ex.ToString());
                sb.AppendLine(
                    "=================================================");

                byte[] buf = Encoding.UTF8.GetBytes(sb.ToString());
                log.Write(buf, 0, buf.Length);
            }
        }

        private void AddService(ManagedServiceBase service)
        {
            _service = service;
            Console.WriteLine(
                "{0} service ({1}) is running.",
                service.ServiceName,
                service.InstanceName);
        }

        private void Stop()
        {
            // There is nothing to stop when the shutdown action runs before Start has added a
            // service.
            if (_service == null)
            {
                return;
            }

            Console.WriteLine(
                "Stopping {0} {1}",
                _service.ServiceName,
                _service.InstanceName);
            // Disposing the service is what stops its database child process.
            _service.Dispose();
            Console.WriteLine("All services stopped");
        }
    }
}
