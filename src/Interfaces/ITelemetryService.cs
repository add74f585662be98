/*
 * Sends named telemetry events and exceptions, optionally with EventData fields, and accepts
 * string key-value context.
 */
using Microsoft.Office.Lasso.Telemetry;

namespace Microsoft.Office.Lasso.Interfaces
{
    using System;

    public interface ITelemetryService
    {
        void SetContext(string key, string value);

        void SendEvent(string name, EventData fields);
        void SendException(string name, Exception ex);
        void SendException(string name, Exception ex, EventData fields);
    }
}
