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

/// <summary>
/// Holds a named mutex on another thread until disposed: another run, as this process sees it
/// (Mono keeps named mutexes inside one process).
/// </summary>
internal sealed class MutexHeldElsewhere : IDisposable
{
    private readonly ManualResetEventSlim _release = new();
    private readonly Thread _holder;

    internal MutexHeldElsewhere(string name)
    {
        using var held = new ManualResetEventSlim();
        _holder = new Thread(() =>
        {
            using var mutex = new Mutex(true, name);
            held.Set();
            _release.Wait();
            mutex.ReleaseMutex();
        });
        _holder.Start();
        held.Wait();
    }

    public void Dispose()
    {
        _release.Set();
        _holder.Join();
        _release.Dispose();
    }
}
