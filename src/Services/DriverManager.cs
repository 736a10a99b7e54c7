/*
 * Installs, updates, checks and uninstalls a kernel network-protocol driver. When the driver is
 * running or its file is locked, the new sys is staged for a swap at next boot instead of being
 * replaced in place. InstallOrUpdateCore clears the reboot queue, records and disables adapter
 * bindings on a fresh install, and wraps InstallOrUpdateCoreInner between two crash-count writes,
 * restoring the recorded bindings if anything throws. The inner method picks the payload source,
 * clears half-deleted service remnants, decides whether netcfg must run, copies the sys with
 * retries, then starts and probes the driver. Uninstall holds a bind-operation mutex and removes
 * protocol, store packages, files and service only after the kernel device is confirmed gone; it
 * returns true whenever a reboot must finish the work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace DXApplication1.Services {
    public static partial class DriverManager {
        /// <summary>
        /// 确认开机换入的延迟重绑成立：换入条目是活对 (或本体 sys 已是本次载荷)、driver-pending 待装源齐、
        /// 驱动服务运行中、协议仍在注册表里。不成立时 detail 列出原因。
        /// </summary>
        public static bool TryConfirmBootStagedDeferredRebind(string payloadSysPath, out string detail) {
            // Each failed condition adds one entry here, and success means the list is still empty
            // after all checks. A rejected swap entry and a payload mismatch can both add entries
            // in the same run.
            var reasons = new List<string>();
            string targetSys = GetSystem32DriverPath(DriverSysFileName);
            // The staged copy is the System32 path with ".new" appended, the same shape
            // VerifyStagedSysMatchesPayload checks when a boot swap is armed.
            string stagedSys = targetSys + ".new";
            // ① 换入条目
            RebootQueueCheck replaceProbe = RebootQueueService.Instance.ProbeReplace(stagedSys, targetSys);
            bool hasReplace = replaceProbe == RebootQueueCheck.Confirmed;
            // A confirmed entry is still rejected unless IsLiveOwnSwapPair recognises it. Its
            // shape is then recorded, and the content fallback below gets a chance to satisfy the
            // first condition.
            if (hasReplace && !RebootQueueService.IsLiveOwnSwapPair(stagedSys, targetSys, out string swapShape)) {
                hasReplace = false;   // 不是活对的换入条目不算
                reasons.Add("换入对不是活对: " + swapShape);
            }
            // ② 本体 sys 与本次载荷字节相同
            bool targetIsPayload = false;
            // Fallback when no usable swap entry exists: the rebind is still valid if the System32
            // sys already has the same bytes as this payload, so nothing remains to swap. A blank
            // payload path or a missing file yields false without hashing.
            if (!hasReplace) {
                targetIsPayload = !string.IsNullOrWhiteSpace(payloadSysPath)
                    && File.Exists(payloadSysPath) && File.Exists(targetSys)
                    && FilesHaveSameContent(payloadSysPath, targetSys);
                // The reason text includes RebootQueueService.Describe of the probe result, so the
                // log shows what the queue lookup actually returned.
                if (!targetIsPayload)
                    reasons.Add("重启队列里没有本包 sys 的换入条目, 且本体 sys 不是本次载荷 ("
                        + RebootQueueService.Describe(replaceProbe, $"{stagedSys} → {targetSys}") + ")");
            }
            // ③ 待装源：driver-pending 下 INF 与 SYS 两件齐
            bool pending = HasPendingRepairSource();
            // Checked whatever the swap result: without both INF and sys in driver-pending, the
            // boot-time repair has nothing to install from.
            if (!pending)
                reasons.Add("driver-pending 待装源不齐 (INF/sys 缺一), 重启后协议补不上: " + PendingDriverDir);
            // ④ 驱动服务确在运行中
            bool serviceRunning = IsDriverRunning(CmdTokens.EthServiceWord);
            if (!serviceRunning)
                reasons.Add("驱动服务已不是运行中, 与「内核设备尚未卸下」现场不符");
            // ⑤ 协议仍在注册表里
            bool protocolRegistered = IsProtocolRegistered(DriverServiceName, throwOnProbeError: false);
            if (!protocolRegistered)
                reasons.Add("协议已不在注册表里, 本趟并非「未摘除协议」");
            // The state summary is built on every path, including success, so callers can log it.
            // For example, a live swap entry, complete pending source, running service and
            // registered protocol give a summary with no failure tail and a true result.
            detail = "换入条目=" + (hasReplace ? "已登记(活)" : (targetIsPayload ? "无(本体已是本次载荷)" : "无"))
                + "; 待装源=" + (pending ? "齐" : "不齐")
                + "; 服务=" + (serviceRunning ? "运行中" : "非运行")
                + "; 协议=" + (protocolRegistered ? "已注册(未摘)" : "不在");
            if (reasons.Count == 0) return true;
            // On failure the reasons are appended after a dash, separated by semicolons.
            detail += " — 不成立: " + string.Join("; ", reasons);
            return false;
        }
        /// <summary>
        /// 当场不能跑 netcfg 时：改启动类型、把 INF/sys 落 driver-pending 待装源、撤掉旧版的开机任务，
        /// 留待重启后由开机补装完成。
        /// </summary>
        public static void ArmNextBootProtocolInstall(string? payloadDir = null) {
            // Three steps: change the driver start type through SetDriverStartDemand, copy INF and
            // sys from payloadDir into the driver-pending source, and remove the legacy boot task,
            // so the boot-time repair can finish the protocol install.
            SetDriverStartDemand(false);
            StagePendingInfForControlPlane(payloadDir);
            UnregisterLegacyBootTask();
        }
        /// <summary>
        /// Resolves the service ImagePath to a Win32 path and compares that file with the payload.
        /// When a boot swap is armed, the file that will load after reboot is the .new copy, so
        /// that copy is compared instead. Throws if the ImagePath is empty, its form is not
        /// recognised, the file is missing or the hashes differ.
        /// </summary>
        private static void VerifyStagedSysMatchesPayload(string sourceSysPath) {
            // 读服务 ImagePath; 开机换入已挂时比对的是 .new 副本
            string imagePath = GetServiceImagePath(DriverServiceName);
            if (string.IsNullOrWhiteSpace(imagePath))
                throw new InvalidOperationException("读不到驱动服务的加载路径 (服务键/加载路径为空): 重启后无法确认加载的是本次载荷。请重新运行安装程序; 若反复出现请附带安装日志。");
            string targetPath = ResolveDriverImagePathToWin32(imagePath, null);
            if (string.IsNullOrEmpty(targetPath))
                throw new InvalidOperationException($"加载路径形态不认识, 无法确认会加载本次载荷: {imagePath}。请重新运行安装程序; 若反复出现请附带安装日志。");
            bool swapArmed = IsBootSwapArmed();
            // Example: a resolved target of drivers\x.sys with a swap armed gives
            // drivers\x.sys.new as the file to hash.
            string loadedPath = swapArmed ? targetPath + ".new" : targetPath;
            if (!File.Exists(loadedPath))
                throw new InvalidOperationException($"加载路径指向的文件不存在: {imagePath}。不能重启, 否则仍是旧驱动。");
            // Only the 16-hex-character SHA-256 prefixes are compared, and case is ignored.
            string payloadSha = FileSha8(sourceSysPath);
            string stagedSha = FileSha8(loadedPath);
            InstallerLogger.Info(LogModule, $"检测: 加载路径={imagePath} 载荷SHA={payloadSha} 目标SHA={stagedSha}" + (swapArmed ? " (比的是开机替换副本)" : ""));
            if (!string.Equals(payloadSha, stagedSha, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"待加载驱动与本次载荷 SHA 不一致 (目标={Path.GetFileName(loadedPath)})。不能重启, 否则仍是旧驱动。");
            InstallerLogger.Info(LogModule, "动作: SHA 一致。下一步: 重启后加载本次载荷, 不必再跑安装器。");
        }
        /// <summary>
        /// Returns the first 8 bytes of the file's SHA-256 as 16 uppercase hex characters.
        /// FileShare.ReadWrite lets the read proceed while other handles have the file open for
        /// reading or writing.
        /// </summary>
        private static string FileSha8(string path) {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var hash = System.Security.Cryptography.SHA256.HashData(fs);
            var sb = new System.Text.StringBuilder(16);
            for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("X2"));
            return sb.ToString();
        }
        /// <summary>
        /// PnP/重启可能从 FileRepository 回拷；把本包 sys 覆盖到仓库副本。
        /// </summary>
        private static void TryOverwriteDriverStoreSys(string sourceSysPath) {
            // The two counters separate "no repository copies exist" (silent) from "copies exist
            // but none could be replaced" (warned at the end).
            int fileRepositoryCandidates = 0;
            int copied = 0;
            try {
                string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), CmdTokens.DriverStoreWord, "FileRepository");
                // A missing FileRepository folder ends the method without any warning.
                if (!Directory.Exists(store)) return;
                // Only folders matching EthLowerBase + ".inf_*" that already contain the sys are
                // overwritten; no copy is created in folders that lack one.
                foreach (string dir in Directory.EnumerateDirectories(store, CmdTokens.EthLowerBase + ".inf_*")) {
                    string dst = Path.Combine(dir, DriverSysFileName);
                    if (File.Exists(dst)) {
                        fileRepositoryCandidates++;
                        // Each copy failure is logged and the loop continues, so one locked copy
                        // does not stop the others from being replaced.
                        try {
                            File.Copy(sourceSysPath, dst, overwrite: true);
                            copied++;
                            InstallerLogger.DebugLog(LogModule, "已覆盖仓库副本");
                        } catch (Exception ex) {
                            InstallerLogger.Warn(LogModule, $"[防线] {CmdTokens.DriverStoreWord} 仓库副本覆盖失败 (重启/PnP 可能回拷旧 sys): {dst} — {ex.GetType().Name}: {ex.Message}");
                        }
                    }
                }
            } catch (Exception ex) {
                // A failure while enumerating the store returns before the final summary check.
                InstallerLogger.Warn(LogModule, $"[防线] 扫描 {CmdTokens.DriverStoreWord} 仓库失败 (未能覆盖仓库副本, 重启/PnP 可能回拷旧 sys): {ex.GetType().Name}: {ex.Message}");
                return;
            }
            // Warns only when every candidate failed. For example, 3 candidates and 0 copies give
            // a warning naming 3; partial success relies on the per-copy warnings.
            if (fileRepositoryCandidates > 0 && copied == 0)
                InstallerLogger.Warn(LogModule, $"[防线] {CmdTokens.DriverStoreWord} 仓库副本 {fileRepositoryCandidates} 个一个都没换成 (重启/PnP 可能回拷旧 sys): 载荷 {sourceSysPath}");
        }
        private static (bool pendingReboot, bool bindVerified, bool protocolStateChanged) InstallOrUpdateCore(
            string installRoot,
            bool allowUnlockRetry,
            bool forceNetcfg = false) {
            InstallerLogger.Info(LogModule, "开始安装/更新驱动...");
            // The queue is cleared before any binding is touched, so a failure here throws with
            // nothing to restore.
            if (!RebootQueueService.ClearOurEntries())
                throw new InvalidOperationException("清理重启队列失败, 不能继续安装 (残留排队删除会在重启后干掉新驱动)。请重启后重跑安装程序。");
            // 进 Core 前记录网卡绑定, 任何异常都原样恢复
            List<string> bindingsEnabledBefore = new();
            // On upgrade (service key present) the bindings are left alone and
            // bindingsEnabledBefore stays empty, so the catch below restores nothing. On a fresh
            // install, enabled adapters are recorded and then unbound, with one retry; bindings
            // that remain are only logged.
            if (IsServiceKeyPresent(DriverServiceName)) {
                InstallerLogger.Info(LogModule, "检测: 服务键已在。原因: 覆盖安装保留绑定, 解绑再绑会丢绑定路径。动作: 跳过 DisableAllAdapterBindings。下一步: 停驱动后 Win32 路径换 sys。");
            } else {
                bindingsEnabledBefore = RecordEnabledBindingAdapters();
                DisableAllAdapterBindings();
                int bindingsAfterPrimary = CountEnabledBindings(DriverServiceName);
                if (bindingsAfterPrimary != 0) {
                    InstallerLogger.Warn(LogModule, $"检测: 解绑后仍有 {bindingsAfterPrimary} 个启用绑定。原因: INetCfg Enable(false) 未全部生效。动作: 再解一次, 失败不阻塞。");
                    DisableAllAdapterBindings();
                    bindingsAfterPrimary = CountEnabledBindings(DriverServiceName);
                    if (bindingsAfterPrimary != 0)
                        InstallerLogger.Warn(LogModule, $"检测: 二次解绑后仍为 {bindingsAfterPrimary}。动作: 不阻塞全新安装。下一步: {CmdTokens.NetcfgL} 后再绑。");
                    else
                        InstallerLogger.Info(LogModule, "检测: 二次解绑后 CountEnabledBindings==0。动作: 继续全新安装。");
                }
            }
            // 前后各写一次崩溃计数=0；
            // 任何异常必须原样恢复 enabled 绑定，不能吞掉原始异常。
            try {
                // The crash count is written as zero before and after the inner install. Either
                // failure throws through the catch below, so the bindings are restored.
                if (!WriteServiceCrashCountZero())
                    throw new InvalidOperationException($"写 {CmdTokens.CrashCountWord}=0 失败, 安装结果不能报成功");
                var core = InstallOrUpdateCoreInner(installRoot, allowUnlockRetry, forceNetcfg);
                if (!WriteServiceCrashCountZero())
                    throw new InvalidOperationException($"收尾写 {CmdTokens.CrashCountWord}=0 失败, 安装结果不能报成功");
                return core;
            } catch {
                RestoreAdapterBindings(bindingsEnabledBefore);
                throw;
            }
        }
        /// <summary>SHA 对比：相同跳过 stop/覆盖。读不了视为不同。</summary>
        internal static bool FilesHaveSameContent(string pathA, string pathB) {
            try {
                var a = new FileInfo(pathA);
                var b = new FileInfo(pathB);
                if (!a.Exists || !b.Exists || a.Length != b.Length) return false;
                using var sa = new FileStream(pathA, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var sb = new FileStream(pathB, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var ha = System.Security.Cryptography.SHA256.HashData(sa);
                var hb = System.Security.Cryptography.SHA256.HashData(sb);
                return ha.SequenceEqual(hb);
            } catch (Exception ex) {
                InstallerLogger.Warn(LogModule, $"驱动字节对比失败 (按不同处理, 走覆盖路径): {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }
        private static (bool pendingReboot, bool bindVerified, bool protocolStateChanged) InstallOrUpdateCoreInner(
            string installRoot,
            bool allowUnlockRetry,
            bool forceNetcfg = false) {
            string sourceInfPath = Path.Combine(installRoot, DriverInfFileName);
            string sourceSysPath = Path.Combine(installRoot, DriverSysFileName);
            // The staging directory is used only when both of its files exist. Otherwise the
            // original paths stay and the checks below throw for whichever file is missing.
            // installRoot is reassigned too, so the later ArmNextBootProtocolInstall call stages
            // from the staging directory.
            if (!File.Exists(sourceInfPath) || !File.Exists(sourceSysPath)) {
                string stagingInf = Path.Combine(DriverStagingDir, DriverInfFileName);
                string stagingSys = Path.Combine(DriverStagingDir, DriverSysFileName);
                if (File.Exists(stagingInf) && File.Exists(stagingSys)) {
                    InstallerLogger.Info(LogModule, $"检测: {installRoot} 无完整驱动三件套。原因: 载荷解到 driver-staging。动作: 改用 {DriverStagingDir}");
                    installRoot = DriverStagingDir;
                    sourceInfPath = stagingInf;
                    sourceSysPath = stagingSys;
                }
            }
            if (!File.Exists(sourceInfPath)) {
                InstallerLogger.Error(LogModule, $"驱动 INF 文件不存在: {sourceInfPath}");
                throw new FileNotFoundException("安装文件不完整 (缺少驱动安装信息), 请重新下载安装包。");
            }
            if (!File.Exists(sourceSysPath)) {
                InstallerLogger.Error(LogModule, $"驱动 SYS 文件不存在: {sourceSysPath}");
                throw new FileNotFoundException("安装文件不完整 (缺少驱动文件), 请重新下载安装包。");
            }
            // netcfg responsiveness is probed only on a fresh install, where netcfg will actually
            // be needed.
            if (IsServiceKeyPresent(DriverServiceName)) {
                InstallerLogger.Info(LogModule, $"检测: 服务键已在。原因: 覆盖安装不需要 {CmdTokens.Netcfg}。动作: 跳过 {CmdTokens.Netcfg} 健康探测。");
            } else {
                EnsureNetcfgResponsive();
            }
            // Half-deleted state: SCM still knows the service but its registry key is gone. The
            // probe below throws on error, so a failed read is never mistaken for "unregistered".
            // The install continues only if the protocol is absent, the kernel is unloaded and
            // marking for deletion actually removes the service; every other case throws and asks
            // for a reboot.
            if (IsServiceExists(DriverServiceName) && !IsServiceKeyPresent(DriverServiceName)) {
                bool halfWayProtocol;
                try {
                    halfWayProtocol = IsProtocolRegistered(DriverServiceName, true);
                } catch (Exception ex) {
                    InstallerLogger.Error(LogModule, $"服务 {DriverServiceName} 处于待删除中间态, 协议注册状态读失败, 不能当成未注册执行 {CmdTokens.ScDelete}", ex);
                    throw new InvalidOperationException("系统存在未完成的驱动变更。请重启电脑后重新运行安装程序。", ex);
                }
                if (halfWayProtocol) {
                    InstallerLogger.Error(LogModule, $"服务 {DriverServiceName} 处于待删除中间态 (SCM 存在/注册表键已删) 且协议仍注册 — 需重启");
                    throw new InvalidOperationException("系统存在未完成的驱动变更。请重启电脑后重新运行安装程序。");
                }
                // 协议已卸, 还要确认内核已卸干净才可标记删除
                if (!IsKernelUnloadedForUninstall()) {
                    InstallerLogger.Error(LogModule, $"服务 {DriverServiceName} 处于待删除中间态, 但内核尚未卸干净 (服务不是 Stopped 或设备节点仍在) — 拒绝 {CmdTokens.ScDelete}");
                    throw new InvalidOperationException("系统存在未完成的驱动变更。请重启电脑后重新运行安装程序。");
                }
                InstallerLogger.Warn(LogModule, "服务处于待删除中间态 (协议组件已卸, 内核已卸干净) — 标记删除后直接继续安装");
                MarkServiceForDeletion(DriverServiceName);
                if (IsServiceExists(DriverServiceName)) throw new InvalidOperationException("系统存在未完成的驱动变更。请重启电脑后重新运行安装程序。");
                InstallerLogger.Info(LogModule, "服务残影已清除 — 继续全新安装路径");
            }
            // A running driver is never stopped. The new sys is staged for a boot swap and the
            // result reports a pending reboot, an unverified binding, and true in the last flag
            // only when the protocol was not registered before.
            bool driverRunning = IsDriverRunning(DriverServiceName);
            bool protocolRegisteredBefore = IsProtocolRegistered(DriverServiceName, throwOnProbeError: false);
            InstallerLogger.Info(LogModule, $"旧驱动状态: 服务={GetServiceStatusText(DriverServiceName)}, 协议注册={protocolRegisteredBefore}");
            if (driverRunning) {
                InstallerLogger.Warn(LogModule, $"检测: InstallOrUpdate 时驱动仍 RUNNING。原因: {CmdTokens.ScStop} 会蓝屏。动作: 不 stop、不 {CmdTokens.Netcfg}, 新 sys 落 <原名>.new 挂开机换入 + Start=demand。下一步: 重启换入后由开机补装。");
                StageNewSysForNextBoot(sourceSysPath);
                return (true, false, !protocolRegisteredBefore);
            }
            InstallerLogger.Info(LogModule, "旧驱动未运行, 直接安装新驱动...");
            // ImagePath 已指向备用 sys: 覆盖已就位
            string? imagePath = GetServiceImagePath(DriverServiceName);
            // A case-insensitive substring match on the alternate sys name means the overwrite is
            // already in place, so the method returns a pending reboot without switching back.
            if (!string.IsNullOrEmpty(imagePath) && imagePath.IndexOf(DriverAltSysFileName, StringComparison.OrdinalIgnoreCase) >= 0) {
                InstallerLogger.Info(LogModule, "检测: ImagePath 已是备用 sys 且服务未跑。原因: 覆盖已经就位, 不是交替失败。动作: 不切回原名。下一步: 重启加载。");
                return (true, false, !protocolRegisteredBefore);
            }
            // The protocol is still registered but both the service and its key are gone. netcfg
            // uninstall clears the leftover, and the method throws if the protocol survives.
            if (protocolRegisteredBefore && !IsServiceExists(DriverServiceName) && !IsServiceKeyPresent(DriverServiceName)) {
                InstallerLogger.Warn(LogModule, $"检测: 协议仍注册但 SCM 服务已消失。原因: 卸载时驱动 RUNNING 未能 {CmdTokens.NetcfgU}, 重启后服务被清、NetTrans 残留。动作: 安装器内部 {CmdTokens.NetcfgU} 清残留, 再走 {CmdTokens.NetcfgL} 重建服务。");
                RunNetcfgUninstall(DriverServiceName);
                protocolRegisteredBefore = IsProtocolRegistered(DriverServiceName, throwOnProbeError: false);
                if (protocolRegisteredBefore)
                    throw new InvalidOperationException("协议残留未能清除。请重启电脑后重新运行安装程序。");
                InstallerLogger.Info(LogModule, "协议残留已清除 — 继续全新安装路径");
            }
            CleanupStaleOemPackagesForUpgrade();
            // Re-read after the OEM package cleanup, so the netcfg decision below uses the current
            // state.
            protocolRegisteredBefore = IsProtocolRegistered(DriverServiceName, throwOnProbeError: false);
            bool serviceKeyStillPresent = IsServiceKeyPresent(DriverServiceName);
            if (!serviceKeyStillPresent) {
                // Fresh-install path only. If the import itself brings the driver up, the sys is
                // staged and the last flag is true unconditionally.
                ImportDriverPackage(sourceInfPath);
                if (IsDriverRunning(DriverServiceName)) {
                    InstallerLogger.Warn(LogModule, $"检测: {CmdTokens.PnpUtil} 导入后驱动已 RUNNING。原因: {CmdTokens.NetcfgL} 会 0x0A。动作: 不 {CmdTokens.Netcfg}, 写入备用 sys。");
                    StageNewSysForNextBoot(sourceSysPath);
                    return (true, false, true);
                }
            } else {
                InstallerLogger.Info(LogModule, $"检测: 服务已在。原因: 覆盖安装只换 sys。动作: 旧 OEM 包已按防线清理, 跳过本次新包导入。下一步: 按协议是否在决定 {CmdTokens.Netcfg}。");
            }
            bool protocolRepairRequired = false;
            string netcfgDecisionDetail = "";
            if (serviceKeyStillPresent) {
                // Three outcomes: RepairRequired, Complete, or neither. Neither means the state
                // could not be determined, and it is only logged.
                var integrity = InspectProtocolRegistrationIntegrity(DriverServiceName, explainProtocolRegistered: true);
                protocolRepairRequired = integrity.RepairRequired;
                netcfgDecisionDetail = integrity.Detail;
                if (protocolRepairRequired)
                    InstallerLogger.Warn(LogModule, $"检测: 覆盖安装但协议确证缺失。原因: 服务键在 ≠ 协议完整注册 (协议类实例 / 网卡绑定缺失)。动作: 必须补做 {CmdTokens.NetcfgL} 重建协议 (不 {CmdTokens.NetcfgU})。明细: {netcfgDecisionDetail}");
                else if (!integrity.Complete)
                    InstallerLogger.Warn(LogModule, $"检测: 协议注册状态判不了。动作: 不 {CmdTokens.NetcfgL}、不降 Start、不强制重启, 只如实记录。明细: {netcfgDecisionDetail}");
                else
                    InstallerLogger.Info(LogModule, $"检测: 协议注册完整 (服务键 + ImagePath + 协议类实例 + Linkage\\Bind 真实网卡绑定 + {CmdTokens.NetcfgQ})。原因: 再 {CmdTokens.NetcfgL} 会卡 60s。动作: 跳过 {CmdTokens.Netcfg}，按 NDIS 字段摘掉非物理口。下一步: 换 sys。");
            }
            // Branch order: if no repair is required (including the undetermined case) only
            // non-physical NICs are stripped. Otherwise, a running driver defers the repair to
            // next boot. Otherwise netcfg runs when a repair is required or MustRunNetcfgInstall
            // says so. Anything left skips netcfg.
            if (serviceKeyStillPresent && !protocolRepairRequired) {
                NetCfgBindService.StripNonEthercatNics();
            } else if (serviceKeyStillPresent && IsDriverRunning(DriverServiceName)) {
                InstallerLogger.Warn(LogModule, $"检测: 协议注册不完整且驱动 RUNNING。原因: RUNNING 时 {CmdTokens.Netcfg} 会 0x0A; 动作: 不 {CmdTokens.Netcfg}, INF/sys 落 driver-pending 待装源, 重启后由开机补装。明细: {netcfgDecisionDetail}");
                ArmNextBootProtocolInstall(installRoot);
            } else if ((serviceKeyStillPresent && protocolRepairRequired) || MustRunNetcfgInstall(protocolRegisteredBefore, forceNetcfg)) {
                // The second argument is true when the service key or the protocol existed before
                // this install.
                bool rebound = TryInstallProtocolViaNetcfg(sourceInfPath, serviceKeyStillPresent || protocolRegisteredBefore);
                // Registration must exist after netcfg even when rebound is false; otherwise the
                // install throws before any staging.
                if (!IsProtocolRegistered(DriverServiceName, throwOnProbeError: false))
                    throw new InvalidOperationException("驱动组件注册未完成, 请以管理员权限重新运行安装程序。");
                NetCfgBindService.StripNonEthercatNics();
                if (!rebound) {
                    InstallerLogger.Warn(LogModule, $"检测: {CmdTokens.NetcfgL} 未完成重绑 (组件已在/0x80070430) — 不报成功。原因: 服务键存在时 {CmdTokens.Netcfg} 拒绝重绑, 当场重建不了协议。动作: 新 sys 落开机换入 + 落 driver-pending 待装源, 重启后由开机补装执行 {CmdTokens.NetcfgU} → {CmdTokens.NetcfgL} 重建协议。");
                    StageNewSysForNextBoot(sourceSysPath);
                    return (true, false, !protocolRegisteredBefore);
                }
                InstallerLogger.Info(LogModule, $"动作: 驱动协议已走 {CmdTokens.NetcfgL} 真安装/更新。下一步: 覆盖 sys。");
                if (serviceKeyStillPresent) {
                    var integrityAfterNetcfg = InspectProtocolRegistrationIntegrity(DriverServiceName, explainProtocolRegistered: false);
                    if (integrityAfterNetcfg.Complete) {
                        InstallerLogger.Info(LogModule, $"补做 {CmdTokens.Netcfg} 后协议注册已完整: {integrityAfterNetcfg.Detail}");
                    } else {
                        InstallerLogger.Warn(LogModule, $"补做 {CmdTokens.Netcfg} 后协议注册仍不完整 (网卡绑定/协议类实例可能待 PnP 重评估/重启后物化; 由安装质检按需重启上报): {integrityAfterNetcfg.Detail}");
                    }
                }
            } else {
                InstallerLogger.Info(LogModule, $"检测: 协议已注册。原因: 再 {CmdTokens.NetcfgL} 会卡 60s。动作: 跳过 {CmdTokens.NetcfgL}。下一步: 换 sys 并启动。");
            }
            // The service is pointed at the System32 path before the file there is replaced.
            EnsureServiceRegistered(DriverServiceName, GetSystem32DriverPath(DriverSysFileName));
            // 用 Win32 路径换 sys, 撞锁时落 .new 兜底
            string driverSysPath = GetSystem32DriverPath(DriverSysFileName);
            // Identical bytes skip both the running check and the copy, so the flow goes straight
            // to binding confirmation.
            if (File.Exists(driverSysPath) && FilesHaveSameContent(sourceSysPath, driverSysPath)) {
                InstallerLogger.Info(LogModule, $"System32 驱动已是本版字节 ({CmdTokens.NcPnp} 已就位), 跳过停驱动与覆盖: {driverSysPath}");
            } else {
                if (IsDriverRunning(DriverServiceName)) {
                    InstallerLogger.Warn(LogModule, $"检测: {CmdTokens.NetcfgL} 后驱动已在跑。原因: {CmdTokens.ScStop} 会蓝屏。动作: 不停, 走备用 sys。");
                    StageNewSysForNextBoot(sourceSysPath);
                    return (true, false, !protocolRegisteredBefore);
                }
                // copyRetry starts at 1. An IOException on attempts 1 and 2 waits 2 seconds and
                // retries; a third IOException reaches the second catch and stages the sys for
                // next boot. That means at most 3 copies and about 4 seconds of waiting. Other
                // exceptions propagate to InstallOrUpdateCore, which restores bindings.
                int copyRetry = 1;
                const int MaxCopyRetry = 3;
                while (true) {
                    try {
                        File.Copy(sourceSysPath, driverSysPath, overwrite: true);
                        InstallerLogger.Info(LogModule, $"驱动文件已更新: {driverSysPath}");
                        // Repository copies are overwritten only after the System32 copy succeeds.
                        TryOverwriteDriverStoreSys(sourceSysPath);
                        break;
                    } catch (IOException ex) when (copyRetry < MaxCopyRetry) {
                        // 内核映像卸载滞后时文件仍被锁, 间隔 2 秒重试；仍撞锁则落 .new 挂开机换入。
                        InstallerLogger.Warn(LogModule, $"驱动文件覆盖第 {copyRetry}/{MaxCopyRetry} 次撞锁 (内核映像卸载滞后), 2s 后重试: {ex.Message}");
                        Thread.Sleep(TimeSpan.FromSeconds(2));
                        copyRetry++;
                    } catch (IOException ex) {
                        InstallerLogger.Warn(LogModule, $"检测: 原名 sys 重试 {MaxCopyRetry} 次仍撞锁 ({ex.Message})。原因: 驱动映像仍锁文件。动作: 新 sys 落 <原名>.new 挂开机换入 + Start=demand。下一步: 重启换入后由开机补装。");
                        StageNewSysForNextBoot(sourceSysPath);
                        return (true, false, !protocolRegisteredBefore);
                    }
                }
            }
            // The binding is confirmed before the service start. Start, readiness and IOCTL probe
            // failures below only warn and do not change the returned values.
            bool bindingVerified = ConfirmRealBinding();
            InstallerLogger.Info(LogModule, $"动作: 协议绑定判定 BoundProtocol={bindingVerified}。下一步: 质检双态 (BoundProtocol + NicSelected)。");
            // The start is attempted only when SCM knows the service; a failed start is logged,
            // not thrown.
            if (IsServiceExists(DriverServiceName)) {
                NormalizeServiceImagePath();
                TryStartService(DriverServiceName);
                if (IsDriverRunning(DriverServiceName)) {
                    InstallerLogger.Info(LogModule, "全新安装后驱动服务已确认 RUNNING (设备可打开由 WaitForDriverReady 校验)");
                } else {
                    InstallerLogger.Warn(LogModule, "全新安装后驱动服务启动验证失败 — 安装器已重试, 仍不起则属驱动加载失败, 走官方卸载重装排查 (不许手动 sc)");
                }
            }
            if (!WaitForDriverReady()) {
                InstallerLogger.Warn(LogModule, $"驱动设备 {CmdTokens.DevicePath[1..]} 无法打开 — 服务可能 Running 但驱动未真正加载, 需重启后生效");
            }
            if (!ProbeDriverIoctlStatus()) {
                InstallerLogger.Warn(LogModule, $"驱动侧探针未通过 (GET_STATUS 非 SUCCESS / ACCESS_DENIED = {CmdTokens.BootGuardWord} 禁用态) — 需重启后复核");
            }
            // Reaching this point means no reboot is pending. bindVerified carries the result of
            // ConfirmRealBinding, and the last flag is true when the protocol was not registered
            // before.
            return (false, bindingVerified, !protocolRegisteredBefore);
        }
        /// <summary>
        /// 官方卸载：持绑定操作互斥，先确认内核已卸下，再 netcfg 卸协议、清驱动仓库、删 sys
        /// (删不掉则排队重启删除)、删服务，最后核对残留。返回 true 表示还需重启收尾。
        /// </summary>
        public static bool Uninstall() {
            InstallerLogger.Info(LogModule, "开始官方驱动卸载事务。");
            // If the mutex cannot be acquired, the method returns true, so the caller treats the
            // uninstall as needing a reboot. The finally block releases the mutex before the using
            // declaration disposes it.
            using var bindOpMutex = TryAcquireBindOpMutex(10000);
            if (bindOpMutex == null) return true;
            try {
                // Capture runs before anything is removed.
                RtProfilePreserver.Capture(null);
                // StopDriverBounded is called only while the kernel still looks loaded. The state
                // is checked again afterwards before anything is deleted.
                if (!IsKernelUnloadedForUninstall()
                    && !StopDriverBounded(out string stopDetail)) {
                    InstallerLogger.Warn(LogModule, $"内核未能卸下 ({stopDetail}), 保留服务/协议/驱动包等待重启收尾。");
                    return true;
                }

                if (!IsKernelUnloadedForUninstall()) {
                    InstallerLogger.Warn(LogModule, "卸载准入后内核尚未退出，保留服务、协议与驱动包等待收尾。");
                    return true;
                }

                // An active netcfg process leaves everything in place rather than starting a
                // second one.
                if (IsNetcfgProcessRunning()) {
                    InstallerLogger.Warn(LogModule, $"网络配置事务仍在运行，保留卸载状态，不启动第二个 {CmdTokens.Netcfg}。");
                    return true;
                }

                // throwOnProbeError is true here, so a failed probe throws out of Uninstall
                // instead of being read as "unregistered"; the finally block still releases the
                // mutex.
                if (IsProtocolRegistered(DriverServiceName, throwOnProbeError: true)) {
                    RunNetcfgUninstall(DriverServiceName);
                }
                if (IsProtocolRegistered(DriverServiceName, throwOnProbeError: true)) {
                    InstallerLogger.Warn(LogModule, "网络组件仍有注册，保留服务与 SYS 等待收尾。");
                    return true;
                }

                // The kernel state is rechecked after the store cleanup, before any file is
                // deleted.
                CleanupDriverStore(null);
                if (!IsKernelUnloadedForUninstall()) return true;

                bool needsRebootCleanup = false;
                // The queue is cleared before new deletions are queued, so only the entries added
                // below remain.
                if (!RebootQueueService.ClearOurEntries())
                    throw new InvalidOperationException("清理重启队列失败, 卸载收尾不完整 (残余条目可能在重启后误删文件)。请重启后重跑卸载程序。");
                // Both the primary and alternate sys are handled. A file that cannot be deleted is
                // queued for deletion at reboot; a failed queueing throws.
                foreach (string sysPath in new[] {
                    GetSystem32DriverPath(DriverSysFileName),
                    GetSystem32DriverPath(DriverAltSysFileName),
                }) {
                    if (File.Exists(sysPath) && !TryDeleteFile(sysPath)) {
                        if (!QueueRebootFileDeletion(sysPath)) {
                            throw new InvalidOperationException($"排队重启删除失败, 卸载收尾不完整: {sysPath}");
                        }
                        needsRebootCleanup = true;
                    }
                }

                if (CleanResidualDriverFiles()) needsRebootCleanup = true;

                // 只有服务当前确实在场时才删除服务
                if (ReadServiceStatusForUninstall().HasValue) DeleteService(DriverServiceName);

                bool hasResidual = HasUninstallResiduals(out string residualDetail);
                InstallerLogger.Info(LogModule, $"卸载核对: {residualDetail}");
                // Example: files deleted immediately but a residual found still returns true.
                return needsRebootCleanup | hasResidual;
            } finally {
                bindOpMutex.ReleaseMutex();
            }
        }
        /// <summary>只返回 SCM 实际状态；服务不存在时返回 null。</summary>
        private static ServiceControllerStatus? ReadServiceStatusForUninstall() {
            try {
                using var service = new ServiceController(DriverServiceName);
                return service.Status;
            } catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception { NativeErrorCode: 1060 }) {
                return null;
            } catch (Win32Exception ex) when (ex.NativeErrorCode == 1060) {
                return null;
            }
        }
        /// <summary>
        /// 内核已卸下：SCM 服务不存在或已 Stopped，且驱动设备节点已不在。
        /// </summary>
        private static bool IsKernelUnloadedForUninstall()
            => (ReadServiceStatusForUninstall() is not { } serviceStatus
                || serviceStatus == ServiceControllerStatus.Stopped)
               && CoreNative.ProbeKernelDevice() == CoreNative.DeviceProbeResult.DeviceMissing;
        /// <summary>
        /// 实际停内核（IOCTL_PREPARE_UNLOAD 准入 + 有界 SCM 停止）再核设备名。返回 false 不是错误 —
        /// 调用方据此保留服务键与所有驱动文件等待重启收尾。
        /// </summary>
        public static bool StopDriverBounded(out string detail) {
            // An already unloaded kernel returns true without sending the unload IOCTL. detail is
            // assigned on every path, and exceptions become false with at most 500 characters of
            // stack trace.
            if (IsKernelUnloadedForUninstall()) {
                detail = "驱动未在运行 (服务已停或缺失, 且设备节点不在)";
                return true;
            }
            try {
                bool unloaded = TryPrepareKernelUnload();
                detail = unloaded
                    ? "内核已确认卸下 (IOCTL_PREPARE_UNLOAD 准入 + SCM 停止 + 设备节点已不在)"
                    : "内核本趟未能卸下 (准入被拒 / 超时 / 已知卸载等待缺陷批次)";
                return unloaded;
            } catch (Exception ex) {
                detail = $"有界停止驱动失败: {ex.GetType().Name} — {ex.Message}; 调用栈: {ex.StackTrace?[..Math.Min(500, ex.StackTrace.Length)]}";
                InstallerLogger.Warn(LogModule, detail);
                return false;
            }
        }
    }
}
