/*
 * Holds the shared state and setup helpers for one Lasso run: options, environment, file system,
 * logger, and the base event data that outcome fields are added to. The constructor fills each
 * missing dependency with a default. The helpers pick the telemetry backend and service, the NLog
 * configuration and the verbosity, and can send a stored event read from a file. GetVerbosity also
 * stores its answer in UsedVerbosity.
 */
namespace Microsoft.Office.Lasso;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Office.Lasso.Interfaces;
using Microsoft.Office.Lasso.Telemetry;
using Microsoft.Office.Lasso.Utilities;
using Microsoft.Office.Lasso.Logging;

using NLog.Extensions.Logging;

using System.IO.Abstractions;


public class Lasso
{
    internal const string SelfSendEventCommandName = "send-async-event";

    /// <summary>
    /// Key names under which LassoMcMaster records run outcome and timing in BaseEventData.
    /// </summary>
    internal const string FieldNameExceptionType = "Exception.Type";
    internal const string FieldNameSuccess = "Success";
    internal const string FieldNameCLArgs = "CommandLineArgs";
    internal const string FieldNameResult = "Result";
    internal const string FieldNameStartTime = "start_time";
    internal const string FieldNameEndTime = "end_time";
    internal const string FieldNameDuration = "duration_milliseconds";
    internal const string FieldNameSetupDuration = "setup_milliseconds";
    internal const string FieldNameSelectedCommand = "selected_command";

    internal readonly LassoOptions Options;
    internal readonly TelemetryConfig TelemetryConfig;
    internal readonly IEnv Env;
    internal readonly IFileSystem FileSystem;
    internal readonly EventData BaseEventData;

    /// <summary>
    /// Name of the environment variable that GetVerbosity checks; nameof makes the variable name
    /// equal to this constant's name.
    /// </summary>
    internal const string LASSO_DEBUG = nameof(LASSO_DEBUG);

    public IServiceCollection ServiceCollection { get; internal set; }
    public ILogger Logger { get; }
    public static readonly string ExecuteEventName = "execute";

    public string? UsedVerbosity { get; internal set; }

    internal Lasso(
        LassoOptions options,
        IServiceCollection? serviceCollection = null,
        IEnv? env = null,
        IFileSystem? fileSystem = null,
        ILogger? logger = null,
        EventData? baseEventData = null)
    {
        Options = Require.NotNull(options);
        TelemetryConfig = Options.Telemetry;
        ServiceCollection = serviceCollection ?? new ServiceCollection();
        Env = env ?? new Env();
        FileSystem = fileSystem ?? new FileSystem();
        // The default logger uses the LassoMcMaster type as its category name.
        Logger = logger ?? new NLogLoggerFactory()
            .CreateLogger<LassoMcMaster>();
        BaseEventData = baseEventData ?? new();
    }

    internal TelemetryBackend TelemetryBackend()
    {
        Logger.LogDebug($"Setting Up Telemetry Backend as {TelemetryConfig.Backend}");
        // Any backend value other than ApplicationInsights or Aria, including StandardOut, falls
        // to the standard-output backend.
        return TelemetryConfig.Backend switch
        {
            TelemetryOutput.ApplicationInsights => new TelemetryBackendAppInsights(Logger!, TelemetryConfig.HideMachineName),
            TelemetryOutput.Aria => new TelemetryBackendAria(TelemetryConfig.AriaMapping, Logger!),
            _ => new TelemetryBackendStandardOut(Logger!),
        };
    }

    /// <summary>
    /// A None backend gets a stub service, and Async gets a service that does not take the backend
    /// passed in. Only the in-process service sends through telemetryBackend.
    /// </summary>
    internal ITelemetryService GetTelemetryService(TelemetryBackend telemetryBackend)
    {
        if (Options.Telemetry.Backend == TelemetryOutput.None)
            return new TelemetryServiceStub(Env, Logger, FileSystem, Options.Telemetry);

        if (Options.Telemetry.Async)
            return new TelemetryServiceAsync(Env, Logger, FileSystem, Options.Telemetry);

        return new TelemetryServiceInProc(Env, Logger, FileSystem, Options.Telemetry, telemetryBackend);
    }

