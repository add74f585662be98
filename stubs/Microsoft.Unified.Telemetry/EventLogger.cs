// Stand-in for the Microsoft.Unified.Telemetry (Aria) client library, which no registry here
// serves. In place of the collector it appends each event as one JSON line (tenant, namespace,
// name, fields) to CollectorFile in the temp folder.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Microsoft.Unified.Telemetry;

public sealed class EventLogger
{
    public static readonly string CollectorFile = Path.Combine(Path.GetTempPath(), "unified-telemetry-collector.jsonl");

    private static readonly Regex TenantToken = new("^(?<tenant>[0-9a-fA-F]{32})-.+$");

    private readonly string _tenant;

    /// <summary>
    /// A tenant token is a tenant id of 32 hex digits, a dash, then the rest; any other token
    /// can't be resolved to a tenant and throws ArgumentException.
    /// </summary>
    public EventLogger(string tenantToken)
    {
        var match = TenantToken.Match(tenantToken ?? string.Empty);
        if (!match.Success)
        {
            throw new ArgumentException("The tenant token can't be resolved to a tenant: it must start with a tenant id of 32 hex digits and a dash.", nameof(tenantToken));
        }
        _tenant = match.Groups["tenant"].Value.ToLowerInvariant();
    }

    public void LogEvent(string eventNamespace, string eventName, DataFieldCollection fields)
    {
        var line = JsonSerializer.Serialize(new
        {
            tenant = _tenant,
            @namespace = eventNamespace,
            name = eventName,
            fields = fields.ToDictionary(field => field.Key, field => field.Value)
        });
        File.AppendAllText(CollectorFile, line + Environment.NewLine);
    }
}
