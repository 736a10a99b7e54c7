/*
 * Removes the product from this machine as one fixed sequence on a worker thread. Run first asks
 * InstallRootAdmission to judge the install path, which can end the run as a no-op or a rejection.
 * Otherwise one try block runs these steps in order: preserve the RT profile, uninstall the
 * driver, clear binding state, remove recorded certificates, clear registry values, delete the
 * directory, and delete the uninstall entry. Each step records into the shared WriteLedger, whose
 * totals set the return value, NeedsReboot and ResultSummary. Cancellation is rethrown, and any
 * other exception skips the remaining steps.
 */
using System.Security.Cryptography.X509Certificates;
using DXApplication1.Models;
using Garlavex.EtherCAT.Ledger;
using Microsoft.Win32;

namespace DXApplication1.Services;

/// <summary>
/// 卸载: 定位安装目录 → 保留机器角色 RT 配置 → 卸驱动 (需重启时挂重启后续卸) → 清绑定持久化状态
/// → 摘登记过的测试证书 → 清产品注册表值 (封条族与机器角色值不动) → 递归删安装目录 (可降级跳过) → 删卸载入口。
/// </summary>
public sealed class UninstallService
{
    private const string LogModule = "Uninstall";

    private readonly string _installPath;
    private readonly IProgress<InstallProgress> _progress;
    private readonly CancellationToken _ct;
    /// <summary>
    /// Gathers the outcome of every step; AllOk and AnyNeedsReboot from it decide the final result.
    /// </summary>
    private readonly WriteLedger _ledger = new WriteLedger(LogModule);

    public UninstallService(string installPath, IProgress<InstallProgress> progress, CancellationToken ct)
    {
        _installPath = installPath;
        _progress = progress;
        _ct = ct;
    }

    /// <summary>安装时写下的卸载入口副本 (控制面板的卸载入口指向它)。</summary>
    public static string CachedInstallerCopyPath => Path.Combine(ProductDataDir, "EltaTo.exe");

    /// <summary>卸载需重启收尾时保留的安装器副本, 供重启后续卸。</summary>
    public static string RetainedInstallerCopyPath => Path.Combine(ProductDataDir, "EltaTo.retained.exe");

    private static string ProductDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Garlavex", "EtherCAT");

    public bool NeedsReboot { get; private set; }

    public string ResultSummary { get; private set; } = string.Empty;

    /// <summary>本机没有本产品的任何痕迹, 什么都没做。</summary>
    public bool Noop { get; private set; }

    /// <summary>跳过了递归删除安装目录, 该目录仍留在机器上。</summary>
    public bool ScopeDegraded { get; private set; }

    /// <summary>
    /// Run sets NeedsReboot, Noop, ScopeDegraded and ResultSummary as it goes, so read them once
    /// the task has completed.
    /// </summary>
    public Task<bool> RunAsync() => Task.Run(Run);