    internal void RecordLogConfiguration()
    {
        if (Logger is not null)
            NLogConfigurator.RecordConfiguration(Logger);
    }

    internal INLogConfigProvider BuildNLogConfigProvider(string applicationName, string verbosity)
    {
        // The ADO configuration is chosen only when an option names a variable and that variable
        // is set. An empty value counts as set, because IsSet only checks for null.
        if (Options.EnvVariableToEnableADOTaskLogging != null
            && Env.IsSet(Options.EnvVariableToEnableADOTaskLogging))
            return new NlogConfiguratorADO(applicationName, verbosity);

        return new NLogConfigurator(applicationName, verbosity, Options.MinStderrLoglevel);
    }

    /// <summary>
    /// Precedence is the argument value, then LASSO_DEBUG, then DefaultVerbosity. For example,
    /// "--verbosity=" yields an empty string, which is treated as absent. LASSO_DEBUG="True" gives
    /// "debug", but "1" does not parse as a bool and falls through to the default.
    /// </summary>
    internal string GetVerbosity(string? verbosityArgValue = null)
    {
        if (!string.IsNullOrEmpty(verbosityArgValue))
            UsedVerbosity = verbosityArgValue;
        else
        {
            var envDebug = bool.TryParse(Env.Get(LASSO_DEBUG), out var debugValue) && debugValue;
            if (envDebug)
                UsedVerbosity = "debug";
            else
                UsedVerbosity = NLogConfigurator.VerbosityFromMSLogLevel(Options.DefaultVerbosity);
        }
        return UsedVerbosity;
    }

    internal IServiceProvider BuildServiceProvider() => ServiceCollection.BuildServiceProvider();

    // only the full form of verbosity is supported. no alias
    // patterns like --verbosity=debug and --verbosity debug
    internal string? FindVerbosityArg(string[] args)
    {
        var verbosityArgKey = "--verbosity";
        // Only the first matching argument is used. For ["--verbosity", "trace"] the result is
        // "trace". For ["--verbosity=info"] the text after '=' is returned, and a trailing
        // "--verbosity" with nothing after it yields null.
        for (int index = 0; index < args.Length; index++)
        {
            var arg = args[index];
            if (arg.StartsWith(verbosityArgKey))
            {
                if (arg.Length > verbosityArgKey.Length && arg[verbosityArgKey.Length] == '=')
                {
                    return arg[(verbosityArgKey.Length + 1)..];
                }
                if (index + 1 < args.Length)
                {
                    return args[index + 1];
                }
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// args[1] must hold the event file path; Execute only calls this when at least two arguments
    /// exist. Returns 0 only if the send succeeds, and 1 if the file cannot be loaded or the send
    /// fails.
    /// </summary>
    internal int SendAsyncTelemetry(string[] args, TelemetryBackend telemetryBackend)
    {
        var filePath = args[1];
        Logger.LogDebug("Logging event from file " + filePath);
        Event evt;
        try
        {
            evt = Event.FromFile(FileSystem, filePath);
        }
        catch (Exception e)
        {
            Logger.LogCritical($"Failed to load event from file '{filePath}'");
            Logger.LogCritical(e.Message);
            Logger.LogCritical(e.StackTrace);
            return 1;
        }
        var sendSuccessful = telemetryBackend.Send(evt);
        if (sendSuccessful)
        {
            // The file is deleted only after a successful send. A failed delete logs a warning but
            // still returns 0.
            try
            {
                FileSystem.File.Delete(filePath);
            }
            catch (IOException)
            {
                Logger.LogWarning($"Could not clean up {filePath}");
            }
        }
        return sendSuccessful ? 0 : 1;
    }
}
