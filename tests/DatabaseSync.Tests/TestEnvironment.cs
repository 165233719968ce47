/*
 * Points the application data folder (XDG_CONFIG_HOME on Linux) at a new temporary folder before
 * any test builds a service, so profiles, settings and logs never touch the user's own files.
 * The test classes share that one profiles file, so they run one after another.
 */
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DatabaseSync.Tests;

internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void UseTemporaryApplicationData()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("dbsync-tests").FullName);
    }
}
