/*
 * Runs a driver-and-payload install as an ordered chain of steps on a worker thread and records
 * each system change in one ledger, whose summary becomes the result text. Run moves the step
 * label forward before each stage, so an exception is logged and entered in the ledger against the
 * stage that threw, while cancellation is rethrown. The embedded zip payload is copied to a temp
 * folder. Driver inf/sys/cat files go to the driver staging folder and everything else goes under
 * the install root. The staged sys path then feeds the signing gate.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DXApplication1.Models;
using Microsoft.Win32;

namespace DXApplication1.Services;

/// <summary>
/// 安装引擎: 预检 → 记录驱动原状态 → 清旧顶层文件 → 解载荷 (驱动文件落 driver-staging) → 签名渠道门禁
/// → 驱动安装/更新 → (驱动在跑时) 开机换入 + 重启后续装 → RT 回填 / 优化 / 主站数持久化 → 卸载入口。
/// 每一处系统改动记进 <see cref="WriteLedger"/>; 结果文案取自它的 BuildSummary。
/// </summary>
public sealed class InstallEngine
{
    private const string LogModule = "InstallEngine";
    private const string PayloadResourceSuffix = "Payload.zip";
    private const string CoreDllName = "Garlavex.Core.dll";
    /// <summary>
    /// Looked for beside the staged sys first, then in the install root.
    /// </summary>
    private const string ManifestName = "devsign-manifest.json";

    private readonly string _installPath;
    private readonly int _rtMasters;
    private readonly bool _runRtOptimize;
    private readonly IProgress<InstallProgress> _progress;
    private readonly CancellationToken _ct;
    private readonly bool _allowUnlockRetry;
    /// <summary>
    /// Shared by every step; Run's success flag, the reboot flag and ResultSummary are all derived
    /// from it.
    /// </summary>
    private readonly WriteLedger _ledger = new WriteLedger(LogModule);
    /// <summary>
    /// Highest percentage reported so far; Report never lowers it.
    /// </summary>
    private int _percent;

    public InstallEngine(string installPath, int rtMasters, bool runRtOptimize, IProgress<InstallProgress> progress,
        CancellationToken ct, bool allowUnlockRetry)
    {
        _installPath = installPath;
        _rtMasters = rtMasters;
        _runRtOptimize = runRtOptimize;
        _progress = progress;
        _ct = ct;
        _allowUnlockRetry = allowUnlockRetry;
    }

    /// <summary>
    /// Set only at the end of Run, so it stays empty until a run finishes or fails without
    /// cancellation.
    /// </summary>
    public string ResultSummary { get; private set; } = string.Empty;

    /// <summary>载荷里最长条目名的长度 (安装根的路径长度预算要扣掉它); 载荷读不到时为 0。</summary>
    public static int LongestPayloadEntryName { get; } = ReadLongestPayloadEntryName();

    /// <summary>自解压目录: 内嵌载荷先落到这里, 再解到安装根。</summary>
    public static string SelfExtractBaseDir() => Path.Combine(Path.GetTempPath(), "GarlavexEtherCAT_Setup");

    /// <summary>
    /// Streams the whole file through SHA-256; Convert.ToHexString gives 64 uppercase hex
    /// characters.
    /// </summary>
    public static string ComputeSha256Hex(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(fs));
    }

    /// <summary>
    /// Run catches step failures itself, so cancellation is the step outcome that reaches the
    /// awaiter.
    /// </summary>
    public Task<(bool Success, bool NeedsReboot, bool DriverWasRunning)> RunAsync() => Task.Run(Run);

    private (bool Success, bool NeedsReboot, bool DriverWasRunning) Run()
    {
        bool needsReboot = false;
        bool driverWasRunning = false;
        // Starts at the preflight label so a failing environment check is attributed to preflight.
        string step = "安装前检查";
        try
        {
            Report(2, "正在检查安装环境...");
            EnvironmentChecker.EnsureSupportedPlatform();
            EnvironmentChecker.EnsureResources(_installPath);
            Preflight.EnsureReady(SetupAction.Install, _installPath);

            step = "记录驱动原状态";
            // Captured before anything changes, because it later decides whether boot-time swap-in
            // is armed, and it is returned to the caller.
            driverWasRunning = RebootNotice.IsDriverRunningNow();
            InstallerLogger.Info(LogModule, $"安装前驱动服务{(driverWasRunning ? "运行中" : "未运行")}");

            step = "清理旧版文件";
            Report(8, "正在清理旧版文件...");
            CleanEarlierInstall();

            step = "解包载荷";
            Report(12, "正在解包安装文件...");
            string payloadSys = ExtractPayload();
            _ledger.Succeeded(step, _installPath);

            step = "驱动签名门禁";
            Report(40, "正在核对驱动签名...");
            AssertSigningChannel(payloadSys);

            step = "安装驱动";
            Report(45, "正在安装驱动...");
            bool pendingReboot;
            using (new StepHeartbeat(_progress, 45, "安装驱动"))
            {
                (pendingReboot, bool bindingVerified, _) = DriverManager.InstallOrUpdate(_installPath, _allowUnlockRetry);
                _ledger.Succeeded(step, pendingReboot ? "新驱动待重启生效" : $"完成, 协议绑定{(bindingVerified ? "已确认" : "待质检复核")}");
            }
            // Reboot need only accumulates through |=; no later step can clear it.
            needsReboot |= pendingReboot;

            // The boot-time route is taken only when the new driver waits for a reboot and the old
            // one was running. The ledger records the deferred-rebind confirmation and a resume
            // marker that repeats this install with the same path, master count and optimize flag.
            if (pendingReboot && driverWasRunning)
            {
                step = "开机换入";
                Report(70, "驱动运行中, 正在安排重启后换入...");
                DriverManager.ArmNextBootProtocolInstall(DriverManager.DriverStagingDir);
                _ledger.RecordTry(step, DriverManager.TryConfirmBootStagedDeferredRebind(payloadSys, out string detail), detail, needsReboot: true);
                _ledger.RecordTry("重启后续装", ResumeMarkerService.Instance.TryWrite(
                    new ResumeRequest(SetupAction.Install, _installPath, _rtMasters, _runRtOptimize), out string fail), fail, needsReboot: true);
            }

            step = "回填RT配置";
            Report(75, "正在回填 RT 配置...");
            RtProfileRestoreResult restore = RtProfilePreserver.RestoreIfNeeded();
            needsReboot |= restore.NeedsReboot;
            // An empty restore list is recorded as nothing to restore; otherwise the restored
            // items are joined with '/'.
            _ledger.Succeeded(step, restore.RestoredItems.Count == 0 ? "无需回填" : string.Join("/", restore.RestoredItems));

            // Optimization runs only when the caller asked for it and the service judges it
            // needed; its text updates arrive through StringProgress.
            if (_runRtOptimize && RtOptimizationService.ShouldOptimize(_installPath))
            {
                step = "RT优化";
                Report(80, "正在执行 RT 实时优化...");
                RtOptimizationResult rt;
                using (new StepHeartbeat(_progress, 80, "RT 优化"))
                    rt = RtOptimizationService.Optimize(new StringProgress(this), _ct, false, _rtMasters);
                needsReboot |= rt.NeedsReboot;
                _ledger.RecordTry(step, rt.Succeeded, $"失败 {rt.Failed} 项", rt.NeedsReboot, blocking: false);
            }

            step = "RT主站数";
            Report(90, "正在记录 RT 主站数...");
            bool persisted = RtMastersPersistence.EnsurePersisted(_rtMasters, out string rtDetail, out bool rtReboot);
            needsReboot |= rtReboot;
            _ledger.RecordTry(step, persisted, rtDetail, rtReboot, blocking: false);

            // 卸载入口副本写不下时控制面板里没有卸载入口。
            step = "卸载入口";
            Report(95, "正在写入卸载入口...");
            // The registry entry is written only when the ledger call reports that refreshing the
            // installer self-copy succeeded, since UninstallString points at that copy.
            if (_ledger.RecordTry(step, InstallerSelfCopy.TryRefreshFromCurrentProcess(out string copyDetail), copyDetail, blocking: false))
                WriteUninstallEntry();
        }
        catch (OperationCanceledException)
        {
            // Cancellation skips the ledger, the summary and the final 100% report.
            throw;
        }
        catch (Exception ex)
        {
            InstallerLogger.Error(LogModule, $"{step} 失败", ex);
            _ledger.Failed(step, ex.Message);
        }

        // Also picks up reboot flags that RecordTry entries stored in the ledger.
        needsReboot |= _ledger.AnyNeedsReboot;
        ResultSummary = _ledger.BuildSummary(needsReboot ? "安装完成。必须重启电脑后新驱动才生效。" : "安装完成。", "安装未完成:");
        InstallerLogger.Result(ResultSummary);
        Report(100, _ledger.AllOk ? "安装完成" : "安装未完成");
        return (_ledger.AllOk, needsReboot, driverWasRunning);
    }

    private void Report(int percent, string status)
    {
        // Checked first, so every progress point is also a cancellation point.
        _ct.ThrowIfCancellationRequested();
        // For example, a report of 12 after 40 still shows 40.
        _percent = Math.Max(_percent, percent);
        _progress?.Report(new InstallProgress(_percent, status, status));
    }

    /// <summary>覆盖安装按顶层通配清旧文件; 目标不安全或树里有用户配置单元时整个安装停手。</summary>
    private void CleanEarlierInstall()
    {
        // A fresh install has nothing to clean.
        if (!Directory.Exists(_installPath)) return;
        if (InstallLeftoverJudge.IsUnsafeCleanupTarget(_installPath))
            throw new InvalidOperationException($"安装目录不可清理 (盘根/系统目录/用户目录): {_installPath}");
        if (UserProfileHiveGuard.TreeContainsUserHive(_installPath, out string hive))
            throw new InvalidOperationException($"安装目录里有用户配置单元文件或读不动的子目录, 不清理: {hive}");
        // Only top-level files are removed; subfolders are left. Attributes are reset first so
        // read-only files can be deleted.
        foreach (string file in Directory.GetFiles(_installPath, "*"))
        {
            File.SetAttributes(file, FileAttributes.Normal);
            File.Delete(file);
        }
    }

    /// <summary>内嵌载荷先落自解压目录, 驱动包 (inf/sys/cat) 解到 driver-staging, 其余解到安装根。返回载荷 sys 路径。</summary>
    internal string ExtractPayload()
    {
        string selfExtract = SelfExtractBaseDir();
        Directory.CreateDirectory(selfExtract);
        string archivePath = Path.Combine(selfExtract, PayloadResourceSuffix);
        // FileMode.Create overwrites an archive left by an earlier run.
        using (Stream res = OpenPayloadResource())
        using (var fs = new FileStream(archivePath, FileMode.Create, FileAccess.Write))
            res.CopyTo(fs);

        string staging = DriverManager.DriverStagingDir;
        try
        {
            using ZipArchive zip = ZipFile.OpenRead(archivePath);
            int done = 0;
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                // Maps entries onto 12–37%. The multiplication happens before the division and
                // done is read before incrementing, so with 10 entries the fifth reports
                // 12+25*4/10 = 22. Max(1, …) avoids dividing by zero on an empty archive.
                Report(12 + 25 * done++ / Math.Max(1, zip.Entries.Count), $"正在解包: {entry.FullName}");
                // Directory entries have an empty Name and are skipped; folders are created from
                // the file paths instead.
                if (entry.Name.Length == 0) continue;
                // Driver files are flattened into staging by bare name, dropping any zip folder.
                // Other files keep their relative path with '/' converted.
                string dest = IsDriverPackageFile(entry.Name)
                    ? Path.Combine(staging, entry.Name)
                    : Path.Combine(_installPath, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                entry.ExtractToFile(dest, overwrite: true);
            }
        }
        finally
        {
            // The temp archive is deleted even when extraction throws.
            File.Delete(archivePath);
        }
        // Built from the constant driver file name; whether the file was extracted is not checked
        // here.
        return Path.Combine(staging, DriverManager.DriverSysFileName);
    }

    private static bool IsDriverPackageFile(string name)
    {
        string ext = Path.GetExtension(name);
        return ext.Equals(".inf", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".sys", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".cat", StringComparison.OrdinalIgnoreCase);
    }

    private static Stream OpenPayloadResource()
    {
        var asm = typeof(InstallEngine).Assembly;
        // Takes the first resource whose name ends with the suffix, ignoring case. A missing name
        // or a null stream both raise the same error.
        string name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(PayloadResourceSuffix, StringComparison.OrdinalIgnoreCase));
        return (name == null ? null : asm.GetManifestResourceStream(name))
            ?? throw new InvalidOperationException("安装包不完整 (未找到内嵌载荷), 请重新下载安装包。");
    }

    /// <summary>
    /// Runs once through the static property initializer. It reads the zip straight from the
    /// resource stream and turns any failure into a warning and 0.
    /// </summary>
    private static int ReadLongestPayloadEntryName()
    {
        try
        {
            using Stream res = OpenPayloadResource();
            using var zip = new ZipArchive(res, ZipArchiveMode.Read);
            // Counts full names, including folder parts; an empty archive is handled first because
            // Max throws on an empty sequence.
            return zip.Entries.Count == 0 ? 0 : zip.Entries.Max(e => e.FullName.Length);
        }
        catch (Exception ex)
        {
            InstallerLogger.Warn(LogModule, $"读载荷条目名失败: {ex.GetType().Name}: {ex.Message}");
            return 0;
        }
    }

    /// <summary>签名渠道: 清单自声明优先, 读不出再按签名字节判; 测试通道过全部门禁并导入测试证书, 生产通道验链, 判不了拒装。</summary>
    private void AssertSigningChannel(string sysPath)
    {
        // The catalog is expected beside the sys with the same base name.
        string catPath = Path.ChangeExtension(sysPath, ".cat");
        string manifest = new[] { Path.GetDirectoryName(sysPath)!, _installPath }
            .Select(d => Path.Combine(d, ManifestName)).FirstOrDefault(File.Exists);
        string detail = "清单自声明";
        // A manifest that is present and readable decides directly. When the result is null, the
        // sys/cat signature bytes are classified, and that result also replaces the detail text.
        TestCertGate.SignerChannel channel = TestCertGate.TryReadManifestAsTestChannel(manifest) switch
        {
            true => TestCertGate.SignerChannel.Test,
            false => TestCertGate.SignerChannel.Production,
            null => TestCertGate.ClassifyPackage(sysPath, catPath, out detail),
        };
        InstallerLogger.Info(LogModule, $"驱动签名渠道: {TestCertGate.Describe(channel)} ({detail})");
        switch (channel)
        {
            case TestCertGate.SignerChannel.Test:
                // Relies on extraction having placed the core DLL and its .sha256 sidecar in the
                // install root.
                string core = Path.Combine(_installPath, CoreDllName);
                TestCertGate.AssertTestChannelGates(sysPath, catPath, core, core + ".sha256", manifest, _installPath);
                // Imports the signer certificate taken from the staged sys itself.
                TestCertGate.ImportTestCertToAllowedStores(new X509Certificate2(X509Certificate.CreateFromSignedFile(sysPath)));
                _ledger.Succeeded("导入测试证书", string.Join("/", TestCertGate.TestCertAllowedStores));
                break;
            case TestCertGate.SignerChannel.Production:
                // Production packages are checked against kernel-mode policy using the catalog;
                // the chain text goes into the error.
                if (!TestCertGate.VerifyKernelModePolicy(catPath, out string chain))
                    throw new InvalidOperationException("驱动签名验证未通过: " + chain);
                break;
            default:
                // Any channel other than Test or Production refuses the install.
                throw new InvalidOperationException($"驱动签名判不了, 拒绝安装: {detail}");
        }
    }

    private void WriteUninstallEntry()
    {
        using RegistryKey key = Registry.LocalMachine.CreateSubKey(InstallRootAdmission.UninstallEntryRegistryPath)
            ?? throw new InvalidOperationException("卸载入口注册表键建不出来");
        key.SetValue("DisplayName", InstallLeftoverJudge.ProductDisplayName);
        key.SetValue("DisplayVersion", InstallerVersionInfo.Read(typeof(InstallEngine).Assembly));
        key.SetValue(CmdTokens.ArpLocationName, _installPath);
        // Quoted so a path with spaces stays one command token.
        key.SetValue("UninstallString", $"\"{UninstallService.CachedInstallerCopyPath}\"");
    }

    /// <summary>RT 优化的文字进度并入引擎进度 (不带百分比)。</summary>
    private sealed class StringProgress : IProgress<string>
    {
        private readonly InstallEngine _engine;

        public StringProgress(InstallEngine engine) { _engine = engine; }

        /// <summary>
        /// Uses -1 for text-only updates and reports directly, bypassing the engine's cancellation
        /// check and its running maximum.
        /// </summary>
        public void Report(string value) => _engine._progress?.Report(new InstallProgress(-1, value, value));
    }
}
