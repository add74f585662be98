using Microsoft.Office.Lasso;
using Microsoft.Office.Lasso.Telemetry;

namespace LassoExamples;

/// <summary>
/// The Lasso options both examples share, with the telemetry settings read from the environment.
/// </summary>
public static class ExampleSettings
{
    public const string BackendVariable = "EXAMPLE_TELEMETRY_BACKEND";
    public const string TokenVariable = "EXAMPLE_INGESTION_TOKEN";
    public const string AsyncVariable = "EXAMPLE_TELEMETRY_ASYNC";

    // Lets events print to standard out when no token is given; no backend accepts it.
    private const string PlaceholderToken = "example-placeholder-token";

    public static LassoOptions Options()
    {
        var backend = Enum.Parse<TelemetryOutput>(Environment.GetEnvironmentVariable(BackendVariable) ?? nameof(TelemetryOutput.StandardOut), ignoreCase: true);
        var token = Environment.GetEnvironmentVariable(TokenVariable) ?? PlaceholderToken;
        var useAsync = bool.TryParse(Environment.GetEnvironmentVariable(AsyncVariable), out var isAsync) && isAsync;
        var telemetry = new TelemetryConfig("example", token, backend, [BackendVariable], useAsync);
        return new LassoOptions(telemetry, sendCommandEvents: true, envVariableToEnableADOTaskLogging: "TF_BUILD");
    }
}
