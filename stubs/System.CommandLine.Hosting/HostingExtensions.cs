// Stand-in for the System.CommandLine.Hosting package, which no registry here serves for
// System.CommandLine 2.0. It holds only what Lasso calls: UseHost runs each command's action
// inside a generic host (Microsoft.Extensions.Hosting), started before and stopped after the
// action, and GetHost hands that host to the action.
using System.CommandLine.Invocation;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Hosting;

namespace System.CommandLine.Hosting;

public static class HostingExtensions
{
    private static readonly ConditionalWeakTable<ParseResult, IHost> Hosts = new();

    /// <summary>
    /// Wraps the action of the command and of every subcommand that has one at this point.
    /// </summary>
    public static TCommand UseHost<TCommand>(
        this TCommand command,
        Func<string[], IHostBuilder> hostBuilderFactory,
        Action<IHostBuilder> configureHost) where TCommand : Command
    {
        if (command.Action is not null and not HostingAction)
        {
            command.Action = new HostingAction(command.Action, hostBuilderFactory, configureHost);
        }
        foreach (var subcommand in command.Subcommands)
        {
            subcommand.UseHost(hostBuilderFactory, configureHost);
        }
        return command;
    }

    /// <summary>
    /// The host of the action now running for this parse result, or null outside one.
    /// </summary>
    public static IHost? GetHost(this ParseResult parseResult) =>
        Hosts.TryGetValue(parseResult, out var host) ? host : null;

    private sealed class HostingAction(
        CommandLineAction inner,
        Func<string[], IHostBuilder> hostBuilderFactory,
        Action<IHostBuilder> configureHost) : AsynchronousCommandLineAction
    {
        public override async Task<int> InvokeAsync(ParseResult parseResult, CancellationToken cancellationToken = default)
        {
            var builder = hostBuilderFactory(parseResult.UnmatchedTokens.ToArray());
            configureHost(builder);
            using var host = builder.Build();
            Hosts.AddOrUpdate(parseResult, host);
            await host.StartAsync(cancellationToken);
            try
            {
                return inner switch
                {
                    SynchronousCommandLineAction action => action.Invoke(parseResult),
                    AsynchronousCommandLineAction action => await action.InvokeAsync(parseResult, cancellationToken),
                    _ => throw new NotSupportedException(inner.GetType().ToString())
                };
            }
            finally
            {
                Hosts.Remove(parseResult);
                await host.StopAsync(CancellationToken.None);
            }
        }
    }
}