    private bool Run()
    {
        Report(2, "正在定位安装目录...");
        InstallRootAdmission.Evaluate(_installPath, SetupAction.Uninstall, RootSource.Caller, out RootDecision decision);
        InstallerLogger.Info(LogModule, $"安装目录判定: {InstallRootAdmission.DescribeVerdict(decision.Verdict)}, {decision.Tolerance}, {decision.Path} — {decision.Reason}");
        // Returns success before any step runs, so nothing is recorded in the ledger.
        if (decision.Noop)
        {
            Noop = true;
            ResultSummary = decision.Reason;
            InstallerLogger.Result(ResultSummary);
            return true;
        }
        // A rejected root returns false without changing anything on the machine.
        if (decision.Tolerance == RootTolerance.Reject)
        {
            ResultSummary = "卸载未完成: " + decision.Reason;
            InstallerLogger.Result(ResultSummary);
            return false;
        }

        string root = decision.Path;
        // Non-null means the install directory must not be deleted later; it is fixed now from the
        // admission decision.
        string degradeNotice = decision.Tolerance == RootTolerance.Degrade || !decision.DirectoryRemovalAllowed
            ? InstallRootAdmission.DegradeNotice(decision.Issue, decision.Reason, root)
            : null;
        // Updated before each stage, so the catch blocks log the stage that actually threw.
        string step = "保留RT配置";
        try
        {
            Report(10, "正在保留机器 RT 配置...");
            RtProfilePreserver.Capture(_ledger);

            step = "卸载驱动";
            Report(20, "正在卸载驱动...");
            bool driverReboot;
            using (new StepHeartbeat(_progress, 20, "卸载驱动"))
                driverReboot = DriverManager.Uninstall();
            _ledger.Succeeded(step, driverReboot ? "内核尚未卸下, 重启后收尾" : "完成");
            // Uses |= so a later step can never clear a reboot requirement found here.
            NeedsReboot |= driverReboot;
            if (driverReboot)
            {
                step = "重启后续卸";
                string current = InstallerSelfCopy.CurrentProcessImagePath;
                // Keeps a copy of the running installer for the post-reboot resume; with no image
                // path the copy is skipped but the marker is still written.
                if (current != null) File.Copy(current, RetainedInstallerCopyPath, overwrite: true);
                // A failed marker write is recorded as needing a reboot but not blocking, so the
                // remaining steps still run.
                _ledger.RecordTry(step, ResumeMarkerService.Instance.TryWrite(
                    new ResumeRequest(SetupAction.Uninstall, root, RtMastersResolver.DefaultMasters, true), out string fail),
                    fail, needsReboot: true, blocking: false);
            }

            step = "清绑定持久化状态";
            Report(60, "正在清理产品状态...");
            AdapterBindingService.ClearPersistedState(_ledger);

            step = "摘测试证书";
            RemoveRecordedTestCertificates();

            step = "清产品注册表";
            ClearProductValues();

            step = "删除安装目录";
            Report(80, "正在删除安装目录...");
            // Deletes only when there is no degrade notice, the target is not unsafe and the tree
            // holds no user hive; any other case keeps the directory and marks ScopeDegraded.
            if (degradeNotice == null && !InstallLeftoverJudge.IsUnsafeCleanupTarget(root)
                && !UserProfileHiveGuard.TreeContainsUserHive(root, out string hive))
            {
                if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
                _ledger.Succeeded(step, root);
            }
            else
            {
                ScopeDegraded = true;
                // Keeps the admission notice if there is one, otherwise builds a notice that names
                // the unsafe directory or user hive as the reason.
                InstallerLogger.Warn(LogModule, degradeNotice ??= InstallRootAdmission.DegradeNotice(decision.Issue, "目录不安全或含用户配置单元", root));
            }

            step = "删除卸载入口";
            Report(95, "正在删除卸载入口...");
            // A missing entry is not an error, so a rerun after a partial uninstall gets past this
            // step.
            Registry.LocalMachine.DeleteSubKeyTree(InstallRootAdmission.UninstallEntryRegistryPath, throwOnMissingSubKey: false);
            _ledger.Succeeded(step, InstallRootAdmission.UninstallEntryRegistryPath);
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves RunAsync as an exception instead of being recorded as a failed
            // step.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure stops the steps that follow it and makes AllOk false through the
            // ledger.
            InstallerLogger.Error(LogModule, $"{step} 失败", ex);
            _ledger.Failed(step, ex.Message);
        }

        // Adds the reboot needs that steps recorded in the ledger to the driver's own result.
        NeedsReboot |= _ledger.AnyNeedsReboot;
        string done = NeedsReboot ? "卸载完成。必须重启电脑后才能收尾。" : "卸载完成。";
        // When the directory was kept, the degrade notice is appended to the success text.
        ResultSummary = _ledger.BuildSummary(ScopeDegraded ? done + " " + degradeNotice : done, "卸载未完成:");
        InstallerLogger.Result(ResultSummary);
        Report(100, _ledger.AllOk ? "卸载完成" : "卸载未完成");
        return _ledger.AllOk;
    }

    private void Report(int percent, string status)
    {
        // Cancellation is only noticed here, at progress points, and not in the middle of a step.
        _ct.ThrowIfCancellationRequested();
        _progress?.Report(new InstallProgress(percent, status, status));
    }

    /// <summary>只摘安装时登记过指纹的测试证书, 绝不通配。</summary>
    private void RemoveRecordedTestCertificates()
    {
        using RegistryKey key = Registry.LocalMachine.OpenSubKey(CmdTokens.SoftwareProductKey + @"\" + TestCertGate.TestCertRecordSubKey);
        // A missing key, a value that is not a string array, or an empty array returns without a
        // ledger entry.
        if (key?.GetValue("Thumbprints") is not string[] thumbprints || thumbprints.Length == 0) return;
        // Each allowed store is searched for every recorded thumbprint with validOnly false, so
        // expired or untrusted certificates also match.
        foreach (string storeName in TestCertGate.TestCertAllowedStores)
        {
            using var store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            foreach (string thumbprint in thumbprints)
                store.RemoveRange(store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false));
        }
        _ledger.Succeeded("摘测试证书", string.Join(", ", thumbprints));
    }

    /// <summary>产品键下的值与子键逐个按封条判据决定删不删; 封条族与机器角色 RT 值留着。</summary>
    private void ClearProductValues()
    {
        using RegistryKey key = Registry.LocalMachine.OpenSubKey(CmdTokens.SoftwareProductKey, writable: true);
        if (key == null) return;
        // The seal verdict is probed once and then applied to every name.
        GraceSealVerdict verdict = GraceSealLedger.Probe().Verdict;
        var cleared = new List<string>();
        // A name that is both a value and a subkey appears twice here: the first pass deletes the
        // value, the second finds no value and deletes the subkey.
        foreach (string name in key.GetValueNames().Concat(key.GetSubKeyNames()))
        {
            // Machine-role RT values and names the seal forbids clearing are skipped.
            if (RtProfilePreserver.IsMachineRoleValue(name) || !GraceSealLedger.AllowUninstallClear(name, verdict, out _)) continue;
            if (key.GetValue(name) != null) key.DeleteValue(name, false);
            else key.DeleteSubKeyTree(name, false);
            cleared.Add(name);
        }
        RtProfilePreserver.LogProductStateCleanup(cleared.ToArray());
        _ledger.Succeeded("清产品注册表", cleared.Count == 0 ? "无" : string.Join("/", cleared));
    }
}
