/*
 * Exercises the McMaster-based Lasso wrapper end to end through Cli.McMaster. That helper runs the
 * example program with the given arguments and returns the exit code, captured standard output and
 * error, any thrown exception, and the telemetry events keyed by event name. Each test builds
 * settings with Cli.Options, sometimes wrapping Cli.Telemetry, then checks both the console text
 * and the string-valued fields of the example_execute event and of the per-command
 * example_command_* event. Tests that construct LassoMcMaster directly check that Execute accepts
 * one call per instance and rejects applications that already declare a help or version option.
 */
using McMaster.Extensions.CommandLineUtils;
using Microsoft.Office.Lasso.Exceptions;
using Microsoft.Office.Lasso.Telemetry;
using Xunit;

namespace Microsoft.Office.Lasso.Tests;

public class McMasterTests
{
    [Fact]
    public void GreetRunsWithInjectedServicesAndSendsExecuteAndCommandEvents()
    {
        // The backend variable is supplied through Cli.WithVariable for this run, and the execute
        // event echoes it back under the lowercased key env_example_telemetry_backend.
        var result = Cli.WithVariable("EXAMPLE_TELEMETRY_BACKEND", "StandardOut",
            () => Cli.McMaster(Cli.Options(), "greet", "--name", "Ann"));

        Assert.Equal(0, result.ExitCode);
        Assert.Contains("Hello, Ann!", result.Out);
        var execute = result.Events["example_execute"];
        // CommandLineArgs holds the arguments joined by single spaces, without the program name.
        Assert.Equal("greet --name Ann", execute["CommandLineArgs"]);
        // Every field value is a string, so booleans and integers are compared in their ToString
        // form: True and 0 for a successful run.
        Assert.Equal("True", execute["Success"]);
        Assert.Equal("0", execute["Result"]);
        Assert.Equal("greet", execute["selected_command"]);
        Assert.Equal("StandardOut", execute["env_example_telemetry_backend"]);
        // Timing, session, version, device and user values change from run to run, so only their
        // presence is checked; the second argument names the absent field in the failure message.
        Assert.All(new[] { "start_time", "end_time", "duration_milliseconds", "Session.Id", "Lasso.App.Version", "Lasso.Version", "Device.Name", "Device.OS", "User.Alias" },
            field => Assert.True(execute.ContainsKey(field), field));
        var command = result.Events["example_command_greet"];
        Assert.Equal("Ann", command["name"]);
        // name_length is derived from the option value: "Ann" has 3 characters, reported as the
        // string "3".
        Assert.Equal("3", command["name_length"]);
        // Both events of one run carry the same Session.Id, which ties the command event to its
        // execute event.
        Assert.Equal(execute["Session.Id"], command["Session.Id"]);
    }

    [Fact]
    public void ExecuteRunsOnlyOnce()
    {
        // Built directly rather than through Cli.McMaster so the same instance can be called a
        // second time.
        var lasso = new LassoMcMaster(new CommandLineApplication<McMasterExample.Program>(), Cli.Options());
        Cli.Capture(() => lasso.Execute(["greet", "--name", "Ann"]));

        // The second call throws even though its arguments are identical to the first, valid ones.
        Assert.Throws<MultipleLassoExecutionsException>(() => lasso.Execute(["greet", "--name", "Ann"]));
    }

    [Fact]
    public void SkipFieldsLeaveOutTheFieldAndTheCommandLine()
    {
        // Skipping "name" removes its raw value but keeps values computed from it, and
        // CommandLineArgs is dropped from both events as well, since the command line would carry
        // the same value.
        var result = Cli.McMaster(Cli.Options(skipFields: ["name"]), "greet", "--name", "Ann");

        var command = result.Events["example_command_greet"];
        Assert.False(command.ContainsKey("name"));
        Assert.Equal("3", command["name_length"]);
        Assert.False(command.ContainsKey("CommandLineArgs"));
        Assert.False(result.Events["example_execute"].ContainsKey("CommandLineArgs"));
    }

