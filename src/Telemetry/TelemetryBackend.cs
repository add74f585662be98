namespace Microsoft.Office.Lasso.Telemetry
{
    /// <summary>
    /// Where events are finally sent; Send returns whether the event was handed over.
    /// </summary>
    public abstract class TelemetryBackend
    {
        public abstract bool Send(Event telemetryEvent);
    }
}
