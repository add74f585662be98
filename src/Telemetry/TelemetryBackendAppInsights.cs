using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.Extensions.Logging;

namespace Microsoft.Office.Lasso.Telemetry
{
    /// <summary>
    /// Sends each event to Application Insights with the event's ingestion token as the
    /// instrumentation key. The endpoint comes from the SDK's own settings, such as the
    /// APPLICATIONINSIGHTS_CONNECTION_STRING environment variable.
    /// </summary>
    public class TelemetryBackendAppInsights : TelemetryBackend
    {
        private const string Hidden = "******";

        private readonly ILogger _logger;
        private readonly bool _hideMachineName;

        public TelemetryBackendAppInsights(ILogger logger, bool hideMachineName)
        {
            _logger = logger;
            _hideMachineName = hideMachineName;
        }

        public override bool Send(Event telemetryEvent)
        {
            using var configuration = TelemetryConfiguration.CreateDefault();
#pragma warning disable CS0618 // the ingestion token is the instrumentation key
            configuration.InstrumentationKey = telemetryEvent.IngestionToken;
#pragma warning restore CS0618
            var client = new TelemetryClient(configuration);
            if (_hideMachineName)
            {
                // The SDK fills both with the machine name when they are empty.
                client.Context.Cloud.RoleInstance = Hidden;
                client.Context.GetInternalContext().NodeName = Hidden;
            }

            client.TrackEvent(telemetryEvent.Name, telemetryEvent.EventData.Properties);
            client.Flush();
            _logger.LogDebug($"Sent Application Insights event {telemetryEvent.Name}");
            return true;
        }
    }
}
