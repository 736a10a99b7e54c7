/*
 * Copies a fixed set of machine-role real-time settings into one preserved registry key before
 * uninstall, and writes them back after reinstall. Capture reads values from the driver parameters
 * key, the software product key and the kernel key. It also scans the device Enum tree for
 * interrupt affinity policies, stored as one JSON string. RestoreIfNeeded reads that preserved key
 * and fills only live values that are absent. It then derives RtReservedCores and its time stamp
 * from the kernel mask where needed, and reports what is still missing and whether a reboot is
 * required. The preserved key is the only state the two share, so Capture has to run while the
 * live values still exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace DXApplication1.Services
{
    /// <summary>
    /// 机器角色 RT 设定保留 — 卸载/重装主程序时的机器角色迁移步骤。
    /// 
    /// 机器角色 RT 配置（用户预配置，不属于任何产品，卸载时保留）:
    ///   <c>AllowedInterfaceGuids</c> / <c>RtReservedCores</c> / <c>RtReservedApplyTimeStamp</c>
    ///   / <c>AllowUnreservedRt</c> / <c>RtIsolationMode</c> + <c>ReservedCpuSets</c>
    ///   + 网卡设备 IRQ 亲和（<c>Device Parameters\Interrupt Management\Affinity Policy</c>）。
    /// 其余值为产品自身运行态，不保留。
    /// 
    /// Ledger 阶段名统一「保留RT配置」。
    /// </summary>
    public static class RtProfilePreserver
    {
        /// <summary>机器角色 RT 保留区。</summary>
        internal static readonly string PreservedProfileKeyPath =
            CmdTokens.RealtimeProfileKey;

        /// <summary>
        /// ReservedCpuSets is the only value read from and written to this key, and it is handled
        /// as binary.
        /// </summary>
        private const string KernelKeyPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel";
        /// <summary>
        /// Only AllowedInterfaceGuids uses this location; on restore it is created if absent,
        /// unlike the driver key.
        /// </summary>
        private static readonly string SoftwareProductKeyPath = CmdTokens.SoftwareProductKey;
        /// <summary>
        /// Restore opens this key but never creates it, so every driver-side write is skipped when
        /// the key does not exist yet.
        /// </summary>
        private static readonly string DriverParametersKeyPath = CmdTokens.EthParametersKey;

        internal const string LogModule = "RtProfile";

        /// <summary>
        /// The live value names double as the value names inside the preserved key, so capture and
        /// restore pair up by name.
        /// </summary>
        private const string AllowedInterfaceGuidsValue = "AllowedInterfaceGuids";
        private const string RtReservedCoresValue = "RtReservedCores";
        private const string RtReservedApplyTimeStampValue = "RtReservedApplyTimeStamp";
        private const string AllowUnreservedRtValue = "AllowUnreservedRt";
        private const string RtIsolationModeValue = "RtIsolationMode";
        private const string ReservedCpuSetsValue = "ReservedCpuSets";
        /// <summary>
        /// Exists only inside the preserved key; it holds the JSON list of per-device affinity
        /// entries, not a live value.
        /// </summary>
        private const string IrqAffinityValue = "IrqAffinity";
        /// <summary>
        /// These two names are read from, and written to, each device instance's Affinity Policy
        /// subkey.
        /// </summary>
        private const string IrqDevicePolicyValue = "DevicePolicy";
        private const string IrqAssignmentSetOverrideValue = "AssignmentSetOverride";

        // ---------- 机器角色判定 ----------

        /// <summary>
        /// 值名是否属于驱动域的机器角色 RT 配置（大小写不敏感）。
        /// </summary>
        internal static bool IsMachineRoleValue(string valueName)
        {
            // Only the five driver-side names match; ReservedCpuSets and IrqAffinity are preserved
            // by Capture but return false here. valueName must be non-null, since Equals is called
            // on it.
            return valueName.Equals(AllowedInterfaceGuidsValue, StringComparison.OrdinalIgnoreCase)
                || valueName.Equals(RtReservedCoresValue, StringComparison.OrdinalIgnoreCase)
                || valueName.Equals(RtReservedApplyTimeStampValue, StringComparison.OrdinalIgnoreCase)
                || valueName.Equals(AllowUnreservedRtValue, StringComparison.OrdinalIgnoreCase)
                || valueName.Equals(RtIsolationModeValue, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 产品状态不保留 — 写入日志留痕。<paramref name="names"/> 中非机器角色的值名
        /// 仅记录 (可观测)，恒不进 stash。
        /// </summary>
        internal static void LogProductStateCleanup(params string[] names)
        {
            // Only writes log lines; nothing is deleted or copied here.
            foreach (var n in names)
            {
                // Null or empty entries are skipped without a log line.
                if (string.IsNullOrEmpty(n)) continue;
                // Machine-role names are silently passed over, so only product-owned names leave a
                // cleanup trace.
                if (!IsMachineRoleValue(n))
                    InstallerLogger.Info(LogModule,
                        $"清理产品状态 {n} (产品自身运行态, 不保留)");
            }
        }

        // ---------- 卸载捕获 ----------

        /// <summary>
        /// 扫 AllowedInterfaceGuids / RtReserved* / AllowUnreservedRt / RtIsolationMode(驱动域)
        /// / ReservedCpuSets(kernel) / IrqAffinity(网卡设备 Affinity Policy) 存在部分
        /// → 完整复制到 <see cref="PreservedProfileKeyPath"/>。
        /// 写 ledger 阶段「保留RT配置」。永不抛异常（失败仅写 ledger）。
        /// </summary>
        public static void Capture(IWriteLedger? ledger = null)
        {
            // kept holds display labels for the ledger summary; failed holds names whose copy
            // threw, so one bad item does not stop the others.
            var kept = new List<string>();
            var failed = new List<string>();
            try
            {
                // If the preserved key cannot be opened, the throw lands in the outer catch:
                // nothing is captured and the ledger gets the exception.
                using var stash = CreateStash();
                CaptureAllowedInterfaceGuids(stash, kept, failed);
                // parm may be null when the driver key is absent; CaptureValue then logs and skips
                // each of the four values.
                using (var parm = Registry.LocalMachine.OpenSubKey(DriverParametersKeyPath, false))
                {
                    // The kind fixes the registry type used in the preserved key, e.g. the time
                    // stamp is stored as a QWORD.
                    CaptureValue(stash, parm, RtReservedCoresValue, RegistryValueKind.DWord, kept, failed);
                    CaptureValue(stash, parm, RtReservedApplyTimeStampValue, RegistryValueKind.QWord, kept, failed);
                    CaptureValue(stash, parm, AllowUnreservedRtValue, RegistryValueKind.DWord, kept, failed);
                    CaptureValue(stash, parm, RtIsolationModeValue, RegistryValueKind.DWord, kept, failed);
                }
                using (var kernel = Registry.LocalMachine.OpenSubKey(KernelKeyPath, false))
                {
                    CaptureValue(stash, kernel, ReservedCpuSetsValue, RegistryValueKind.Binary, kept, failed);
                }
                // IRQ 亲和跟网卡设备实例走, 故树扫捕获
                CaptureIrqAffinity(stash, kept, failed);

                // Success depends only on failed being empty; with zero kept items the ledger
                // still gets a success, with a "nothing to preserve" message. With three kept
                // items it reads "保留 3 项 → …" followed by the labels joined with "/".
                if (failed.Count == 0)
                {
                    ledger?.Succeeded("保留RT配置", kept.Count == 0
                        ? "活位置无可保留项 (机器角色 RT 配置未设置)"
                        : $"保留 {kept.Count} 项 → HKLM\\{PreservedProfileKeyPath} ({string.Join("/", kept)})");
                }
                else
                {
                    // The failure message names the values that could not be written, joined with
                    // "/".
                    ledger?.Failed("保留RT配置",
                        $"未能写入保留仓: {string.Join("/", failed)} — 机器角色 RT 配置将随卸载丢失", false, true);
                }
            }
            catch (Exception ex)
            {
                // Reached only by exceptions that escape the per-item helpers, such as failing to
                // open the preserved key.
                InstallerLogger.Error(LogModule, $"捕获机器角色 RT 配置失败: {ex.GetType().Name} — {ex.Message}", ex);
                ledger?.Failed("保留RT配置", ex, false, true);
            }
        }

        private static RegistryKey CreateStash()
        {
            // Opens an existing key without clearing it, so a value missing from live now keeps
            // whatever an earlier capture stored.
            var stash = Registry.LocalMachine.CreateSubKey(PreservedProfileKeyPath, true);
            if (stash == null)
                throw new InvalidOperationException($"无法打开保留仓 HKLM\\{PreservedProfileKeyPath}");
            return stash;
        }

        /// <summary>
        /// AllowedInterfaceGuids 的活位置 = 驱动域或软件域两位置之一（HKLM，物理网卡白名单）。
        /// 只读两位置（不写活位置）—— 两处皆无则跳过（保留仓不动）。
        /// </summary>
        private static void CaptureAllowedInterfaceGuids(RegistryKey stash, List<string> kept, List<string> failed)
        {
            try
            {
                string[]? value = null;
                var locationLabel = "";
                // The driver location is checked first; the software location is read only when
                // the driver value is absent or not a string array.
                using (var parm = Registry.LocalMachine.OpenSubKey(DriverParametersKeyPath, false))
                {
                    // A value of any other registry type is treated as absent here.
                    if (parm?.GetValue(AllowedInterfaceGuidsValue) is string[] a) { value = a; locationLabel = "驱动域"; }
                }
                if (value == null)
                {
                    using var software = Registry.LocalMachine.OpenSubKey(SoftwareProductKeyPath, false);
                    if (software?.GetValue(AllowedInterfaceGuidsValue) is string[] a2) { value = a2; locationLabel = "软件域"; }
                }
                // With neither location set, the stash is left untouched and nothing is added to
                // kept or failed.
                if (value == null)
                {
                    InstallerLogger.Info(LogModule, "活位置无 AllowedInterfaceGuids, 保留仓不动 (未配置网卡白名单 = 全部物理网卡放行)");
                    return;
                }
                // 从任意活位置读出, 统一写回保留仓顶层
                stash.SetValue(AllowedInterfaceGuidsValue, value, RegistryValueKind.MultiString);
                // The label records where the value was found, e.g. "AllowedInterfaceGuids(驱动域)".
                kept.Add($"AllowedInterfaceGuids({locationLabel})");
                InstallerLogger.Info(LogModule, $"保留 AllowedInterfaceGuids={PreviewValue(value)} → HKLM\\{PreservedProfileKeyPath}");
            }
            catch (Exception ex)
            {
                // Failures are reported under the plain value name, without the location label.
                failed.Add(AllowedInterfaceGuidsValue);
                InstallerLogger.Error(LogModule, $"保留 AllowedInterfaceGuids 失败: {ex.GetType().Name} — {ex.Message}", ex);
            }
        }

        private static void CaptureValue(RegistryKey stash, RegistryKey? live, string name, RegistryValueKind kind, List<string> kept, List<string> failed)
        {
            try
            {
                // A missing live key and a missing value are handled alike: the preserved key is
                // left as it was and nothing counts as failed.
                if (live == null) { InstallerLogger.Info(LogModule, $"活位置无 {name}, 保留仓不动"); return; }
                // DoNotExpandEnvironmentNames keeps expandable strings in their raw form, so they
                // are copied unexpanded.
                object? value = live.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (value == null) { InstallerLogger.Info(LogModule, $"活位置无 {name}, 保留仓不动"); return; }
                // The explicit kind is used for the write, so the preserved copy carries the type
                // named by the caller.
                stash.SetValue(name, value, kind);
                kept.Add(name);
                InstallerLogger.Info(LogModule, $"保留 {name}={PreviewValue(value)} → HKLM\\{PreservedProfileKeyPath}");
            }
            catch (Exception ex)
            {
                failed.Add(name);
                InstallerLogger.Error(LogModule, $"保留 {name} 失败: {ex.GetType().Name} — {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 捕获 IRQ 亲和 = 树扫网卡设备的 Interrupt Management\Affinity Policy
        /// （DevicePolicy + AssignmentSetOverride），以 JSON 存入保留仓。
        /// </summary>
        private static void CaptureIrqAffinity(RegistryKey stash, List<string> kept, List<string> failed)
        {
            try
            {
                // The scan catches its own errors and returns whatever it gathered, so failures
                // counted here mostly come from writing the stash.
                var entries = ScanIrqAffinityPolicies();
                if (entries.Count == 0)
                {
                    InstallerLogger.Info(LogModule, "活位置无网卡 IRQ 亲和配置, 保留仓不动");
                    return;
                }
                // Each entry becomes one JSON object with Path, DevicePolicy and base64
                // AssignmentSetOverride; a device with DevicePolicy 4 and a two-byte override
                // becomes one object holding 4 and the base64 text of those two bytes.
                stash.SetValue(IrqAffinityValue, JsonSerializer.Serialize(entries), RegistryValueKind.String);
                // The label carries the device count, e.g. "IrqAffinity(3设备)".
                kept.Add($"IrqAffinity({entries.Count}设备)");
                InstallerLogger.Info(LogModule, $"保留 IrqAffinity={entries.Count} 个设备 → HKLM\\{PreservedProfileKeyPath}");
            }
            catch (Exception ex)
            {
                failed.Add(IrqAffinityValue);
                InstallerLogger.Error(LogModule, $"保留 IrqAffinity 失败: {ex.GetType().Name} — {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 扫 SYSTEM\CurrentControlSet\Enum 下设备的 Affinity Policy 子键
        /// （&lt;bus&gt;\&lt;device&gt;\&lt;instance&gt;\Device Parameters\Interrupt Management\Affinity Policy）。
        /// 命中即记录。
        /// </summary>
        private static List<IrqAffinityEntry> ScanIrqAffinityPolicies()
        {
            var result = new List<IrqAffinityEntry>();
            try
            {
                // The walk is bus, then device, then instance under Enum, opened read-only. Every
                // instance is probed; no device class is checked.
                using var enumRoot = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum");
                if (enumRoot == null) return result;
                foreach (var busName in enumRoot.GetSubKeyNames())
                {
                    using var busKey = enumRoot.OpenSubKey(busName);
                    if (busKey == null) continue;
                    foreach (var devName in busKey.GetSubKeyNames())
                    {
                        using var devKey = busKey.OpenSubKey(devName);
                        if (devKey == null) continue;
                        foreach (var instanceName in devKey.GetSubKeyNames())
                        {
                            try
                            {
                                // capturePath is relative to Enum; the full HKLM-relative path is
                                // formed when the entry is built.
                                var capturePath = $@"{busName}\{devName}\{instanceName}\Device Parameters\Interrupt Management\Affinity Policy";
                                // The policy key is opened relative to the device key, so a
                                // missing subkey just yields null.
                                using var policyKey = devKey.OpenSubKey($@"{instanceName}\Device Parameters\Interrupt Management\Affinity Policy");
                                if (policyKey == null) continue;
                                // DevicePolicy is kept only when it reads back as an int (DWORD);
                                // any other type counts as absent.
                                var dp = policyKey.GetValue(IrqDevicePolicyValue) is int vi ? (int?)vi : null;
                                var aso = policyKey.GetValue(IrqAssignmentSetOverrideValue) as byte[];
                                // An instance with neither value produces no entry.
                                if (dp == null && aso == null) continue;
                                result.Add(new IrqAffinityEntry
                                {
                                    Path = $@"SYSTEM\CurrentControlSet\Enum\{capturePath}",
                                    DevicePolicy = dp,
                                    AssignmentSetOverride = aso == null ? null : Convert.ToBase64String(aso)
                                });
                            }
                            catch (Exception probeEx)
                            {
                                // An error on one instance is logged and only that instance is
                                // skipped.
                                InstallerLogger.Warn(LogModule, $"读 IRQ 亲和失败 (跳过该设备): {probeEx.GetType().Name} — {probeEx.Message}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An error at bus or device level ends the scan, but entries already found are
                // still returned.
                InstallerLogger.Warn(LogModule, $"扫描 IRQ 亲和配置失败: {ex.GetType().Name} — {ex.Message}");
            }
            return result;
        }

        // ---------- 装完回填 ----------

        /// <summary>
        /// 安装侧唯一入口：
        /// (1) 定位保留仓 → 有则把保留值回填到活位置（活位置已有的值不覆盖）,
        /// (2) 无论有无保留仓, 核对 RT live 三件套是否齐位并补齐,
        /// (3) 核对哪些 RT 键装完仍缺失。
        /// 永不抛异常（回填失败仅记日志, 装机继续）。
        /// </summary>
        public static RtProfileRestoreResult RestoreIfNeeded()
        {
            // Both are filled through every restore step below: restored by list, needsReboot by
            // ref.
            var restored = new List<string>();
            var needsReboot = false;

            try
            {
                // Opened read-only; restore never edits or deletes the preserved key, so it
                // remains for later installs.
                using (var stash = Registry.LocalMachine.OpenSubKey(PreservedProfileKeyPath, false))
                {
                    if (stash == null)
                    {
                        InstallerLogger.Info(LogModule, "保留仓不存在 (本机从未捕获过 RT 配置), 只做装完自洽核对");
                    }
                    else
                    {
                        // The four steps write independently, and each fills only values that are
                        // absent live.
                        RestoreAllowedInterfaceGuids(stash, restored, ref needsReboot);
                        RestoreDriverValues(stash, restored, ref needsReboot);
                        RestoreReservedCpuSets(stash, restored, ref needsReboot);
                        RestoreIrqAffinity(stash, restored, ref needsReboot);
                    }
                    // 装完完整性核对 — 无论有无保留仓。ReservedCpuSets 为权威掩码值,
                    // 缺 RtReserved* 时按掩码补齐。
                    CompleteRtLiveTrio(restored, ref needsReboot);
                }
            }
            catch (Exception ex)
            {
                // An exception here skips the remaining steps in the block, but the missing-value
                // check below still runs.
                InstallerLogger.Error(LogModule, $"RT 配置回填失败: {ex.GetType().Name} — {ex.Message}", ex);
            }

            // 装完缺失核对 — 哪些 RT 键装完仍不在
            var missingAll = new List<string>();
            var missingReq = new List<string>();
            var missingOpt = new List<string>();
            try
            {
                // AllowedInterfaceGuids counts as present if either location has it, and its
                // absence is only optional. RtReservedApplyTimeStamp is not checked.
                bool allowedInterfaceGuidsMissing = ReadLiveDriverOrSoftware(AllowedInterfaceGuidsValue) == null;
                bool rtReservedCoresMissing = ReadLiveDriver(RtReservedCoresValue) == null;
                bool reservedCpuSetsMissing = ReadLiveKernel(ReservedCpuSetsValue) == null;
                if (allowedInterfaceGuidsMissing) { missingAll.Add(AllowedInterfaceGuidsValue); missingOpt.Add(AllowedInterfaceGuidsValue); }
                if (rtReservedCoresMissing) { missingAll.Add(RtReservedCoresValue); missingReq.Add(RtReservedCoresValue); }
                if (reservedCpuSetsMissing) { missingAll.Add(ReservedCpuSetsValue); missingReq.Add(ReservedCpuSetsValue); }
            }
            catch (Exception ex)
            {
                InstallerLogger.Error(LogModule, $"RT 配置缺失核对失败: {ex.GetType().Name} — {ex.Message}", ex);
            }
            // Read after restore, so an AllowUnreservedRt just written back is reflected.
            var unreservedRtAllowed = IsUnreservedRtAllowed();

            InstallerLogger.Info(LogModule, $"装完核对: 恢复/补齐 {restored.Count} 项, 缺失 {(missingAll.Count == 0 ? "无" : string.Join("/", missingAll))}{(unreservedRtAllowed ? " (AllowUnreservedRt 已配置, 允许无保留 RT)" : "")}");

            return new RtProfileRestoreResult
            {
                NeedsReboot = needsReboot,
                RestoredItems = restored.ToArray(),
                MissingAll = missingAll.ToArray(),
                MissingRequired = missingReq.ToArray(),
                MissingOptional = missingOpt.ToArray(),
                UnreservedRtAllowed = unreservedRtAllowed
            };
        }

        private static void RestoreAllowedInterfaceGuids(RegistryKey stash, List<string> restored, ref bool needsReboot)
        {
            var stashed = stash.GetValue(AllowedInterfaceGuidsValue) as string[];
            // A missing or empty preserved list means nothing is written.
            if (stashed == null || stashed.Length == 0) return;

            // 写回两位置: 软件域 + 驱动域。
            // 活位置无则写(幂等); 活位置已有则跳过避免覆盖。
            try
            {
                bool wroteAny = false;
                // The software key is created if absent, so this copy can be restored before the
                // driver key exists.
                using (var software = Registry.LocalMachine.CreateSubKey(SoftwareProductKeyPath, true))
                {
                    // Any existing live value blocks the write, whatever its content.
                    if (software != null && software.GetValue(AllowedInterfaceGuidsValue) == null)
                    {
                        software.SetValue(AllowedInterfaceGuidsValue, stashed, RegistryValueKind.MultiString);
                        wroteAny = true;
                        InstallerLogger.Info(LogModule, $"恢复 AllowedInterfaceGuids={PreviewValue(stashed)} → HKLM\\{SoftwareProductKeyPath}");
                    }
                }
                using (var parm = Registry.LocalMachine.OpenSubKey(DriverParametersKeyPath, true))
                {
                    // A missing driver key only produces a warning; the software copy may already
                    // have been written above.
                    if (parm == null) { InstallerLogger.Warn(LogModule, $"驱动域 {DriverParametersKeyPath} 不存在 (驱动未建), 白名单驱动副本未写回"); }
                    else if (parm.GetValue(AllowedInterfaceGuidsValue) == null)
                    {
                        parm.SetValue(AllowedInterfaceGuidsValue, stashed, RegistryValueKind.MultiString);
                        wroteAny = true;
                        InstallerLogger.Info(LogModule, $"恢复 AllowedInterfaceGuids={PreviewValue(stashed)} → HKLM\\{DriverParametersKeyPath}");
                    }
                }
                // One label and one reboot flag, whether one location or both were written.
                if (wroteAny) { restored.Add("AllowedInterfaceGuids 已写回"); needsReboot = true; }
            }
            catch (Exception ex)
            {
                InstallerLogger.Error(LogModule, $"恢复 AllowedInterfaceGuids 失败: {ex.GetType().Name} — {ex.Message}", ex);
            }
        }

        private static void RestoreDriverValues(RegistryKey stash, List<string> restored, ref bool needsReboot)
        {
            // Opened outside the try, so an exception on open propagates to RestoreIfNeeded's
            // catch.
            using var parm = Registry.LocalMachine.OpenSubKey(DriverParametersKeyPath, true);
            if (parm == null) { InstallerLogger.Warn(LogModule, $"驱动域 {DriverParametersKeyPath} 不存在 (驱动未建), 驱动域 RT 项未写回"); return; }
            try
            {
                // Written only when live lacks the value and the stash holds it as an int.
                if (parm.GetValue(RtReservedCoresValue) == null && stash.GetValue(RtReservedCoresValue) is int rtReservedCores)
                {
                    parm.SetValue(RtReservedCoresValue, rtReservedCores, RegistryValueKind.DWord);
                    // A fresh time stamp is written instead of the preserved one; the captured
                    // RtReservedApplyTimeStamp is not restored by any step.
                    WriteApplyTimeStamp(parm);
                    restored.Add($"RtReservedCores={rtReservedCores} 已写回");
                    needsReboot = true;
                    InstallerLogger.Info(LogModule, $"恢复 RtReservedCores={rtReservedCores} → HKLM\\{DriverParametersKeyPath}; RtReservedApplyTimeStamp=当前 UTC FILETIME, 需重启生效");
                }
                // Same fill-if-absent rule; unlike RtReservedCores, no time stamp is written.
                if (parm.GetValue(AllowUnreservedRtValue) == null && stash.GetValue(AllowUnreservedRtValue) is int allowUnreservedRt)
                {
                    parm.SetValue(AllowUnreservedRtValue, allowUnreservedRt, RegistryValueKind.DWord);
                    restored.Add($"AllowUnreservedRt={allowUnreservedRt} 已写回");
                    needsReboot = true;
                    InstallerLogger.Info(LogModule, $"恢复 AllowUnreservedRt={allowUnreservedRt} → HKLM\\{DriverParametersKeyPath}");
                }
                if (parm.GetValue(RtIsolationModeValue) == null && stash.GetValue(RtIsolationModeValue) is int rtIsolationMode)
                {
                    parm.SetValue(RtIsolationModeValue, rtIsolationMode, RegistryValueKind.DWord);
                    restored.Add($"RtIsolationMode={rtIsolationMode} 已写回");
                    needsReboot = true;
                    InstallerLogger.Info(LogModule, $"恢复 RtIsolationMode={rtIsolationMode} → HKLM\\{DriverParametersKeyPath}");
                }
            }
            catch (Exception ex)
            {
                InstallerLogger.Error(LogModule, $"恢复驱动域 RT 项失败: {ex.GetType().Name} — {ex.Message}", ex);
            }
        }

        private static void RestoreReservedCpuSets(RegistryKey stash, List<string> restored, ref bool needsReboot)
        {
            // Needs a non-empty byte array in the stash; anything else skips the step.
            if (stash.GetValue(ReservedCpuSetsValue) is not byte[] stashed || stashed.Length == 0) return;
            try
            {
                using var kernel = Registry.LocalMachine.OpenSubKey(KernelKeyPath, true);
                if (kernel == null) { InstallerLogger.Error(LogModule, $"无法打开 HKLM\\{KernelKeyPath}, 掩码未写回"); return; }
                // An existing live mask is kept and no restore label is added.
                if (kernel.GetValue(ReservedCpuSetsValue) != null) return; // live 已有, 不覆盖
                kernel.SetValue(ReservedCpuSetsValue, stashed, RegistryValueKind.Binary);
                restored.Add("ReservedCpuSets 已写回");
                needsReboot = true;
                InstallerLogger.Info(LogModule, $"恢复 ReservedCpuSets={PreviewValue(stashed)} → HKLM\\{KernelKeyPath}, 需重启生效");
            }
            catch (Exception ex)
            {
                InstallerLogger.Error(LogModule, $"恢复 ReservedCpuSets 失败: {ex.GetType().Name} — {ex.Message}", ex);
            }
        }

        private static void RestoreIrqAffinity(RegistryKey stash, List<string> restored, ref bool needsReboot)
        {
            // Only a non-empty string blob is parsed.
            if (stash.GetValue(IrqAffinityValue) is not string blob || blob.Length == 0) return;
            List<IrqAffinityEntry>? entries;
            // Malformed JSON is logged and ends the step with nothing written.
            try { entries = JsonSerializer.Deserialize<List<IrqAffinityEntry>>(blob); }
            catch (Exception ex) { InstallerLogger.Error(LogModule, $"保留仓 IrqAffinity 反序列化失败: {ex.GetType().Name} — {ex.Message}", ex); return; }
            if (entries == null || entries.Count == 0) return;

            var written = 0;
            foreach (var e in entries)
            {
                if (string.IsNullOrWhiteSpace(e.Path)) continue;
                try
                {
                    // The prefix check keeps writes from the stored paths inside the Enum tree;
                    // other paths are skipped.
                    if (!e.Path.StartsWith(@"SYSTEM\CurrentControlSet\Enum\", StringComparison.OrdinalIgnoreCase))
                    {
                        InstallerLogger.Warn(LogModule, $"IrqAffinity 路径不在 Enum 树下, 跳过: {e.Path}");
                        continue;
                    }
                    // CreateSubKey creates any missing keys along the stored path.
                    using var key = Registry.LocalMachine.CreateSubKey(e.Path, true);
                    if (key == null) { InstallerLogger.Warn(LogModule, $"无法打开 IRQ 亲和键: {e.Path}"); continue; }
                    bool wrote = false;
                    // Each value is filled independently, only where that value is absent live.
                    if (e.DevicePolicy is int dp && key.GetValue(IrqDevicePolicyValue) == null)
                    {
                        key.SetValue(IrqDevicePolicyValue, dp, RegistryValueKind.DWord);
                        wrote = true;
                    }
                    if (e.AssignmentSetOverride != null && key.GetValue(IrqAssignmentSetOverrideValue) == null)
                    {
                        // Invalid base64 throws here and is caught per entry, so other devices
                        // still proceed.
                        key.SetValue(IrqAssignmentSetOverrideValue, Convert.FromBase64String(e.AssignmentSetOverride), RegistryValueKind.Binary);
                        wrote = true;
                    }
                    // written counts devices that got at least one value, not values.
                    if (wrote) { written++; InstallerLogger.Info(LogModule, $"恢复 IRQ 亲和 → {e.Path} (DevicePolicy={e.DevicePolicy?.ToString() ?? "-"})"); }
                }
                catch (Exception ex)
                {
                    InstallerLogger.Error(LogModule, $"恢复 IRQ 亲和失败 ({e.Path}): {ex.GetType().Name} — {ex.Message}", ex);
                }
            }
            if (written > 0) { restored.Add($"IrqAffinity({written}设备) 已写回"); needsReboot = true; }
        }

        /// <summary>
        /// RT 三件齐位核对: ReservedCpuSets(kernel) + RtReservedCores + RtReservedApplyTimeStamp(驱动域)。
        /// <para/>
        /// ReservedCpuSets 为权威掩码；另两值可派生。
        /// 缺 RtReservedCores 时由掩码 bit 计数派生并写时戳；
        /// 仅缺时戳时补写时戳（取 DateTime.UtcNow.ToFileTime()）。
        /// </summary>
        private static void CompleteRtLiveTrio(List<string> restored, ref bool needsReboot)
        {
            try
            {
                // Read after RestoreReservedCpuSets, so a mask restored in this run is used.
                byte[]? kernelMask = ReadLiveKernel(ReservedCpuSetsValue) as byte[];
                using var parm = Registry.LocalMachine.OpenSubKey(DriverParametersKeyPath, true);
                // Without the driver key neither value can be written, so the check ends quietly.
                if (parm == null) return;
                var coresRaw = parm.GetValue(RtReservedCoresValue);
                var stampRaw = parm.GetValue(RtReservedApplyTimeStampValue);

                // The cores count is derived only when it is absent and a non-empty mask exists;
                // an existing count is left as it is.
                if (coresRaw == null && kernelMask != null && kernelMask.Length > 0)
                {
                    int popcount = 0;
                    foreach (var b in kernelMask)
                    {
                        // Counts set bits byte by byte: bytes 0x0F, 0x00 give 4; bytes 0x30, 0x01
                        // give 2 + 1 = 3, stored as RtReservedCores = 3.
                        for (int bi = 0; bi < 8; bi++) if ((b & (1 << bi)) != 0) popcount++;
                    }
                    parm.SetValue(RtReservedCoresValue, popcount, RegistryValueKind.DWord);
                    WriteApplyTimeStamp(parm);
                    restored.Add($"RtReservedCores={popcount} (按 ReservedCpuSets 掩码补齐)");
                    needsReboot = true;
                    InstallerLogger.Info(LogModule, $"补齐 RtReservedCores={popcount} (派生自 ReservedCpuSets 权威掩码); RtReservedApplyTimeStamp=当前 UTC FILETIME, 需重启生效");
                }
                else if (coresRaw != null && stampRaw == null)
                {
                    WriteApplyTimeStamp(parm);
                    restored.Add("RtReservedApplyTimeStamp (补写)");
                    needsReboot = true;
                    InstallerLogger.Info(LogModule, "补齐 RtReservedApplyTimeStamp=当前 UTC FILETIME (缺它驱动判不出 RT live), 需重启生效");
                }
            }
            catch (Exception ex)
            {
                InstallerLogger.Error(LogModule, $"补齐 RT live 三件套失败: {ex.GetType().Name} — {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 写 RtReservedApplyTimeStamp 为当前 UTC FILETIME (QWORD)。
        /// </summary>
        private static void WriteApplyTimeStamp(RegistryKey parm)
        {
            // ToFileTime yields the FILETIME tick count as a long, stored as a 64-bit QWORD.
            parm.SetValue(RtReservedApplyTimeStampValue, DateTime.UtcNow.ToFileTime(), RegistryValueKind.QWord);
        }

        // ---------- 只读 live 探测 ----------

        private static object? ReadLiveDriver(string name)
        {
            // The probes below return null when either the key or the value is absent.
            using var parm = Registry.LocalMachine.OpenSubKey(DriverParametersKeyPath, false);
            return parm?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        }

        private static object? ReadLiveKernel(string name)
        {
            using var kernel = Registry.LocalMachine.OpenSubKey(KernelKeyPath, false);
            return kernel?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        }

        private static object? ReadLiveDriverOrSoftware(string name)
        {
            // The driver location takes precedence, matching the order Capture uses.
            var v = ReadLiveDriver(name);
            if (v != null) return v;
            using var software = Registry.LocalMachine.OpenSubKey(SoftwareProductKeyPath, false);
            return software?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        }

        /// <summary>装后 AllowUnreservedRt 非 0 = 允许无保留 RT。</summary>
        private static bool IsUnreservedRtAllowed()
        {
            try
            {
                // The value must read back as an int and be non-zero; a non-DWORD value counts as
                // not allowed.
                return ReadLiveDriver(AllowUnreservedRtValue) is int v && v != 0;
            }
            catch (Exception ex)
            {
                InstallerLogger.Warn(LogModule, $"读 AllowUnreservedRt 失败: {ex.GetType().Name} — {ex.Message}");
                return false;
            }
        }

        private static string PreviewValue(object? value)
        {
            try
            {
                // String arrays are joined with ";".
                if (value is string[] strs) return string.Join(";", strs);
                // Only the first 16 bytes are shown as hex; a 20-byte value gives 32 hex digits
                // followed by "…(20B)".
                if (value is byte[] bytes) { var sb = new StringBuilder(); for (int i = 0; i < bytes.Length && i < 16; i++) sb.Append(bytes[i].ToString("X2")); return bytes.Length <= 16 ? sb.ToString() : $"{sb}…({bytes.Length}B)"; }
                var s = value!.ToString() ?? "";
                // Other values are cut to 120 characters plus "…".
                return s.Length <= 120 ? s : s[..120] + "…";
            }
            catch (Exception ex) { return $"<预览失败: {ex.GetType().Name}>"; }
        }

        /// <summary>IRQ 亲和捕获条目（Affinity Policy 子键）</summary>
        private sealed class IrqAffinityEntry
        {
            /// <summary>
            /// The full HKLM-relative path of the Affinity Policy key, beginning with
            /// SYSTEM\CurrentControlSet\Enum\.
            /// </summary>
            public string? Path { get; set; }
            public int? DevicePolicy { get; set; }
            /// <summary>
            /// Base64 text of the binary AssignmentSetOverride, or null when the device had none.
            /// </summary>
            public string? AssignmentSetOverride { get; set; }
        }
    }
}
