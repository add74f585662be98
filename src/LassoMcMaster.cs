/*
 * Runs a McMaster CommandLineApplication and adds Lasso setup and telemetry around it. Execute may
 * be called only once per instance. It applies conventions, registers services, builds the
 * provider and configures NLog. The run then takes one of two paths: a process started with the
 * self-send command only forwards a stored event file, while any other run executes the
 * application. In the second case, the outcome, timing and selected command are added to
 * BaseEventData and the execute and command events are sent. The parse callback registered in the
 * constructor stores the selected command in CliTelemetryFieldsFactory, and the finally block in
 * Execute reads it back.
 */
using McMaster.Extensions.CommandLineUtils;
using McMaster.Extensions.CommandLineUtils.Abstractions;
using McMaster.Extensions.CommandLineUtils.Conventions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Office.Lasso.Extensions;
using Microsoft.Office.Lasso.Interfaces;
using Microsoft.Office.Lasso.Telemetry;
using Microsoft.Office.Lasso.Utilities;
using NLog.Extensions.Logging;
using System.Diagnostics.Contracts;
using System.IO.Abstractions;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Microsoft.Office.Lasso.Tests")]
namespace Microsoft.Office.Lasso;

public class LassoMcMaster : Lasso
{
    /// <summary>
    /// Set on the first Execute call, so any later call throws MultipleLassoExecutionsException.
    /// </summary>
    private bool hasRun;
    private readonly CommandLineApplication _application;
    private TelemetryBackend? _telemetryBackend = null;
    /// <summary>
    /// Assigned only when telemetry is enabled; while it is null, the finally block in Execute
    /// sends no events.
    /// </summary>
    private ITelemetryService? _appTelemetryService = null;
    private bool _debug;
    private string? _verbosity;

    public LassoMcMaster(
        CommandLineApplication application,
        LassoOptions options,
        IServiceCollection? serviceCollection = null,
        IEnv? env = null,
        IFileSystem? fileSystem = null,
        ILogger? logger = null,
        EventData? baseEventData = null
        ) : base(options, serviceCollection, env, fileSystem, logger, baseEventData)
    {
        _application = Require.NotNull(application);
        // The callback runs once parsing completes, which happens inside _application.Execute, and
        // records the chosen command for telemetry.
        _application.OnParsingComplete(ParseCallback);
    }

    public int Execute(string[] args)
    {
        if (hasRun) throw new MultipleLassoExecutionsException();
        hasRun = true;

        // CreateDirectory does nothing if the temp directory already exists.
        FileSystem.Directory.CreateDirectory(FileSystem.Path.GetTempPath());

        // "--debug" replaces the configured backend with StandardOut. This must happen before
        // TelemetryBackend() runs on the lines below, or it would have no effect.
        _debug = args.Contains("--debug");
        if (_debug)
        {
            TelemetryConfig.Backend = TelemetryOutput.StandardOut;
        }

        // Kept in a field because AddDefaultServices turns it into the final verbosity through
        // GetVerbosity.
        _verbosity = FindVerbosityArg(args);
        _telemetryBackend = TelemetryBackend();

        AddConventions();

        // Checked after AddConventions, whose conventions include setting the app name from the
        // entry assembly.
        Require.NotNullAndNotEmpty(_application.Name);

        // which OptionsComparison is best suited to parse the args
        _application.SetOptionsComparison(_application.OptionsComparison);

        // If the EventNamespace coming from the config is missing, this uses the application name as EventNamespace.
        // This only affects this class and not an eventual usage of CliTelemetryFieldsFactory.
        if (string.IsNullOrEmpty(TelemetryConfig.EventNamespace))
            TelemetryConfig.EventNamespace = _application.Name;

        TelemetryConfig.AppName = _application.Name;

        AddDefaultServices(args);

        IServiceProvider provider = BuildServiceProvider();

        // Disable the console logging if this is the async task. Async task log to file, rather than console to avoid confusing startup order issues.
        var sendingTelemetryProcess = args.Length >= 2 && args[0] == SelfSendEventCommandName && args[1].EndsWith("tmp");
        NLog.LogManager.Configuration = provider.GetRequiredService<INLogConfigProvider>().GetConfig(!sendingTelemetryProcess);

        // If this is the async telemetry sender process, send the telemetry file.
        // Must do this after the configuration of the logger is complete to avoid
        // multiple configurations of NLog and the resulting duplicate messages.
        if (sendingTelemetryProcess)
        {
            return SendAsyncTelemetry(args, _telemetryBackend);
        }

        // Needs the built provider, so command models can receive the registered services through
        // their constructors.
        _application.Conventions!.UseConstructorInjection(provider);

        RecordLogConfiguration();

        // Options also forces this skip whenever any SkipFields are given.
        if (!Options.SkipCommandLineReporting)
        {
            var commandLine = string.Join(" ", args);
            BaseEventData.Add(FieldNameCLArgs, commandLine);
            Logger?.LogDebug("CommandLineArgs: {CommandLine}",commandLine);
        }

        int result;
        try
        {
            result = _application.Execute(args);
            // Success is true only for exit code 0. For example, a result of 2 records
            // Success=false and Result=2.
            BaseEventData.Add(FieldNameSuccess, result == 0);
            BaseEventData.Add(FieldNameResult, result);
        }
        catch (CommandParsingException ex)
        {
            BaseEventData.Add(FieldNameSuccess, false);
            // With the reporting skip on, only the exception type name is recorded, not the
            // message.
            if (Options.SkipCommandParsingExceptionMessageReporting)
                BaseEventData.Add(FieldNameExceptionType, typeof(CommandParsingException).ToString());
            else
                BaseEventData.Add(ex);

            Logger?.LogError(ex.Message);

            // Suggestions are logged only for an unrecognized command or option that has close
            // matches, each on its own indented line.
            if (ex is UnrecognizedCommandParsingException unrecognizedEx
                && unrecognizedEx.NearestMatches?.Any() == true)
            {
                Logger?.LogWarning("The most similar options are:"
                    + Environment.NewLine
                    + "    "
                    + string.Join(Environment.NewLine + "    ", unrecognizedEx.NearestMatches));
            }
            result = 1;
        }
        catch (Exception ex)
        {
            BaseEventData.Add(FieldNameSuccess, false);
            BaseEventData.Add(ex);

            // The rethrow still runs the finally block, so telemetry is sent before the exception
            // leaves Execute.
            if(Options.ThrowUnhandledExceptions) throw;

            Logger!.LogError(ex.Message);
            Logger!.LogError("An unexpected error ocurred. Re-run with --verbosity=debug for more info.");
            Logger!.LogDebug(ex.ToString());

            result = 1;
        }
        finally
        {
            if (_appTelemetryService is not null)
            {
                var endTime = DateTime.UtcNow;
                // Example: ProcessStart 10:00:00.000, SessionStart 10:00:00.250 and end
                // 10:00:01.000 give setup 250 ms and duration 1000 ms. Without ProcessStart, the
                // duration is measured from SessionStart and no setup time is recorded.
                if(Options.ProcessStart.HasValue)
                {
                    BaseEventData.Add(FieldNameSetupDuration, (Options.SessionStart - Options.ProcessStart.Value).TotalMilliseconds);
                    BaseEventData.Add(FieldNameStartTime, Options.ProcessStart.Value);
                    BaseEventData.Add(FieldNameEndTime, endTime);
                    BaseEventData.Add(FieldNameDuration, (endTime - Options.ProcessStart.Value).TotalMilliseconds);
                }
                else
                {
                    BaseEventData.Add(FieldNameStartTime, Options.SessionStart);
                    BaseEventData.Add(FieldNameEndTime, endTime);
                    BaseEventData.Add(FieldNameDuration, (endTime - Options.SessionStart).TotalMilliseconds);
                }

                if (Options.SendExecuteEvent)
                {
                    // ExecuteEventData is registered by AddDefaultServices whenever telemetry is
                    // enabled and SendExecuteEvent is set, which is the only case where this
                    // branch runs. If no command was selected, an empty name is recorded.
                    var executeEventData = BaseEventData + provider.GetService<ExecuteEventData>();
                    executeEventData!.Add(FieldNameSelectedCommand, CliTelemetryFieldsFactory.SelectedCommandName ?? "");

                    _appTelemetryService.SendEvent(ExecuteEventName, executeEventData);
                }

                // The event is named after the selected command, for example "command_build".
                // Fields listed in SkipFields are passed to the decorator.
                if (Options.SendCommandEvents
                    && CliTelemetryFieldsFactory.SelectedCommandName is not null)
                {
                    var commandEventData = BaseEventData + provider.GetService<CommandExecuteEventData>();
                    CliTelemetryFieldsFactory.DecorateFields(commandEventData!, Options.SkipFields);

                    _appTelemetryService.SendEvent(GetCommandEventName(), commandEventData);
                }
            }
        }

        // When ReturnExitCode is false, the process exits here with the result code, and the
        // return that follows is never reached.
        if (!Options.ReturnExitCode)
        {
            Environment.Exit(result);
        }
        return result;
    }

