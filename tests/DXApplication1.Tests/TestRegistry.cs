using System.IO;
using System.Runtime.CompilerServices;

// HKLM is one store for the whole test process: tests that seed it must not run side by side.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DXApplication1.Tests;

/// <summary>Points Mono's registry at a temporary folder before any test touches HKLM.</summary>
internal static class TestRegistry
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "dxa1-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Root);
    }
}
