/*
 * Registers a one-time run of the installer after the next reboot under HKLM RunOnce, and removes
 * it again. TryWrite first resolves an installer copy whose bytes match the running process, then
 * builds the quoted command line with BuildRunOnceCommand. It stores that line under a fixed value
 * name, so a later write replaces an earlier one. Clear deletes the value and only logs failures.
 */
using DXApplication1.Models;
using Microsoft.Win32;

namespace DXApplication1.Services;

/// <summary>
/// 重启后续装标记：把安装器的 --resume 命令行挂到 HKLM 的 RunOnce，下次登录时跑一次。
///
/// 挂载的命令行：
///   "安装器.exe" --resume --uninstall|--install [--path P] --rt-masters N [--no-rt-optimize]
/// </summary>
public sealed class ResumeMarkerService : IResumeMarker
{
    private const string LogModule = "ResumeMarker";
    private const string RunOncePath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce";
    private const string RunOnceName = "Garlavex_ETH_Resume";

    public static ResumeMarkerService Instance { get; } = new ResumeMarkerService();

    /// <summary>
    /// 挂载续装标记，成功=true。写失败时 <paramref name="failDetail"/> 带原因。
    /// </summary>
    public bool TryWrite(ResumeRequest request, out string failDetail)
    {
        failDetail = "";
        // An empty result means no verified copy was found. In that case nothing is registered,
        // rather than pointing RunOnce at a file that may differ.
        string exePath = ResolveVerifiedInstallerExePath(out string detail);
        if (string.IsNullOrWhiteSpace(exePath))
        {
            failDetail = string.IsNullOrWhiteSpace(detail)
                ? "找不到下次开机还在的安装器本体, RunOnce 没有可指的文件"
                : $"未挂续装：缓存副本与当前安装器不一致 ({detail})";
            InstallerLogger.Warn(LogModule, $"写 RunOnce 失败: {failDetail}");
            return false;
        }

        string command = BuildRunOnceCommand(exePath, request);

        try
        {
            using RegistryKey? key = Registry.LocalMachine.CreateSubKey(RunOncePath);
            if (key is null)
            {
                failDetail = $"注册表键建不出来: HKLM\\{RunOncePath}";
                InstallerLogger.Warn(LogModule, $"写 RunOnce 失败: {failDetail}");
                return false;
            }

            // The value name is fixed, so each successful call overwrites the previous command.
            key.SetValue(RunOnceName, command, RegistryValueKind.String);
            InstallerLogger.Info(LogModule, $"已挂重启后收尾: {command}");
            return true;
        }
        catch (Exception ex)
        {
            failDetail = $"{ex.GetType().Name}: {ex.Message}";
            InstallerLogger.Warn(LogModule, $"写 RunOnce 失败: {failDetail}");
            return false;
        }
    }

    public void Clear()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(RunOncePath, writable: true);
            // A missing key (null) or a missing value makes this a no-op.
            key?.DeleteValue(RunOnceName, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            InstallerLogger.Warn(LogModule, $"清 RunOnce 失败: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <remarks>
    /// 命令格式形如 "…exe" --resume --uninstall --path P。
    /// P 末尾不带反斜杠：尾部反斜杠会把收尾的引号转义掉, 续装就跑错目录; 盘根 (如 D:\) 的反斜杠写成两个。
    /// </remarks>
    internal static string BuildRunOnceCommand(string exePath, ResumeRequest request)
    {
        var sb = new System.Text.StringBuilder();

        sb.Append('"').Append(exePath).Append("\" --resume ");
        sb.Append(request.Action == SetupAction.Uninstall ? "--uninstall" : "--install");

        string path = request.InstallPath ?? "";
        while (path.Length > 3 && path.EndsWith("\\", StringComparison.Ordinal)) path = path[..^1];
        if (path.Length > 0) sb.Append(" --path \"").Append(path).Append(path.EndsWith("\\", StringComparison.Ordinal) ? "\\" : "").Append('"');

        // 续装带的两个开关不能丢。
        int n = request.RtMasters is >= 1 and <= 4 ? request.RtMasters : 1;
        // RtMasters outside 1–4 is replaced by 1, not clamped: 7 becomes 1, and so does 0.
        sb.Append(" --rt-masters ").Append(n);
        // The flag is emitted only when optimisation is off, so its absence means optimisation
        // runs.
        if (!request.RunRtOptimize) sb.Append(" --no-rt-optimize");

        return sb.ToString();
    }

    private static string ResolveVerifiedInstallerExePath(out string detail)
    {
        string cachedCopy = UninstallService.CachedInstallerCopyPath;
        string failCachedReason = "";

        // 优先：从当前进程刷新稳定路径上的缓存副本，且确认与当前安装器同字节。
        if (InstallerSelfCopy.TryRefreshFromCurrentProcess(out string refreshFail))
        {
            // The refreshed copy is used only after a byte comparison with the current process
            // succeeds; a successful refresh alone is not enough.
            if (InstallerSelfCopy.MatchesCurrentProcess(out string matchDetail))
            {
                detail = $"{refreshFail}; {matchDetail}";
                return cachedCopy;
            }
            failCachedReason = $"{refreshFail}; 刷新后仍无法确认同字节: {matchDetail}";
        }
        else
        {
            failCachedReason = refreshFail;
        }

        // 退路：卸载收尾保留副本，前提是与当前安装器同字节。
        string retainedCopy = UninstallService.RetainedInstallerCopyPath;
        string currentProcess = InstallerSelfCopy.CurrentProcessImagePath;
        // The fallback copy must exist and have the same content as the running image. An empty
        // current-image path skips the fallback entirely.
        if (!string.IsNullOrEmpty(currentProcess)
            && File.Exists(retainedCopy)
            && DriverManager.FilesHaveSameContent(currentProcess, retainedCopy))
        {
            detail = $"{failCachedReason}; 改用同字节的卸载收尾保留副本: {retainedCopy}";
            return retainedCopy;
        }

        detail = $"{failCachedReason}; 卸载收尾保留副本也不可用或与当前安装器不同";
        // A null return signals failure to TryWrite, and detail explains both attempts.
        return null!;
    }
}
