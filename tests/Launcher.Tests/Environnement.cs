using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests;

/// <summary>
/// The launcher's folders come from XDG_DATA_HOME: each run gets a new one, so that no test reads
/// or writes the user's files, and the tests, which share it, run one at a time.
/// </summary>
internal static class Environnement
{
    [ModuleInitializer]
    internal static void Initialiser()
    {
        Environment.SetEnvironmentVariable(
            "XDG_DATA_HOME",
            Directory.CreateTempSubdirectory("launcher-tests-").FullName);
    }
}
