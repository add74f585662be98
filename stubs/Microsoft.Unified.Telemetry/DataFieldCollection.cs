// Stand-in for the Microsoft.Unified.Telemetry (Aria) client library, which no registry here
// serves: the named fields of one event, in the order they were added.
using System.Collections;

namespace Microsoft.Unified.Telemetry;

public class DataFieldCollection : IEnumerable<KeyValuePair<string, string>>
{
    private readonly List<KeyValuePair<string, string>> _fields = new();

    public void Add(string name, string value) => _fields.Add(new(name, value));

    public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => _fields.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
