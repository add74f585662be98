/*
 * Sends an event to Aria. The event's ingestion token builds an EventLogger, and the configured
 * mapping turns the event name and fields into a namespace, an event name and a field collection.
 * That collection is then logged, and a debug line reports how many fields it held.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Office.Lasso.Exceptions;
using Microsoft.Unified.Telemetry;

namespace Microsoft.Office.Lasso.Telemetry
{
    /// <summary>
    /// Sends each event to Aria, with the event's ingestion token as the tenant token, after
    /// mapping its fields with the configured mapping.
    /// </summary>
    public class TelemetryBackendAria : TelemetryBackend
    {
        private readonly IEventDataToUTelDataFieldCollection _mapping;
        private readonly ILogger _logger;

        public TelemetryBackendAria(IEventDataToUTelDataFieldCollection mapping, ILogger logger)
        {
            _mapping = mapping;
            _logger = logger;
        }

        public override bool Send(Event telemetryEvent)
        {
            EventLogger eventLogger;
            try
            {
                // The ! only quiets the nullable warning, so a null token still reaches the
                // constructor; a token it can't resolve raises ArgumentException, which is
                // rethrown carrying just the message.
                eventLogger = new EventLogger(telemetryEvent.IngestionToken!);
            }
            catch (ArgumentException e)
            {
                throw new InvalidAriaTenantTokenException(e.Message);
            }

            // The mapping may rename the event. With the default mapping the name stays and the
            // namespace is empty, so the debug line reads, for example, "Sent Aria event .greet
            // with 1 fields".
            var fields = _mapping.Translate(telemetryEvent.Name, telemetryEvent.EventData, out var eventName, out var eventNamespace);
            eventLogger.LogEvent(eventNamespace, eventName, fields);
            _logger.LogDebug($"Sent Aria event {eventNamespace}.{eventName} with {fields.Count()} fields");
            return true;
        }
    }
}
