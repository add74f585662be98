/*
 * A McMaster CommandLineUtils convention that adds help, version, --debug and --verbosity options
 * to an application. Help and version throw if the application already defines them, so the
 * convention suits only apps without their own. The version text is the entry assembly's file
 * version, or its assembly version when no file version is set.
 */
using System.Diagnostics;
using System.Reflection;
using McMaster.Extensions.CommandLineUtils;
using McMaster.Extensions.CommandLineUtils.Conventions;
using Microsoft.Office.Lasso.Exceptions;
using Microsoft.Office.Lasso.Utilities;

namespace Microsoft.Office.Lasso;

public class StandardOptions : IConvention
{
    private const string HelpTemplate = "-? | -h | --help";
    private const string VersionTemplate = "--version";
    internal const string DebugDescription = "Turn off telemetry reporting.";
    internal const string DebugLongName = "debug";
    internal const string VerbosityLongName = "verbosity";

    public void Apply(ConventionContext context)
    {
        Require.NotNull(context, nameof(context));
        var app = context.Application;

        AddHelp(app);
        AddVersion(app);
        AddDebug(app);
        AddVerbosity(app);
    }

    private static void AddHelp(CommandLineApplication app)
    {
        if (app.OptionHelp != null)
        {
            throw new HelpOptionException();
        }

        app.HelpOption(HelpTemplate);
    }

    private static void AddVersion(CommandLineApplication app)
    {
        if (app.OptionVersion != null)
        {
            throw new VersionOptionException();
        }

        app.VersionOption(VersionTemplate, ShortVersion);
    }

    private static void AddDebug(CommandLineApplication app)
    {
        // NoValue makes --debug a flag that takes no argument.
        app.Option("--" + DebugLongName, DebugDescription, CommandOptionType.NoValue);
    }

    private static void AddVerbosity(CommandLineApplication app)
    {
        // This list also accepts "information", which the System.CommandLine --verbosity option
        // rejects.
        app
            .Option("--" + VerbosityLongName, "Configure the minimum log level to show.", CommandOptionType.SingleValue)
            .Accepts()
            .Values("trace", "debug", "info", "information", "warn", "warning", "error", "critical", "fatal", "none", "off");
    }

    private static string? ShortVersion()
    {
        return FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly()!.Location).FileVersion
            ?? Assembly.GetEntryAssembly()!.GetName().Version!.ToString();
    }
}
