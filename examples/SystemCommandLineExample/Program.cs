/*
 * Builds the same greet and count commands as the McMaster example, as System.CommandLine symbols
 * run by LassoSystemCommandLine. Each action fetches the host attached to its parse result and
 * resolves the logger, file system and telemetry data from that host's services. The actions
 * therefore work only while Lasso runs them inside a host: outside one GetHost returns null and
 * the ! access throws.
 */
using System.CommandLine;
using System.CommandLine.Hosting;
using System.IO.Abstractions;
using LassoExamples;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Office.Lasso;
using Microsoft.Office.Lasso.Extensions;
using Microsoft.Office.Lasso.Telemetry;

namespace SystemCommandLineExample;

public static class Program
{
    public static int Main(string[] args) =>
        new LassoSystemCommandLine(BuildRootCommand(), ExampleSettings.Options()).Execute(args);

    /// <summary>
    /// The tests build the command tree through this method, just as Main does.
    /// </summary>
    public static RootCommand BuildRootCommand()
    {
        var name = new Option<string>("--name") { Description = "Who to greet." };
        var greet = new Command("greet", "Greets someone.") { name };
        // GetValue gives null when --name is absent, and Greet treats that like an empty name,
        // answering with exit code 1.
        greet.SetAction(parseResult => Greet(parseResult.GetHost()!.Services, parseResult.GetValue(name)));

        var file = new Argument<string>("file") { Description = "The file to read." };
        var count = new Command("count", "Counts the lines of a file.") { file };
        count.SetAction(parseResult => Count(parseResult.GetHost()!.Services, parseResult.GetValue(file)!));

        return new RootCommand("Lasso example on System.CommandLine.") { greet, count };
    }

    private static int Greet(IServiceProvider services, string? name)
    {
        // Logs under the LassoSystemCommandLine category, since a static method has no command
        // class to name the category after.
        var logger = services.GetRequiredService<ILogger<LassoSystemCommandLine>>();
        if (string.IsNullOrEmpty(name))
        {
            logger.LogError("A name is required.");
            return 1;
        }
        logger.LogSuccess($"Hello, {name}!");
        logger.LogSubInfo($"{name} has {name.Length} letters.");
        // GetService, unlike GetRequiredService, returns null for an unregistered type, so
        // name_length is recorded only when that data object exists.
        services.GetService<CommandExecuteEventData>()?.Add("name_length", name.Length);
        return 0;
    }

    private static int Count(IServiceProvider services, string file)
    {
        var lines = services.GetRequiredService<IFileSystem>().File.ReadAllLines(file).Length;
        services.GetRequiredService<ILogger<LassoSystemCommandLine>>().LogInformation($"{file} has {lines} lines.");
        return 0;
    }
}
