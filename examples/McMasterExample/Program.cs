/*
 * Runs two subcommands, greet and count, under LassoMcMaster, which receives a McMaster
 * CommandLineApplication for Program and the shared ExampleSettings options. The subcommand
 * classes get their logger, service provider and file system through constructor injection. Greet
 * fails with 1 on a missing or empty name and otherwise logs a greeting and may record the name's
 * length, while count logs a file's line count.
 */
using System.IO.Abstractions;
using LassoExamples;
using McMaster.Extensions.CommandLineUtils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Office.Lasso;
using Microsoft.Office.Lasso.Extensions;
using Microsoft.Office.Lasso.Telemetry;

namespace McMasterExample;

[Command(Name = "lasso-mcmaster", Description = "Lasso example on McMaster.Extensions.CommandLineUtils.")]
[Subcommand(typeof(GreetCommand), typeof(CountCommand))]
public class Program
{
    public static int Main(string[] args) =>
        new LassoMcMaster(new CommandLineApplication<Program>(), ExampleSettings.Options()).Execute(args);

    /// <summary>
    /// Runs when no subcommand is given, printing help and exiting with 0.
    /// </summary>
    private int OnExecute(CommandLineApplication app)
    {
        app.ShowHelp();
        return 0;
    }
}

[Command("greet", Description = "Greets someone.")]
public class GreetCommand(ILogger<GreetCommand> logger, IServiceProvider services)
{
    [Option("--name", Description = "Who to greet.")]
    public string? Name { get; set; }

    private int OnExecute()
    {
        if (string.IsNullOrEmpty(Name))
        {
            logger.LogError("A name is required.");
            return 1;
        }
        // For --name Ann this logs "Hello, Ann!" and then "Ann has 3 letters.".
        logger.LogSuccess($"Hello, {Name}!");
        logger.LogSubInfo($"{Name} has {Name.Length} letters.");
        // Registered only while telemetry is on.
        services.GetService<CommandExecuteEventData>()?.Add("name_length", Name.Length);
        return 0;
    }
}

[Command("count", Description = "Counts the lines of a file.")]
public class CountCommand(ILogger<CountCommand> logger, IFileSystem fileSystem)
{
    [Argument(0, "file", Description = "The file to read.")]
    public string File { get; set; } = "";

    private int OnExecute()
    {
        // The read goes through the injected IFileSystem; a missing file makes ReadAllLines throw,
        // and this method does not catch it.
        var lines = fileSystem.File.ReadAllLines(File).Length;
        logger.LogInformation($"{File} has {lines} lines.");
        return 0;
    }
}
