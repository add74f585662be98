/*
 * Delivers telemetry inside the current process. The base class prepares the data and the event
 * name, and this class wraps them with the ingestion token into an Event and passes it straight to
 * the supplied backend, so each send returns when the backend's Send returns.
 */
using System.IO.Abstractions;

using Microsoft.Extensions.Logging;

using Microsoft.Office.Lasso.Interfaces;

namespace Microsoft.Office.Lasso.Telemetry
{
    internal class TelemetryServiceInProc : TelemetryServiceBase, ITelemetryService
    {
        private TelemetryBackend _telemetryBackend { get; set; }

        public TelemetryServiceInProc(IEnv env, ILogger logger, IFileSystem fileSystem, TelemetryConfig config, TelemetryBackend telemetryBackend) 
            : base(env, logger, fileSystem, config)
        {
            _telemetryBackend = telemetryBackend;
        }

        protected override void ProcessEvent(string name, EventData eventData)
        {
            var e = new Event(name, eventData, _config.IngestionToken);
            _telemetryBackend.Send(e);
        }
    }
}
