/*
 * Provides an NLog condition that matches a log event when the logical diagnostics context holds a
 * settings object whose colored event type equals the one given at construction. ToString renders
 * that comparison as readable condition text.
 */
using System;
using NLog;
using NLog.Conditions;

namespace Microsoft.Office.Lasso.Logging
{
    internal sealed class ColoredEventConditionExpression : ConditionExpression
    {
        public ColoredEventType ColoredEventType { get; private set; }

        public ColoredEventConditionExpression(ColoredEventType coloredEventType)
        {
            this.ColoredEventType = coloredEventType;
        }

        public override string ToString()
        {
            return
                $"'{LassoLoggingSettings.LASSO_SETTINGS_KEY}:{LassoLoggingSettings.LASSO_COLORED_EVENT_TYPE}' == '{this.ColoredEventType}'";
        }

        protected override object EvaluateNode(NLog.LogEventInfo context)
        {
            // Contains is checked first, so the cast only runs when the key exists. The event
            // argument is never read, so the result depends only on the ambient logical context.
            return MappedDiagnosticsLogicalContext.Contains(LassoLoggingSettings.LASSO_SETTINGS_KEY) &&
                    ((LassoLoggingSettings)MappedDiagnosticsLogicalContext.GetObject(LassoLoggingSettings.LASSO_SETTINGS_KEY)).ColoredEventType == this.ColoredEventType;
        }
    }
}
