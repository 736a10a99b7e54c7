/*
 * Builds a read-only picture of the machine before installing: platform, admin rights, disk, temp
 * and memory headroom, prerequisite gates, driver state, earlier RT optimisation records and
 * IoT/CIM capability. Capture creates one EnvironmentSnapshot and passes it through the check
 * methods in a fixed order. Each check writes its own fields and appends readable lines to the
 * shared Warnings list. Most checks catch their own failures and turn them into a conservative
 * verdict, a warning or a log line, so nothing escapes to the caller. EnsureSupportedPlatform and
 * EnsureResources rerun a single check on a fresh snapshot and throw when that gate fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace DXApplication1.Services;

/// <summary>
/// 只读环境探测（不修改系统）。
/// 供向导使用的最近结果必须通过 <see cref="DXApplication1.Models.InstallState.Env"/> 取得；
/// 不要从本类某次返回值隐式推导另一个快照。
/// </summary>
public static class EnvironmentChecker
{
    /// <summary>
    /// Module tag passed to every InstallerLogger call in this class.
    /// </summary>
    private const string LogModule = "EnvironmentChecker";

    /// <summary>
    /// installRoot goes to the resource, reboot-pending and VC++ checks, and a null or blank value
    /// makes the resource check use the default root. The OS compatibility warning is added first,
    /// so it leads the list. Each later check fills its own fields, so the call order mainly
    /// decides the order of Warnings.
    /// </summary>
    public static EnvironmentSnapshot Capture(string? installRoot = null)
    {
        var snap = new EnvironmentSnapshot();
        var os = OsCompatibility.Detect();
        if (!string.IsNullOrWhiteSpace(os.Warning))
            snap.Warnings.Add(os.Warning);

        CheckPlatform(snap);
        CheckAdmin(snap);
        CheckResources(snap, installRoot);
        CheckNetcfg(snap);
        CheckRebootPending(snap, installRoot);
        CheckVcRuntime(snap, installRoot);
        CheckDriver(snap);
        DetectRtOptimization(snap);
        CheckIotAndSoftRealTimeCim(snap);

        // The summary runs after every check, so it reflects final values. ToMb converts byte
        // counts for display only.
        InstallerLogger.Info(LogModule,
            $"环境快照: 管理员={snap.IsAdmin}, 系统版本={os.Summary}, 磁盘={snap.TargetDrive} 剩余 {InstallResourceRequirements.ToMb(snap.FreeDiskBytes)} MB " +
            $"(需要 {InstallResourceRequirements.ToMb(snap.RequiredDiskBytes)} MB), " +
            $"自解压落点={snap.TempPath}, 自解压盘={snap.TempDrive} 剩余 {InstallResourceRequirements.ToMb(snap.TempFreeBytes)} MB " +
            $"(需要 {InstallResourceRequirements.ToMb(snap.RequiredTempBytes)} MB), " +
            $"可用内存 {InstallResourceRequirements.ToMb(snap.AvailableMemoryBytes)} MB, {CmdTokens.Netcfg}={snap.NetcfgVerdict}, " +
            $"待重启={snap.RebootPendingVerdict}, VC++={snap.VcRuntimeVerdict}, " +
            $"驱动={snap.DriverStatus}/{snap.DriverVersion}, 服务={snap.DriverServiceStatus}, " +
            $"RT优化已完成={snap.RtOptimizationDone}, IoT={snap.IsWindowsIot}, " +
            $"软实时CIM={snap.SoftRealTimeCimAvailable}");
        // Every collected warning, including the OS one, is also logged on its own at warning
        // level.
        foreach (var w in snap.Warnings)
            InstallerLogger.Warn(LogModule, $"环境警告: {w}");
        return snap;
    }

    /// <summary>
    /// Used only as the fallback in DetectIsWindowsIot. The running major and minor version are
    /// passed, with service pack 0.0.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProductInfo(int dwOSMajorVersion, int dwOSMinorVersion, int dwSpMajorVersion, int dwSpMinorVersion,
        out int pdwReturnedProductType);

    /// <summary>
    /// Managed mirror of the native memory status block. Sequential layout keeps field order and
    /// widths matching, so GlobalMemoryStatusEx can fill it in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        /// <summary>
        /// AvailPhys is the only field this class reads.
        /// </summary>
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    /// <summary>
    /// All three conditions must hold. Example: x64 Windows at 10.0.19045 passes. 10.0.17763 fails
    /// on the build number. Arm64 Windows fails at any version.
    /// </summary>
    internal static bool IsSupportedPlatform(bool isWindows, Version version, Architecture architecture)
        => isWindows && architecture == Architecture.X64 && version >= new Version(10, 0, 18362);

    /// <summary>
    /// If the platform is unsupported, PlatformError is set and also added to Warnings. Capture
    /// shows it, and EnsureSupportedPlatform throws it. This method has no try block of its own.
    /// </summary>
    private static void CheckPlatform(EnvironmentSnapshot snap)
    {
        snap.OperatingSystemDescription = $"{RuntimeInformation.OSDescription}, {RuntimeInformation.OSArchitecture}";
        snap.OperatingSystemSupported = IsSupportedPlatform(OperatingSystem.IsWindows(), Environment.OSVersion.Version, RuntimeInformation.OSArchitecture);
        if (!snap.OperatingSystemSupported)
        {
            snap.PlatformError = "需要原生 x64 Windows 10 1903 (18362) 或更新版本；当前系统：" + snap.OperatingSystemDescription;
            snap.Warnings.Add(snap.PlatformError);
        }
        InstallerLogger.Info(LogModule, $"系统={snap.OperatingSystemDescription}, 支持={snap.OperatingSystemSupported}");
    }

    /// <summary>
    /// 探测 Windows IoT 与「软实时相关 WMI/CIM 组件是否可用」。
    /// 两者都只是信息/能力提示：一律不阻断安装、不变更系统；探测失败一律按不阻断处理。
    /// </summary>
    private static void CheckIotAndSoftRealTimeCim(EnvironmentSnapshot snap)
    {
        // The IoT and CIM probes are wrapped separately, so an IoT failure still lets the CIM
        // probe run.
        try
        {
            snap.IsWindowsIot = DetectIsWindowsIot();
            InstallerLogger.Info(LogModule, $"Windows IoT={snap.IsWindowsIot} " +
                "(普通 Windows 与 IoT 均可安装, 非 IoT 不是错误)");
        }
        catch (Exception ex)
        {
            // A failed IoT probe is reported as ordinary Windows, plus a warning.
            snap.IsWindowsIot = false;
            snap.Warnings.Add("Windows IoT 版本探测失败: " + ex.GetType().Name + " — " + ex.Message);
            InstallerLogger.Warn(LogModule, "Windows IoT 探测失败: " + ex.GetType().Name + " — " + ex.Message);
        }

        try
        {
            // err is set only when the probe throws or times out. A probe that returns false
            // without an exception leaves err null, so that case takes the info branch and adds no
            // warning.
            snap.SoftRealTimeCimAvailable = TryProbeSoftRealTimeCim(out var err);
            if (!snap.SoftRealTimeCimAvailable && !string.IsNullOrEmpty(err))
            {
                snap.Warnings.Add("软实时 CIM 探测失败: " + err);
                InstallerLogger.Warn(LogModule, "软实时 CIM 探测失败: " + err);
            }
            else
            {
                InstallerLogger.Info(LogModule, $"软实时 CIM 可用={snap.SoftRealTimeCimAvailable} (仅显示, 不阻止安装)");
            }
        }
        catch (Exception ex)
        {
            // Catches anything thrown outside TryProbeSoftRealTimeCim's own handlers.
            snap.SoftRealTimeCimAvailable = false;
            snap.Warnings.Add("软实时 CIM 探测失败: " + ex.GetType().Name + " — " + ex.Message);
            InstallerLogger.Warn(LogModule, "软实时 CIM 探测异常: " + ex.GetType().Name + " — " + ex.Message);
        }
    }

    /// <summary>
    /// The registry is checked first: an IoT marker in EditionID or ProductName returns true. A
    /// missing key leaves both strings empty, so control falls through to GetProductInfo. That
    /// returns true only if the call succeeds and the product type is in the IsIotProductSku set.
    /// </summary>
    private static bool DetectIsWindowsIot()
    {
        using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
        {
            var editionId = key?.GetValue("EditionID") as string ?? "";
            var productName = key?.GetValue("ProductName") as string ?? "";
            if (ContainsIotToken(editionId) || ContainsIotToken(productName))
                return true;
        }

        var version = Environment.OSVersion.Version;
        if (GetProductInfo(version.Major, version.Minor, 0, 0, out int productType) && IsIotProductSku(productType))
            return true;

        return false;
    }

    /// <summary>
    /// Case-insensitive substring match. Example: "IoTEnterprise" and "Windows Embedded Standard"
    /// match, but "Enterprise" does not.
    /// </summary>
    private static bool ContainsIotToken(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        if (value.IndexOf("IoT", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        if (value.IndexOf("Embedded", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        return false;
    }

    /// <summary>
    /// Fixed set of GetProductInfo product-type values treated as IoT. Any other value returns
    /// false.
    /// </summary>
    private static bool IsIotProductSku(int productType) => productType is
        65 or 69 or 85 or 87 or 89 or 90 or 91 or 92 or
        123 or 131 or 188 or 191;

    /// <summary>
    /// Runs the COM probe on a thread-pool task and waits at most four seconds. A timeout returns
    /// false with a timeout message, but the task is not cancelled. A faulted task surfaces as
    /// AggregateException from Wait or Result. Flatten unwraps nested aggregates, and the first
    /// inner exception's type and message become the error.
    /// </summary>
    private static bool TryProbeSoftRealTimeCim(out string? error)
    {
        error = null;
        try
        {
            var task = System.Threading.Tasks.Task.Run(ProbeSoftRealTimeCimCore);
            if (!task.Wait(TimeSpan.FromSeconds(4)))
            {
                error = "探测超时";
                return false;
            }
            return task.Result;
        }
        catch (AggregateException agg)
        {
            var inner = agg.Flatten().InnerException ?? agg;
            error = inner.GetType().Name + " — " + inner.Message;
            return false;
        }
        catch (Exception ex)
        {
            error = ex.GetType().Name + " — " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Late-bound WMI scripting through COM, with no compile-time reference. It finds the ProgID,
    /// creates the locator, connects to root\cimv2 on the local machine ("."), queries the OS
    /// caption and reads the result's Count. A missing ProgID or failed creation throws, so the
    /// caller gets a reason. A null service or result returns false with no reason.
    /// </summary>
    private static bool ProbeSoftRealTimeCimCore()
    {
        var locatorType = Type.GetTypeFromProgID("WbemScripting.SWbemLocator");
        if (locatorType is null)
            throw new InvalidOperationException("本机无 WbemScripting.SWbemLocator (WMI/CIM 脚本组件)");

        var locator = Activator.CreateInstance(locatorType)
                      ?? throw new InvalidOperationException("无法创建 SWbemLocator");

        var service = locatorType.InvokeMember(
            "ConnectServer",
            BindingFlags.InvokeMethod,
            null,
            locator,
            new object[] { ".", @"root\cimv2" });
        if (service is null)
            return false;

        var result = service.GetType().InvokeMember(
            "ExecQuery",
            BindingFlags.InvokeMethod,
            null,
            service,
            new object[] { "SELECT Caption FROM Win32_OperatingSystem" });
        if (result is null)
            return false;

        // Count is read as a property. Convert.ToInt32 turns a null into 0, so only a positive
        // count means CIM is available.
        var countObj = result.GetType().InvokeMember(
            "Count",
            BindingFlags.GetProperty,
            null,
            result,
            null);
        return Convert.ToInt32(countObj) > 0;
    }

    /// <summary>安装前调用：不满足则抛出 PlatformNotSupportedException。</summary>
    public static void EnsureSupportedPlatform()
    {
        // Uses a throwaway snapshot, so nothing else is updated. PlatformError becomes the
        // exception message.
        var snap = new EnvironmentSnapshot();
        CheckPlatform(snap);
        if (!snap.OperatingSystemSupported)
            throw new PlatformNotSupportedException(snap.PlatformError);
    }

    /// <summary>安装前调用：不满足则抛出 <see cref="IOException"/>。</summary>
    public static void EnsureResources(string? installRoot = null)
    {
        // Runs the whole resource check on a fresh snapshot: disk, temp, memory, uninstaller copy
        // and default-root log. It gates only on DiskSpaceOk and TempWritable, so low memory or a
        // failed self-extract volume alone does not throw. The message joins every warning
        // collected, advisory ones included. The fixed text is used only when there are none.
        var snap = new EnvironmentSnapshot();
        CheckResources(snap, installRoot);
        if (snap.DiskSpaceOk && snap.TempWritable)
            return;
        throw new IOException(snap.Warnings.Count > 0
            ? string.Join("；", snap.Warnings)
            : "安装所需的磁盘空间不足");
    }

    /// <summary>
    /// Tests the current process token for the built-in Administrators role. On an exception the
    /// result is false and a different warning is added, asking the user to run as administrator.
    /// </summary>
    private static void CheckAdmin(EnvironmentSnapshot snap)
    {
        try
        {
            // The identity holds a token handle, so it is disposed once the role test is done.
            using var id = WindowsIdentity.GetCurrent();
            snap.IsAdmin = new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            if (!snap.IsAdmin) snap.Warnings.Add("当前非管理员, 安装将失败");
        }
        catch (Exception ex)
        {
            snap.IsAdmin = false;
            snap.Warnings.Add("无法确认管理员权限, 请确认以管理员身份运行");
            InstallerLogger.Warn(LogModule, $"管理员权限检测失败: {ex.GetType().Name} — {ex.Message}");
        }
    }

    /// <summary>
    /// 磁盘/内存检查。任何探测异常都按“不通过”处理（fail closed）：
    /// 判不了，就不放行破坏性操作，绝不默默按通过继续。
    /// </summary>
    private static void CheckResources(EnvironmentSnapshot snap, string? installRoot, IResourceProbe? probe = null)
    {
        // probe defaults to the system probe. Any exception from the core adds one generic warning
        // and logs the detail, and sets no verdict to true.
        try
        {
            CheckResourcesCore(snap, installRoot, probe ?? SystemResourceProbe.Instance);
        }
        catch (Exception ex)
        {
            InstallerLogger.Warn(LogModule, $"资源检查异常, 按不通过处理: {ex.GetType().Name} — {ex.Message}");
            snap.Warnings.Add("磁盘/内存检查失败, 请确认磁盘与临时目录状态");
        }
    }

    /// <summary>
    /// 分盘预检的真正入口（internal，测试直接调用）。
    /// 1. 安装根与「自解压临时目录」两个盘各自分开判；同盘时自解压盘沿用安装盘的结论。
    /// 2. 可用空间读不到时一律不放行（见 <see cref="VolumeSpace"/>）。
    /// 3. 临时目录必须可写；可用内存只按建议预检。
    /// </summary>
    internal static void CheckResourcesCore(EnvironmentSnapshot snap, string? installRoot, IResourceProbe probe)
    {
        // With no install root given, this default is used.
        var root = string.IsNullOrWhiteSpace(installRoot) ? InstallRootAdmission.DefaultRoot : installRoot!;
        // Records the resolved root, not the raw argument, so later log lines show the default
        // when none was given.
        snap.InstallRoot = root;

        // Two temp locations are involved. The process temp directory is only tested for
        // writability. The probe's self-extract directory is what TempPath, TempDrive and the temp
        // space check report. A null self-extract directory becomes "" and is later refused as
        // having no volume.
        string tempPath = TryGetTempPath();
        string selfExtractPath = probe.TryGetSelfExtractDirectory() ?? "";
        snap.TempPath = selfExtractPath;

        string targetVolume = TryVolumeOf(root);
        string tempVolume = TryVolumeOf(selfExtractPath);
        snap.TargetDrive = targetVolume;
        snap.TempDrive = tempVolume;

        // A non-empty target volume is required, so two unresolvable paths are never treated as
        // one volume. The comparison ignores case, so "c:" and "C:" match.
        bool sameVolume = targetVolume.Length > 0
            && string.Equals(targetVolume, tempVolume, StringComparison.OrdinalIgnoreCase);

        // The install volume needs the payload only and the temp volume needs the self-extract
        // copy only. The combined figure is computed separately in WarnSelfExtractOnInstallVolume.
        snap.RequiredDiskBytes = InstallResourceRequirements.RequiredBytesOnVolume(
            holdsPayload: true, holdsSelfExtract: false);
        snap.RequiredTempBytes = InstallResourceRequirements.RequiredBytesOnVolume(
            holdsPayload: false, holdsSelfExtract: true);

        // The install volume is checked first because the same-volume branch and the tight-space
        // warning reuse its FreeDiskBytes and DiskSpaceOk.
        CheckVolume(snap, root, targetVolume, snap.RequiredDiskBytes,
            holdsPayload: true, holdsSelfExtract: false, isInstallVolume: true, probe);

        WarnSelfExtractOnInstallVolume(snap, targetVolume, sameVolume);

        if (sameVolume)
        {
            // 自解压临时目录就在安装盘上：两处同一个盘符, 同一个可用数量。
            snap.TempFreeBytes = snap.FreeDiskBytes;
            // TempSpaceOk mirrors the install verdict, so RequiredTempBytes is not tested on its
            // own in this branch.
            snap.TempSpaceOk = snap.DiskSpaceOk;
        }
        else
        {
            // Different volumes: the self-extract volume gets its own check, which writes
            // TempFreeBytes and TempSpaceOk.
            CheckVolume(snap, path: selfExtractPath, volume: tempVolume, snap.RequiredTempBytes,
                holdsPayload: false, holdsSelfExtract: true, isInstallVolume: false, probe);
        }

        // These steps run whatever the volume verdicts are. Memory is advisory, the uninstaller
        // copy check only warns, and the default-root step only logs.
        CheckTempWritable(snap, tempPath);
        CheckAvailableMemory(snap);
        CheckUninstallerCopySpace(snap, targetVolume, tempVolume, probe);
        LogDefaultRootVolume(snap, targetVolume, probe);
    }

    /// <summary>
    /// 盘符预检。可用空间读不到（盘不存在 / 未就绪 / 网络路径 / 读取异常）
    /// 一律不放行。
    /// </summary>
    private static void CheckVolume(EnvironmentSnapshot snap, string path, string volume,
        long requiredBytes, bool holdsPayload, bool holdsSelfExtract, bool isInstallVolume, IResourceProbe probe)
    {
        // isInstallVolume picks both the wording and the snapshot fields that the local helpers
        // write.
        string label = isInstallVolume ? "安装盘" : "自解压盘";

        // Refusals come in a fixed order: no volume, network path, not ready, unreadable. Each
        // sets the verdict false, adds a warning and returns before any free-space figure is
        // recorded, so that Free field keeps its earlier value.
        if (volume.Length == 0)
        {
            RefuseVolume($"{label}路径不对, 取不到盘符: {path}");
            return;
        }

        // 网络路径无法可靠预检可用空间, 不能当通过放行。
        if (IsNetworkVolume(volume))
        {
            RefuseVolume($"{label} {volume} 是网络路径, 无法预检可用空间 (判不了, 不放行)");
            return;
        }

        VolumeSpace space = ProbeVolumeOrUnknown(probe, volume);
        if (space.State == VolumeSpaceState.NotReady)
        {
            RefuseVolume($"{label} {volume} 不存在或未就绪, 无法预检可用空间");
            return;
        }
        if (space.State == VolumeSpaceState.Unreadable)
        {
            RefuseVolume($"无法检测{label} {volume} 可用空间, 盘可能不存在或未就绪", space.Error);
            return;
        }

        // Free bytes are recorded before the verdict. When IsEnough says no, the warning gives
        // free and required megabytes and, via DescribeRequirement, what the requirement is made
        // of.
        long freeBytes = space.FreeBytes;
        RecordFree(freeBytes);
        bool enough = InstallResourceRequirements.IsEnough(freeBytes, requiredBytes);
        SetVolumeVerdict(enough);

        if (!enough)
        {
            string reason = DescribeRequirement(holdsPayload, holdsSelfExtract);
            string text = $"{label} {volume} 空间不足: 剩余 {InstallResourceRequirements.ToMb(freeBytes)} MB, " +
                          $"需要 {InstallResourceRequirements.ToMb(requiredBytes)} MB ({reason})";
            snap.Warnings.Add(text);
        }

        // —— 局部助手：写结论布尔 + 记剩余 + 记原因 ——

        void SetVolumeVerdict(bool ok)
        {
            // The local helpers capture snap and isInstallVolume, so one method serves both
            // volumes.
            if (isInstallVolume) snap.DiskSpaceOk = ok;
            else snap.TempSpaceOk = ok;
        }

        void RecordFree(long bytes)
        {
            if (isInstallVolume) snap.FreeDiskBytes = bytes;
            else snap.TempFreeBytes = bytes;
        }

        // An exception, when given, is added to the log line only. The user warning carries just
        // the reason text.
        void RefuseVolume(string why, Exception? ex = null)
        {
            SetVolumeVerdict(false);
            snap.Warnings.Add(why);
            InstallerLogger.Warn(LogModule, ex is null ? why : $"{why}: {ex.GetType().Name} — {ex.Message}");
        }
    }

    /// <summary>
    /// 安装根与自解压临时目录在同一盘且余量偏紧时, 说明自解压副本也落在该盘上。
    /// </summary>
    private static void WarnSelfExtractOnInstallVolume(EnvironmentSnapshot snap, string targetVolume, bool sameVolume)
    {
        // Runs only when both paths share a volume and the install volume already passed. A
        // failing volume already has its own warning.
        if (!sameVolume || !snap.DiskSpaceOk) return;

        // The threshold adds the self-extract size to the payload need. If free space covers even
        // that, no warning is added. Otherwise the message is advisory and leaves DiskSpaceOk
        // unchanged. The "left after install" figure is FreeDiskBytes minus RequiredDiskBytes.
        long withSelfExtract = InstallResourceRequirements.RequiredBytesOnVolume(
            holdsPayload: true, holdsSelfExtract: true);
        if (InstallResourceRequirements.IsEnough(snap.FreeDiskBytes, withSelfExtract))
            return;

        snap.Warnings.Add(
            $"安装盘 {targetVolume} 余量偏紧: 本次解包载荷带余量共需 {InstallResourceRequirements.ToMb(snap.RequiredDiskBytes)} MB, " +
            $"剩余 {InstallResourceRequirements.ToMb(snap.FreeDiskBytes)} MB (装完仅余 {InstallResourceRequirements.ToMb(snap.FreeDiskBytes - snap.RequiredDiskBytes)} MB); " +
            $"另有 {InstallResourceRequirements.ToMb(InstallResourceRequirements.BundleSelfExtractBytes)} MB " +
            "是本安装包本次运行的自解压副本, 已经落在该盘上 (已从可用空间扣除, 未重复计入需求)");
    }

    /// <summary>
    /// 临时目录可写预检。临时目录写不进去时安装包无法解包, 必须拦住。
    /// </summary>
    private static void CheckTempWritable(EnvironmentSnapshot snap, string tempPath)
    {
        // A blank path fails at once, without trying to write.
        if (string.IsNullOrWhiteSpace(tempPath))
        {
            snap.TempWritable = false;
            snap.Warnings.Add("取不到临时目录路径, 安装包无法解包");
            return;
        }

        string probeFile = "";
        try
        {
            // A random GUID name with CreateNew avoids clashing with an existing file. With a
            // 1-byte buffer and DeleteOnClose, nothing is written and the file is removed when the
            // handle closes, so success leaves no file behind.
            probeFile = Path.Combine(tempPath, "garlavex_eth_precheck_" + Guid.NewGuid().ToString("N") + ".tmp");
            using (var fs = new FileStream(probeFile, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                       1, FileOptions.DeleteOnClose))
            {
                // FileOptions.DeleteOnClose: 句柄关闭时探测文件自己消失
            }
            snap.TempWritable = true;
        }
        catch (Exception ex)
        {
            snap.TempWritable = false;
            snap.Warnings.Add($"临时目录不可写: {tempPath} ({ex.GetType().Name}) " +
                              "— 安装包解不开自己, 请清理或换一个临时目录");
            InstallerLogger.Warn(LogModule, $"临时目录写入探测失败: {tempPath} — {ex.GetType().Name} — {ex.Message}");
            // Best-effort removal in case the file was created before the failure. Errors here are
            // ignored so the first warning stands.
            try { File.Delete(probeFile); }
            catch { }
        }
    }

    /// <summary>
    /// 可用内存预检。读不到可用内存时按充足处理。
    /// 只按建议预检: 可用内存偏低仍放行, 给出警告。
    /// </summary>
    private static void CheckAvailableMemory(EnvironmentSnapshot snap)
    {
        // Set before reading, so the required figure is present even when the read fails.
        snap.RequiredMemoryBytes = InstallResourceRequirements.PayloadPeakMemoryBytes;

        // If memory cannot be read, MemoryOk is true, AvailableMemoryBytes is left as it was, and
        // only a log line is written.
        if (!TryReadAvailableMemoryBytes(out long availableBytes))
        {
            snap.MemoryOk = true;
            InstallerLogger.Warn(LogModule, "读不到可用物理内存, 内存预检跳过");
            return;
        }
        snap.AvailableMemoryBytes = availableBytes;

        // Example: with 1,024 MB required and 800 MB available, MemoryOk is false and a warning is
        // added. No gate in this class acts on MemoryOk.
        snap.MemoryOk = availableBytes >= snap.RequiredMemoryBytes;
        if (!snap.MemoryOk)
        {
            snap.Warnings.Add(
                $"可用内存偏低: 剩余 {InstallResourceRequirements.ToMb(availableBytes)} MB, " +
                $"解包时安装载荷会在内存里同时驻留两份 (共 {InstallResourceRequirements.ToMb(snap.RequiredMemoryBytes)} MB), " +
                "装之前建议先关掉占内存的大程序");
        }
    }

    /// <summary>
    /// 卸载入口副本落点的净增量预检（只生成警告，不改资源判定的布尔结论）。
    /// 判定的是「该盘可用空间」能否容纳「卸载入口副本大小 − 目标已存在大小」加上同盘的部署需求。
    /// 取不到自身路径、取不到落点、本体即副本、大小读不到、落点盘符判不了或为网络盘 → 跳过预检。
    /// </summary>
    private static void CheckUninstallerCopySpace(
        EnvironmentSnapshot snap, string targetVolume, string selfExtractVolume, IResourceProbe probe)
    {
        // Any exception in this step is logged and swallowed. It never adds a warning or changes a
        // verdict.
        try
        {
            string? selfPath = null;
            // Each lookup is guarded on its own, so a failure leaves null, and the core's null
            // checks become the single skip path.
            try { selfPath = Environment.ProcessPath; } catch { }
            string? destPath = null;
            try
            {
                // Fixed uninstaller copy location under the common application data folder. It
                // stays null if that folder cannot be resolved.
                string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (!string.IsNullOrWhiteSpace(programData))
                    destPath = Path.Combine(programData, "Garlavex", "EtherCAT", "EltaTo.exe");
            }
            catch { }

            CheckUninstallerCopySpaceCore(snap, targetVolume, selfExtractVolume, selfPath, destPath, probe);
        }
        catch (Exception ex)   // 只是提前提示, 预检异常绝不阻断安装
        {
            InstallerLogger.Warn(LogModule, "卸载入口副本预检异常 (跳过该项, 不影响判定): " + ex.GetType().Name + " — " + ex.Message);
        }
    }

    /// <summary>
    /// Takes both paths as arguments instead of reading them itself. Each failed precondition logs
    /// and returns without touching the snapshot, and only a MayNotFit result adds a warning. The
    /// self/destination comparison below is a plain case-insensitive string match, so the same file
    /// spelled two ways still counts as a copy.
    /// </summary>
    internal static void CheckUninstallerCopySpaceCore(
        EnvironmentSnapshot snap, string targetVolume, string selfExtractVolume,
        string? selfPath, string? destPath, IResourceProbe probe)
    {
        // 自身安装器路径没取到 → 本次运行不会自复制
        if (string.IsNullOrWhiteSpace(selfPath) || !File.Exists(selfPath))
        {
            InstallerLogger.Info(LogModule, "卸载入口副本: 取不到自身路径, 本次不会自复制, 净增量预检跳过");
            return;
        }

        // 目标路径解析不出来
        if (string.IsNullOrWhiteSpace(destPath))
        {
            InstallerLogger.Warn(LogModule, "卸载入口副本: 取不到 ProgramData 落点, 净增量判定不了 (跳过预检)");
            return;
        }

        // 本来就是同一个文件 → 本次运行不会复制
        if (string.Equals(selfPath, destPath, StringComparison.OrdinalIgnoreCase))
        {
            InstallerLogger.Info(LogModule, "卸载入口副本: 安装器本体就是该副本, 不复制, 净增量预检跳过");
            return;
        }

        // A missing file yields 0, so an absent destination counts as wholly new. Only a read
        // failure gives null and skips.
        long? selfSize = TryGetFileLength(selfPath);
        long? destSizeBefore = TryGetFileLength(destPath);
        if (selfSize is null || destSizeBefore is null)
        {
            InstallerLogger.Warn(LogModule, "卸载入口副本: 自身/目标大小读不到, 净增量判定不了 (跳过预检)");
            return;
        }

        // 落点盘符判不了或为网络盘 → 跳过预检
        string destVolume = TryVolumeOf(destPath);
        if (destVolume.Length == 0 || IsNetworkVolume(destVolume))
        {
            InstallerLogger.Warn(LogModule, $"卸载入口副本: 落点盘符判定不了或为网络路径 ({destPath}), 跳过预检");
            return;
        }

        // 落点盘上本次部署已需要的量：与安装盘同盘计载荷需求，与自解压盘同盘计自解压需求。
        long baselineOnTargetVolume = 0;
        // Example: destination on C: with the install root also on C: adds the payload requirement
        // already reserved there. If the destination matches only the self-extract volume, the
        // temp requirement is used, and otherwise 0. When all three share a volume, the
        // install-volume branch wins, so nothing is counted twice.
        if (string.Equals(destVolume, targetVolume, StringComparison.OrdinalIgnoreCase))
            baselineOnTargetVolume = snap.RequiredDiskBytes;
        else if (string.Equals(destVolume, selfExtractVolume, StringComparison.OrdinalIgnoreCase))
            baselineOnTargetVolume = snap.RequiredTempBytes;

        // Only a Ready state continues. NotReady and Unreadable both skip the check.
        VolumeSpace destSpace = ProbeVolumeOrUnknown(probe, destVolume);
        if (destSpace.State != VolumeSpaceState.Ready)
        {
            InstallerLogger.Warn(LogModule, $"卸载入口副本: 取不到 {destVolume} 可用空间, 净增量判定不了 (跳过预检)");
            return;
        }
        long? destFree = destSpace.FreeBytes;

        // requiredExtraBytes feeds both messages. The default branch treats any result other than
        // Fits or MayNotFit as undeterminable.
        InstallResourceRequirements.UninstallerCopySpace result =
            InstallResourceRequirements.JudgeUninstallerCopySpace(
                selfSize, destSizeBefore, destFree, baselineOnTargetVolume, out long requiredExtraBytes);

        switch (result)
        {
            case InstallResourceRequirements.UninstallerCopySpace.MayNotFit:
            {
                string shortfall = InstallResourceRequirements.DescribeUninstallerCopyShortfall(
                    requiredExtraBytes, destFree!.Value, baselineOnTargetVolume, destVolume);
                snap.Warnings.Add(shortfall);
                InstallerLogger.Warn(LogModule, shortfall);
                break;
            }
            case InstallResourceRequirements.UninstallerCopySpace.Fits:
                InstallerLogger.Info(LogModule,
                    $"卸载入口副本净增量预检: {destVolume} 需净增 {InstallResourceRequirements.ToMb(requiredExtraBytes)} MB, 剩余 {InstallResourceRequirements.ToMb(destFree!.Value)} MB, 放得下");
                break;
            default:
                InstallerLogger.Warn(LogModule, "卸载入口副本: 净增量判定不了 (跳过预检)");
                break;
        }
    }

    /// <summary>
    /// Three outcomes: an existing file gives its length, a missing file gives 0, and any exception
    /// (bad path, denied access) gives null.
    /// </summary>
    private static long? TryGetFileLength(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? info.Length : 0L;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// An empty volume returns NotReady without calling the probe. A probe exception becomes
    /// Unreadable carrying the exception, so callers only branch on State.
    /// </summary>
    private static VolumeSpace ProbeVolumeOrUnknown(IResourceProbe probe, string volume)
    {
        if (volume.Length == 0)
            return VolumeSpace.NotReady();
        try
        {
            return probe.ProbeVolume(volume);
        }
        catch (Exception ex)
        {
            return VolumeSpace.Unreadable(ex);
        }
    }

    /// <summary>
    /// 诊断用途: 安装根不在默认根所在盘时, 顺便记录默认根盘的可用空间。只记日志，
    /// 不参与硬拦门结论。
    /// </summary>
    private static void LogDefaultRootVolume(EnvironmentSnapshot snap, string targetVolume, IResourceProbe probe)
    {
        // Skipped when the default root's volume cannot be found or equals the target volume,
        // compared ignoring case.
        string defaultVolume = TryVolumeOf(InstallRootAdmission.DefaultRoot);
        if (defaultVolume.Length == 0 || string.Equals(defaultVolume, targetVolume, StringComparison.OrdinalIgnoreCase))
            return;   // 同一个盘（或判不了盘符）— 上面已经判过

        VolumeSpace defaultSpace = ProbeVolumeOrUnknown(probe, defaultVolume);
        if (defaultSpace.State != VolumeSpaceState.Ready)
        {
            InstallerLogger.Warn(LogModule,
                defaultSpace.Error is { } err
                    ? $"默认根盘 {defaultVolume} 可用空间读取失败: {err.GetType().Name} — {err.Message}"
                    : $"默认根盘 {defaultVolume} 可用空间读取失败");
            return;
        }

        InstallerLogger.Info(LogModule,
            $"本次安装根 {snap.InstallRoot} 在 {targetVolume}, 与默认根 {InstallRootAdmission.DefaultRoot} ({defaultVolume}) 不同盘; " +
            $"默认根盘剩余 {InstallResourceRequirements.ToMb(defaultSpace.FreeBytes)} MB (只做旧版检测, 不写载荷)");
    }

    /// <summary>向导页显示用的一行话：所需空间由哪几部分组成。</summary>
    internal static string DescribeRequirement(bool holdsPayload, bool holdsSelfExtract)
    {
        // Parts appear in the order payload, self-extract, headroom, joined with " + ". Headroom
        // is always added, so (false, false) still yields one part.
        var parts = new List<string>(3);
        if (holdsPayload)
            parts.Add($"解包载荷 {InstallResourceRequirements.ToMb(InstallResourceRequirements.PayloadUnpackedBytes)} MB");
        if (holdsSelfExtract)
            parts.Add($"安装包自解压副本 {InstallResourceRequirements.ToMb(InstallResourceRequirements.BundleSelfExtractBytes)} MB");
        parts.Add($"余量 {InstallResourceRequirements.ToMb(InstallResourceRequirements.HeadroomBytes)} MB");
        return string.Join(" + ", parts);
    }

    /// <summary>路径的根（去掉末尾分隔符，如 "C:"）；判不了返回 ""。</summary>
    private static string TryVolumeOf(string path)
    {
        // Examples: @"D:\Apps\X" gives "D:". A UNC path gives its \\server\share root, which
        // IsNetworkVolume recognises. A relative path has an empty root and gives "". Any
        // exception from an invalid path also gives "".
        try
        {
            if (string.IsNullOrWhiteSpace(path))
                return "";
            string root = Path.GetPathRoot(path) ?? "";   // "C:\" / "D:\" / "\\server\share\"
            return string.IsNullOrWhiteSpace(root) ? "" : root.TrimEnd('\\', '/');
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Only UNC-style roots starting with two backslashes count. A mapped drive letter is not seen
    /// as network.
    /// </summary>
    private static bool IsNetworkVolume(string volume)
        => volume.StartsWith(@"\\", StringComparison.Ordinal);

    /// <summary>临时目录路径；取不到返回 ""。</summary>
    private static string TryGetTempPath()
    {
        try { return Path.GetTempPath(); } catch { return ""; }
    }

    private static bool TryReadAvailableMemoryBytes(out long availableBytes)
    {
        availableBytes = 0;
        try
        {
            // Length must hold the struct size before the call, or the native function rejects the
            // buffer.
            var buf = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            if (!GlobalMemoryStatusEx(ref buf)) return false;
            // AvailPhys is unsigned, so clamping to long.MaxValue before the cast keeps a huge
            // value from turning negative.
            availableBytes = (long)Math.Min(buf.AvailPhys, long.MaxValue);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// 探测 netcfg.exe 是否就位。
    /// 探测本身异常 → Unknown（判不了，不放行）；阻断时记入警告。
    /// </summary>
    private static void CheckNetcfg(EnvironmentSnapshot snap)
    {
        // NetcfgAvailable is true only for a Pass verdict. Unknown or any other verdict reads as
        // unavailable.
        try
        {
            var r = new NetcfgGate().Check(null);
            snap.NetcfgVerdict = r.Verdict;
            snap.NetcfgAvailable = r.Verdict == GateVerdict.Pass;
            // Built from the system folder whatever the verdict is.
            snap.NetcfgPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System), CmdTokens.NetcfgExe);
            // Only a blocking result adds its Detail to Warnings. Non-blocking results add nothing
            // here.
            if (r.Blocks)
                snap.Warnings.Add(r.Detail);
        }
        catch (Exception ex)
        {
            snap.NetcfgVerdict = GateVerdict.Unknown;
            snap.NetcfgAvailable = false;
            snap.Warnings.Add("网络配置组件无法确认 (判不了, 不放行)");
            InstallerLogger.Warn(LogModule, $"{CmdTokens.Netcfg} 检测失败: {ex.GetType().Name} — {ex.Message}");
        }
    }

    /// <summary>
    /// 待重启/更新中检测。
    /// 探测异常 → Unknown（判不了，不放行）。
    /// </summary>
    private static void CheckRebootPending(EnvironmentSnapshot snap, string? installRoot)
    {
        try
        {
            // A blocking result is logged and kept in RebootPendingDetail but not added to
            // Warnings. A passing result with warning text adds that text. On an exception only
            // the verdict and detail change, and no warning is added.
            var r = new RebootPendingGate().Check(installRoot);
            snap.RebootPendingVerdict = r.Verdict;
            snap.RebootPendingDetail = r.Detail;
            if (r.Blocks)
                InstallerLogger.Warn(LogModule, $"待重启(阻断): {r.Detail}");
            else if (!string.IsNullOrEmpty(r.Warning))
            {
                snap.Warnings.Add(r.Warning);
                InstallerLogger.Warn(LogModule, $"待重启(放行): {r.Warning}");
            }
        }
        catch (Exception ex)
        {
            snap.RebootPendingVerdict = GateVerdict.Unknown;
            snap.RebootPendingDetail = "待重启状态无法确认 (判不了, 不放行)";
            InstallerLogger.Warn(LogModule, $"待重启检测失败: {ex.GetType().Name} — {ex.Message}");
        }
    }

    /// <summary>VC++ 运行库检测；结论写入快照。</summary>
    private static void CheckVcRuntime(EnvironmentSnapshot snap, string? installRoot)
    {
        try
        {
            // This check never adds to Warnings. Callers read VcRuntimeVerdict and
            // VcRuntimeDetail.
            var r = new VcRuntimeGate().Check(installRoot);
            snap.VcRuntimeVerdict = r.Verdict;
            snap.VcRuntimeDetail = r.Detail;
            if (r.Blocks)
                InstallerLogger.Warn(LogModule, $"VC++ 运行库(阻断): {r.Detail}");
        }
        catch (Exception ex)
        {
            snap.VcRuntimeVerdict = GateVerdict.Unknown;
            snap.VcRuntimeDetail = "VC++ 运行库无法确认: " + ex.GetType().Name + ": " + ex.Message;
            InstallerLogger.Warn(LogModule, $"VC++ 运行库检测失败: {ex.GetType().Name} — {ex.Message}");
        }
    }

    /// <summary>
    /// 驱动安装状态：评估驱动资产是否已到位（只读）。
    /// 异常时按未知处理：让用户看得到失败原因，不把“可能没装”直接显示成“已装”。
    /// </summary>
    private static void CheckDriver(EnvironmentSnapshot snap)
    {
        try
        {
            // Copies the detection result field by field. A null Presence becomes Undeterminable,
            // and a blank version shows as "--".
            DriverDetectionResult r = DriverDetectionService.Detect();
            snap.DriverStatus = r.Status;
            snap.Presence = r.Presence?.Verdict ?? PresenceVerdict.Undeterminable;
            snap.DriverVersion = string.IsNullOrWhiteSpace(r.Version) ? "--" : r.Version;
            snap.DriverServiceRunning = r.ServiceRunning;
            snap.DriverServiceStatus = r.ServiceStatus;
            snap.DriverServiceCheckReliable = r.ServiceCheckReliable;
            snap.AdapterBound = r.AdapterBound;
            snap.BoundAdapterName = r.BoundAdapterName;

            if (!string.IsNullOrEmpty(r.ErrorMessage))
                InstallerLogger.Warn(LogModule, $"驱动检测返回异常信息: {r.ErrorMessage}");

            if (r.Status == DriverInstallStatus.PartiallyInstalled)
                InstallerLogger.Info(LogModule, "检测到驱动处于部分安装状态");

            // 旧驱动服务正在运行但组件未完全安装 → 给出警告
            if (snap.DriverServiceRunning && snap.DriverStatus != DriverInstallStatus.Installed)
            {
                snap.Warnings.Add("检测到旧驱动服务正在运行 (组件未完全安装), 安装前需处理");
                InstallerLogger.Warn(LogModule, $"旧驱动服务运行中但状态={snap.DriverStatus} (服务={snap.DriverServiceStatus})");
            }

            // An unreliable NDIS reading adds a warning that is separate from the status itself.
            if (!r.NdisCheckReliable)
            {
                snap.Warnings.Add("驱动 NDIS 协议状态检测不可信, 已按保守状态显示");
                InstallerLogger.Warn(LogModule, "NDIS 协议检测不可信 (注册表), 已按保守状态显示");
            }
        }
        catch (Exception ex)
        {
            // Only status and presence are reset. The other driver fields keep whatever values
            // they had.
            snap.DriverStatus = DriverInstallStatus.Unknown;
            snap.Presence = PresenceVerdict.Undeterminable;
            snap.Warnings.Add("驱动安装状态检测失败");
            InstallerLogger.Warn(LogModule, $"驱动状态检测失败: {ex.GetType().Name} — {ex.Message}");
        }
    }

    /// <summary>RT 优化历史（只读备份标记）。文件系统/日志异常 → 未优化，不崩。</summary>
    private static void DetectRtOptimization(EnvironmentSnapshot snap)
    {
        try
        {
            // Two places are searched: every .json in the newer backup directory and one older
            // single file. Each is guarded on its own, so a failure in one still lets the other be
            // used.
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string newDir = Path.Combine(programData, "GarlavexEtherCAT", "rt_backup");
            string legacyFile = Path.Combine(programData, "Garlavex", "rt_backup.json");

            var candidates = new List<FileInfo>();
            try
            {
                if (Directory.Exists(newDir))
                    candidates.AddRange(new DirectoryInfo(newDir).EnumerateFiles("*.json"));
            }
            catch (Exception ex)
            {
                InstallerLogger.Warn(LogModule, $"枚举 RT 备份目录失败: {newDir} — {ex.Message}");
            }
            try
            {
                if (File.Exists(legacyFile))
                    candidates.Add(new FileInfo(legacyFile));
            }
            catch (Exception ex)
            {
                InstallerLogger.Warn(LogModule, $"检查旧版 RT 备份文件失败: {legacyFile} — {ex.Message}");
            }

            if (candidates.Count == 0)
            {
                snap.RtOptimizationDone = false;
                snap.RtOptimizationSummary = "";
                InstallerLogger.DebugLog(LogModule, "未发现 RT 优化备份文件, 判定为未执行过 RT 优化");
                return;
            }

            // Newest by last write time wins across both places. On a tie the ordering is stable,
            // so newer-directory files come before the older file.
            FileInfo newest = candidates.OrderByDescending(f => f.LastWriteTime).First();
            DateTime execTime = newest.LastWriteTime;

            // 完成判定统一复用 RtOptimizationCore.JudgeReceipt。
            using var doc = JsonDocument.Parse(File.ReadAllText(newest.FullName));
            (bool done, string why) = RtOptimizationCore.JudgeReceipt(doc.RootElement);

            // A file that cannot be read or parsed throws into the outer catch, which sets
            // not-done and adds a warning. A readable but incomplete receipt sets not-done with no
            // warning.
            if (!done)
            {
                snap.RtOptimizationDone = false;
                snap.RtOptimizationSummary = "存在配置记录，尚未确认全部配置已应用";
                InstallerLogger.Info(LogModule, $"配置记录不满足完成条件: {why} (依据: {newest.FullName})");
                return;
            }

            snap.RtOptimizationDone = true;
            // If the reason from JudgeReceipt contains the marker substring, everything from the
            // marker to the end is appended after a separator. The shown date comes from the
            // file's last write time, not from the JSON.
            int idxCannotCheck = why.IndexOf("另有判不了", StringComparison.Ordinal);
            string cannotCheckSuffix = idxCannotCheck >= 0 ? "；" + why.Substring(idxCannotCheck) : "";
            snap.RtOptimizationSummary = $"已于 {execTime:yyyy-MM-dd} 执行系统配置{cannotCheckSuffix}；硬实时能力需 HIL 验证";
            InstallerLogger.Info(LogModule, $"RT 优化完成判定: {snap.RtOptimizationSummary} (依据: {newest.FullName})");
        }
        catch (Exception ex)
        {
            snap.RtOptimizationDone = false;
            snap.RtOptimizationSummary = "";
            snap.Warnings.Add("RT 优化历史状态检测失败, 将按未优化处理");
            InstallerLogger.Warn(LogModule, $"RT 优化状态检测异常: {ex.GetType().Name} — {ex.Message}");
        }
    }

    /// <summary>
    /// The eight top-level sections ParseBackupJson counts. Other top-level properties are ignored.
    /// </summary>
    private static readonly string[] BackupSectionNames =
    {
        "Power", "Bcd", "Nic", "Affinity", "Registry", "Services", "Defender", "Timer"
    };

    /// <summary>
    /// 解析 RT 备份 JSON，返回 (已记录项数, DryRun 值)。内容为空或根不是对象 → (null, null)。
    /// 项数为各已知分段对象的属性数之和；一个分段都没有时项数为 null。
    /// </summary>
    private static (int? Count, bool? DryRun) ParseBackupJson(string path)
    {
        // Example: {"Power":{"a":1,"b":2},"Nic":{"c":3},"DryRun":true} gives (3, true). A
        // non-boolean DryRun is ignored. An object with no known section gives (null, DryRun).
        // Malformed JSON throws from JsonDocument.Parse.
        string json = File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(json))
            return (null, null);

        using var doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            return (null, null);

        bool? dryRun = null;
        if (root.TryGetProperty("DryRun", out var dryProp))
        {
            if (dryProp.ValueKind == JsonValueKind.True || dryProp.ValueKind == JsonValueKind.False)
                dryRun = dryProp.GetBoolean();
        }

        int total = 0;
        int sectionCount = 0;
        foreach (var sectionName in BackupSectionNames)
        {
            // A section that is missing or not an object is skipped and does not raise
            // sectionCount.
            if (!root.TryGetProperty(sectionName, out var section) || section.ValueKind != JsonValueKind.Object)
                continue;
            sectionCount++;
            foreach (var prop in section.EnumerateObject())
                total++;
        }

        // 一个分段都没有 → JSON 不是预期结构，count 判 null
        return sectionCount == 0 ? (null, dryRun) : (total, dryRun);
    }

    /// <summary>从日志尾部读取 RT 优化完成行中的修改项数。</summary>
    private static int? TryReadModifiedCountFromLog(string programData)
    {
        // The two logs are tried in order, and the first parsed count is returned. A read error on
        // one log is logged and the next is tried. A match whose digits fail int.TryParse also
        // moves on.
        foreach (var logPath in new[]
                 {
                     Path.Combine(programData, "Garlavex", "install.log"),
                     Path.Combine(programData, "Garlavex", "optimize_rt.log"),
                 })
        {
            try
            {
                if (!File.Exists(logPath))
                    continue;
                // Only the last 256 KiB is searched, so a completion line earlier in a larger log
                // is not found.
                string tail = ReadTail(logPath, 256 * 1024);
                // Match returns the first occurrence in that tail, not the last one.
                var m = RtDoneRegex.Match(tail);
                if (m.Success && int.TryParse(m.Groups[1].Value, out int n))
                    return n;
            }
            catch (Exception ex)
            {
                InstallerLogger.Warn(LogModule, $"读取 RT 优化日志失败: {logPath} — {ex.Message}");
            }
        }
        return null;
    }

    /// <summary>
    /// Group 1 captures the digit run between the completion wording and the item word. Whitespace
    /// between the tokens is optional.
    /// </summary>
    private static readonly Regex RtDoneRegex = new(
        @"RT 优化完成:\s*修改\s*(\d+)\s*项",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static string ReadTail(string path, int maxBytes)
    {
        // FileShare.ReadWrite lets the file open while another process is still writing it.
        // Example: a 1 MiB file with maxBytes 262144 is read from offset 786432 to the end.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        if (fs.Length > maxBytes)
            fs.Seek(-maxBytes, SeekOrigin.End);
        using var reader = new StreamReader(fs);
        return reader.ReadToEnd();
    }
}
