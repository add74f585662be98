namespace Microsoft.Office.Lasso.Telemetry;

/// <summary>
/// Describes where the telemetry is sent.
/// </summary>
public enum TelemetryOutput
{
    /// <summary>
    /// Telemetry is sent out to standard output for debugging
    /// </summary>
    StandardOut,
    /// <summary>
    /// Telemetry is sent to aria
    /// </summary>
    Aria,
    /// <summary>
    /// Telemetry is sent tot he application insights
    /// </summary>
    ApplicationInsights,
    /// <summary>
    /// Telemetry is not sent; events are only logged at debug level
    /// </summary>
    None,
    /// <summary>
    /// No backend has been chosen
    /// </summary>
    Unset
}
