/*
 * Runs a System.CommandLine root command once per instance and wraps it with logging setup,
 * dependency injection, a generic host and telemetry. Execute adds recursive --verbosity and
 * --debug options, then takes one of three paths. A suggest directive goes to RunSuggestDirective
 * for tab completion, a self-send-event call hands a saved event file to SendAsyncTelemetry, and
 * any other call is parsed and invoked inside the host. Outcome, exception and parse-error details
 * collect in BaseEventData, and the finally block sends them as execute and per-command events
 * when a telemetry service exists. CustomHelpAction, CommandErrorConfiguration and
 * CompletionAction support printing help, restoring unmatched-token settings after UseHost, and
 * writing sorted completions.
 */
using System.CommandLine;
using System.CommandLine.Completions;
using System.CommandLine.Help;
using System.CommandLine.Hosting;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Office.Lasso.Exceptions;
using Microsoft.Office.Lasso.Interfaces;
using Microsoft.Office.Lasso.Telemetry;
using NLog.Extensions.Logging;

namespace Microsoft.Office.Lasso;

// ReSharper disable once ClassTooBig
public class LassoSystemCommandLine : Lasso
{
    /// <summary>
    /// Telemetry field in suggest events that holds the name of the command being completed, or an
    /// empty string.
    /// </summary>
    internal const string FieldNameCommandToComplete = "command_to_complete";
    /// <summary>
    /// Execute changes the root command by adding options, actions and a host, so each instance
    /// runs it at most once.
    /// </summary>
    private bool hasRun;
    private readonly RootCommand _cliRootCommand;

    /// <summary>
    /// Chosen once from TelemetryConfig after the --debug check; SendAsyncTelemetry sends through
    /// it.
    /// </summary>
    private TelemetryBackend _telemetryBackend;
    /// <summary>
    /// Null unless telemetry is enabled or a suggest call is sampled; the finally blocks send
    /// events only when it is set.
    /// </summary>
    private ITelemetryService? _appTelemetryService;
    private bool _debug;
    /// <summary>
    /// Raw --verbosity value taken from args before parsing, so logging can be configured before
    /// anything else runs.
    /// </summary>
    private string? _verbosity;

    private string _verbosityFirstColumn = "--verbosity <debug>";

    private string _verbositySecondColumn =
        "Configure the minimum log level to show.\nAllowed values  trace, debug, info, warn, warning, error, critical, fatal, none, off.";

    public LassoSystemCommandLine(
        RootCommand cliRootCommand,
        LassoOptions options,
        IServiceCollection? serviceCollection = null,
        IEnv? env = null,
        System.IO.Abstractions.IFileSystem? fileSystem = null,
        ILogger? logger = null,
        EventData? baseEventData = null)
        : base(options, serviceCollection, env, fileSystem, logger, baseEventData)
    {
        _cliRootCommand = cliRootCommand;
    }

