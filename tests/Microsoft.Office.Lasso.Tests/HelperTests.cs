/*
 * Unit tests for Lasso's helpers: environment variables and PATH edits, platform and version
 * lookup, the stored telemetry device id, and McMaster command extensions. Each test calls a
 * helper directly against the real process environment or file system. The PATH test puts the old
 * value back afterwards, and the device id test leaves a new id stored under "lasso-tests".
 */
using System.IO.Abstractions;
using System.Runtime.InteropServices;
using McMaster.Extensions.CommandLineUtils;
using Microsoft.Office.Lasso.Extensions;
using Microsoft.Office.Lasso.Telemetry;
using Xunit;

namespace Microsoft.Office.Lasso.Tests;

public class HelperTests
{
    [Fact]
    public void EnvReadsWritesAndAddsToPathOnce()
    {
        var env = new Env();
        // An empty value still counts as set; only setting null removes the variable.
        env.Set("LASSO_TEST_VARIABLE", "");
        Assert.True(env.IsSet("LASSO_TEST_VARIABLE"));
        Assert.True(env.IsNullOrEmpty("LASSO_TEST_VARIABLE"));
        env.Set("LASSO_TEST_VARIABLE", null);
        Assert.False(env.IsSet("LASSO_TEST_VARIABLE"));
        // A blank variable name is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => env.Get(" "));

        var path = env.Get("PATH");
        try
        {
            Assert.True(env.AddToPath("/lasso/tools", EnvironmentVariableTarget.Process));
            // The same directory in another letter case counts as already present, so it is not
            // added twice; the first add appended it after a path separator.
            Assert.False(env.AddToPath("/LASSO/TOOLS", EnvironmentVariableTarget.Process));
            Assert.EndsWith(Path.PathSeparator + "/lasso/tools", env.Get("PATH"));
        }
        finally
        {
            // PATH is restored even when an assertion fails.
            env.Set("PATH", path);
        }
    }

    [Fact]
    public void PlatformAndVersionDescribeThisMachineAndLibrary()
    {
        // This expects a Linux machine and fails on any other OS.
        Assert.Equal(OSPlatform.Linux, new Platform().GetOSPlatform());
        Assert.Equal(typeof(Lasso).Assembly.GetName().Version!.ToString(), Version.LassoVersion());
    }

    [Fact]
    public void DeviceIdIsKeptUntilDeleted()
    {
        var fileSystem = new FileSystem();
        // .Result blocks on the async call; getting the same id on the second call shows it was
        // stored under "lasso-tests".
        var first = TelemetryDeviceID.GetAsync(fileSystem, "lasso-tests").Result;
        Assert.Equal(first, TelemetryDeviceID.GetAsync(fileSystem, "lasso-tests").Result);

        TelemetryDeviceID.Delete(fileSystem, "lasso-tests");
        // After Delete, the next call makes a fresh id.
        Assert.NotEqual(first, TelemetryDeviceID.GetAsync(fileSystem, "lasso-tests").Result);
        Assert.Throws<ArgumentException>(() => TelemetryDeviceID.Delete(fileSystem, " "));
    }

    [Fact]
    public void OptionsComparisonReachesEverySubcommandAndGetRootFindsTheTop()
    {
        var root = new CommandLineApplication();
        var leaf = root.Command("outer", outer => outer.Command("inner", _ => { })).Commands[0];

        // Set on the root, the comparison reaches "inner", two levels down.
        root.SetOptionsComparison(StringComparison.OrdinalIgnoreCase);

        Assert.Equal(StringComparison.OrdinalIgnoreCase, leaf.OptionsComparison);
        Assert.Same(root, leaf.GetRoot());
        Assert.Same(root, root.GetRoot());
    }
}
