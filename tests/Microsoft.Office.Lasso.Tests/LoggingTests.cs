/*
 * Tests Lasso's logging: which stream each level reaches, the JSON log file, the LASSO_DEBUG
 * switch, the Azure DevOps prefixes turned on by TF_BUILD, and console colours. The first three
 * tests run the McMaster example through Cli and inspect its captured output. The colour tests
 * call the NLog configuration helpers directly and evaluate their rules against events from a real
 * NLogLoggerFactory.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Office.Lasso.Extensions;
using Microsoft.Office.Lasso.Logging;
using NLog.Config;
using NLog.Extensions.Logging;
using NLog.Targets;
using Xunit;

namespace Microsoft.Office.Lasso.Tests;

public class LoggingTests
{
    [Fact]
    public void VerbositySplitsStreamsAndEveryLevelGoesToTheJsonFile()
    {
        // An empty --name makes greet log an error and return 1; at default verbosity that error
        // reaches standard error only.
        var quiet = Cli.McMaster(Cli.Options(Cli.Telemetry(token: null)), "greet", "--name", "");
        Assert.Equal("A name is required.", quiet.Err.Trim());
        Assert.DoesNotContain("A name is required.", quiet.Out);

        // At debug verbosity each console line shows date, time, level and logger name, and the
        // output names the log file, whose path is then read back out of the text.
        var debug = Cli.McMaster(Cli.Options(Cli.Telemetry(token: null)), "greet", "--name", "Ann", "--verbosity=debug");
        Assert.Matches(@"\d{4}-\d\d-\d\d [\d:.]+ \| INFO \| logger: McMasterExample.GreetCommand \| Hello, Ann!", debug.Out);
        var logFile = System.Text.RegularExpressions.Regex.Match(debug.Out, @"Log file: (\S+\.log\.json)").Groups[1].Value;
        // The file name holds the app name, a run of digits and underscores, and this process's
        // id.
        Assert.Matches($@"lasso-mcmaster\.[\d_]+\.{Environment.ProcessId}\.log\.json$", logFile);
        var lines = File.ReadAllLines(logFile);
        // The file keeps DEBUG entries, including the command line arguments, as well as INFO
        // ones.
        Assert.Contains(lines, line => line.Contains("\"level\": \"DEBUG\"") && line.Contains("CommandLineArgs"));
        Assert.Contains(lines, line => line.Contains("\"level\": \"INFO\"") && line.Contains("Hello, Ann!"));
    }

    [Fact]
    public void LassoDebugVariableTurnsOnDebugUnlessVerbosityIsGiven()
    {
        // With no --verbosity given, LASSO_DEBUG in capitals still turns debug output on.
        var debug = Cli.WithVariable("LASSO_DEBUG", "TRUE", () => Cli.McMaster(Cli.Options(Cli.Telemetry(token: null)), "greet", "--name", "Ann"));
        Assert.Contains("| DEBUG |", debug.Out);

        // An explicit --verbosity error overrides LASSO_DEBUG, so even the info greeting is
        // hidden.
        var error = Cli.WithVariable("LASSO_DEBUG", "true", () => Cli.McMaster(Cli.Options(Cli.Telemetry(token: null)), "greet", "--name", "Ann", "--verbosity", "error"));
        Assert.DoesNotContain("Hello", error.Out);
    }

    [Fact]
    public void AzureDevOpsModePrefixesWarningsAndErrorsAndFailsTheTaskOnFatal()
    {
        // TF_BUILD only has to be set, even to an empty value. The misspelt --nme then yields a
        // prefixed error line, and the option suggestion yields a prefixed warning line.
        var parseError = Cli.WithVariable("TF_BUILD", "", () => Cli.McMaster(Cli.Options(), "greet", "--nme", "Ann"));
        Assert.Contains("##vso[task.logissue type=error;]Unrecognized option '--nme'", parseError.Out);
        Assert.Contains("##vso[task.logissue type=warning;]The most similar options are:", parseError.Out);

        // Sending an event from a file that does not exist returns 1, logs a prefixed error and
        // marks the task as failed.
        var missingEvent = Cli.WithVariable("TF_BUILD", "True", () => Cli.McMaster(Cli.Options(), Lasso.SelfSendEventCommandName, "/nonexistent/event.tmp"));
        Assert.Equal(1, missingEvent.ExitCode);
        Assert.Contains("##vso[task.logissue type=error;]Failed to load event from file '/nonexistent/event.tmp'", missingEvent.Out);
        Assert.Contains("##vso[task.complete result=Failed;]", missingEvent.Out);
    }

    [Fact]
    public void SuccessAndSubInfoLinesGetTheirOwnColourRule()
    {
        // Each logged event records the foreground colours of the rules whose condition matches
        // it, joined by commas, so an event matching no rule records "".
        var rules = NLogConfigurator.ColoredEventTypesHighligthingRules(ConsoleOutputColorMatcher.SelectBackgroundCompatibleHighlightColors(ConsoleOutputColor.Black));
        var matched = new List<string>();
        var config = new LoggingConfiguration();
        config.AddRuleForAllLevels(new MethodCallTarget("rules", (logEvent, _) =>
            matched.Add(string.Join(",", rules.Where(rule => (bool)rule.Condition.Evaluate(logEvent)).Select(rule => rule.ForegroundColor)))));
        using var factory = new NLogLoggerFactory();
        // This replaces the process-wide NLog configuration, which relies on the assembly running
        // tests one at a time.
        NLog.LogManager.Configuration = config;
        var logger = factory.CreateLogger("colours");

        logger.LogSuccess("done");
        logger.LogSubInfo("detail");
        logger.LogInformation("plain");

        // Success matches only the green rule, sub-info only the dark gray rule, and plain
        // information matches none.
        Assert.Equal(new[] { "Green", "DarkGray", "" }, matched);
    }

    [Fact]
    public void ColoursAreChosenAgainstTheBackground()
    {
        var onBlack = ConsoleOutputColorMatcher.SelectBackgroundCompatibleHighlightColors(ConsoleOutputColor.Black);
        // On black, error and warning stay red and yellow; on red, error moves to cyan and success
        // to white; on white, warning turns blue.
        Assert.Equal((ConsoleOutputColor.Red, ConsoleOutputColor.Yellow), (onBlack.ErrorColor, onBlack.WarningColor));
        var onRed = ConsoleOutputColorMatcher.SelectBackgroundCompatibleHighlightColors(ConsoleOutputColor.Red);
        Assert.Equal((ConsoleOutputColor.Cyan, ConsoleOutputColor.White), (onRed.ErrorColor, onRed.SuccessColor));
        var onWhite = ConsoleOutputColorMatcher.SelectBackgroundCompatibleHighlightColors(ConsoleOutputColor.White);
        Assert.Equal(ConsoleOutputColor.Blue, onWhite.WarningColor);

        // .NET can't read the background on Linux, so every colour stays as the console has it.
        var unknown = ConsoleOutputColorMatcher.SelectBackgroundCompatibleHighlightColors(
            SystemConsoleColorToNLogColorConverter.ConsoleColorToConsoleOutputColor((ConsoleColor)(-1)));
        // All four colours are checked here, including SubInfoColor, which the other cases leave
        // unchecked.
        Assert.All(new[] { unknown.ErrorColor, unknown.WarningColor, unknown.SuccessColor, unknown.SubInfoColor },
            color => Assert.Equal(ConsoleOutputColor.NoChange, color));
    }
}
