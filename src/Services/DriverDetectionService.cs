/*
 * Builds a read-only snapshot of the driver's state from independent probes: service key, protocol
 * registration, installed sys file and its version, SCM run state and adapter binding. Most probes
 * run in their own try, so a failure adds a message to ErrorMessage and leaves the other fields
 * filled. The install status comes only from the three presence checks. ResolveInstalledSys
 * follows the service's ImagePath, so an alternate sys name is found.
 */
using System.Diagnostics;

namespace DXApplication1.Services;

/// <summary>驱动检测结果 (只读快照)。</summary>
public sealed class DriverDetectionResult
{
    public DriverInstallStatus Status { get; init; }
    public PresenceReport? Presence { get; init; }
    /// <summary>已装 sys 的文件版本; 读不到为 null。</summary>
    public string Version { get; init; }
    public bool ServiceRunning { get; init; }
    public string ServiceStatus { get; init; }
    /// <summary>false = 服务管理器问不了, 此时 ServiceStatus 表示查询失败, 不是已停止。</summary>
    public bool ServiceCheckReliable { get; init; }
    public bool AdapterBound { get; init; }
    public string BoundAdapterName { get; init; }
    public string ErrorMessage { get; init; }
    /// <summary>
    /// True only when the protocol check gave an answer and the binding state is readable.
    /// </summary>
    public bool NdisCheckReliable { get; init; }
}

/// <summary>
/// 驱动安装状态检测 (只读, 不改系统): 服务键、协议注册、已装 sys 三件都在 = Installed, 都不在 = NotInstalled,
/// 其余 = PartiallyInstalled; 服务键或协议注册判不了时为 Unknown。
/// </summary>
public static class DriverDetectionService
{
    public static DriverDetectionResult Detect()
    {
        string service = CmdTokens.EthServiceWord;
        var errors = new List<string>();

        bool serviceKey = DriverManager.IsServiceKeyPresent(service);
        bool? protocol = null;
        // throwOnProbeError: true keeps a read failure apart from not-registered; protocol then
        // stays null and the status becomes Unknown.
        try { protocol = DriverManager.IsProtocolRegistered(service, throwOnProbeError: true); }
        catch (Exception ex) { errors.Add($"协议注册判不了: {ex.GetType().Name}: {ex.Message}"); }

        string sysPath = null;
        // Can throw when there is no ImagePath and System32 cannot be found; the path then stays
        // null and the sys counts as absent.
        try { sysPath = ResolveInstalledSys(); }
        catch (Exception ex) { errors.Add($"驱动文件位置判不了: {ex.Message}"); }
        // An ImagePath form that resolves to an empty string also fails File.Exists, so it counts
        // as absent.
        bool sysPresent = sysPath != null && File.Exists(sysPath);
        string version = null;
        if (sysPresent)
        {
            try { version = FileVersionInfo.GetVersionInfo(sysPath).FileVersion; }
            catch (Exception ex) { errors.Add($"驱动版本读不到: {ex.GetType().Name}: {ex.Message}"); }
        }

        // The status text is read even when the run query below fails; it is then replaced by
        // 查询失败.
        string status = DriverManager.GetServiceStatusText(service);
        bool running = false, reliable = true;
        // Only the run query decides reliability; a service that does not exist gives false
        // without an exception.
        try { running = DriverManager.IsDriverRunning(service); }
        catch (Exception ex) { reliable = false; errors.Add($"服务状态查询失败: {ex.GetType().Name}: {ex.Message}"); }

        bool adapterBound = false;
        string boundName = null;
        try
        {
            adapterBound = DriverManager.AuditProtocolBinding(service).IsReallyBound;
            // The adapter name comes from a separate lookup and is only the first bound name.
            boundName = adapterBound ? NetAdapterHelper.GetBoundAdapterNames().FirstOrDefault() : null;
        }
        catch (Exception ex) { errors.Add($"绑定审计失败: {ex.GetType().Name}: {ex.Message}"); }

        // E.g. service key and sys present but protocol unregistered gives PartiallyInstalled; all
        // three absent gives NotInstalled; an undetermined protocol gives Unknown whatever the
        // others are.
        DriverInstallStatus installStatus = protocol is not bool registered
            ? DriverInstallStatus.Unknown
            : serviceKey && registered && sysPresent ? DriverInstallStatus.Installed
            : !serviceKey && !registered && !sysPresent ? DriverInstallStatus.NotInstalled
            : DriverInstallStatus.PartiallyInstalled;

        return new DriverDetectionResult
        {
            Status = installStatus,
            Presence = ProductPresence.Detect(null),
            Version = version,
            ServiceRunning = running,
            ServiceStatus = reliable ? status : "查询失败",
            ServiceCheckReliable = reliable,
            AdapterBound = adapterBound,
            BoundAdapterName = boundName,
            ErrorMessage = string.Join("; ", errors),
            NdisCheckReliable = protocol.HasValue && NetAdapterHelper.CanReadBindingState(),
        };
    }

    /// <summary>服务 ImagePath 指向的 sys (可能是备用名); 没有 ImagePath 时按本名。</summary>
    private static string ResolveInstalledSys()
    {
        string imagePath = DriverManager.GetServiceImagePath(CmdTokens.EthServiceWord);
        // With no ImagePath the primary sys name under System32\drivers is used.
        return string.IsNullOrWhiteSpace(imagePath)
            ? DriverManager.GetSystem32DriverPath(DriverManager.DriverSysFileName)
            : DriverManager.ResolveDriverImagePathToWin32(imagePath, null);
    }
}
