/*
 * Gathers the settings for a Lasso run through one constructor whose every parameter has a
 * default. All fields are readonly except ProcessStart, which Execute uses together with
 * SessionStart to compute setup time and duration. A null telemetry config or skip list is
 * replaced with an empty default, so both members are never null.
 */
namespace Microsoft.Office.Lasso;

using Microsoft.Extensions.Logging;
using Microsoft.Office.Lasso.Telemetry;
using System;
using System.Collections.Generic;
using System.Linq;

public class LassoOptions
{
    public readonly TelemetryConfig Telemetry;
    public readonly bool SendExecuteEvent;

    public readonly bool SendCommandEvents;

    public readonly IEnumerable<string> SkipFields;

    public readonly bool SkipCommandLineReporting;

    public readonly bool SkipCommandParsingExceptionMessageReporting;

    public readonly string? EnvVariableToEnableADOTaskLogging;

    /// <summary>
    /// Used by GetVerbosity only when there is no verbosity argument and LASSO_DEBUG is not true.
    /// </summary>
    public readonly LogLevel DefaultVerbosity;

    public readonly LogLevel MinStderrLoglevel;

    public readonly bool ThrowUnhandledExceptions;

    /// <summary>
    /// When false, Execute ends the process with Environment.Exit instead of returning the code.
    /// </summary>
    public readonly bool ReturnExitCode;

    public readonly string? OverrideInternalLassoIngestionToken;

    public readonly int SystemCommandLineTabCompletionSamplingPercentage;

    /// <summary>
    /// When set, timing is measured from process start, and the setup time is SessionStart minus
    /// this value.
    /// </summary>
    public DateTime? ProcessStart { get; set; }

    public DateTime SessionStart { get; }

    public LassoOptions(
        TelemetryConfig? telemetryConfig = null,
        bool sendExecuteEvent = true,
        bool sendCommandEvents = false,
        string? envVariableToEnableADOTaskLogging = null,
        IEnumerable<string>? skipFields = null,
        bool skipCommandLineReporting = false,
        LogLevel defaultVerbosity = LogLevel.Information,
        LogLevel minStderrLoglevel = LogLevel.Error,
        bool throwUnhandledExceptions = false,
        bool returnExitCode = false,
        string? overrideInternalLassoIngestionToken = null,
        DateTime? processStart = null,
        DateTime? sessionStart = null,
        bool skipCommandParsingExceptionMessageReporting = false,
        int systemCommandLineTabCompletionSamplingPercentage = 0)
    {
        Telemetry = telemetryConfig ?? new TelemetryConfig();
        SendExecuteEvent = sendExecuteEvent;
        SendCommandEvents = sendCommandEvents;
        SkipFields = skipFields ?? Array.Empty<string>();
        // Any skip field turns command-line reporting off, whatever skipCommandLineReporting says.
        // For example, skipFields ["user"] with skipCommandLineReporting false still yields true.
        SkipCommandLineReporting = SkipFields.Any() || skipCommandLineReporting;
        EnvVariableToEnableADOTaskLogging = envVariableToEnableADOTaskLogging;
        DefaultVerbosity = defaultVerbosity;
        MinStderrLoglevel = minStderrLoglevel;
        ThrowUnhandledExceptions = throwUnhandledExceptions;
        ReturnExitCode = returnExitCode;
        OverrideInternalLassoIngestionToken = overrideInternalLassoIngestionToken;
        ProcessStart = processStart;
        // Defaults to the UTC time at construction, which also serves as the run start when
        // ProcessStart is absent.
        SessionStart = sessionStart ?? DateTime.UtcNow;
        SkipCommandParsingExceptionMessageReporting = skipCommandParsingExceptionMessageReporting;
        SystemCommandLineTabCompletionSamplingPercentage = systemCommandLineTabCompletionSamplingPercentage;
    }
}
