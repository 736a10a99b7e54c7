/*
 * Decides from the registry whether a network adapter is a physical Ethernet card by searching the
 * adapter class key's four-character subkeys for a normalized NetCfgInstanceId. MatchesKey gives a
 * yes/no answer in which unreadable criteria count as no. ClassifyKey applies the same blacklist
 * and whitelist but reports unreadable criteria as Unknown. MatchesInstanceId,
 * FriendlyNameFromGuid and CollectGarlavexRtEthBoundGuids filter through MatchesKey, while
 * FirmwareNameFromGuid and ModelFromGuid go through OpenNicKey without that filter. Enumeration
 * failures are caught, logged once per read site through a shared bit mask, and turned into each
 * method's fallback value. MacNormalizer strips separators and case from MAC text so it can be
 * compared.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using DXApplication1.Services;
using Microsoft.Win32;

namespace PritaRia
{
    /// <summary>
    /// 物理以太网网卡判定 — 把候选过滤条件收进单一真源。
    /// 给"扫描网卡的下拉框"和"看门狗的绑定完整性"两个地方共用，逻辑不能分叉
    /// （分叉了就会出现：下拉框拿得到的口看门狗认不出，或反过来）。
    ///
    /// 虚拟网卡靠 NDIS 特征位、IfType / PhysicalMediaType 黑名单与"只认 IEEE 802.3"白名单排除。
    ///
    /// 没有判据时宁缺毋滥：*PhysicalMediaType / *IfType 可能读不到或类型不对，
    /// 此时该状态不可知 — 绝不能当作物理网卡返回 true。
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal static class PhysicalEthernetNic
    {
        /// <summary>
        /// 网卡类根键路径，项目内唯一版本。
        /// </summary>
        public const string NicClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";

        // NDIS 特征位
        private const int NcfVirtual = 0x1;     // 虚拟网卡
        private const int NcfPhysical = 0x4;    // 物理网卡

        // 注册表读取失败的上报纪律：一个读取点本进程只报一次，禁止按网卡 GUID 逐条报。
        // 各读取点的返回值契约不受影响，只是失败不再静默吞掉。
        private static int _reportedFailureMask;

        /// <summary>把读取失败一次性上报，各注册表读取点共用「一个读取点只报一次」机位。</summary>
        /// <param name="site">
        /// 位标记：1=MatchesInstanceId 类键枚举 2=CollectGarlavexRtEthBoundGuids 类键枚举
        ///        3=FriendlyNameFromGuid 别名读 4=FriendlyNameFromGuid 类键枚举 5=OpenNicKey 类键枚举
        /// </param>
        private static void ReportReadFailureOnce(int site, string context, Exception ex)
        {
            // Site numbers 1 to 5 map to bits 0x2 through 0x20.
            int bit = 1 << site;
            int seen = Volatile.Read(ref _reportedFailureMask);
            while ((seen & bit) == 0)
            {
                // The compare-exchange succeeds only if the mask is unchanged since it was read.
                // If another thread set any bit in the meantime, the loop retries with the new
                // mask. If that thread set this same bit, the loop exits without logging, so only
                // one thread reports.
                int now = Interlocked.CompareExchange(ref _reportedFailureMask, seen | bit, seen);
                if (now != seen) { seen = now; continue; }
                InstallerLogger.Warn("PhysicalEthernetNic", context
                    + " — 注册表读取失败, 已降级返回 (同类失败本进程只报一次): "
                    + ex.GetType().Name + ": " + ex.Message);
                return;
            }
        }

        /// <summary>
        /// 该 NetCfgInstanceId 是不是一张物理以太网网卡。
        /// 查不到（驱动类键下无该项）时按 false 处理 — 与 MatchesKey 拿不到判据同纪律：
        /// 不可知绝不当物理口。
        /// </summary>
        public static bool MatchesInstanceId(string instanceId)
        {
            // Normalizing first makes "{ABC}" and "NPF_{abc}" compare equal to the stored id.
            string guid = NormalizeGuid(instanceId);
            if (guid.Length == 0) return false;
            try
            {
                using (RegistryKey classKey = Registry.LocalMachine.OpenSubKey(NicClassKey))
                {
                    if (classKey == null) return false;
                    foreach (string name in classKey.GetSubKeyNames())
                    {
                        // Only four-character subkeys such as 0000 are adapter instances; other
                        // children of the class key are skipped.
                        if (name.Length != 4) continue;
                        using (RegistryKey sk = classKey.OpenSubKey(name))
                        {
                            if (sk == null) continue;
                            if (!NormalizeGuid((sk.GetValue("NetCfgInstanceId") as string) ?? "").Equals(guid, StringComparison.OrdinalIgnoreCase))
                                continue;
                            // The first subkey with a matching id decides the answer; no later
                            // subkey is consulted.
                            return MatchesKey(sk);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // 降级：枚举抛异常(类键打不开/读拒绝)归 false = 非物理口，与函数契约一致
                ReportReadFailureOnce(1, "MatchesInstanceId 网卡类键枚举失败 (按 false=非物理口返回)", ex);
                return false;
            }
            return false;
        }

        /// <summary>
        /// 物理网卡判据本体。IfType=6 且未写 *PhysicalMediaType（读数 0）的网卡按物理口放行；
        /// IfType 未写时只有 PhysicalMediaType=Native802_3 才放行。
        /// </summary>
        public static bool MatchesKey(RegistryKey sk)
        {
            if (sk == null) return false;
            // A missing Characteristics value reads as 0, fails the physical-bit test, and gives
            // false.
            int ncf = RegInt(sk, "Characteristics");
            if ((ncf & NcfVirtual) != 0) return false;          // 虚拟网卡一律排除
            if ((ncf & NcfPhysical) == 0) return false;         // NDIS 自己说它不是物理的，不等什么 IfType

            // The starred name wins. The plain name is read only when the starred one is absent,
            // has the wrong type, or is written as 0.
            int ifType = RegInt(sk, "*IfType"); if (ifType == 0) ifType = RegInt(sk, "IfType");
            int mediaType = RegInt(sk, "*PhysicalMediaType"); if (mediaType == 0) mediaType = RegInt(sk, "PhysicalMediaType");

            switch (ifType)
            {
                case 0x47:   // 71  IF_TYPE_IEEE80211        WLAN
                case 0x83:   // 131 IF_TYPE_TUNNEL           隧道（VPN 之类也靠这个）
                case 0x18:   // 24  IF_TYPE_SOFTWARE_LOOPBACK 回环
                case 0x35:   // 53  IF_TYPE_PROP_VIRTUAL      虚拟网卡报 53
                    return false;
            }
            switch (mediaType)
            {
                case 0x09:   // 9  NdisPhysicalMediumNative802_11  Wi-Fi
                case 0x0A:   // 10 NdisPhysicalMediumBluetoothPan
                case 0x01:   // 1  NdisPhysicalMediumWirelessLan
                    return false;
            }
            // 此前只排黑不保白；这里只认 IEEE 802.3，两个读数都不认同的候选不放行。
            switch (ifType)
            {
                case 0x00:   // 0  未写 IfType
                case 0x06:   // 6  IF_TYPE_ETHERNET_CSMACD（经典以太网）
                    switch (mediaType)
                    {
                        case 0x00:   // 0  NdisPhysicalMediumUnspecified
                        case 0x0E:   // 14 NdisPhysicalMediumNative802_3
                            // Examples: IfType 6 with media 0 gives true, IfType 0 with media 14
                            // gives true, IfType 6 with media 14 gives true, and IfType 6 with
                            // media 3 breaks out to false.
                            if (ifType == 0 && mediaType == 0) return false;   // 两个判据都没写 → 不可知
                            return true;
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// 四态网卡物理判定。
        /// <see cref="MatchesKey"/> 读不出判据一律拍 false，把"读不出判据"与
        /// "读得出且不是物理网卡"两种本质不同的状态混为一谈；这里把两者分开。
        /// 复用 MatchesKey 的判据，不另开一套。
        /// </summary>
        internal enum NicPhysicalState { Unknown = 0, Physical = 1, NotPhysical = 2 }

        /// <summary>把一个已打开的网卡类别子键分类为物理 / 非物理 / 不可知。</summary>
        public static NicPhysicalState ClassifyKey(RegistryKey sk)
        {
            if (sk == null) return NicPhysicalState.Unknown;
            int ncf;
            // Unlike MatchesKey, an unreadable Characteristics value gives Unknown here instead of
            // a plain no.
            if (!TryRegInt(sk, "Characteristics", out ncf)) return NicPhysicalState.Unknown;
            if ((ncf & NcfVirtual) != 0) return NicPhysicalState.NotPhysical;
            if ((ncf & NcfPhysical) == 0) return NicPhysicalState.NotPhysical;

            int ifType, mediaType;
            // The plain name is tried only when the starred one cannot be read. A starred value
            // written as 0 is kept as 0, whereas MatchesKey would fall back on it.
            bool ifOk = TryRegInt(sk, "*IfType", out ifType); if (!ifOk) ifOk = TryRegInt(sk, "IfType", out ifType);
            bool mediaOk = TryRegInt(sk, "*PhysicalMediaType", out mediaType); if (!mediaOk) mediaOk = TryRegInt(sk, "PhysicalMediaType", out mediaType);
            // A value written as 0 still counts as readable, so only truly absent or unparsable
            // criteria reach Unknown.
            if (!ifOk || !mediaOk) return NicPhysicalState.Unknown;  // 判据不全 → 不可知，绝不当物理口

            switch (ifType) { case 0x47: case 0x83: case 0x18: case 0x35: return NicPhysicalState.NotPhysical; }
            switch (mediaType) { case 0x09: case 0x0A: case 0x01: return NicPhysicalState.NotPhysical; }
            switch (ifType)
            {
                case 0x00:
                case 0x06:
                    switch (mediaType)
                    {
                        case 0x00:
                        case 0x0E:
                            // Both criteria read as 0 gives NotPhysical here, not Unknown, because
                            // both values were actually present.
                            if (ifType == 0 && mediaType == 0) return NicPhysicalState.NotPhysical;
                            return NicPhysicalState.Physical;
                    }

                    return NicPhysicalState.NotPhysical;
            }

            return NicPhysicalState.NotPhysical;
        }

        /// <summary>int 标量读取：读到 int 或可解析为 int 的字符串返回 true，
        /// 其余（值不在、类型不对、读取异常）返回 false，value=0。</summary>
        private static bool TryRegInt(RegistryKey sk, string name, out int value)
        {
            // The catch-all turns any read exception into false with value 0. Text values are
            // parsed, so the string "6" yields 6.
            value = 0;
            try
            {
                object raw = sk.GetValue(name);
                if (raw is int) { value = (int)raw; return true; }
                string s = raw as string;
                int parsed;
                if (s != null && int.TryParse(s, out parsed)) { value = parsed; return true; }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// 扫一遍网卡类根键，收集"Linkage\UpperBind 里绑着 Garlavex RT 以太网协议"的物理网卡 GUID 集合。
        ///
        /// 只枚举驱动类键的直接子项（4 位：0000、0001…），不下探。
        /// 过滤走 MatchesKey：非物理网卡上的绑定不算。
        /// </summary>
        public static HashSet<string> CollectGarlavexRtEthBoundGuids()
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (RegistryKey classKey = Registry.LocalMachine.OpenSubKey(NicClassKey))
                {
                    if (classKey == null) return set;
                    foreach (string name in classKey.GetSubKeyNames())
                    {
                        if (name.Length != 4) continue;
                        using (RegistryKey sk = classKey.OpenSubKey(name))
                        {
                            if (sk == null || !MatchesKey(sk)) continue;
                            using (RegistryKey linkage = sk.OpenSubKey("Linkage"))
                            {
                                // UpperBind is a multi-string and arrives as string[]; a missing
                                // Linkage key or value gives null and skips the adapter.
                                string[] upper = (linkage?.GetValue("UpperBind")) as string[];
                                if (upper == null) continue;
                                bool hasGarlavexRtEth = false;
                                foreach (string b in upper)
                                {
                                    // The bound list must contain the protocol name exactly,
                                    // ignoring case; a partial or prefixed entry does not match.
                                    if (string.Equals(b, ProtocolComponentName, StringComparison.OrdinalIgnoreCase))
                                    { hasGarlavexRtEth = true; break; }
                                }
                                if (!hasGarlavexRtEth) continue;
                                // GUIDs are stored normalized, lowercase and without braces, and
                                // the set also compares ignoring case.
                                string guid = NormalizeGuid((sk.GetValue("NetCfgInstanceId") as string) ?? "");
                                if (guid.Length > 0) set.Add(guid);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // 降级失败返回空集合 = 无 RT eth 绑定
                ReportReadFailureOnce(2, "CollectGarlavexRtEthBoundGuids 网卡类键枚举失败 (按空集合返回)", ex);
            }
            return set;
        }

        /// <summary>
        /// 把网卡 GUID 转成用户能认的外显命名（供下拉框/看门狗共用）。
        /// <para>
        /// 优先返回系统已登记的外显命名（Connection\Name，如「本地连接」「以太网」）；
        /// 没登记则回退驱动描述 DriverDesc（如「Intel Ethernet Controller I226-V」）。
        /// 两者皆无或不是物理网卡时返回空串，调用方必须自带回退(如显示 GUID)。
        /// </para>
        /// </summary>
        public static string FriendlyNameFromGuid(string instanceId)
        {
            string target = NormalizeGuid(instanceId);
            if (target.Length == 0) return "";
            try
            {
                using (RegistryKey classKey = Registry.LocalMachine.OpenSubKey(NicClassKey))
                {
                    if (classKey == null) return "";
                    foreach (string name in classKey.GetSubKeyNames())
                    {
                        if (name.Length != 4) continue;
                        using (RegistryKey sk = classKey.OpenSubKey(name))
                        {
                            if (sk == null) continue;
                            if (!NormalizeGuid((sk.GetValue("NetCfgInstanceId") as string) ?? "").Equals(target, StringComparison.OrdinalIgnoreCase))
                                continue;
                            // 不是物理网卡 ⇒ 这个 GUID 不该进下拉框
                            if (!MatchesKey(sk)) return "";

                            // The raw stored id, trimmed but with its braces kept, forms the
                            // subkey name under the Network class key, so the normalized form is
                            // not used here.
                            string instId = (sk.GetValue("NetCfgInstanceId") as string ?? "").Trim();
                            string desc = (sk.GetValue("DriverDesc") as string ?? "").Trim();

                            // 优先：系统已登记的外显命名
                            try
                            {
                                // Failures on this lookup are caught separately, so a missing or
                                // unreadable Connection key still falls back to DriverDesc.
                                using (RegistryKey conn = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}\" + instId + @"\Connection"))
                                {
                                    string nick = (conn?.GetValue("Name") as string ?? "").Trim();
                                    if (nick.Length > 0) return nick;
                                }
                            }
                            catch (Exception ex)
                            {
                                // 别名打不开 ⇒ 回退 DriverDesc（返回契约不动）
                                ReportReadFailureOnce(3, "FriendlyNameFromGuid Connection\\Name 读取失败 (回退 DriverDesc)", ex);
                            }
                                // 回退：驱动描述（可能是空串，调用方负责回退显示）
                            return desc;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // 归空串 = "不可知"（调用方负责回退显示 GUID）
                ReportReadFailureOnce(4, "FriendlyNameFromGuid 网卡类键枚举失败 (按空名 \"\" 返回)", ex);
            }
            return "";
        }

        /// <summary>网卡驱动描述 DriverDesc；找不到该网卡返回空串。</summary>
        public static string FirmwareNameFromGuid(string instanceId)
        {
            // There is no physical-adapter filter here, so any subkey with a matching id answers.
            // The using statement also handles a null key.
            using (RegistryKey sk = OpenNicKey(instanceId))
                return sk == null ? "" : (sk.GetValue("DriverDesc") as string ?? "").Trim();
        }

        /// <summary>从 MatchingDeviceId / HardwareID 解析网卡型号（PCI/USB 厂商号:设备号）；解析不出返回空串。</summary>
        public static string ModelFromGuid(string instanceId)
        {
            using (RegistryKey sk = OpenNicKey(instanceId))
            {
                if (sk == null) return "";
                // MatchingDeviceId is tried first, then HardwareID as either a multi-string or a
                // single string; the first id that parses wins.
                string model = ParseHardwareModel((sk.GetValue("MatchingDeviceId") as string ?? "").Trim());
                if (model.Length > 0) return model;

                object raw = sk.GetValue("HardwareID");
                string[] multi = raw as string[];
                if (multi != null)
                {
                    foreach (string id in multi)
                    {
                        model = ParseHardwareModel(id);
                        if (model.Length > 0) return model;
                    }
                }
                else if (raw is string)
                {
                    model = ParseHardwareModel((string)raw);
                    if (model.Length > 0) return model;
                }
                return "";
            }
        }

        private static RegistryKey OpenNicKey(string instanceId)
        {
            string target = NormalizeGuid(instanceId);
            if (target.Length == 0) return null;
            try
            {
                // 找不到返回 null 表示"未知"；返回的子键由调用方释放
                using (RegistryKey classKey = Registry.LocalMachine.OpenSubKey(NicClassKey))
                {
                    if (classKey == null) return null;
                    foreach (string name in classKey.GetSubKeyNames())
                    {
                        if (name.Length != 4) continue;
                        // Keys that do not match are disposed here. The matching key is returned
                        // still open, and the caller takes ownership of it.
                        RegistryKey sk = classKey.OpenSubKey(name);
                        if (sk == null) continue;
                        if (!NormalizeGuid((sk.GetValue("NetCfgInstanceId") as string) ?? "").Equals(target, StringComparison.OrdinalIgnoreCase))
                        { sk.Dispose(); continue; }
                        return sk;
                    }
                }
            }
            catch (Exception ex)
            {
                // 打不开 ⇒ 未知(null 哨兵)
                ReportReadFailureOnce(5, "OpenNicKey 网卡类键枚举失败 (按未找到 null 返回)", ex);
            }
            return null;
        }

        private static string ParseHardwareModel(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return "";
            string u = id.ToUpperInvariant();
            // Example: "PCI\VEN_ABCD&DEV_12F0&SUBSYS" gives "PCI ABCD:12F0". PCI markers are
            // checked before USB VID_/PID_, so a string with both is reported as PCI.
            int venIdx = u.IndexOf("VEN_", StringComparison.Ordinal), devIdx = u.IndexOf("DEV_", StringComparison.Ordinal);
            if (venIdx >= 0 && devIdx >= 0) return "PCI " + TakeHex(u, venIdx + 4, 4) + ":" + TakeHex(u, devIdx + 4, 4);
            int venUsb = u.IndexOf("VID_", StringComparison.Ordinal), pidUsb = u.IndexOf("PID_", StringComparison.Ordinal);
            if (venUsb >= 0 && pidUsb >= 0) return "USB " + TakeHex(u, venUsb + 4, 4) + ":" + TakeHex(u, pidUsb + 4, 4);
            return "";
        }

        private static string TakeHex(string s, int start, int len)
        {
            if (start < 0 || start >= s.Length) return "";
            int l = Math.Min(len, s.Length - start);
            char[] c = new char[l];
            int j = 0;
            // Takes up to len hex characters and stops at the first non-hex one. The input is
            // already uppercase, so only A to F needs to be accepted.
            for (int i = 0; i < l; i++)
            {
                char ch = s[start + i];
                if ((ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'F')) c[j++] = ch;
                else break;
            }
            return j > 0 ? new string(c, 0, j) : "";
        }

        // 为 PhysicalEthernetNic 归一化 NetCfgInstanceId
        // 兼容 PCAP 设备名(NPF_{GUID})，以及 .NET 的字符串大小写比较
        public static string NormalizeGuid(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            string u = id.Trim();
            // Example: "\Device\NPF_{AbC-12}" loses the device prefix, the NPF_ prefix and the
            // braces, and becomes "abc-12".
            int idx = u.IndexOf(@"\Device\", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0) u = u.Substring(idx + @"\Device\".Length);
            if (u.StartsWith("NPF_", StringComparison.OrdinalIgnoreCase)) u = u.Substring(4);
            return u.Trim(new char[] { '{', '}' }).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// 读一个 int 标量（REG_DWORD 或可解析为 int 的字符串）。
        /// 值不在或类型不对一律返回 0。
        /// </summary>
        private static int RegInt(RegistryKey sk, string name)
        {
            object raw = sk.GetValue(name);
            if (raw is int) return (int)raw;
            string s = raw as string;
            int parsed;
            if (s != null && int.TryParse(s, out parsed)) return parsed;
            return 0;
        }

        static PhysicalEthernetNic()
        {
            // Set once in the static constructor, before any member that compares UpperBind
            // entries against it can run.
            ProtocolComponentName = "Garlavex" + "RT" + "Eth";
        }

        private static readonly string ProtocolComponentName;
    }

    /// <summary>
    /// MAC 地址归一化：去掉 : - . 和空格并转小写，供不同来源的 MAC 文本互相比较。
    /// 空值与任何值都不相等。
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal static class MacNormalizer
    {
        public static string Normalize(string mac)
        {
            if (string.IsNullOrWhiteSpace(mac)) return "";
            // Example: "AA:BB-cc.dd ee" becomes "aabbccddee", so colon, dash, dot and spaced forms
            // of the same address compare equal.
            return mac.Replace(":", "").Replace("-", "").Replace(".", "").Replace(" ", "").Trim().ToLowerInvariant();
        }

        public static bool IsSame(string a, string b)
        {
            string na = Normalize(a), nb = Normalize(b);
            // The length test makes two blank or separator-only inputs unequal, even though both
            // normalize to "".
            return na.Length > 0 && na == nb;
        }
    }
}
