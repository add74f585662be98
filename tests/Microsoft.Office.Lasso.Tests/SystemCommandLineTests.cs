/*
 * Runs the example commands through the System.CommandLine-based wrapper via Cli.SystemCommandLine
 * and checks exit codes, console text and the execute, command and suggest events it reports. The
 * cases cover behaviour of this host: --verbosity and --debug placed after the subcommand, the
 * help row for verbosity, parse errors that print no usage text, the [suggest:N] directive with
 * sampled telemetry, failing commands with and without rethrow, and the single-use rule for
 * Execute.
 */
using System.CommandLine;
using Microsoft.Office.Lasso.Exceptions;
using Microsoft.Office.Lasso.Telemetry;
using Xunit;

namespace Microsoft.Office.Lasso.Tests;

public class SystemCommandLineTests
{
    [Fact]
    public void GreetRunsInTheHostWithVerbosityAfterTheSubcommandAndSendsEvents()
    {
        // --verbosity debug comes after greet, so it must be accepted on the subcommand; at debug
        // level the greeting is written through the logger with its level and logger-name prefix.
        var result = Cli.SystemCommandLine(Cli.Options(), "greet", "--name", "Ann", "--verbosity", "debug");

        Assert.Equal(0, result.ExitCode);
        Assert.Contains("| INFO | logger: Microsoft.Office.Lasso.LassoSystemCommandLine | Hello, Ann!", result.Out);
        var execute = result.Events["example_execute"];
        Assert.Equal("True", execute["Success"]);
        Assert.Equal("greet", execute["selected_command"]);
        var command = result.Events["example_command_greet"];
        Assert.Equal("Ann", command["name"]);
        // The verbosity value also appears as a field of the command event.
        Assert.Equal("debug", command["verbosity"]);
        Assert.Equal("3", command["name_length"]);
    }

    [Fact]
    public void DebugAfterTheSubcommandSendsTelemetryToStandardOut()
    {
        // The configured output is None; --debug placed after the subcommand is what routes
        // telemetry to standard output, where example_execute is found.
        var result = Cli.SystemCommandLine(Cli.Options(Cli.Telemetry(TelemetryOutput.None)), "greet", "--name", "Ann", "--debug");

        Assert.Equal(0, result.ExitCode);
        Assert.Contains("example_execute", result.Events.Keys);
    }

    [Fact]
    public void HelpAndBareRootPrintTheVerbosityRow()
    {
        // Both "-h" and an empty argument list must print help and exit with 0; the bare [] takes
        // its string[] type from the first element.
        foreach (var args in new[] { new[] { "-h" }, [] })
        {
            var result = Cli.SystemCommandLine(Cli.Options(Cli.Telemetry(token: null)), args);

            Assert.Equal(0, result.ExitCode);
            // The row must list every accepted level name, synonyms included, in this order and
            // with this spacing.
            Assert.Matches(@"--verbosity <debug>\s+Configure the minimum log level to show\.\s+Allowed values  trace, debug, info, warn, warning, error, critical, fatal, none, off\.", result.Out);
            Assert.Contains("greet", result.Out);
        }
    }

    [Fact]
    public void ParseErrorPrintsOnlyTheErrorAndReportsIt()
    {
        // "bogus" is not an allowed verbosity, so parsing fails at the root before any command is
        // selected.
        var result = Cli.SystemCommandLine(Cli.Options(), "--verbosity", "bogus");

        Assert.Equal(1, result.ExitCode);
        Assert.Contains("bogus", result.Err);
        // Only the error is printed; no usage block appears on either stream.
        Assert.DoesNotContain("Usage:", result.Out + result.Err);
        var execute = result.Events["example_execute"];
        Assert.Equal("False", execute["Success"]);
        Assert.Equal(typeof(ParseErrorException).ToString(), execute["Exception.Type"]);
        Assert.Contains("bogus", execute["Exception.Message"]);

        // With skipParsingMessages the reported type changes to ParseError and the message, which
        // echoes the invalid value, is left out.
        var typeOnly = Cli.SystemCommandLine(Cli.Options(skipParsingMessages: true), "--verbosity", "bogus").Events["example_execute"];
        Assert.Equal(typeof(System.CommandLine.Parsing.ParseError).ToString(), typeOnly["Exception.Type"]);
        Assert.False(typeOnly.ContainsKey("Exception.Message"));
    }

    [Fact]
    public void ThrowingCommandIsLoggedAndReportedOrRethrown()
    {
        var result = Cli.SystemCommandLine(Cli.Options(), "count", "missing.txt");

        Assert.Equal(1, result.ExitCode);
        Assert.Contains("missing.txt", result.Err);
        Assert.Equal(typeof(FileNotFoundException).ToString(), result.Events["example_execute"]["Exception.Type"]);
        Assert.Equal("False", result.Events["example_command_count"]["Success"]);

        var rethrown = Cli.SystemCommandLine(Cli.Options(throwUnhandledExceptions: true), "count", "missing.txt");
        Assert.IsType<FileNotFoundException>(rethrown.Thrown);
        Assert.Contains("example_execute", rethrown.Events.Keys);
    }

    [Fact]
    public void SuggestDirectivePrintsCompletionsAndSendsASampledEvent()
    {
        // A sampling value of 100 lets this run send example_suggest; the completion list starts
        // with greet for the input "gr".
        var result = Cli.SystemCommandLine(Cli.Options(suggestSampling: 100), "[suggest:2]", "gr");

        Assert.Equal(0, result.ExitCode);
        Assert.StartsWith("greet", result.Out);
        // The directive is reported as a selected command named suggest.
        Assert.Equal("suggest", result.Events["example_execute"]["selected_command"]);
        Assert.Contains("example_suggest", result.Events.Keys);

        // With default options the same completion request sends no events at all.
        Assert.Empty(Cli.SystemCommandLine(Cli.Options(), "[suggest:2]", "gr").Events);
    }

    [Fact]
    public void ExecuteRunsOnlyOnce()
    {
        // A null token means nothing is sent, so only the single-run rule is tested.
        var lasso = new LassoSystemCommandLine(new RootCommand(), Cli.Options(Cli.Telemetry(token: null)));
        Cli.Capture(() => lasso.Execute(["-h"]));

        Assert.Throws<MultipleLassoExecutionsException>(() => lasso.Execute(["-h"]));
    }
}
