// Stand-in for the service framework's message bus (NationalInstruments.Skyline.MessageBus): a service
// base that reads its settings sections from <data folder>/Config/<section>.json, console output,
// shutdown on SIGINT/SIGTERM and Ctrl+C to a child's process group. Only the members the host calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// States that a service goes through.
    /// </summary>
    public enum ServiceState
    {
        Configuring,
        Running,
        Faulted
    }

    /// <summary>
    /// Names a service and the settings sections it asks for.
    /// </summary>
    public class ManagedServiceBuilder
    {
        public ManagedServiceBuilder(string serviceName)
        {
            ServiceName = serviceName;
        }

        public string ServiceName { get; }

        public bool NoConfigurationRequest { get; set; }

        public List<string> ConfigurationSections { get; set; } = new List<string>();
    }

    /// <summary>
    /// Base of a hosted service: hands its settings to TrySetConfiguration on a background thread and
    /// sets the shutdown event once on Shutdown.
    /// </summary>
    public abstract class ManagedServiceBase : IDisposable
    {
        private readonly ManagedServiceBuilder _builder;
        private readonly ManualResetEvent _shutdownEvent;
        private ServiceState _currentState;
        private int _shutdown;

        protected ManagedServiceBase(ManagedServiceBuilder builder, ManualResetEvent shutdownEvent)
        {
            _builder = builder;
            _shutdownEvent = shutdownEvent;
            TraceLogger = new TraceLogger(builder.ServiceName);
        }

        public string ServiceName => _builder.ServiceName;

        public string InstanceName => Environment.MachineName;

        public ITraceLogger TraceLogger { get; }

        public ServiceState CurrentState
        {
            get => _currentState;
            protected set
            {
                _currentState = value;
                Console.WriteLine("{0} state: {1}", ServiceName, value);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Initialize()
        {
            if (!_builder.NoConfigurationRequest)
            {
                CurrentState = ServiceState.Configuring;
                new Thread(Configure) { IsBackground = true }.Start();
            }
        }

        protected virtual Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            return null;
        }

        protected virtual void Shutdown()
        {
            if (Interlocked.Exchange(ref _shutdown, 1) == 0)
            {
                _shutdownEvent.Set();
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Shutdown();
            }
        }

        private void Configure()
        {
            var sections = new List<SectionKeyValues>();
            foreach (string name in _builder.ConfigurationSections)
            {
                string file = Path.Combine(SkylinePathConstants.DataDirectory, "Config", name + ".json");
                if (!File.Exists(file))
                {
                    continue;
                }

                using (var json = JsonDocument.Parse(File.ReadAllText(file)))
                {
                    if (json.RootElement.TryGetProperty(name, out JsonElement section))
                    {
                        var values = new SectionKeyValues { Name = name };
                        foreach (JsonProperty property in section.EnumerateObject())
                        {
                            values.KeyValues[property.Name] = property.Value.ToString();
                        }

                        sections.Add(values);
                    }
                }
            }

            Error error = TrySetConfiguration(sections);
            if (error != null)
            {
                TraceLogger.Error("Configuration failed: " + error.Code);
            }

            CurrentState = error == null ? ServiceState.Running : ServiceState.Faulted;
        }
    }

    /// <summary>
    /// An error code and the owner it is registered under.
    /// </summary>
    public class ErrorCode
    {
        private ErrorCode(string owner, string name)
        {
            Owner = owner;
            Name = name;
        }

        public string Owner { get; }

        public string Name { get; }

        public static ErrorCode Register(string owner, string name)
        {
            return new ErrorCode(owner, name);
        }

        public override string ToString()
        {
            return Owner + "." + Name;
        }
    }

    /// <summary>
    /// Console output of the host, to standard output.
    /// </summary>
    public static class Console
    {
        public static void WriteLine(string value)
        {
            System.Console.WriteLine(value);
        }

        public static void WriteLine(string format, params object[] args)
        {
            System.Console.WriteLine(format, args);
        }
    }

    /// <summary>
    /// Runs the registered shutdown actions on SIGINT or SIGTERM instead of ending the process.
    /// </summary>
    public static class SystemControl
    {
        private const int SigInt = 2;
        private static readonly List<Action> _shutdownActions = new List<Action>();
        private static readonly List<PosixSignalRegistration> _registrations = new List<PosixSignalRegistration>();

        public static void Initialize()
        {
            foreach (PosixSignal signal in new[] { PosixSignal.SIGINT, PosixSignal.SIGTERM })
            {
                _registrations.Add(PosixSignalRegistration.Create(signal, OnSignal));
            }
        }

        public static void RegisterShutdownAction(Action action)
        {
            lock (_shutdownActions)
            {
                _shutdownActions.Add(action);
            }
        }

        /// <summary>
        /// Waits until a shutdown action that is running has finished.
        /// </summary>
        public static void Shutdown()
        {
            lock (_shutdownActions)
            {
            }
        }

        /// <summary>
        /// Sends SIGINT to the process group that processId leads; a group that is gone is ignored.
        /// </summary>
        public static void FreeConsoleAndSendCtrlC(int processId)
        {
            kill(-processId, SigInt);
        }

        [DllImport("libc")]
        private static extern int kill(int pid, int signal);

        private static void OnSignal(PosixSignalContext context)
        {
            context.Cancel = true;
            lock (_shutdownActions)
            {
                _shutdownActions.ForEach(action => action());
            }
        }
    }

    /// <summary>
    /// Stand-in for the job object that ties children to the host: keeps the handles it is given.
    /// </summary>
    public class ProcessMonitor
    {
        private readonly List<IntPtr> _handles = new List<IntPtr>();

        public static ProcessMonitor Instance { get; } = new ProcessMonitor();

        public void AddProcess(IntPtr handle)
        {
            lock (_handles)
            {
                _handles.Add(handle);
            }
        }
    }

    /// <summary>
    /// Writes a service's errors to standard error.
    /// </summary>
    internal class TraceLogger : ITraceLogger
    {
        private readonly string _serviceName;

        public TraceLogger(string serviceName)
        {
            _serviceName = serviceName;
        }

        public void Error(string message)
        {
            System.Console.Error.WriteLine("{0}: {1}", _serviceName, message);
        }
    }
}

namespace NationalInstruments.Skyline.MessageBus.Interfaces
{
    /// <summary>
    /// Trace output of a service.
    /// </summary>
    public interface ITraceLogger
    {
        void Error(string message);
    }
}
