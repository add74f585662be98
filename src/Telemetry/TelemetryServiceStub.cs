/*
 * Records telemetry instead of sending it. Each processed event is logged at debug level, its
 * formatted text is kept as the last output, and its name and data are appended to a static list.
 * That list is shared by every stub instance and grows across all of them.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

using Microsoft.Office.Lasso.Interfaces;

namespace Microsoft.Office.Lasso.Telemetry
{
    public class TelemetryServiceStub : TelemetryServiceBase, ITelemetryService
    {
        public static System.Collections.Generic.IList<(string key, EventData dictionary)> Events = new System.Collections.Generic.List<(string key, EventData dictionary)>();

        internal string _lastEventOutput = "";

        public TelemetryServiceStub(IEnv env, ILogger logger, System.IO.Abstractions.IFileSystem fileSystem, TelemetryConfig config) : base(env, logger, fileSystem, config)
        {
        }

        protected override void ProcessEvent(string name, EventData eventData)
        {
            // No ingestion token is attached here, unlike the in-process and async services.
            var e = new Event(name, eventData);

            string output = $"Telemetry Stub: ProcessEvent:\n{e}\n";

            _logger.LogDebug(output);

            _lastEventOutput = output;

            Events.Add((name, eventData));
        }
    }
}
