namespace Microsoft.Office.Lasso.Telemetry;

using Microsoft.Unified.Telemetry;

/// <summary>
/// Passes every field through under its own name and keeps the event name, with no namespace.
/// </summary>
public class DefaultEventDataToUTelDataFieldCollection : IEventDataToUTelDataFieldCollection
{
    public DataFieldCollection Translate(string eventName, EventData eventData, out string eventNameOverride, out string eventNamespace)
    {
        var fields = new DataFieldCollection();
        foreach (var (key, value) in eventData.Properties)
        {
            fields.Add(key, value);
        }
        eventNameOverride = eventName;
        eventNamespace = string.Empty;
        return fields;
    }
}
