/*
 * Replaces the console output with Azure Pipelines logging commands. Four targets split by level:
 * Info and below print the bare message, while Warn and Error are wrapped in task.logissue
 * commands. Fatal logs an error issue and then a task.complete command with result Failed. The
 * Error threshold passed to the base class is never read by this override, and no target sets
 * ErrorStream.
 */
using Microsoft.Extensions.Logging;
namespace Microsoft.Office.Lasso.Logging
{
    using global::NLog.Targets;
    using global::NLog.Targets.Wrappers;

    internal class NlogConfiguratorADO : NLogConfigurator
    {
        public NlogConfiguratorADO(string applicationName, string verbosity) : base(applicationName, verbosity, LogLevel.Error)
        {
        }

        /// <summary>
        /// The layout argument is ignored and each target fixes its own template. Because the info
        /// filter is "level &lt;= LogLevel.Info", Debug and Trace events also print as bare
        /// messages when verbosity lets them through.
        /// </summary>
        public override Target GetNLogConsoleTarget(string name = "ado", string layout = "")
        {
            var info = RobustColoredConsoleTarget("info", "${message}");
            var warning = RobustColoredConsoleTarget("warning", "##vso[task.logissue type=warning;]${message}");
            var error = RobustColoredConsoleTarget("error", "##vso[task.logissue type=error;]${message}");
            var fatal = RobustColoredConsoleTarget("fatal", "##vso[task.logissue type=error;]${message}\n##vso[task.complete result=Failed;]");

            var consoleLogsGroup = new SplitGroupTarget
            {
                Targets =
                {
                    new FilteringTargetWrapper(info, "level <= LogLevel.Info"),
                    new FilteringTargetWrapper(warning, "level == LogLevel.Warn"),
                    new FilteringTargetWrapper(error, "level == LogLevel.Error"),
                    new FilteringTargetWrapper(fatal, "level >= LogLevel.Fatal")
                },
                Name = name
            };
            return consoleLogsGroup;
        }
    }
}
