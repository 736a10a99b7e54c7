/*
 * Runs RT real-time optimization through a single static entry point and decides whether a run is
 * still needed. Optimize checks for cancellation, builds an RtOptimizationCore with the caller's
 * progress sink and RT master settings, and returns the core's Run result. Cancellation is
 * reported and rethrown. Any other exception is logged and turned into a non-throwing result built
 * from whatever counters the core had reached. ShouldOptimize judges from files under the install
 * root.
 */
using System.Diagnostics;

namespace DXApplication1.Services;

/// <summary>
/// RT 优化服务门面 — 供 SetupInstaller 和主窗口调用
/// RT 机制是 A/B-DC 同步的唯一硬时序基础
/// 同一主机不可多实例应用优化
/// 不做回滚
/// try-catch + 返回非破坏性结果 + 日志
/// </summary>
public static class RtOptimizationService
{
    public static RtOptimizationResult Optimize(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default,
        bool force = false,
        int rtMasters = 1,
        bool rtMastersExplicit = true)
    {
        RtOptimizationCore? core = null;
        try
        {
            // Cancellation is checked before any progress message or core object exists, so an
            // already-cancelled token leaves nothing half-started.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report("正在执行 RT 实时优化...");

            core = new RtOptimizationCore(false, progress, rtMasters, rtMastersExplicit);
            return core.Run(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            progress?.Report("RT 优化已被用户取消");
            // Rethrown so callers see cancellation as an exception rather than as a failed result;
            // the general catch below does not handle it.
            throw;
        }
        catch (Exception ex)
        {
            LogError($"Optimize: {ex.GetType().Name}: {ex.Message}; {ex.StackTrace}");
            progress?.Report("系统配置未完成");
            // If the constructor itself threw, core is null and the result is counts 0/0/1 with no
            // failed items. Failed is raised to at least 1 so a crash never reports zero failures.
            return new RtOptimizationResult(
                core?.Modified ?? 0,
                core?.Unchanged ?? 0,
                Math.Max(1, core?.Failed ?? 0),
                core?.NeedsReboot ?? false,
                false,
                false,
                core?.FailedItems.ToArray() ?? Array.Empty<int>());
        }
    }

    private static void LogInfo(string message) => InstallerLogger.Info("RtOptimization", message);
    private static void LogWarning(string message) => InstallerLogger.Warn("RtOptimization", message);
    private static void LogError(string message) => InstallerLogger.Error("RtOptimization", message);

    private const int ScriptTimeoutMs = 300000; // 5 分钟，兼容已有调用点

    /// <summary>
    /// Returns false when the folder is gone; returns true while either the marker file or
    /// Garlavex.Core.dll is missing.
    /// </summary>
    public static bool ShouldOptimize(string installRoot = InstallRootAdmission.DefaultRoot)
    {
        // 仍存在 installRoot 才进行优化（防止卸载后重复执行）
        if (!Directory.Exists(installRoot)) return false;

        // 兼容新引导器：标记文件存在但 Garlavex 应用文件尚未部署时，应继续 RT 优化。
        var markerFile = Path.Combine(installRoot, "_system_optimized.marker");
        var appInstalled = Directory.Exists(installRoot) && File.Exists(Path.Combine(installRoot, "Garlavex.Core.dll"));
        // Example: the marker exists but Garlavex.Core.dll does not, so this returns false is
        // skipped and the method returns true.
        if (File.Exists(markerFile) && appInstalled) return false;

        return true;
    }

    private sealed class StringToInstallProgressAdapter : IProgress<InstallProgress>
    {
        private readonly IProgress<string>? _inner;

        public void Report(InstallProgress value)
        {
            // LogMessage takes precedence over StatusMessage; if both are empty, nothing is
            // forwarded.
            var message = !string.IsNullOrEmpty(value.LogMessage)
                ? value.LogMessage
                : value.StatusMessage;
            if (!string.IsNullOrEmpty(message))
                _inner?.Report(message);
        }
    }
}
