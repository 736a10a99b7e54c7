using System.IO;
using System.Runtime.CompilerServices;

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
