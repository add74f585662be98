using System.IO.Abstractions;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Office.Lasso.Telemetry
{
    /// <summary>
    /// One named event with its fields and the token it is sent with; it can be stored in a temp
    /// file for the async sender process and read back from it.
    /// </summary>
    public class Event
    {
        private static readonly JsonSerializerOptions Indented = new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        public string Name { get; }
        public EventData EventData { get; }
        public string? IngestionToken { get; }

        public Event(string name, EventData eventData, string? ingestionToken = null)
        {
            Name = name;
            EventData = eventData;
            IngestionToken = ingestionToken;
        }

        public override string ToString() =>
            JsonSerializer.Serialize(new StoredEvent(Name, EventData.Properties, null), Indented);

        /// <summary>
        /// Writes the event to a new temp file, whose name ends in ".tmp", and returns its path.
        /// </summary>
        public string Store(IFileSystem fileSystem)
        {
            var path = fileSystem.Path.Combine(fileSystem.Path.GetTempPath(), fileSystem.Path.GetRandomFileName() + ".tmp");
            fileSystem.File.WriteAllText(path, JsonSerializer.Serialize(new StoredEvent(Name, EventData.Properties, IngestionToken)));
            return path;
        }

        public static Event FromFile(IFileSystem fileSystem, string path)
        {
            var stored = JsonSerializer.Deserialize<StoredEvent>(fileSystem.File.ReadAllText(path))
                ?? throw new InvalidDataException($"No event in '{path}'");
            var eventData = new EventData();
            foreach (var (key, value) in stored.Properties)
            {
                eventData.Add(key, value);
            }
            return new Event(stored.Name, eventData, stored.IngestionToken);
        }

        private record StoredEvent(string Name, Dictionary<string, string> Properties, string? IngestionToken);
    }
}
