/*
 * Checks each telemetry backend and the asynchronous send path. Some tests run Cli.McMaster with
 * None, ApplicationInsights or Aria output and inspect what reached TelemetryServiceStub, a local
 * HTTP Listener, or the lines of EventLogger.CollectorFile. Others call SendAsyncTelemetry and
 * UnhandledExceptionListener directly, using a MockFileSystem and a scripted Backend. The
 * asynchronous test starts the built example executables as child processes and uses WaitFor to
 * poll until events arrive and the temporary event files are gone. Collector lines are counted
 * before each run and skipped afterwards, since the file can hold lines from earlier runs.
 */
using System.Diagnostics;
using System.IO.Abstractions.TestingHelpers;
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Office.Lasso.Exceptions;
using Microsoft.Office.Lasso.Telemetry;
using Microsoft.Unified.Telemetry;
using Xunit;

namespace Microsoft.Office.Lasso.Tests;

public class TelemetryTests
{
    /// <summary>
    /// The value is 32 hex digits followed by a suffix; the Aria test expects only the hex part as
    /// the recorded tenant.
    /// </summary>
    private const string TenantToken = "0123456789abcdef0123456789abcdef-test";

    [Fact]
    public void NoneBackendOnlyLogsEventsAtDebug()
    {
        // The stub keeps events in a static list shared across tests, so the list is cleared first
        // and only its first two entries are checked.
        TelemetryServiceStub.Events.Clear();
        var quiet = Cli.McMaster(Cli.Options(Cli.Telemetry(TelemetryOutput.None)), "greet", "--name", "Ann");
        var debug = Cli.McMaster(Cli.Options(Cli.Telemetry(TelemetryOutput.None)), "greet", "--name", "Ann", "--verbosity", "debug");

        // At the default level the stub's debug log line is hidden; --verbosity debug makes it
        // appear under the LassoMcMaster logger name.
        Assert.DoesNotContain("Telemetry Stub", quiet.Out);
        Assert.Contains("| DEBUG | logger: Microsoft.Office.Lasso.LassoMcMaster | Telemetry Stub: ProcessEvent:", debug.Out);
        Assert.Equal(new[] { "example_execute", "example_command_greet" }, TelemetryServiceStub.Events.Take(2).Select(e => e.key));
    }