    private void ParseCallback(ParseResult parse)
    {
        CliTelemetryFieldsFactory.SetSelectedCommand(parse.SelectedCommand);
    }

    /// <summary>
    /// Registers the McMaster attribute and model conventions, plus StandardOptions, before the app
    /// name is checked and arguments are parsed.
    /// </summary>
    private void AddConventions()
    {
        _application.Conventions!
            .UseAttributes()
            .SetAppNameFromEntryAssembly()
            .SetRemainingArgsPropertyOnModel()
            .SetSubcommandPropertyOnModel()
            .SetParentPropertyOnModel()
            .UseOnExecuteMethodFromModel()
            .UseOnValidateMethodFromModel()
            .UseOnValidationErrorMethodFromModel()
            .UseCommandNameFromModelType()
            .AddConvention(new StandardOptions());
    }

    /// <summary>
    /// Must run after TelemetryBackend() and FindVerbosityArg, since both values are used here, and
    /// before BuildServiceProvider. Calling GetVerbosity here also sets UsedVerbosity.
    /// </summary>
    private void AddDefaultServices(IEnumerable<string> args)
    {
        ServiceCollection
            .AddLogging(builder =>
            {
                builder.AddNLog(new NLogProviderOptions { CaptureMessageTemplates = true, CaptureMessageProperties = true });
                builder.SetMinimumLevel(LogLevel.Trace);
            })
            .AddSingleton(FileSystem)
            .AddSingleton(Env)
            .AddSingleton(BuildNLogConfigProvider(_application.Name, GetVerbosity(_verbosity)))
            .AddSingleton<IOriginalArgs>(new OriginalArgs(args, _debug));

        // The telemetry service and event data objects are registered only when telemetry is
        // enabled. Otherwise _appTelemetryService stays null.
        if (TelemetryConfig.Enabled)
        {
            _appTelemetryService = GetTelemetryService(_telemetryBackend!);
            ServiceCollection.AddSingleton(_appTelemetryService);
            if (Options.SendExecuteEvent)
            {
                ServiceCollection.AddSingleton(new ExecuteEventData());
            }
            if (Options.SendCommandEvents)
            {
                ServiceCollection.AddSingleton(new CommandExecuteEventData());
            }
        }
    }

    private string GetCommandEventName()
    {
        return $"command_{CliTelemetryFieldsFactory.SelectedCommandName}";
    }
}
