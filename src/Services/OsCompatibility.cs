/*
 * Builds a one-line description of the Windows version from the CurrentVersion registry key plus
 * what the process itself sees, and warns when the two build numbers disagree; registry errors
 * become a warning instead of an exception.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace DXApplication1.Services;

/// <summary>
/// 系统版本/版本号的只读识别: 注册表里的产品名、版本号、构建号与版次; 进程看到的版本号与注册表不一致
/// (兼容模式) 时给出警告。平台支持与否仍由 EnvironmentChecker.IsSupportedPlatform 判。
/// </summary>
public static class OsCompatibility
{
    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    public sealed class Result
    {
        public string Summary { get; init; } = string.Empty;
        public string Warning { get; init; } = string.Empty;
    }

    public static Result Detect()
    {
        string seen = $"{Environment.OSVersion.Version}, {RuntimeInformation.OSArchitecture}";
        try
        {
            using RegistryKey key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey);
            // A missing key or a non-string CurrentBuildNumber falls back to the runtime's OS
            // description with no warning.
            if (key?.GetValue("CurrentBuildNumber") is not string build)
                return new Result { Summary = $"{RuntimeInformation.OSDescription} ({seen})" };
            string summary = $"{key.GetValue("ProductName")} {key.GetValue("DisplayVersion") ?? key.GetValue("ReleaseId")} "
                + $"(build {build}.{key.GetValue("UBR")}, {key.GetValue("EditionID")}; 进程所见 {seen})";
            // Warns only when the registry build parses as an integer and differs from the
            // process-visible build; an unparsable build yields an empty warning.
            string warning = int.TryParse(build, out int registryBuild) && registryBuild != Environment.OSVersion.Version.Build
                ? $"进程所见系统构建号 {Environment.OSVersion.Version.Build} 与注册表 {registryBuild} 不一致 (兼容模式运行?), 平台判定以进程所见为准"
                : string.Empty;
            return new Result { Summary = summary, Warning = warning };
        }
        catch (Exception ex)
        {
            return new Result { Summary = seen, Warning = $"系统版本信息读不到: {ex.GetType().Name} — {ex.Message}" };
        }
    }
}
