/*
 * Prints each event to standard out as indented JSON through Event.ToString, which leaves out the
 * ingestion token, after a debug log line.
 */
using Microsoft.Extensions.Logging;

namespace Microsoft.Office.Lasso.Telemetry
{
    /// <summary>
    /// Writes each event to standard output, for debugging.
    /// </summary>
    public class TelemetryBackendStandardOut : TelemetryBackend
    {
        private readonly ILogger _logger;

        public TelemetryBackendStandardOut(ILogger logger)
        {
            _logger = logger;
        }

        public override bool Send(Event telemetryEvent)
        {
            _logger.LogDebug($"Writing event {telemetryEvent.Name} to standard out");
            // Send always reports success; the tests parse these JSON blocks back out of the
            // captured output.
            Console.Out.WriteLine(telemetryEvent);
            return true;
        }
    }
}
