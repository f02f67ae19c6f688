using System.Runtime.CompilerServices;

namespace IscsiMate.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// ApplicationData is $XDG_CONFIG_HOME here, so the logs and settings of every test go to a
    /// temporary folder instead of the user's own.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
            Directory.CreateTempSubdirectory("iscsimate-tests-").FullName);
}

/// <summary>
/// Tests that share process-wide state (the stand-in initiator, the log file) run one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class SharedStateCollection
{
    public const string Name = "shared state";
}