    [Fact]
    public void UnknownOptionLogsNearestMatchAndReportsTheParseError()
    {
        // "--nme" is one letter off "--name", so the parser rejects it and offers the closest
        // matches.
        var result = Cli.McMaster(Cli.Options(), "greet", "--nme", "Ann");

        Assert.Equal(1, result.ExitCode);
        Assert.Contains("Unrecognized option '--nme'", result.Err);
        // The error goes to standard error, while the similar-option hint goes to standard output.
        Assert.Contains("The most similar options are:", result.Out);
        // Parsing failed before any command ran, so the execute event is the only one sent, and
        // its selected_command is empty.
        var execute = Assert.Single(result.Events).Value;
        Assert.Equal("False", execute["Success"]);
        Assert.Equal("", execute["selected_command"]);
        Assert.Contains("UnrecognizedCommandParsingException", execute["Exception.Type"]);
        Assert.Contains("--nme", execute["Exception.Message"]);

        // With skipParsingMessages the event reports the general CommandParsingException type and
        // leaves out the message that would echo the mistyped text.
        var typeOnly = Cli.McMaster(Cli.Options(skipParsingMessages: true), "greet", "--nme", "Ann").Events["example_execute"];
        Assert.Equal(typeof(CommandParsingException).ToString(), typeOnly["Exception.Type"]);
        Assert.False(typeOnly.ContainsKey("Exception.Message"));
    }

    [Fact]
    public void StandardOptionsAreAddedAndVerbosityValuesChecked()
    {
        // The wrapper adds help, --version, --debug and --verbosity, and a help request exits with
        // 0.
        var help = Cli.McMaster(Cli.Options(), "--help");
        Assert.Equal(0, help.ExitCode);
        Assert.Contains("-?|-h|--help", help.Out);
        Assert.Contains("--version", help.Out);
        Assert.Contains("--debug", help.Out);
        Assert.Contains("--verbosity", help.Out);

        // "loud" is not an accepted verbosity, so an otherwise valid greet run exits with 1.
        Assert.Equal(1, Cli.McMaster(Cli.Options(), "greet", "--name", "Ann", "--verbosity", "loud").ExitCode);

        // An application that already defines its own help option clashes with the one the wrapper
        // adds, so Execute throws HelpOptionException even with no arguments; a pre-existing
        // version option likewise gives VersionOptionException.
        var ownHelp = new CommandLineApplication { Name = "own" };
        ownHelp.HelpOption("--assist");
        Assert.Throws<HelpOptionException>(() => new LassoMcMaster(ownHelp, Cli.Options()).Execute([]));
        var ownVersion = new CommandLineApplication { Name = "own" };
        ownVersion.VersionOption("--ver", "1.0");
        Assert.Throws<VersionOptionException>(() => new LassoMcMaster(ownVersion, Cli.Options()).Execute([]));
    }

    [Fact]
    public void ThrowingCommandIsLoggedAndReportedOrRethrown()
    {
        // count on a file that does not exist throws FileNotFoundException inside the command.
        var result = Cli.McMaster(Cli.Options(), "count", "missing.txt");

        Assert.Equal(1, result.ExitCode);
        Assert.Contains("missing.txt", result.Err);
        // The error output points the user to --verbosity=debug for more detail.
        Assert.Contains("--verbosity=debug", result.Err);
        var execute = result.Events["example_execute"];
        Assert.Equal("False", execute["Success"]);
        Assert.Equal(typeof(FileNotFoundException).ToString(), execute["Exception.Type"]);

        // With throwUnhandledExceptions the exception reaches the caller, yet the command event is
        // still recorded with Success False.
        var rethrown = Cli.McMaster(Cli.Options(throwUnhandledExceptions: true), "count", "missing.txt");
        Assert.IsType<FileNotFoundException>(rethrown.Thrown);
        Assert.Equal("False", rethrown.Events["example_command_count"]["Success"]);
    }

    [Fact]
    public void WithoutIngestionTokenNoEventIsSent()
    {
        // A null ingestion token turns sending off entirely, while the command itself still runs
        // normally.
        var result = Cli.McMaster(Cli.Options(Cli.Telemetry(token: null)), "greet", "--name", "Ann");

        Assert.Equal(0, result.ExitCode);
        Assert.Contains("Hello, Ann!", result.Out);
        Assert.Empty(result.Events);
    }

    [Fact]
    public void HidingMasksUserAndMachineAndKeepsTheDeviceId()
    {
        // The user's own name is passed as the greeting argument, so the check that it appears
        // nowhere also covers the command's fields.
        var result = Cli.McMaster(Cli.Options(Cli.Telemetry(hide: true)), "greet", "--name", Environment.UserName);

        var execute = result.Events["example_execute"];
        // The values of all events are joined so that one substring check covers every field.
        var values = string.Join("|", result.Events.Values.SelectMany(e => e.Values));
        Assert.DoesNotContain(Environment.MachineName, values);
        Assert.DoesNotContain(Environment.UserName, values);
        Assert.False(execute.ContainsKey("User.Alias"));
        // The masked Device.Name must appear in the per-user .lasso/lasso-mcmaster.json file, so
        // the device id is taken from that file rather than from the machine name.
        var deviceFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lasso", "lasso-mcmaster.json");
        Assert.Contains(execute["Device.Name"], File.ReadAllText(deviceFile));
    }
}
