/*
 * Runs either example's command tree through Lasso in the test process, swapping Console out and
 * error for string writers so that a run's printed text and exit code come back as a Result.
 * Before each run it clears the static selected command kept by the matching fields factory. The
 * assembly attribute runs tests one at a time, since console streams, environment variables and
 * that static state are shared by the whole process.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using McMaster.Extensions.CommandLineUtils;
using Microsoft.Office.Lasso.Telemetry;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Microsoft.Office.Lasso.Tests;

/// <summary>
/// Runs the examples' commands through Lasso as their Main does, with options a test chooses,
/// and captures what they print.
/// </summary>
internal static class Cli
{
    /// <summary>
    /// Thrown holds an exception that escaped the run, with ExitCode -1. Events takes each block
    /// from a line holding only "{" to the next line holding only "}", which is how
    /// Event.ToString's indented JSON begins and ends, while nested objects close on indented
    /// lines. Two events with the same name make ToDictionary throw.
    /// </summary>
    public record Result(int ExitCode, string Out, string Err, Exception? Thrown = null)
    {
        /// <summary>The events that the standard-out backend printed, by name.</summary>
        public Dictionary<string, Dictionary<string, string>> Events =>
            Regex.Matches(Out, @"^\{$.*?^\}$", RegexOptions.Multiline | RegexOptions.Singleline)
                .Select(match => JsonDocument.Parse(match.Value).RootElement)
                .ToDictionary(
                    e => e.GetProperty("Name").GetString()!,
                    e => e.GetProperty("Properties").Deserialize<Dictionary<string, string>>()!);
    }

    /// <summary>
    /// Without a mapping, the config names the backend variable and applies hide to both the alias
    /// and the machine name; with a mapping, neither hide setting is passed. A null token is
    /// forwarded through ! to satisfy the compiler.
    /// </summary>
    public static TelemetryConfig Telemetry(
        TelemetryOutput backend = TelemetryOutput.StandardOut, string? token = "test-token", bool hide = false,
        IEventDataToUTelDataFieldCollection? mapping = null) =>
        mapping is null
            ? new("example", token!, backend, ["EXAMPLE_TELEMETRY_BACKEND"], useAsync: false, hideAlias: hide, hideMachineName: hide)
            : new("example", token!, backend, mapping, useAsync: false);

    /// <summary>
    /// Telemetry left null falls back to Telemetry(), meaning the standard-out backend with
    /// "test-token".
    /// </summary>
    public static LassoOptions Options(
        TelemetryConfig? telemetry = null, IEnumerable<string>? skipFields = null, bool throwUnhandledExceptions = false,
        bool skipParsingMessages = false, int suggestSampling = 0) =>
        new(telemetry ?? Telemetry(), sendCommandEvents: true, envVariableToEnableADOTaskLogging: "TF_BUILD",
            skipFields: skipFields, throwUnhandledExceptions: throwUnhandledExceptions, returnExitCode: true,
            skipCommandParsingExceptionMessageReporting: skipParsingMessages,
            systemCommandLineTabCompletionSamplingPercentage: suggestSampling);

    public static Result McMaster(LassoOptions options, params string[] args)
    {
        // Without this reset, the command selected by an earlier run would still decorate this
        // run's events.
        CliTelemetryFieldsFactory.SetSelectedCommand(null);
        return Capture(() => new LassoMcMaster(new CommandLineApplication<McMasterExample.Program>(), options).Execute(args));
    }

    public static Result SystemCommandLine(LassoOptions options, params string[] args)
    {
        SystemCommandLineTelemetryFieldsFactory.SetSelectedCommand(null);
        return Capture(() => new LassoSystemCommandLine(SystemCommandLineExample.Program.BuildRootCommand(), options).Execute(args));
    }

    public static Result Capture(Func<int> run)
    {
        // The real streams are kept so the finally block can put them back.
        var (stdout, stderr) = (Console.Out, Console.Error);
        var (capturedOut, capturedErr) = (new StringWriter(), new StringWriter());
        Console.SetOut(capturedOut);
        Console.SetError(capturedErr);
        try
        {
            var exitCode = run();
            return new Result(exitCode, capturedOut.ToString(), capturedErr.ToString());
        }
        catch (Exception e)
        {
            // Any exception is returned rather than rethrown, so a test can assert on it together
            // with what was printed before it.
            return new Result(-1, capturedOut.ToString(), capturedErr.ToString(), e);
        }
        finally
        {
            NLog.LogManager.Flush();
            // Restoring in finally brings back the real streams even when run throws.
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    /// <summary>Sets an environment variable for the length of one run.</summary>
    public static T WithVariable<T>(string name, string? value, Func<T> run)
    {
        // Setting null removes a variable, so restoring a null "before" also removes a variable
        // that did not exist at the start.
        var before = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
        try
        {
            return run();
        }
        finally
        {
            Environment.SetEnvironmentVariable(name, before);
        }
    }
}
