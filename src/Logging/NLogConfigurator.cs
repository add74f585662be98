/*
 * Builds the NLog configuration for a command-line app. Verbosity text maps to an NLog level, and
 * levels below Info switch the console to a timestamped layout. The console target splits each
 * event between standard output and standard error at a threshold level. Row colors are chosen to
 * contrast with the console's current background. GetConfig optionally adds a JSON file in the
 * temp folder and stores that path in a static field that RecordConfiguration reads later.
 * GetNLogConsoleTarget is virtual, so a subclass can replace the console output.
 */
using System.CommandLine;

namespace Microsoft.Office.Lasso.Logging
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Microsoft.Extensions.Logging;
    using Microsoft.Office.Lasso.Exceptions;
    using Microsoft.Office.Lasso.Interfaces;
    using global::NLog;
    using global::NLog.Config;
    using global::NLog.Extensions.Logging;
    using global::NLog.Layouts;
    using global::NLog.Targets;
    using global::NLog.Targets.Wrappers;
    using LogLevel = Microsoft.Extensions.Logging.LogLevel;
    using ILogger = Microsoft.Extensions.Logging.ILogger;

    public class NLogConfigurator : INLogConfigProvider
    {
        public const LogLevel DefaultStderrLogLevel = LogLevel.Error;
        /// <summary>
        /// A decimal megabyte, 1,000,000 bytes rather than 1,048,576; it sets the size above which
        /// the JSON log file is archived.
        /// </summary>
        private const long OneMegaByte = 1000000;
        /// <summary>
        /// Used on the console only when the chosen level is below Info, that is, Debug or Trace.
        /// </summary>
        private const string TraceLayout = "${longdate} | ${level:uppercase=true} | logger: ${logger} | ${message}";
        private const string SimpleLayout = "${message}";
        private const string ConsoleTargetName = "consoleTarget";
        /// <summary>
        /// A new dictionary is built on each access. Keys are lowercase, and several aliases share
        /// a level: "warn" and "warning" give Warn, "critical" and "fatal" give Fatal, and "none"
        /// and "off" give Off.
        /// </summary>
        private static Dictionary<string, NLog.LogLevel> VerbosityToLogLevelLookUp
        {
            get
            {
                return new Dictionary<string, global::NLog.LogLevel>
                {
                    { "trace", global::NLog.LogLevel.Trace },
                    { "debug", global::NLog.LogLevel.Debug },
                    { "information", global::NLog.LogLevel.Info },
                    { "info", global::NLog.LogLevel.Info },
                    { "warning", global::NLog.LogLevel.Warn },
                    { "warn", global::NLog.LogLevel.Warn },
                    { "error", global::NLog.LogLevel.Error },
                    { "fatal", global::NLog.LogLevel.Fatal },
                    { "critical", global::NLog.LogLevel.Fatal },
                    { "none", global::NLog.LogLevel.Off },
                    { "off", global::NLog.LogLevel.Off }
                };
            }
        }
        
        /// <summary>
        /// Input is trimmed and lowercased before lookup, so " Warning " gives Warn. Unknown text
        /// such as "loud" falls back to Info, and so does whitespace-only text, which trims to an
        /// empty key. Null or empty input throws CannotBeNullException.
        /// </summary>
        internal static NLog.LogLevel LogLevelFromVerbosity(string verbosity)
        {
            if (string.IsNullOrEmpty(verbosity))
            {
                throw new CannotBeNullException(nameof(verbosity));
            }

            if (VerbosityToLogLevelLookUp.TryGetValue(verbosity.Trim().ToLowerInvariant(), out NLog.LogLevel logLevel))
            {
                return logLevel;
            }

            return NLog.LogLevel.Info;
        }

        /// <summary>
        /// Every string returned here is a key of the lookup table, so a round trip works: Critical
        /// gives "critical", which maps back to NLog Fatal. A value outside the named enum members
        /// throws UnknownVerbosityException.
        /// </summary>
        internal static string VerbosityFromMSLogLevel(LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.Trace:
                    return "trace";
                case LogLevel.Debug:
                    return "debug";
                case LogLevel.Information:
                    return "information";
                case LogLevel.Warning:
                    return "warning";
                case LogLevel.Error:
                    return "error";
                case LogLevel.Critical:
                    return "critical";
                case LogLevel.None:
                    return "none";
                default:
                    throw new UnknownVerbosityException($"'{logLevel}' is an unhandled log level.");
            }
        }

        /// <summary>
        /// Reads the static LogFilePath set by DefaultLoggingConfiguration, so nothing is logged
        /// until a configuration has been built.
        /// </summary>
        internal static void RecordConfiguration(ILogger logger)
        {
            if (LogFilePath != null)
            {
                logger.LogDebug("Log file: {LogFile}", LogFilePath);
            }
        }

        /// <summary>
        /// Reads the console's current colors and picks highlight colors that contrast with the
        /// background. The event-type rules come before the level rules because NLog applies the
        /// first row rule that matches, so a Success or SubInfo event at Info level takes its
        /// event-type color instead of the plain Info color.
        /// </summary>
        private static IEnumerable<ConsoleRowHighlightingRule> ConsoleRowHighlightingRules()
        {
            ConsoleOutputColor background = SystemConsoleColorToNLogColorConverter.ConsoleColorToConsoleOutputColor(Console.BackgroundColor);
            ConsoleOutputColor foreground = SystemConsoleColorToNLogColorConverter.ConsoleColorToConsoleOutputColor(Console.ForegroundColor);
            ContrastingColorSelection contrastingColorSelection = ConsoleOutputColorMatcher.SelectBackgroundCompatibleHighlightColors(background);
            return ColoredEventTypesHighligthingRules(contrastingColorSelection).Concat(ConsoleRowHighlightingRules(background: background, foreground: foreground, error: contrastingColorSelection.ErrorColor, warning: contrastingColorSelection.WarningColor));
        }

        /// <summary>
        /// Only the foreground changes; NoChange as the background keeps the terminal's existing
        /// background.
        /// </summary>
        private static ConsoleRowHighlightingRule GenerateRuleForEventType(ColoredEventType coloredEventType, ConsoleOutputColor color)
        {
            return new ConsoleRowHighlightingRule(new ColoredEventConditionExpression(coloredEventType),
                color,
                ConsoleOutputColor.NoChange
            );
        }
        
        /// <summary>
        /// Fatal and Error share the error color, Warn uses the warning color, and Info, Debug and
        /// Trace keep the console's current foreground. Every rule sets the console's current
        /// background.
        /// </summary>
        internal static ConsoleRowHighlightingRule[] ConsoleRowHighlightingRules(ConsoleOutputColor background, ConsoleOutputColor foreground, ConsoleOutputColor error, ConsoleOutputColor warning)
        {
            return new []
            {
                new ConsoleRowHighlightingRule(
                    "level == LogLevel.Fatal",
                    error,
                    background
                ), //Fatal
                new ConsoleRowHighlightingRule(
                    "level == LogLevel.Error",
                    error,
                    background
                ), //Error
                new ConsoleRowHighlightingRule(
                    "level == LogLevel.Warn",
                    warning,
                    background
                ), //Warn
                new ConsoleRowHighlightingRule(
                    "level == LogLevel.Info",
                    foreground,
                    background
                ), //Info
                new ConsoleRowHighlightingRule(
                    "level == LogLevel.Debug",
                    foreground,
                    background
                ), //Debug
                new ConsoleRowHighlightingRule(
                    "level == LogLevel.Trace",
                    foreground,
                    background
                ) //Trace
            };
        }

        /// <summary>
        /// Builds one rule each for Success and SubInfo, using the contrasting colors picked for
        /// the current background.
        /// </summary>
        internal static ConsoleRowHighlightingRule[] ColoredEventTypesHighligthingRules(ContrastingColorSelection contrastingColorSelection)
        {
            return new[]
            {
                GenerateRuleForEventType(ColoredEventType.Success, contrastingColorSelection.SuccessColor),
                GenerateRuleForEventType(ColoredEventType.SubInfo, contrastingColorSelection.SubInfoColor)
            };
        }
        
        /// <summary>
        /// With _minStderrLogLevel set to Error, the two filters read "level &lt; LogLevel.Error"
        /// and "level &gt;= LogLevel.Error", so Warn and Info reach standard output while Error and
        /// Fatal reach standard error. The layoutTemplate is shared by both console targets.
        /// </summary>
        public virtual Target GetNLogConsoleTarget(string name = "console", string layoutTemplate = SimpleLayout)
        {
            var colorConsoleOut = RobustColoredConsoleTarget("consoleOut", layoutTemplate);
            var colorConsoleErr = RobustColoredConsoleTarget("consoleErr", layoutTemplate);

            // Makes this target write to standard error instead of standard output.
            colorConsoleErr.ErrorStream = true;

            //SplitGroupTarget sends each log event to both targets.
            //The filtering wrappers make sure that levels below the threshold go to
            //standard output and the rest go to standard error.
            var threshold = $"level < LogLevel.{this._minStderrLogLevel}";
            // The group is registered and routed under this name, so the caller's name, not
            // "consoleOut" or "consoleErr", is the target seen in the configuration.
            var consoleLogsGroup = new SplitGroupTarget
            {
                Targets =
                {
                    new FilteringTargetWrapper(colorConsoleOut, threshold),
                    new FilteringTargetWrapper(colorConsoleErr, @$"level >= LogLevel.{this._minStderrLogLevel}")
                },
                Name = name
            };
            return consoleLogsGroup;
        }

        /// <summary>
        /// Static, so every instance shares it, and the most recent DefaultLoggingConfiguration
        /// call decides which path RecordConfiguration reports.
        /// </summary>
        private static string? LogFilePath;
        internal LoggingConfiguration DefaultLoggingConfiguration(bool enableLogFile)
        {
            // Local time to the second, plus the process id, keeps file names apart for separate
            // runs; for app "My Tool" and process 4321 the file is
            // "my_tool.yyyy_MM_dd_HH_mm_ss.4321.log.json" in the temp folder.
            var timestamp = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss");
            LogFilePath = Path.Combine(Path.GetTempPath(),$"{this._appName}.{timestamp}.{Process.GetCurrentProcess().Id}.log.json");

            LoggingConfiguration config = new LoggingConfiguration();
            // The console target is always added, while the file target depends on enableLogFile.
            AddConsoleTarget(_verbosity, config);
            if (enableLogFile)
            {
                AddJsonLogFileTarget(LogFilePath, config);
            }
            return config;
        }

        private void AddConsoleTarget(string verbosity, LoggingConfiguration config)
        {
            var level = LogLevelFromVerbosity(verbosity);
            // For example, "debug" gives Debug, which is below Info, so the timestamp, level and
            // logger layout is used; "info" or higher prints only the message.
            var layout = level < NLog.LogLevel.Info ? TraceLayout : SimpleLayout;
            var consoleTarget = GetNLogConsoleTarget(ConsoleTargetName, layout);
            config.AddTarget(consoleTarget);
            // Sends events from all loggers, "*", at the chosen level up to Fatal to the console.
            config.AddRule(level, global::NLog.LogLevel.Fatal, consoleTarget, "*");
        }

        /// <summary>
        /// The file rule covers all levels regardless of console verbosity, so the file also holds
        /// debug and trace events that the console hides. Output is UTF-8 with LF line endings,
        /// archived once it grows beyond OneMegaByte.
        /// </summary>
        private static void AddJsonLogFileTarget(string logFilePath, LoggingConfiguration config)
        {
            Target logTarget = new FileTarget
            {
                Name = "jsonFileTarget",
                ArchiveAboveSize = OneMegaByte,
                Layout = GetJsonLayout(),
                LineEnding = LineEndingMode.LF,
                FileName = logFilePath,
                Encoding = Encoding.UTF8
            };

            config.AddTarget(logTarget);
            config.AddRuleForAllLevels(logTarget, "*");
        }

        /// <summary>
        /// Writes one JSON object per event. IncludeAllProperties adds the event's properties as
        /// extra attributes. The exception attribute passes false for encoding, so the nested
        /// exception JSON is embedded as an object rather than as an escaped string.
        /// </summary>
        internal static JsonLayout GetJsonLayout()
        {
            return new JsonLayout
            {
                IncludeAllProperties = true,
                Attributes =
                {
                    new JsonAttribute("date", "${longdate}"),
                    new JsonAttribute("level", "${level:uppercase=true}"),
                    new JsonAttribute("logger", "${logger}"),
                    new JsonAttribute("message", SimpleLayout),
                    new JsonAttribute("exception", GetJsonExceptionLayout(), false),
                }
            };
        }

        /// <summary>
        /// RenderEmptyObject false drops the object when there is no exception. The inner layout
        /// uses an empty outer format with MaxInnerExceptionLevel=1, so it renders only the first
        /// inner exception's type and message.
        /// </summary>
        private static Layout GetJsonExceptionLayout()
        {
            // Format described at: https://github.com/nlog/NLog/wiki/Exception-layout-renderer
            return new JsonLayout
            {
                RenderEmptyObject = false,
                Attributes =
                {
                    new JsonAttribute("type", "${exception:format=Type}"),
                    new JsonAttribute("message", "${exception:format=Message}"),
                    new JsonAttribute("innerException", new JsonLayout
                        {
                            RenderEmptyObject = false,
                            Attributes =
                            {
                                new JsonAttribute("type", "${exception:format=:innerFormat=Type:MaxInnerExceptionLevel=1:InnerExceptionSeparator=}"),
                                new JsonAttribute("message", "${exception:format=:innerFormat=Message:MaxInnerExceptionLevel=1:InnerExceptionSeparator=}")
                            }
                        },
                        false)
                }
            };
        }

        /// <summary>
        /// Only spaces are replaced in the app name, so "My Tool" becomes "my_tool" in the log file
        /// name. A null verbosity becomes "info", while a null or empty name throws.
        /// </summary>
        public NLogConfigurator(string applicationName, string verbosity, LogLevel minStderrLogLevel)
        {
            if (string.IsNullOrEmpty(applicationName))
            {
                throw new CannotBeNullException(nameof(applicationName));
            }

            _appName = applicationName.ToLowerInvariant().Replace(' ', '_');
            _verbosity = verbosity ?? "info";
            _minStderrLogLevel = minStderrLogLevel;
        }

        readonly string _appName;
        readonly string _verbosity;
        readonly LogLevel _minStderrLogLevel;

        /// <summary>
        /// Each call creates a fresh target and re-reads the console colors at that moment, so
        /// targets built later follow later color changes.
        /// </summary>
        public ColoredConsoleTarget RobustColoredConsoleTarget(string name = "consoleOut", string layoutTemplate = SimpleLayout)
        {
            var target = new ColoredConsoleTarget(name) { Layout = layoutTemplate };

            //Adding Row highlighting rules to the target
            foreach (var rule in ConsoleRowHighlightingRules())
            {
                target.RowHighlightingRules.Add(rule);
            }

            return target;
        }

        /// <summary>
        /// Entry point for INLogConfigProvider; each call rebuilds the configuration and resets
        /// LogFilePath.
        /// </summary>
        public LoggingConfiguration GetConfig( bool enableLogFile)
        {
            return DefaultLoggingConfiguration(enableLogFile);
        }
    }
}
