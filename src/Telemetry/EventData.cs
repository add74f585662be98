using System.Globalization;

namespace Microsoft.Office.Lasso.Telemetry
{
    /// <summary>
    /// The fields of one event, each stored as text; adding a field again replaces its value.
    /// </summary>
    public class EventData
    {
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();

        public void Add(string name, string? value) => Properties[name] = value ?? string.Empty;

        public void Add(string name, bool value) => Add(name, value.ToString());

        public void Add(string name, int value) => Add(name, value.ToString(CultureInfo.InvariantCulture));

        public void Add(string name, double value) => Add(name, value.ToString(CultureInfo.InvariantCulture));

        public void Add(string name, DateTime value) => Add(name, value.ToString("o", CultureInfo.InvariantCulture));

        public void Add(string name, Type value) => Add(name, value.ToString());

        public void Add(Exception exception)
        {
            Add(Lasso.FieldNameExceptionType, exception.GetType());
            Add("Exception.Message", exception.Message);
            Add("Exception", exception.ToString());
        }

        /// <summary>
        /// A new EventData holding the fields of both; on a shared name the right side wins.
        /// </summary>
        public static EventData operator +(EventData left, EventData? right)
        {
            var result = new EventData();
            foreach (var data in new[] { left, right })
            {
                foreach (var (key, value) in data?.Properties ?? [])
                {
                    result.Add(key, value);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Fields a command adds to the execute event.
    /// </summary>
    public class ExecuteEventData : EventData
    {
    }

    /// <summary>
    /// Fields a command adds to its command_&lt;name&gt; event.
    /// </summary>
    public class CommandExecuteEventData : EventData
    {
    }
}
