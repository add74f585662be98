/*
 * Holds logging settings that are kept in the logical context under LASSO_SETTINGS_KEY and
 * serialized to JSON; colored event conditions compare against its ColoredEventType.
 */
using System.Text.Json.Serialization;

namespace Microsoft.Office.Lasso.Logging
{
    public sealed class LassoLoggingSettings
    {
        public const string LASSO_SETTINGS_KEY = "lasso_logging_settings";
        public const string LASSO_COLORED_EVENT_TYPE = "colored_event_type";

        [JsonPropertyName("colored_event_type")]
        public ColoredEventType ColoredEventType { get; set; }
    }
}
