using System.Runtime.CompilerServices;
using Xunit;

// The library keeps its settings (SNMP, sign-in handler, token cache) in statics: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExchangeOnlineUtility.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Logs and the token cache go below LocalApplicationData: point it at a fresh folder, before
    /// any library class reads it.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        string root = Path.Combine(Path.GetTempPath(), "eou-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
    }
}
