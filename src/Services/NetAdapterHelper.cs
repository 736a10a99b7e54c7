/*
 * Lists the machine's physical Ethernet adapters from the registry network class key and marks
 * which ones are bound to the product's protocol. EnumeratePhysical joins three sources: the Bind
 * list under the protocol's linkage key, the live network-interface table, and each adapter
 * instance subkey. It keeps only adapters that are physical, present and have a valid GUID. GUIDs
 * from every source pass through NormalizeGuid, so differences in case and braces do not block
 * matches. Each run stores in static volatile fields whether the class key and the interface table
 * were readable, so callers can tell an empty list from an unreadable one. Two static delegate
 * hooks can replace the interface table and the binding probe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PritaRia;
using Microsoft.Win32;

namespace DXApplication1.Services
{
    public static class NetAdapterHelper
    {
        /// <summary>
        /// One adapter entry. Name is the driver description, Guid is the raw registry value,
        /// IsVirtual is always false when built by EnumeratePhysical, and Bound tells whether the
        /// normalized GUID appears in the Bind list.
        /// </summary>
        public sealed class NicInfo
        {
            public string Name;
            public string Guid;
            public bool IsVirtual;
            public bool Bound;
        }

        /// <summary>
        /// Linkage key of the product's protocol; its Bind value lists the adapters the protocol is
        /// bound to.
        /// </summary>
        private static readonly string GarlavexLinkageKey = CmdTokens.EthLinkageKey;

        /// <summary>上一轮 EnumeratePhysical 中读不动的网卡类子键个数; 0 = 全部读到。</summary>
        private static volatile int _lastUnreadableSubKeyCount;
        public static int LastUnreadableSubKeyCount { get { return _lastUnreadableSubKeyCount; } }

        /// <summary>
        /// Both states start as Unknown. GetLiveInterfaceGuids sets the table state and
        /// EnumeratePhysical sets the class key state.
        /// </summary>
        private static volatile NicTableState _lastNicTableState = NicTableState.Unknown;
        private static volatile NicTableState _lastClassKeyState = NicTableState.Unknown;

        /// <summary>上一次枚举网络接口表的可读状态。</summary>
        public static NicTableState LastNicTableState { get { return _lastNicTableState; } }

        /// <summary>上一次枚举网卡类键的可读状态。</summary>
        public static NicTableState LastClassKeyState { get { return _lastClassKeyState; } }

        /// <summary>网卡类键下名为 Properties 的子键是类级元数据, 不是网卡实例。</summary>
        public static bool IsNicClassMetadataSubKey(string sub)
            => string.Equals(sub, "Properties", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Both sets are built before the class key is opened. Each helper catches its own failures
        /// and returns a possibly empty set, so a problem there does not abort the enumeration.
        /// </summary>
        public static List<NicInfo> EnumeratePhysical()
        {
            var list = new List<NicInfo>();
            var classKeyUnreadable = new List<string>();
            string firstFailure = "";
            try
            {
                var boundGuids = GetGarlavexBoundGuids();
                // 只认当前在场 (非 NotPresent) 的接口, 类键里残留的实例子键不算网卡。
                var liveGuids = GetLiveInterfaceGuids();
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey(PhysicalEthernetNic.NicClassKey))
                {
                    // A missing class key resets the subkey count to 0 and marks the class key
                    // Unreadable. The table state keeps whatever GetLiveInterfaceGuids just set.
                    if (root == null)
                    {
                        // 网卡类键本身读不到: 返回空列表并标记 Unreadable
                        _lastUnreadableSubKeyCount = 0; _lastClassKeyState = NicTableState.Unreadable;
                        return list;
                    }
                    // Each instance subkey is read inside its own try, so one unreadable adapter
                    // is counted and named without ending the loop.
                    foreach (string sub in root.GetSubKeyNames())
                    {
                        if (IsNicClassMetadataSubKey(sub)) continue;
                        try
                        {
                            using (RegistryKey sk = root.OpenSubKey(sub))
                            {
                                if (sk == null) continue;
                                string desc = sk.GetValue("DriverDesc") as string;
                                // Entries without a driver description are skipped before any
                                // physical classification is done.
                                if (string.IsNullOrEmpty(desc)) continue;
                                // 物理网卡判据统一由 PhysicalEthernetNic.ClassifyKey 实现
                                if (ClassifyPhysicalNic(sk) != PhysicalEthernetNic.NicPhysicalState.Physical) continue;
                                // The raw value is kept for display, while the normalized form is
                                // used for the set lookups below.
                                string nicGuidRaw = sk.GetValue(CmdTokens.NicRegValueName) as string;
                                string nicGuid = NormalizeGuid(nicGuidRaw);
                                // GUID 不合规的实例子键不算网卡
                                if (nicGuid == null) continue;
                                // 实例 GUID 不在活接口集合里 = 注册表残留, 不计入
                                if (!liveGuids.Contains(nicGuid)) continue;
                                list.Add(new NicInfo { Name = desc, Guid = nicGuidRaw ?? "", IsVirtual = false, Bound = nicGuid != null && boundGuids.Contains(nicGuid) });
                            }
                        }
                        catch (Exception nicEx)
                        {
                            // Only the first failure's exception type and message are kept, for
                            // the summary warning.
                            classKeyUnreadable.Add(sub);
                            if (firstFailure.Length == 0) firstFailure = $"{nicEx.GetType().Name} — {nicEx.Message}";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // 失败时也刷新 Last* 状态, 使其与返回的列表对应
                InstallerLogger.Warn(nameof(NetAdapterHelper), $"枚举物理网卡失败: {e.GetType().Name} — {e.Message} (返回空列表, 不代表没有网卡)");
                // An outer failure keeps the count of subkeys that failed so far and marks the
                // class key Unreadable, even if some adapters were already added.
                _lastUnreadableSubKeyCount = classKeyUnreadable.Count;
                _lastClassKeyState = NicTableState.Unreadable;
                return list;
            }
            _lastUnreadableSubKeyCount = classKeyUnreadable.Count;
            // Readable only when every subkey was read; a single failure leaves the completeness
            // of the list unknown.
            _lastClassKeyState = classKeyUnreadable.Count == 0 ? NicTableState.Readable : NicTableState.Unreadable;
            if (classKeyUnreadable.Count > 0)
            {
                InstallerLogger.Warn(nameof(NetAdapterHelper),
                    $"网卡类键本轮有 {classKeyUnreadable.Count} 个子键读不动, 网卡清单完整不完整判不了 " +
                    $"(读不到 ≠ 本机没有这张卡): {SummarizeNames(classKeyUnreadable)}; 首个原因: {firstFailure}");
            }
            return list;
        }

        /// <summary>日志用的名字汇总: 最多列出 <paramref name="max"/> 个, 超出时附上总数。</summary>
        internal static string SummarizeNames(List<string> names, int max = 8)
        {
            // For example, with 10 names and max 8, the first eight are joined and the total 10 is
            // appended. With 8 or fewer names, all are listed and no total is added.
            string head = string.Join("; ", names.GetRange(0, Math.Min(max, names.Count)));
            return names.Count <= max ? head : $"{head}; …等 {names.Count} 个";
        }

        internal static PhysicalEthernetNic.NicPhysicalState ClassifyPhysicalNic(RegistryKey sk)
            => PhysicalEthernetNic.ClassifyKey(sk);

        public static string NormalizeGuid(string guid)
        {
            if (string.IsNullOrWhiteSpace(guid)) return null;
            // 统一成不带花括号的小写 "D" 形态, 大小写与括号差异不算不同 GUID
            Guid parsed;
            // Surrounding whitespace and braces are removed before parsing, so upper-case and
            // braced forms of one GUID produce the same lower-case D-format string. Input that
            // Guid.TryParse rejects yields null.
            return Guid.TryParse((guid ?? "").Trim().Trim('{', '}'), out parsed)
                ? parsed.ToString("D") : null;
        }

        /// <summary>从 Bind 条目里取绑定 GUID: 条目里有 {GUID} 就取它, 否则把整条当 GUID 解析。</summary>
        public static string ExtractBindGuid(string entry)
        {
            if (string.IsNullOrWhiteSpace(entry)) return null;
            // Takes the first braced run of 36 hex digits and hyphens, so text before or after the
            // braces is ignored. Without braces, the whole entry is parsed.
            var m = System.Text.RegularExpressions.Regex.Match(entry, @"\{([0-9a-fA-F-]{36})\}");
            return NormalizeGuid(m.Success ? m.Groups[1].Value : entry);
        }

        /// <summary>读网卡类键下各实例子键的实例 GUID 集合; 类键读不到时返回 null。</summary>
        public static HashSet<string> ReadNicInstanceGuids()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey(PhysicalEthernetNic.NicClassKey))
                {
                    // Null, rather than an empty set, tells the caller the class key could not be
                    // opened. Unlike EnumeratePhysical, this keeps every instance with a valid
                    // GUID, with no physical or live filter.
                    if (root == null) return null;
                    foreach (string sub in root.GetSubKeyNames())
                    {
                        if (IsNicClassMetadataSubKey(sub)) continue;
                        try
                        {
                            using (RegistryKey sk = root.OpenSubKey(sub))
                            {
                                if (sk == null) continue;
                                string guid = NormalizeGuid(sk.GetValue(CmdTokens.NicRegValueName) as string);
                                if (guid != null) set.Add(guid);
                            }
                        }
                        catch (Exception se)
                        {
                            // A failure on one instance only logs and leaves that GUID out of the
                            // set.
                            InstallerLogger.Warn(nameof(NetAdapterHelper), $"读网卡实例 {sub} 的 GUID 失败: {se.GetType().Name} — {se.Message}");
                        }
                    }
                }
                return set;
            }
            catch (Exception e)
            {
                InstallerLogger.Warn(nameof(NetAdapterHelper), $"读网卡类键实例失败 (Bind 指向对照判不了): {e.GetType().Name} — {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// When set, this replaces the registry check in CanReadBindingState.
        /// </summary>
        internal static Func<bool> BindingRegistryProbe = null;

        private static HashSet<string> GetGarlavexBoundGuids()
        {
            var bound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey(GarlavexLinkageKey))
                {
                    // A missing linkage key means nothing is bound and returns an empty set. A
                    // read failure is logged and also treated as unbound.
                    if (root == null) return bound;
                    var binds = root.GetValue("Bind") as string[];
                    if (binds != null)
                        foreach (string b in binds)
                        {
                            string guid = ExtractBindGuid(b);
                            if (guid != null) bound.Add(guid);
                        }
                }
            }
            catch (Exception e)
            {
                InstallerLogger.Warn(nameof(NetAdapterHelper), $"读绑定表 (Linkage\\Bind) 失败: {e.GetType().Name} — {e.Message} (本次按未绑定处理, 结果可能不准确)");
            }
            return bound;
        }

        /// <summary>网络接口表的来源; null 时用 NetworkInterface.GetAllNetworkInterfaces。</summary>
        internal static Func<System.Net.NetworkInformation.NetworkInterface[]> InterfaceTableSource = null;

        /// <summary>当前在场 (非 NotPresent) 的网络接口 GUID 集合。</summary>
        public static HashSet<string> GetLiveInterfaceGuids()
        {
            var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Uses the injected table source when one is set, otherwise the platform interface
                // list.
                var table = InterfaceTableSource ?? System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces;
                foreach (var ni in table())
                {
                    // NotPresent interfaces are excluded, so adapters that are installed but
                    // absent never appear in EnumeratePhysical.
                    if (ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.NotPresent) continue;
                    string guid = NormalizeGuid(ni.Id);
                    if (guid != null) live.Add(guid);
                }
                // Marked Readable only after the whole table has been walked.
                _lastNicTableState = NicTableState.Readable;
            }
            catch (Exception e)
            {
                _lastNicTableState = NicTableState.Unreadable;
                InstallerLogger.Warn(nameof(NetAdapterHelper), $"枚举网络接口表失败: {e.GetType().Name} — {e.Message} (读不到 ≠ 本机没有网卡, 结果可能不准确)");
            }
            // On failure, the partial or empty set is still returned. EnumeratePhysical then drops
            // every adapter whose GUID is missing from it.
            return live;
        }

        /// <summary>是否至少有一张物理网卡已绑定本产品协议。</summary>
        public static bool HasBoundAdapter()
        {
            // Runs a full enumeration, which also refreshes the Last* state, and returns at the
            // first bound adapter.
            foreach (var n in EnumeratePhysical())
            {
                if (n.Bound) return true;
            }
            return false;
        }

        /// <summary>表的可读状态: 未知、可读、读不到。</summary>
        public enum NicTableState
        {
            Unknown,
            Readable,
            Unreadable
        }

        /// <summary>绑定状态能不能读: 网卡类键打得开即可读。</summary>
        public static bool CanReadBindingState()
        {
            // The hook takes precedence. Otherwise the result is true once the class key opens and
            // opening the linkage key does not throw; a missing linkage key still counts as
            // readable.
            if (BindingRegistryProbe != null) return BindingRegistryProbe();
            try
            {
                using (RegistryKey cls = Registry.LocalMachine.OpenSubKey(PhysicalEthernetNic.NicClassKey))
                {
                    if (cls == null) return false;
                    using (RegistryKey lk = Registry.LocalMachine.OpenSubKey(GarlavexLinkageKey))
                        return true;
                }
            }
            catch { return false; }
        }

        /// <summary>已绑定本产品协议的物理网卡名称集合。</summary>
        public static HashSet<string> GetBoundAdapterNames()
        {
            // Names are driver descriptions compared case-insensitively, so two bound adapters
            // with the same description become one entry.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in EnumeratePhysical())
            {
                if (n.Bound) names.Add(n.Name);
            }
            return names;
        }
    }
}
