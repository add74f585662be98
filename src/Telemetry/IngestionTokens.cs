/*
 * Holds ingestion token strings grouped by telemetry backend: Application Insights development and
 * production keys, and one tenant token per Aria tenant. They are read-only statics that callers
 * pick by name when configuring telemetry.
 */
namespace Microsoft.Office.Lasso.Telemetry
{
    public static class IngestionTokens
    {
        public static class AppInsights
        {
            public readonly static string DevPlatTooling_Development = "<app-insights-development-key>";
            public readonly static string DevPlatTooling_Production = "<app-insights-production-key>";
        }

        public static class Aria
        {
            public readonly static string OfficeEngineering = "<aria-tenant-token-1>";
            public readonly static string Toolshed = "<aria-tenant-token-2>";
            public readonly static string BBJobData = "<aria-tenant-token-3>";
            public readonly static string BB_Test = "<aria-tenant-token-4>";
            public readonly static string devinstall = "<aria-tenant-token-5>";
            public readonly static string DevMachineTelemetry = "<aria-tenant-token-6>";
            public readonly static string Motif = "<aria-tenant-token-7>";
        }
    }
}
