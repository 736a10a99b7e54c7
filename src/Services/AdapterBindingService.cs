/*
 * Lists physical network adapters for binding and keeps the chosen adapter's GUID in a registry
 * key under HKLM. Each adapter row comes from NetAdapterHelper.EnumeratePhysical, and its MAC is
 * found by scanning the network adapter class key for a subkey whose GUID matches after
 * normalization. PersistBoundGuid writes the GUID, reads it back, and throws
 * InvalidOperationException on any failure. ReadBoundGuid returns null instead of throwing, and
 * ClearPersistedState removes the stored values without throwing, reporting to an optional ledger.
 * All three use RegistryKeyPath, so later reads and clears act on the value that PersistBoundGuid
 * wrote.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using DXApplication1.Models;
using PritaRia;

namespace DXApplication1.Services
{
    public static class AdapterBindingService
    {
        private const string LogModule = "AdapterBind";

        private const string RegistryValueBoundGuid = "BoundAdapterGuid";
        /// <summary>
        /// Only ClearPersistedState uses this value name: it deletes it alongside the bound GUID.
        /// </summary>
        private const string RegistryValueRtDoneLegacy = "RtOptimizationDone";
        /// <summary>
        /// Registry path under HKLM for the persist, read and clear methods, taken from CmdTokens
        /// rather than written inline.
        /// </summary>
        private static readonly string RegistryKeyPath = CmdTokens.SoftwareProductKey;

        // 物理网卡枚举 = 唯一数据源 NetAdapterHelper.EnumeratePhysical.
        // 0 张 ⇒ 空清单 + 日志.
        public static List<NicBindRow> EnumeratePhysicalAdapters()
        {
            // Each adapter costs one full scan of the class key through ReadMacAddress, so the
            // work grows with adapters times class subkeys.
            var result = new List<NicBindRow>();
            foreach (var n in NetAdapterHelper.EnumeratePhysical())
            {
                result.Add(new NicBindRow
                {
                    Name = n.Name,
                    Description = n.Name,
                    Mac = ReadMacAddress(n.Guid),
                    LinkStatus = "",
                    Guid = n.Guid,
                    Bound = n.Bound
                });
            }
            // Three cases give an empty list, and each logs a different warning so that an
            // unreadable source is never reported as zero adapters.
            if (result.Count == 0)
            {
                // 网卡注册表键不可读 ⇒ Warn "不代表没有网卡".
                if (!NetAdapterHelper.CanReadBindingState())
                {
                    InstallerLogger.Warn(LogModule, "物理网卡枚举失败 (网卡类注册表键不可读), 结果为空不代表没有网卡");
                }
                else if (NetAdapterHelper.LastNicTableState != NetAdapterHelper.NicTableState.Readable)
                {
                    // The class key was readable but the interface table was not Readable, so an
                    // empty result cannot be judged.
                    InstallerLogger.Warn(LogModule, "物理网卡枚举为空: 网卡接口表读不到 — 不代表没有网卡 (状态判定不了)");
                }
                else
                {
                    // Both sources were readable, so the zero count is a real result.
                    InstallerLogger.Warn(LogModule, "物理网卡枚举无输出 (0 张物理网卡)");
                }
            }
            return result;
        }

        // 仅读 HKLM 网卡类实例的 NetworkAddress; 读不到为空.
        public static string ReadMacAddress(string guid)
        {
            // A null or empty GUID returns "" without touching the registry.
            if (string.IsNullOrEmpty(guid)) return "";

            // 标准化 GUID: 枚举来路格式不一致 (是否带 {}; 大小写) 不可让比对 miss — NormalizeGuid==null ⇒ 拒查.
            string guidLower = NetAdapterHelper.NormalizeGuid(guid);
            if (guidLower == null) return "";

            try
            {
                // The class key is opened read-only; if it is missing, the result is "".
                using (RegistryKey classKey = Registry.LocalMachine.OpenSubKey(PhysicalEthernetNic.NicClassKey))
                {
                    if (classKey == null) return "";

                    // Subkeys are checked in order and the first whose GUID matches wins.
                    foreach (string subKeyName in classKey.GetSubKeyNames())
                    {
                        // The try is per subkey, so one subkey that throws is skipped and the scan
                        // goes on.
                        try
                        {
                            // 只看 HKLM 网卡类实例子键的 GUID 比对.
                            using (RegistryKey adapterKey = classKey.OpenSubKey(subKeyName))
                            {
                                if (adapterKey == null) continue;
                                if (!string.Equals(
                                        NetAdapterHelper.NormalizeGuid(
                                            adapterKey.GetValue(CmdTokens.NicRegValueName) as string),
                                        guidLower, StringComparison.OrdinalIgnoreCase))
                                    continue;
                                // A matching subkey whose NetworkAddress is absent or not a string
                                // gives "" and ends the scan.
                                return adapterKey.GetValue("NetworkAddress") as string ?? "";
                            }
                        }
                        catch { /* 非Guid子键/MAC 属性, 非关键, 跳过 */ }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure to open or list the class key is only logged, and the method falls
                // through to "".
                InstallerLogger.Warn(LogModule, $"读网卡 MAC 失败: {ex.GetType().Name} — {ex.Message}");
            }
            return "";
        }

        // 委托 NetAdapterHelper.GetBoundAdapterNames.
        public static HashSet<string> GetBoundAdapterNames()
        {
            return NetAdapterHelper.GetBoundAdapterNames();
        }

        // 绑定持久化: BoundAdapterGuid=<网卡 GUID>; 写失败抛异常.
        public static void PersistBoundGuid(string adapterGuid)
        {
            // 入口空判: 空 GUID 直接拒绝.
            if (string.IsNullOrWhiteSpace(adapterGuid))
                throw new InvalidOperationException("网卡 GUID 为空, 拒绝写入绑定记录。");

            // Both deliberate InvalidOperationExceptions pass through the catch below unchanged,
            // and any other exception is wrapped, so callers see only InvalidOperationException.
            try
            {
                // CreateSubKey opens the key, creating it if it does not exist yet.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath))
                {
                    if (key == null)
                        throw new InvalidOperationException($"无法创建注册表键: HKLM\\{RegistryKeyPath}");
                    key.SetValue(RegistryValueBoundGuid, adapterGuid, RegistryValueKind.String);

                    // 写后回读验证, 不一致则抛异常, 不留不确定状态。
                    string readBack = key.GetValue(RegistryValueBoundGuid) as string;
                    // The comparison ignores case, so a read-back that differs only in letter case
                    // still counts as verified.
                    if (!string.Equals(readBack, adapterGuid, StringComparison.OrdinalIgnoreCase))
                    {
                        InstallerLogger.Error(LogModule, $"BoundAdapterGuid 回读不一致 (写入={adapterGuid}, 读到={readBack ?? "(空)"})");
                        throw new InvalidOperationException("绑定记录写入失败 (BoundAdapterGuid 回读不一致), 拒绝留下不确定状态。");
                    }
                    InstallerLogger.Info(LogModule, $"已持久化绑定网卡: BoundAdapterGuid={adapterGuid}");
                }
            }
            catch (InvalidOperationException) { throw; }
            catch (Exception ex)
            {
                // The original exception is logged and kept as the inner exception of the one
                // rethrown.
                InstallerLogger.Error(LogModule, $"写 BoundAdapterGuid 失败: {ex.GetType().Name} — {ex.Message}");
                throw new InvalidOperationException($"绑定记录写入失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Returns the stored GUID as written, or null when the key or value is missing, blank, not
        /// a string, or unreadable.
        /// </summary>
        public static string ReadBoundGuid()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath))
                {
                    if (key == null) return null;

                    string guid = key.GetValue(RegistryValueBoundGuid) as string;
                    // A whitespace-only value counts as unbound.
                    return string.IsNullOrWhiteSpace(guid) ? null : guid;
                }
            }
            catch (Exception ex)
            {
                InstallerLogger.Warn(LogModule, $"读 BoundAdapterGuid 失败: {ex.GetType().Name} — {ex.Message}");
                return null;
            }
        }

        // 清理持久化状态: BoundAdapterGuid + RtOptimizationDone. 幂等 (键不存在 = 无事可做);
        // 清理失败只记日志, 不抛异常。
        public static void ClearPersistedState(IWriteLedger ledger = null)
        {
            try
            {
                // The key is opened writable but never created, so a missing key is the "nothing
                // to clear" case.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath, writable: true))
                {
                    if (key == null)
                    {
                        InstallerLogger.Info(LogModule, "注册表键不存在, 无需清理持久化状态");
                        ledger?.Succeeded("清绑定持久化状态", "不存在, 跳过");
                        return;
                    }
                    // Each value is deleted only if present, so a partial earlier clear or a
                    // repeat call succeeds.
                    if (key.GetValue(RegistryValueBoundGuid) != null)
                        key.DeleteValue(RegistryValueBoundGuid, false);
                    if (key.GetValue(RegistryValueRtDoneLegacy) != null)
                        key.DeleteValue(RegistryValueRtDoneLegacy, false);
                    // Success is recorded even when neither value existed.
                    ledger?.Succeeded("清绑定持久化状态", "BoundAdapterGuid / RtOptimizationDone");
                    InstallerLogger.Info(LogModule, "已清理持久化状态 (BoundAdapterGuid / RtOptimizationDone)");
                }
            }
            catch (Exception ex)
            {
                // 清理失败 = ledger 记一条失败 (不影响卸载).
                ledger?.Failed("清绑定持久化状态", ex, false, false);
                // With no ledger given, this warning is the only trace of the failure.
                InstallerLogger.Warn(LogModule, $"清理持久化状态失败 (不影响卸载): {ex.GetType().Name} — {ex.Message}");
            }
        }
    }
}