    // ReSharper disable once CyclomaticComplexity
    public int Execute(string[] args)
    {
        if (hasRun)
        {
            throw new MultipleLassoExecutionsException();
        }

        hasRun = true;

        // Recursive makes --verbosity and --debug accepted after any subcommand, not only at the
        // root.
        // With this HelpName and Description, help prints the verbosity row as
        // _verbosityFirstColumn followed by _verbositySecondColumn.
        var verbosity = new Option<string>("--verbosity")
        {
            Description = _verbositySecondColumn,
            HelpName = "debug",
            Recursive = true,
            Arity = ArgumentArity.ExactlyOne
        };
        // Any value outside this list makes parsing fail with a parse error.
        verbosity.AcceptOnlyFromAmong("trace", "debug", "info", "warn", "warning", "error", "critical", "fatal", "none", "off");

        // Arity Zero makes --debug a flag; its value is read from the raw args below, not from
        // the parse result.
        var debug = new Option<string>("--debug")
        {
            Description = "Turn off telemetry reporting.",
            Recursive = true,
            Arity = ArgumentArity.Zero
        };

        _cliRootCommand.Options.Add(verbosity);
        _cliRootCommand.Options.Add(debug);

        // A suggest directive as the first token means a shell is asking for completions; this
        // path skips the logging setup, DI and the host.
        if (args.Length != 0 && args[0].Contains("[suggest"))
        {
            // Send Suggest event sampled
            if (Options.SystemCommandLineTabCompletionSamplingPercentage > 0
                && new Random().Next(100) < Options.SystemCommandLineTabCompletionSamplingPercentage
                && TelemetryConfig.Enabled)
            {
                // With a percentage of 25, Random.Next(100) gives 0 to 99 and only 0 to 24 pass,
                // so about one call in four creates a telemetry service and reports.
                _appTelemetryService = GetTelemetryService(TelemetryBackend());
            }

            return RunSuggestDirective(args);
        }

        // Creates the temp directory if it is absent; CreateDirectory does nothing when it already
        // exists.
        FileSystem.Directory.CreateDirectory(FileSystem.Path.GetTempPath());

        // A plain token check, so --debug counts wherever it appears in args.
        _debug = args.Contains("--debug");
        if (_debug)
        {
            // In debug mode telemetry goes to standard output; this must precede
            // TelemetryBackend() below, which reads the backend setting.
            TelemetryConfig.Backend = TelemetryOutput.StandardOut;
        }

        _verbosity = FindVerbosityArg(args);
        _telemetryBackend = TelemetryBackend();

        // An event namespace set beforehand is kept, and otherwise the root command's name is
        // used; AppName is always overwritten.
        if (string.IsNullOrEmpty(TelemetryConfig.EventNamespace))
        {
            TelemetryConfig.EventNamespace = _cliRootCommand.Name;
        }

        TelemetryConfig.AppName = _cliRootCommand.Name;

        var sendingTelemetryProcess = args.Length >= 2
            && args[0] == SelfSendEventCommandName
            && args[1].EndsWith("tmp");

        // Suppress the console target for send telemetry event process
        var nlogConfiguration = BuildNLogConfigProvider(_cliRootCommand.Name, GetVerbosity(_verbosity));
        NLog.LogManager.Configuration = nlogConfiguration.GetConfig(!sendingTelemetryProcess);

        Logger.LogTrace("Logging configuration set.");

        if (sendingTelemetryProcess)
        {
            // Return so we don't add an event about the SendEvent command
            return SendAsyncTelemetry(args);
        }

        // Record environment and info into BaseEventData
        RecordLogConfiguration();

        // Grab these early for error conversion below.
        if (!Options.SkipCommandLineReporting)
        {
            // Stores the command line as one space-joined string, so arguments that contain spaces
            // can't be told apart afterwards.
            BaseEventData.Add(FieldNameCLArgs, string.Join(" ", args));
        }

        // A root with no action of its own gets CustomHelpAction for both its help option and
        // itself, so running it bare prints help and returns 0.
        if (_cliRootCommand.Action is null)
        {
            var action = new CustomHelpAction();
            _cliRootCommand.Options.Where(o => o is HelpOption).FirstOrDefault()!.Action = action;
            _cliRootCommand.Action = action;
        }

        // Set up Dependency Injection
        AddDefaultServices(args);

        // Declared outside the try so the finally block can inspect parse errors and the service
        // provider.
        ParseResult? parseResult = null;
        int exitCode;
        IServiceProvider? serviceProvider = null;
        try
        {
            // The TreatUnmatchedTokensAsErrors flags of the whole command tree are saved here and
            // put back by FixTreatUnmatchedTokensAsErrors, after UseHost has been applied.
            var commandErrorConfiguration = PopulateCommandErrorConfiguration(_cliRootCommand);
            var invocationConfiguration = new InvocationConfiguration();
            // The host's services get a copy of every descriptor in ServiceCollection, which
            // AddDefaultServices filled just above. The logging filter keeps the host's lifetime
            // messages off the console below Error level.
            _cliRootCommand.UseHost(_ => Host.CreateDefaultBuilder(), host =>
            {
                host.ConfigureServices(services =>
                {
                    AddServicesToHostServiceCollection(services);
                });

                host.ConfigureLogging((context, logging) =>
                {
                    logging.AddFilter<Microsoft.Extensions.Logging.Console.ConsoleLoggerProvider>("Microsoft.Hosting.Lifetime", LogLevel.Error);
                });
            });

            // The finally block uses this provider to fetch ExecuteEventData and
            // CommandExecuteEventData.
            serviceProvider = BuildServiceProvider();

            FixTreatUnmatchedTokensAsErrors(_cliRootCommand, commandErrorConfiguration);
            // With the default handler off, an exception from the command reaches the catch below
            // instead of being printed by System.CommandLine.
            invocationConfiguration.EnableDefaultExceptionHandler = false;

            parseResult = _cliRootCommand.Parse(args);
            // Records the chosen command so telemetry can name it even if invocation throws later.
            SystemCommandLineTelemetryFieldsFactory.SetSelectedCommand(parseResult);

            // -h prints its help here; a bare root's help runs as the root's action, in the host.
            switch (parseResult.Action)
            {
                case HelpAction act:
                    exitCode = act.Invoke(parseResult);
                    break;
                case CustomHelpAction act:
                    // CustomHelpAction returns an already completed task of 0, so .Result does not
                    // wait.
                    exitCode = act.InvokeAsync(parseResult).Result;
                    break;
                case ParseErrorAction act:
                    // Prints only the error messages, without the help text, and keeps the
                    // action's own exit code.
                    act.ShowHelp = false;
                    exitCode = act.Invoke(parseResult);
                    break;
                default:
                { 
                    // GetResult blocks until the async command finishes, so Execute stays
                    // synchronous, and rethrows the command's own exception.
                    exitCode = parseResult.InvokeAsync(invocationConfiguration).GetAwaiter().GetResult();
                    break;
                }
            }

            BaseEventData.Add(FieldNameSuccess, exitCode == 0);
            BaseEventData.Add(FieldNameResult, exitCode);
        }

        // Relatively generic catch-all for an exception.
        catch (Exception e)
        {
            // Failure and the exception are recorded before the rethrow decision, and the finally
            // block runs either way, so telemetry is sent even when the exception is rethrown.
            BaseEventData.Add(FieldNameSuccess, false);
            BaseEventData.Add(e);
            if (Options.ThrowUnhandledExceptions)
            {
                throw;
            }

            Logger.LogError(e.Message);
            Logger.LogError(e.ToString());
            // Any exception that is not rethrown becomes exit code 1.
            exitCode = 1;
        }
        finally
        {
            // Argument parse errors
            if (parseResult?.Errors.Any() == true)
            {
                // With this option set, telemetry gets only the type name of ParseError and none
                // of the error messages.
                if (Options.SkipCommandParsingExceptionMessageReporting)
                {
                    BaseEventData.Add(FieldNameExceptionType, typeof(ParseError).ToString());
                }
                else
                {
                    var exception = new ParseErrorException(parseResult.Errors);
                    BaseEventData.Add(exception);
                }
            }

            if (_appTelemetryService != null)
            {
                AddTimesToBaseEventData();

                // log event for this execute call
                if (Options.SendExecuteEvent)
                {
                    // Merges the shared fields with the execute-event fields from the provider;
                    // SelectedCommandName falls back to an empty string when no command was
                    // chosen.
                    var eventToSend = BaseEventData + serviceProvider!.GetService<ExecuteEventData>()!;
                    eventToSend.Add(
                        FieldNameSelectedCommand,
                        SystemCommandLineTelemetryFieldsFactory.SelectedCommandName ?? "");
                    _appTelemetryService.SendEvent(ExecuteEventName, eventToSend);
                }

                // log event specific to the selected command
                if (Options.SendCommandEvents && (SystemCommandLineTelemetryFieldsFactory.SelectedCommandName != null))
                {
                    // Sent only when a command was selected. DecorateFields adds that command's
                    // fields except those in Options.SkipFields, and the event name takes a form
                    // such as "command_build".
                    var eventToSend = BaseEventData + serviceProvider!.GetService<CommandExecuteEventData>()!;
                    SystemCommandLineTelemetryFieldsFactory.DecorateFields(eventToSend, Options.SkipFields);
                    _appTelemetryService.SendEvent(GetCommandEventName(), eventToSend);
                }
            }
        }

        if (!Options.ReturnExitCode)
        {
            // Environment.Exit ends the process here, so callers see the exit code only as the
            // process status.
            Environment.Exit(exitCode);
        }

        return exitCode;
    }

