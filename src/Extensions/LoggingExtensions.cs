using Microsoft.Office.Lasso.Logging;

namespace Microsoft.Office.Lasso.Extensions
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Extensions.Logging;

    public static class LoggingExtensions
    {
        /// <summary>
        /// Log an information message, but style it to be recognized as a Success message
        /// </summary>
        public static void LogSuccess(this ILogger logger, string message, params object[] args)
        {
            // The scope tags this one event so the Success highlighting rule can match it;
            // disposing it ends the tag.
            using var scope = logger.BeginColoredScope(ColoredEventType.Success);
            logger.LogInformation(message, args);
        }

        /// <summary>
        /// Log an information message, but style it to be recognized as an information event body, with more depth
        /// as opposed to high level information.
        /// </summary>
        public static void LogSubInfo(this ILogger logger, string message, params object[] args)
        {
            using var scope = logger.BeginColoredScope(ColoredEventType.SubInfo);
            logger.LogInformation(message, args);
        }

        /// <summary>
        /// Tags the logs of certain <see cref="ColoredEventType"/>
        /// <br />
        /// This is done through <see cref="ColoredEventConditionExpression"/>
        /// </summary>
        public static IDisposable? BeginColoredScope(this ILogger logger, ColoredEventType coloredEventType)
        {
            var settings = new LassoLoggingSettings
            {
                ColoredEventType = coloredEventType
            };
            // Settings travel as a scope state entry that the highlighting condition can look up.
            return logger.BeginLassoLoggingSettingsScope(settings);
        }

        private static IDisposable? BeginLassoLoggingSettingsScope(this ILogger logger, LassoLoggingSettings settings)
        {
            // A key-value array is used so scope-aware providers expose the entry under this key.
            return logger.BeginScope(new KeyValuePair<string, LassoLoggingSettings>[]
            {
                new ("lasso_logging_settings", settings)
            });
        }
    }
}