    [Fact]
    public void ApplicationInsightsBackendPostsEventsWithTheTokenAndWithoutTheMachineName()
    {
        using var listener = new Listener();
        // The connection string points Application Insights at the local Listener, and hide: true
        // must keep the machine name out of every posted body.
        var result = Cli.WithVariable("APPLICATIONINSIGHTS_CONNECTION_STRING", listener.ConnectionString, () =>
            Cli.McMaster(Cli.Options(Cli.Telemetry(TelemetryOutput.ApplicationInsights, "ikey-for-test", hide: true)), "greet", "--name", "Ann"));

        Assert.Equal(0, result.ExitCode);
        // Waits for two requests, one per event; the bodies are then split on newlines and each
        // line is parsed as one JSON telemetry item.
        var received = listener.Received(2);
        Assert.DoesNotContain(Environment.MachineName, received);
        var events = received.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonDocument.Parse(line).RootElement).ToList();
        // Every item carries the ingestion token passed to Cli.Telemetry as its iKey.
        Assert.All(events, e => Assert.Equal("ikey-for-test", e.GetProperty("iKey").GetString()));
        // The event name sits at data.baseData.name and the command's fields under
        // data.baseData.properties.
        var command = events.Single(e => e.GetProperty("data").GetProperty("baseData").GetProperty("name").GetString() == "example_command_greet");
        Assert.Equal("Ann", command.GetProperty("data").GetProperty("baseData").GetProperty("properties").GetProperty("name").GetString());
    }

    [Fact]
    public void AriaBackendSendsThroughTheMappingWithTheTenantToken()
    {
        // The collector file grows across runs, so its length is recorded first and only newer
        // lines are examined.
        var before = CollectorLines().Count;
        Cli.McMaster(Cli.Options(Cli.Telemetry(TelemetryOutput.Aria, TenantToken)), "greet", "--name", "Ann");

        var sent = CollectorLines().Skip(before).ToList();
        Assert.Equal(new[] { "example_execute", "example_command_greet" }, sent.Select(e => e.GetProperty("name").GetString()));
        // The recorded tenant is TenantToken with its "-test" suffix removed.
        Assert.All(sent, e => Assert.Equal("0123456789abcdef0123456789abcdef", e.GetProperty("tenant").GetString()));
        // The second line is the command event; with no mapping given, its name field arrives
        // unchanged under fields.
        Assert.Equal("Ann", sent[1].GetProperty("fields").GetProperty("name").GetString());

        // A custom mapping supplies the event name and namespace that are sent; RenamingMapping
        // prefixes the name and sets a fixed namespace.
        Cli.McMaster(Cli.Options(Cli.Telemetry(TelemetryOutput.Aria, TenantToken, mapping: new RenamingMapping())), "greet", "--name", "Ann");
        var renamed = CollectorLines().Last();
        Assert.Equal(("renamed_example_command_greet", "example.space"), (renamed.GetProperty("name").GetString(), renamed.GetProperty("namespace").GetString()));
    }

    [Fact]
    public void MalformedAriaTokenThrowsInvalidAriaTenantTokenException()
    {
        // This token does not have the 32-hex-digit form, so the run throws
        // InvalidAriaTenantTokenException instead of returning an exit code.
        var result = Cli.McMaster(Cli.Options(Cli.Telemetry(TelemetryOutput.Aria, IngestionTokens.Aria.Toolshed)), "greet", "--name", "Ann");

        var thrown = Assert.IsType<InvalidAriaTenantTokenException>(result.Thrown);
        Assert.Contains("32 hex digits", thrown.Message);
    }

    [Fact]
    public void AsyncSenderDeletesTheEventFileOnlyAfterASuccessfulSend()
    {
        var fileSystem = new MockFileSystem();
        // Store writes under the temp path, so that directory is created in the empty mock first.
        fileSystem.Directory.CreateDirectory(fileSystem.Path.GetTempPath());
        var eventData = new EventData();
        eventData.Add("Success", true);
        // Store returns the path of the file it wrote, and that path ends in "tmp".
        var path = new Event("example_execute", eventData, "token").Store(fileSystem);
        Assert.EndsWith("tmp", path);
        var lasso = new LassoMcMaster(new McMaster.Extensions.CommandLineUtils.CommandLineApplication(), Cli.Options(), fileSystem: fileSystem);

        // The arguments take the child-process form; a failed send returns 1 and leaves the file
        // in place.
        Assert.Equal(1, lasso.SendAsyncTelemetry(["send-async-event", path], new Backend(false)));
        Assert.True(fileSystem.File.Exists(path));

        var backend = new Backend(true);
        // A successful send returns 0 and deletes the file; the event read back keeps its name,
        // the token, and Success as the string "True".
        Assert.Equal(0, lasso.SendAsyncTelemetry(["send-async-event", path], backend));
        Assert.False(fileSystem.File.Exists(path));
        Assert.Equal(("example_execute", "True", "token"), (backend.Sent!.Name, backend.Sent.EventData.Properties["Success"], backend.Sent.IngestionToken));
    }

    /// <summary>
    /// Runs once per executable and backend pair: lasso-mcmaster with Aria and lasso-scl with
    /// Application Insights.
    /// </summary>
    [Theory]
    [InlineData("lasso-mcmaster", "Aria")]
    [InlineData("lasso-scl", "ApplicationInsights")]
    public void AsyncModeSendsThroughTheChildProcessAndRemovesTheFile(string app, string backend)
    {
        using var listener = new Listener();
        var before = CollectorLines().Count;
        // EXAMPLE_TELEMETRY_ASYNC puts the parent into the asynchronous mode, and the parent's
        // debug output names each stored event file after "written to".
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, app), "greet --name Async --verbosity debug")
        {
            RedirectStandardOutput = true,
            Environment =
            {
                ["EXAMPLE_TELEMETRY_BACKEND"] = backend,
                ["EXAMPLE_INGESTION_TOKEN"] = TenantToken,
                ["EXAMPLE_TELEMETRY_ASYNC"] = "true",
                ["APPLICATIONINSIGHTS_CONNECTION_STRING"] = listener.ConnectionString,
            },
        };
        using var parent = Process.Start(start)!;
        // Standard output is read to the end before WaitForExit, so the parent cannot block on a
        // full redirected pipe while the test waits for it to exit.
        var output = parent.StandardOutput.ReadToEnd();
        parent.WaitForExit();

        var files = System.Text.RegularExpressions.Regex.Matches(output, @"written to (\S+tmp)").Select(m => m.Groups[1].Value).ToList();
        // Two files are expected, one per event: execute and the greet command.
        Assert.Equal(2, files.Count);
        // Delivery happens in the children, which may still be running, so both branches poll: the
        // collector file for Aria and the Listener for Application Insights.
        var sent = backend == "Aria"
            ? WaitFor(() => string.Join("\n", CollectorLines().Skip(before).Select(e => e.ToString())), s => s.Contains("example_command_greet"))
            : listener.Received(2);
        Assert.Contains("Async", sent);
        // Each file must vanish within the polling window, which shows that it was removed after
        // sending.
        Assert.All(files, file => WaitFor(() => File.Exists(file), exists => !exists));
    }

    [Fact]
    public void UnhandledExceptionSendsAFailureEvent()
    {
        TelemetryServiceStub.Events.Clear();
        // The handler is called directly with a stub service, because a real unhandled exception
        // would end the test process.
        var service = new TelemetryServiceStub(new Env(), NullLogger.Instance, new MockFileSystem(), Cli.Telemetry(TelemetryOutput.None));

        UnhandledExceptionListener.UnhandledExceptionHandler(new UnhandledExceptionEventArgs(new InvalidOperationException("boom"), true), service);
        // The second call passes an object that is not an Exception; an event is still sent,
        // recording only that object's runtime type.
        UnhandledExceptionListener.UnhandledExceptionHandler(new UnhandledExceptionEventArgs("not an exception", true), service);

        // Events[0] is the failure event for the first call, named with the example_ prefix.
        var (name, exception) = TelemetryServiceStub.Events[0];
        Assert.Equal("example_UnhandledExceptionFailure", name);
        Assert.Equal(typeof(InvalidOperationException).ToString(), exception.Properties["Exception.Type"]);
        Assert.Equal("boom", exception.Properties["Exception.Message"]);
        Assert.Equal(typeof(string).ToString(), TelemetryServiceStub.Events[1].dictionary.Properties["Type"]);
    }

    /// <summary>
    /// Parses each line of the collector file as one JSON event; a missing file gives an empty
    /// list.
    /// </summary>
    private static List<JsonElement> CollectorLines() => File.Exists(EventLogger.CollectorFile)
        ? File.ReadAllLines(EventLogger.CollectorFile).Select(line => JsonDocument.Parse(line).RootElement).ToList()
        : [];

    /// <summary>
    /// Polls read up to 100 times, 100 ms apart (about 10 seconds), until done holds; on timeout it
    /// returns the last value anyway, so the caller's assertion reports the failure.
    /// </summary>
    private static T WaitFor<T>(Func<T> read, Func<T, bool> done)
    {
        var value = read();
        for (var tries = 0; tries < 100 && !done(value); tries++)
        {
            Thread.Sleep(100);
            value = read();
        }
        return value;
    }

    /// <summary>
    /// Scripted backend that records the last event it was given and returns the fixed result
    /// chosen at construction.
    /// </summary>
    private sealed class Backend(bool succeeds) : TelemetryBackend
    {
        public Event? Sent { get; private set; }

        public override bool Send(Event telemetryEvent)
        {
            Sent = telemetryEvent;
            return succeeds;
        }
    }

    /// <summary>
    /// Returns an empty field collection, so only the renamed event name and the namespace can be
    /// observed.
    /// </summary>
    private sealed class RenamingMapping : IEventDataToUTelDataFieldCollection
    {
        public DataFieldCollection Translate(string eventName, EventData eventData, out string eventNameOverride, out string eventNamespace)
        {
            eventNameOverride = "renamed_" + eventName;
            eventNamespace = "example.space";
            return new DataFieldCollection();
        }
    }

    /// <summary>
    /// An ingestion endpoint on a free loopback port that keeps the decompressed bodies it gets.
    /// </summary>
    private sealed class Listener : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly List<string> _bodies = new();

        public Listener()
        {
            // A TcpListener on port 0 is given a free port by the operating system; that port is
            // then released and used for the HTTP prefix.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // IngestionEndpoint in the connection string sends Application Insights traffic to
            // this loopback prefix.
            ConnectionString = $"InstrumentationKey=00000000-0000-0000-0000-000000000000;IngestionEndpoint=http://127.0.0.1:{port}/";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // Requests are served on a background task, so the constructor returns as soon as the
            // listener has started.
            _ = Task.Run(Serve);
        }

        public string ConnectionString { get; }

        /// <summary>
        /// Waits until at least the given number of bodies has arrived or WaitFor gives up, then
        /// joins them with newlines; the list is copied under the lock so Serve can keep adding to
        /// it.
        /// </summary>
        public string Received(int requests) =>
            string.Join("\n", WaitFor(() => { lock (_bodies) return _bodies.ToList(); }, bodies => bodies.Count >= requests));

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                Stream body = context.Request.InputStream;
                // Gzip-encoded bodies are decompressed so that tests can search plain text.
                if (context.Request.Headers["Content-Encoding"] == "gzip")
                {
                    body = new GZipStream(body, CompressionMode.Decompress);
                }
                var text = await new StreamReader(body).ReadToEndAsync();
                lock (_bodies) _bodies.Add(text);
                // Each request is answered with status 200 and closed before the loop waits for
                // the next one.
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }

        /// <summary>
        /// Closing the listener clears IsListening, which ends the Serve loop.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
