/*
 * Keeps a cached copy of the installer, at the path UninstallService provides, byte-identical to
 * the running executable. CurrentProcessImagePath finds the running image.
 * TryRefreshFromCurrentProcess copies it over the cache when the two differ and checks the result.
 * MatchesCurrentProcess runs the same checks without copying or logging. Both treat a run from the
 * cached copy itself as a match.
 */
using System.IO;
using System.Windows.Forms;

namespace DXApplication1.Services;

internal static class InstallerSelfCopy
{
    private const string LogModule = "InstallerSelfCopy";

    public static string TargetPath => UninstallService.CachedInstallerCopyPath;

    /// <summary>
    /// Tries Environment.ProcessPath first, then Application.ExecutablePath. Each is used only if
    /// the file exists, and any exception moves on to the next source; null means neither worked.
    /// </summary>
    internal static string? CurrentProcessImagePath
    {
        get
        {
            try
            {
                string? processPath = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(processPath) && File.Exists(processPath))
                    return processPath;
            }
            catch
            {
            }

            try
            {
                string? appPath = Application.ExecutablePath;
                if (!string.IsNullOrWhiteSpace(appPath) && File.Exists(appPath))
                    return appPath;
            }
            catch
            {
            }

            return null;
        }
    }

    /// <summary>
    /// Returns true when the cache is the running file, already matches it byte for byte, or has
    /// just been copied and verified. Every failure returns false with a reason in detail.
    /// </summary>
    internal static bool TryRefreshFromCurrentProcess(out string detail)
    {
        string? current = CurrentProcessImagePath;
        if (string.IsNullOrEmpty(current))
        {
            detail = "取不到当前安装器本体路径, 无法确认缓存副本是哪一版";
            InstallerLogger.Warn(LogModule, detail);
            return false;
        }

        string target = TargetPath;

        try
        {
            // Both paths are made absolute and compared without case, so "C:\X\setup.exe" and
            // "c:\x\.\SETUP.exe" count as the same file. GetFullPath can throw on a malformed
            // path, which is reported as a failure.
            if (string.Equals(Path.GetFullPath(current), Path.GetFullPath(target),
                              StringComparison.OrdinalIgnoreCase))
            {
                detail = $"当前进程就是缓存副本, 无需刷新: {target}";
                return true;
            }
        }
        catch (Exception ex)
        {
            detail = $"安装器路径形态无法归一 ({ex.GetType().Name}: {ex.Message})";
            InstallerLogger.Warn(LogModule, detail);
            return false;
        }

        if (File.Exists(target) && DriverManager.FilesHaveSameContent(current, target))
        {
            detail = $"缓存副本已与当前安装器同字节: {target}";
            return true;
        }

        // Entries queued under the target's file name are cleared before the file is replaced.
        RebootQueueService.ClearEntriesForFileName(Path.GetFileName(target));

        try
        {
            string? folder = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);

            // Clears attributes such as read-only, which would otherwise make the overwriting copy
            // fail.
            if (File.Exists(target))
                File.SetAttributes(target, FileAttributes.Normal);

            File.Copy(current, target, overwrite: true);
        }
        catch (Exception ex)
        {
            detail = $"刷新缓存副本失败 ({ex.GetType().Name}: {ex.Message}): {target}";
            InstallerLogger.Warn(LogModule, detail);
            return false;
        }

        // Rereads both files after the copy; a copy that reports success but cannot be confirmed
        // still returns false.
        if (!File.Exists(target) || !DriverManager.FilesHaveSameContent(current, target))
        {
            detail = $"缓存副本刷新后无法确认与当前安装器同字节 (内容不同, 或读不到比不了): {target}";
            InstallerLogger.Warn(LogModule, detail);
            return false;
        }

        detail = $"缓存副本已刷成当前安装器: {target}";
        InstallerLogger.Info(LogModule, detail);
        return true;
    }

    /// <summary>
    /// A check-only twin of TryRefreshFromCurrentProcess: same path, then same content, with no
    /// copy and no log entries.
    /// </summary>
    internal static bool MatchesCurrentProcess(out string detail)
    {
        string? current = CurrentProcessImagePath;
        if (string.IsNullOrEmpty(current))
        {
            detail = "取不到当前安装器本体路径";
            return false;
        }

        string target = TargetPath;

        try
        {
            if (string.Equals(Path.GetFullPath(current), Path.GetFullPath(target),
                              StringComparison.OrdinalIgnoreCase))
            {
                detail = "当前进程就是缓存副本";
                return true;
            }
        }
        catch (Exception ex)
        {
            detail = $"安装器路径形态无法归一 ({ex.GetType().Name}: {ex.Message})";
            return false;
        }

        if (File.Exists(target) && DriverManager.FilesHaveSameContent(current, target))
        {
            detail = "缓存副本与当前安装器同字节";
            return true;
        }

        detail = $"缓存副本与当前安装器不同 (内容不同, 或读不到比不了): {target}";
        return false;
    }
}
