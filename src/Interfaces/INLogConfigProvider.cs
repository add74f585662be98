/*
 * Supplies an NLog configuration, with or without a log file.
 */
using global::NLog.Config;

namespace Microsoft.Office.Lasso.Interfaces
{
    internal interface INLogConfigProvider
    {
        LoggingConfiguration GetConfig(bool enableLogFile);
    }
}
