/*
 * Sends each telemetry event out of process. The event is first stored to a file, then a hidden
 * child process is started on this program's own executable with a send-async-event argument
 * naming that file, so the caller does not wait for delivery. The constructor works out which
 * executable to launch, and falls back to running the entry assembly through dotnet when no
 * executable exists beside it. A failure to start the child is logged rather than thrown, and a
 * DllNotFoundException while storing drops the event silently.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;


using McMaster.Extensions.CommandLineUtils;
using Microsoft.Extensions.Logging;
using Microsoft.Office.Lasso.Interfaces;

using IFS = System.IO.Abstractions.IFileSystem;

namespace Microsoft.Office.Lasso.Telemetry
{
    public class TelemetryServiceAsync : TelemetryServiceBase, ITelemetryService
    {
        const string dotnet = "dotnet";

        string appPath;
        bool onWindows = true;

        /// <summary>
        /// Location of the entry assembly. It can be empty, as in a single-file app, and then the
        /// constructor builds the path from the first command-line argument instead.
        /// </summary>
        string dllPath = Assembly.GetEntryAssembly().Location;

        public TelemetryServiceAsync(
            IEnv env,
            ILogger logger,
            IFS fileSystem,
            TelemetryConfig config
            ) : base(env, logger, fileSystem, config)
        {
            // Only an Unset backend is refused here; any other value is accepted.
            if (_config.Backend == TelemetryOutput.Unset)
            {
                throw new ArgumentException($"Fast Telemetry Servicve can only send events with an actual backend (Aria or AppInsights)");
            }
            
            onWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

            if (string.IsNullOrEmpty(dllPath))
            {
                appPath = Path.Combine(AppContext.BaseDirectory, Path.GetFileName(Environment.GetCommandLineArgs()[0]));
            }
            else
            {
                // Turns the dll path into the sibling executable's path. For example,
                // /app/tool.dll becomes /app/tool.exe on Windows and /app/tool elsewhere.
                appPath = dllPath.Replace(".dll", onWindows ? ".exe" : string.Empty);
            }
            _logger.LogDebug(@"initial appPath set to " + appPath);
            
            // When no file exists at that path, the launcher becomes dotnet, which ProcessEvent
            // detects so it can put the dll path first. If dotnet itself cannot be located,
            // appPath is left pointing at the missing file.
            if (!_fileSystem.File.Exists(appPath))
            {
                if (string.IsNullOrWhiteSpace(DotNetExe.FullPath))
                {
                    _logger.LogWarning($"The appPath {appPath} does not exist and we could not find dotnet.exe to try to run {dllPath} directly. Aborting.");
                    return;
                }
                _logger.LogDebug(appPath + @" does not exist, setting to dotnet");
                appPath = dotnet;
            }
        }

        internal void ProcessEvent(string name, Event e)
        {

            string filepath;
            try
            {
                filepath = e.Store(_fileSystem);
                _logger.LogDebug($"Event {name} written to {filepath}");
            }
            catch (DllNotFoundException)
            {
                // This no op's the telemetry event if the
                // native build tools are not installed and
                // lasso is being run via dotnet directly.
                return;
            }

            // Both paths are quoted so spaces survive. Under dotnet the full line reads
            // "/app/tool.dll" send-async-event "/tmp/e.json".
            string args = $@"send-async-event ""{filepath}""";
            if (appPath == dotnet)
            {
                args = $@"""{dllPath}"" {args}";
            }

            _logger.LogDebug("ProcessEvent: Using appPath: " + appPath);
            _logger.LogDebug("ProcessEvent: Using args   : " + args);

            try
            {
                using Process sender = new Process();
                // Disposing the Process object at the end of the block only releases this handle;
                // the child keeps running and is never waited for.
                sender.StartInfo.FileName = appPath;
                sender.StartInfo.Arguments = args;
                sender.StartInfo.CreateNoWindow = true;
                sender.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // Shell execute is used only on Windows; elsewhere the standard streams are
                // redirected instead. The two settings are kept opposite because redirection
                // requires UseShellExecute to be false.
                sender.StartInfo.UseShellExecute = onWindows;
                sender.StartInfo.RedirectStandardOutput = !onWindows;
                sender.StartInfo.RedirectStandardError = !onWindows;
                sender.StartInfo.RedirectStandardInput = !onWindows;
                if (!sender.Start())
                {
                    _logger.LogWarning("Failed to start proccess to send telemetry event " + e.Name);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("ProcessEvent: Exception caught spawning send event process.");
                _logger.LogWarning(ex.Message);
            }
        }

        /// <summary>
        /// Wraps the data and the ingestion token into an Event, then reuses the overload that
        /// stores the event and spawns the child.
        /// </summary>
        protected override void ProcessEvent(string name, EventData eventData)
        {
            var e = new Event(name, eventData, _config.IngestionToken);
            ProcessEvent(name, e);
        }
    }
}
