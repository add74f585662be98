/*
 * Converts EventData into a unified telemetry DataFieldCollection and also returns an event name
 * override and a namespace.
 */
namespace Microsoft.Office.Lasso.Telemetry;

using Microsoft.Unified.Telemetry;

public interface IEventDataToUTelDataFieldCollection
{
    DataFieldCollection Translate(string eventName, EventData eventData, out string eventNameOverride, out string eventNamespace);
}