    /// <summary>
    /// Example: ProcessStart 10:00:00.000, SessionStart 10:00:00.250 and now 10:00:01.000 give a
    /// setup of 250 ms and a duration of 1000 ms. Without ProcessStart, the session start is the
    /// start time and no setup duration is written.
    /// </summary>
    private void AddTimesToBaseEventData()
    {
        var endtime = DateTime.UtcNow;
        if (Options.ProcessStart.HasValue)
        {
            BaseEventData.Add(
                FieldNameSetupDuration,
                (Options.SessionStart - Options.ProcessStart.Value).TotalMilliseconds);
            BaseEventData.Add(FieldNameStartTime, Options.ProcessStart.Value);
            BaseEventData.Add(FieldNameEndTime, endtime);
            BaseEventData.Add(FieldNameDuration, (endtime - Options.ProcessStart.Value).TotalMilliseconds);
        }
        else
        {
            BaseEventData.Add(FieldNameStartTime, Options.SessionStart);
            BaseEventData.Add(FieldNameEndTime, endtime);
            BaseEventData.Add(FieldNameDuration, (endtime - Options.SessionStart).TotalMilliseconds);
        }
    }

    /// <summary>
    /// Switches the suggest directive to CompletionAction, then parses and runs it. Telemetry is
    /// reported only if Execute created the sampled service.
    /// </summary>
    private int RunSuggestDirective(string[] args)
    {
        var directive = _cliRootCommand.Directives.Where(d => d.Name == "suggest").FirstOrDefault();
        if (directive != null)
        {
            directive.Action = new CompletionAction(directive as SuggestDirective);
        }

        // Parse before completions so we know which one to select.
        var invocationConfiguration = new InvocationConfiguration();
        invocationConfiguration.EnableDefaultExceptionHandler = false;
        var parseResult = _cliRootCommand.Parse(args);
        {
            try
            {
                return parseResult.InvokeAsync(invocationConfiguration).Result;
            }
            finally
            {
                if (_appTelemetryService != null)
                {
                    AddTimesToBaseEventData();
                    // The selected command is taken from this parse, so the event records which
                    // command was being completed, as "command_<name>" or an empty string.
                    SystemCommandLineTelemetryFieldsFactory.SetSelectedCommand(parseResult);
                    if (Options.SendExecuteEvent)
                    {
                        // eventData is BaseEventData itself, so anything added to it is also in
                        // the "suggest" event below.
                        var eventData = BaseEventData;
                        eventData.Add(FieldNameSelectedCommand, "suggest");
                        eventData.Add(
                            FieldNameCommandToComplete,
                            SystemCommandLineTelemetryFieldsFactory.SelectedCommandName != null
                                ? GetCommandEventName()
                                : string.Empty);
                        _appTelemetryService.SendEvent(ExecuteEventName, eventData);
                    }

                    if (Options.SendCommandEvents)
                    {
                        BaseEventData.Add(
                            FieldNameCommandToComplete,
                            SystemCommandLineTelemetryFieldsFactory.SelectedCommandName != null
                                ? GetCommandEventName()
                                : string.Empty);
                        _appTelemetryService.SendEvent("suggest", BaseEventData);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Copies each descriptor from the instance's own ServiceCollection into the host's collection;
    /// the UseHost ConfigureServices callback calls it.
    /// </summary>
    private void AddServicesToHostServiceCollection(IServiceCollection serviceCollection)
    {
        foreach (var serviceDescriptor in ServiceCollection)
        {
            serviceCollection.Add(serviceDescriptor);
        }
    }

    /// <summary>
    /// Registers the instance's logger, file system, environment, NLog config provider and original
    /// args as singletons, and creates the telemetry service only when telemetry is enabled.
    /// </summary>
    private void AddDefaultServices(IEnumerable<string> args)
    {
        var loggerFactory = LoggerFactory.Create(builder =>
        {
            var nlogOptions = new NLogProviderOptions
            {
                CaptureMessageProperties = true,
                CaptureMessageTemplates = true
            };
            builder.AddNLog(nlogOptions);
            // The Trace minimum lets every level through this factory; the NLog configuration
            // built from --verbosity decides what is written.
            builder.SetMinimumLevel(LogLevel.Trace);
        });

        var logger = loggerFactory.CreateLogger<LassoSystemCommandLine>();
        ServiceCollection
            .AddSingleton(typeof(ILogger<LassoSystemCommandLine>), _ => logger)
            .AddSingleton(FileSystem)
            .AddSingleton<IEnv>(Env)
            .AddSingleton<INLogConfigProvider>(BuildNLogConfigProvider(_cliRootCommand.Name, GetVerbosity(_verbosity)))
            .AddSingleton<IOriginalArgs>(new OriginalArgs(args, _debug));

        if (TelemetryConfig.Enabled)
        {
            // Also stored in the field, so the finally block in Execute knows telemetry is active.
            _appTelemetryService = GetTelemetryService(_telemetryBackend);
            ServiceCollection.AddSingleton(_appTelemetryService);

            // Execute's finally block fetches each of these event data objects only when the same
            // option is set.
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

    /// <summary>
    /// A selected command "build" gives "command_build"; with no command selected, the result is
    /// just "command_".
    /// </summary>
    private string GetCommandEventName() => "command_" + SystemCommandLineTelemetryFieldsFactory.SelectedCommandName;

    /// <summary>
    /// Loads a saved event from args[1] and sends it through the backend. The file is deleted only
    /// after a successful send, so a failed send leaves it on disk. Returns 0 on success and 1 on a
    /// load or send failure.
    /// </summary>
    private int SendAsyncTelemetry(string[] args)
    {
        var fileName = args[1];
        Logger.LogDebug($"Logging event from file {fileName}");
        Event telemetryEvent;
        try
        {
            telemetryEvent = Event.FromFile(FileSystem, fileName);
        }
        catch (Exception e)
        {
            Logger.LogCritical($"Failed to load event from file '{fileName}'");
            Logger.LogCritical(e.Message);
            Logger.LogCritical(e.StackTrace);
            return 1;
        }

        var result = _telemetryBackend.Send(telemetryEvent);

        if (result)
        {
            try
            {
                FileSystem.File.Delete(fileName);
            }
            catch (IOException)
            {
                Logger.LogWarning($"Could not clean up {fileName}");
            }
        }

        return result ? 0 : 1;
    }

    /// <summary>
    /// Walks both trees by index to restore each flag, so the command tree must have the same
    /// subcommand count and order as when the snapshot was taken.
    /// </summary>
    private void FixTreatUnmatchedTokensAsErrors(Command cliCommand, CommandErrorConfiguration originalCommand)
    {
        cliCommand.TreatUnmatchedTokensAsErrors = originalCommand.TreatUnmatchedTokensAsErrors;
        for (var i = 0; i <  cliCommand.Subcommands.Count; i++)
        {
            FixTreatUnmatchedTokensAsErrors(cliCommand.Subcommands[i], originalCommand.Subcommands[i]);
        }
    }

    /// <summary>
    /// Snapshots the TreatUnmatchedTokensAsErrors flag of a command and, recursively, of its
    /// subcommands; Subcommands stays null for a command that has none.
    /// </summary>
    private CommandErrorConfiguration PopulateCommandErrorConfiguration(Command cliCommand)
    {
        var commandErrorConfiguration = new CommandErrorConfiguration();
        commandErrorConfiguration.TreatUnmatchedTokensAsErrors = cliCommand.TreatUnmatchedTokensAsErrors;

        if (cliCommand.Subcommands.Any())
        {
            commandErrorConfiguration.Subcommands = new List<CommandErrorConfiguration>();
            foreach (var subcommand in cliCommand.Subcommands)
            {
                commandErrorConfiguration.Subcommands.Add(PopulateCommandErrorConfiguration(subcommand));
            }
        }
        
        return commandErrorConfiguration;
    }
}

/// <summary>
/// Root action that prints help through a lazily created HelpAction and always reports exit code 0.
/// </summary>
public class CustomHelpAction : AsynchronousCommandLineAction
{
    private HelpAction _builder;

    public HelpAction Builder
    {
        get
        {
            if (_builder == null)
            {
                // When output is redirected, a MaxWidth of int.MaxValue stops line wrapping;
                // otherwise help wraps at the console window width.
                _builder = new HelpAction { MaxWidth = Console.IsOutputRedirected ? Int32.MaxValue : Console.WindowWidth };
            }

            return _builder;
        }
        set
        {
            _builder = value ?? throw new ArgumentNullException(nameof(value));
        }
    }

    public override Task<int> InvokeAsync(ParseResult parseResult, CancellationToken cancellationToken = default)
    {
        Builder.Invoke(parseResult);
        return Task.FromResult(0);
    }
}

/// <summary>
/// A tree with one node per command that carries each TreatUnmatchedTokensAsErrors flag across
/// UseHost.
/// </summary>
public class CommandErrorConfiguration
{
    public bool TreatUnmatchedTokensAsErrors { get; set; }
    public List<CommandErrorConfiguration> Subcommands;
}

/// <summary>
/// Handles the suggest directive: it re-parses the input and writes the sorted completions, one per
/// line, to the invocation output.
/// </summary>
public sealed class CompletionAction : SynchronousCommandLineAction
{
    private readonly SuggestDirective _directive;

    internal CompletionAction(SuggestDirective suggestDirective)
    {
        _directive = suggestDirective;
    }

    public override int Invoke(ParseResult parseResult)
    {
        // The directive's value is the cursor position: "5" gives 5, and no value gives 0.
        // int.Parse throws on text that isn't a number.
        var pos = parseResult.GetResult(_directive).Values.SingleOrDefault();
        var posInt = !string.IsNullOrEmpty(pos) ? int.Parse(pos) : 0;

        // Only the value of the last non-directive token is re-parsed as the text to complete; it
        // is empty when there is no such token.
        var text = parseResult.Tokens.LastOrDefault(t => t.Type != TokenType.Directive)?.Value ?? "";

        // Labels that start with a letter come first, then the rest, such as those starting with
        // '-'; each group is ordered by label.
        var completions = parseResult.RootCommandResult.Command
                                .Parse(text, parseResult.Configuration)
                                .GetCompletions(posInt)
                                .OrderBy(s => !char.IsLetter(s.Label.FirstOrDefault()))
                                .ThenBy(s => s.Label).ToList();

        parseResult.InvocationConfiguration.Output.WriteLine(string.Join(Environment.NewLine, completions));
        return 0;
    }
}
