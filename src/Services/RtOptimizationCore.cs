/*
 * Applies two real-time tuning settings and records each one as a receipt item. Run first handles
 * the kernel ReservedCpuSets mask. If a mask is available and no cancellation was requested, it
 * pins each bound physical NIC's interrupt affinity to the same cores. It then writes a JSON
 * receipt, and only after that honours cancellation. Each setting passes through Apply, which
 * compares text forms of its before and target values, and through Record, which updates the
 * counters and reports. JudgeReceipt and ReadLastReceipt later read the newest receipt back.
 */
using System.Text.Json;
using Microsoft.Win32;
using PritaRia;

namespace DXApplication1.Services;

/// <summary>
/// RT 优化本体。只写活代码读回的两处:
/// ① 内核 ReservedCpuSets 掩码 (REG_BINARY, 编号最高的 rtMasters 个逻辑处理器), 改动需重启;
/// ② EtherCAT 网卡 (绑定 GarlavexRTEth 的物理网卡) 设备实例的中断亲和
///    (Device Parameters\Interrupt Management\Affinity Policy: DevicePolicy + AssignmentSetOverride), 钉到同一组 RT 核。
/// 每次执行在 %ProgramData%\GarlavexEtherCAT\rt_backup 留一份回执 (每项 前值/后值/结果, 加 DryRun)。
/// </summary>
public sealed class RtOptimizationCore
{
    private const string LogModule = "RtOptimization";
    private const string KernelKeyPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel";
    private const string ReservedCpuSetsValue = "ReservedCpuSets";
    private const string EnumKeyPath = @"SYSTEM\CurrentControlSet\Enum";
    private const string AffinityPolicySubPath = @"Device Parameters\Interrupt Management\Affinity Policy";
    private const string DevicePolicyValue = "DevicePolicy";
    private const string AssignmentSetOverrideValue = "AssignmentSetOverride";
    /// <summary>IrqPolicySpecifiedProcessors: 中断只投递到 AssignmentSetOverride 指定的处理器。</summary>
    private const int IrqPolicySpecifiedProcessors = 4;

    // 回执里每项的结果
    private const string OutcomeUnchanged = "Unchanged";
    private const string OutcomeModified = "Modified";
    private const string OutcomeFailed = "Failed";
    /// <summary>演练: 将会写入, 未写。</summary>
    private const string OutcomePlanned = "Planned";
    /// <summary>既没写也核对不了 (例如找不到网卡的设备实例)。</summary>
    private const string OutcomeUndetermined = "Undetermined";

    private static string ReceiptDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GarlavexEtherCAT", "rt_backup");

    private readonly bool _dryRun;
    private readonly IProgress<string>? _progress;
    private readonly int _rtMasters;
    /// <summary>
    /// True when the caller chose the RT master count; false means an existing mask that already
    /// reserves 1 to 4 cores is kept.
    /// </summary>
    private readonly bool _rtMastersExplicit;
    private readonly List<ReceiptItem> _items = new();

    public RtOptimizationCore(bool dryRun, IProgress<string>? progress, int rtMasters, bool rtMastersExplicit)
    {
        _dryRun = dryRun;
        _progress = progress;
        _rtMasters = rtMasters;
        _rtMastersExplicit = rtMastersExplicit;
    }

    /// <summary>
    /// Modified also counts dry-run Planned items, while NeedsReboot is set only by real writes
    /// whose read-back matched.
    /// </summary>
    public int Modified { get; private set; }
    public int Unchanged { get; private set; }
    public int Failed { get; private set; }
    public bool NeedsReboot { get; private set; }
    /// <summary>失败项的回执编号 (Id)。</summary>
    public List<int> FailedItems { get; } = new();

    public RtOptimizationResult Run(CancellationToken cancellationToken = default)
    {
        _progress?.Report($"RT 优化{(_dryRun ? " (演练, 不写系统)" : "")}: RT 主站数 {_rtMasters}{(_rtMastersExplicit ? "" : " (沿用本机)")}");
        byte[]? rtMask = ApplyReservedCpuSets();
        // 掩码算不出 (主站数不可用) 时网卡中断无核可钉, 只留掩码那一项失败。
        // 掩码之后取消: 不再钉网卡, 回执照写 (记下已改的掩码), 再抛取消。
        if (rtMask != null && !cancellationToken.IsCancellationRequested) ApplyNicAffinity(rtMask);
        // The receipt is written even when cancellation skipped the NIC step, so a mask already
        // changed is still on record; ThrowIfCancellationRequested then raises
        // OperationCanceledException instead of returning a result.
        WriteReceipt();
        cancellationToken.ThrowIfCancellationRequested();

        // RtOptimization 模块的 NOTE 行会落盘, 格式即日志尾部判读所认的「RT 优化完成: 修改 N 项」。
        InstallerLogger.Notice(LogModule, $"RT 优化完成: 修改 {Modified} 项, 已在位 {Unchanged} 项, 失败 {Failed} 项{(_dryRun ? " (演练)" : "")}");
        // Undetermined items count toward none of Modified, Unchanged or Failed, so their names
        // are returned separately.
        return new RtOptimizationResult(Modified, Unchanged, Failed, NeedsReboot, true, _dryRun, FailedItems.ToArray())
        {
            IndeterminateSettings = _items.Where(i => i.Outcome == OutcomeUndetermined).Select(i => i.Name).ToArray()
        };
    }

    /// <summary>① ReservedCpuSets。显式主站数: 掩码须恰为 rtMasters 个核; 沿用本机: 已有 1–4 个核的掩码即在位。
    /// 返回网卡中断要钉的掩码 (在位的或要写的), 主站数不可用时 null。</summary>
    private byte[]? ApplyReservedCpuSets()
    {
        var item = NewItem(ReservedCpuSetsValue, $@"HKLM\{KernelKeyPath}");
        byte[]? before = RtMastersCapacity.TryReadMask();
        int cores = RtMastersCapacity.PopCount(before);
        // With an explicit count the current mask must have exactly that many bits set; otherwise
        // any mask with 1 to 4 bits counts as in place. Passing the same text as before and target
        // makes Apply record Unchanged without writing.
        if (_rtMastersExplicit ? cores == _rtMasters : cores is >= 1 and <= 4)
        {
            Apply(item, Hex(before), Hex(before), () => { }, () => null);
            return before;
        }

        // The mask is a 64-bit value, so at most 64 processors are considered, and the master
        // count must stay below that number to leave at least one core to the system.
        int cpus = Math.Min(Environment.ProcessorCount, 64);
        if (_rtMasters is < 1 or > 4 || _rtMasters >= cpus)
        {
            item.Before = item.After = Hex(before);
            Record(item, OutcomeFailed, $"RT 主站数 {_rtMasters} 不可用 (合法 1..4, 且须给系统留至少 1 个核; 本机 {cpus} 个逻辑处理器)");
            return null;
        }
        ulong bits = 0;
        // Sets the highest-numbered rtMasters bits. Example: 8 processors and 2 masters set bits 6
        // and 7, giving 0xC0, whose 8 bytes on a little-endian machine read C000000000000000 in
        // hex.
        for (int i = cpus - _rtMasters; i < cpus; i++) bits |= 1UL << i;
        byte[] target = BitConverter.GetBytes(bits);

        Apply(item, Hex(before), Hex(target), () =>
        {
            using var kernel = Registry.LocalMachine.OpenSubKey(KernelKeyPath, true)
                ?? throw new InvalidOperationException($"无法打开 HKLM\\{KernelKeyPath}");
            kernel.SetValue(ReservedCpuSetsValue, target, RegistryValueKind.Binary);
        }, () => Hex(RtMastersCapacity.TryReadMask()));
        // The target is returned even when the write failed or was only planned, so the NIC step
        // still aims at the same cores.
        return target;
    }

    /// <summary>② EtherCAT 网卡中断亲和: 类键实例经设备实例的 Driver 值 ({类 GUID}\0001) 找回 Enum 下的设备键。</summary>
    private void ApplyNicAffinity(byte[] rtMask)
    {
        var nics = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // Driver 引用 → 网卡 GUID
        var devices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // Driver 引用 → Enum 相对路径
        try
        {
            var bound = PhysicalEthernetNic.CollectGarlavexRtEthBoundGuids();
            // The last segment of the class key path is the class GUID, used to rebuild the
            // "<class GUID>\<subkey>" form that a device's Driver value holds.
            string classGuid = PhysicalEthernetNic.NicClassKey.Substring(PhysicalEthernetNic.NicClassKey.LastIndexOf('\\') + 1);
            using (var classKey = Registry.LocalMachine.OpenSubKey(PhysicalEthernetNic.NicClassKey))
            {
                foreach (var name in classKey?.GetSubKeyNames() ?? Array.Empty<string>())
                {
                    // Only four-character subkey names are treated as adapter instances; other
                    // subkeys are skipped.
                    if (name.Length != 4) continue;
                    using var sk = classKey!.OpenSubKey(name);
                    string guid = PhysicalEthernetNic.NormalizeGuid(sk?.GetValue(CmdTokens.NicRegValueName) as string ?? "");
                    // Keyed by the same text a device instance stores in its Driver value, so the
                    // Enum scan below finds the device by lookup.
                    if (bound.Contains(guid)) nics[$@"{classGuid}\{name}"] = guid;
                }
            }
            // Finding no bound NIC is recorded as Undetermined, not Failed, so it does not stop
            // JudgeReceipt from reporting done.
            if (nics.Count == 0)
            {
                Record(NewItem("EtherCAT 网卡中断亲和", $@"HKLM\{PhysicalEthernetNic.NicClassKey}"), OutcomeUndetermined, "未发现绑定 GarlavexRTEth 的物理网卡");
                return;
            }

            // 与 RtProfilePreserver 同样按 <bus>\<device>\<instance> 三层扫 Enum 树。
            using var enumRoot = Registry.LocalMachine.OpenSubKey(EnumKeyPath);
            foreach (var bus in enumRoot?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using var busKey = enumRoot!.OpenSubKey(bus);
                foreach (var dev in busKey?.GetSubKeyNames() ?? Array.Empty<string>())
                {
                    using var devKey = busKey!.OpenSubKey(dev);
                    foreach (var inst in devKey?.GetSubKeyNames() ?? Array.Empty<string>())
                    {
                        using var instKey = devKey!.OpenSubKey(inst);
                        // A device whose Driver value matches a bound NIC maps to its
                        // bus\device\instance path; if several match, the last one scanned wins.
                        if (instKey?.GetValue("Driver") is string driver && nics.ContainsKey(driver))
                            devices[driver] = $@"{bus}\{dev}\{inst}";
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // An exception anywhere in the class or Enum scan records a single Undetermined item
            // and skips every NIC.
            Record(NewItem("EtherCAT 网卡中断亲和", $@"HKLM\{EnumKeyPath}"), OutcomeUndetermined, $"网卡设备枚举失败: {ex.GetType().Name}: {ex.Message}");
            return;
        }

        // The target uses the same text form ReadPolicy produces, such as "DevicePolicy=4;
        // AssignmentSetOverride=C000000000000000", so an instance already set that way is
        // Unchanged.
        string target = PolicyText(IrqPolicySpecifiedProcessors, rtMask);
        foreach (var nic in nics)
        {
            if (!devices.TryGetValue(nic.Key, out var device))
            {
                Record(NewItem($"网卡 {nic.Value} 中断亲和", $@"HKLM\{PhysicalEthernetNic.NicClassKey}"), OutcomeUndetermined, "Enum 树下找不到该网卡的设备实例");
                continue;
            }
            string policyPath = $@"{EnumKeyPath}\{device}\{AffinityPolicySubPath}";
            var item = NewItem($"网卡 {nic.Value} 中断亲和", $@"HKLM\{policyPath}");
            try
            {
                // ReadPolicy returns null when the policy key does not exist, which never equals
                // the target, so the key is created and both values are written.
                Apply(item, ReadPolicy(policyPath), target, () =>
                {
                    using var key = Registry.LocalMachine.CreateSubKey(policyPath, true)
                        ?? throw new InvalidOperationException($"无法打开 HKLM\\{policyPath}");
                    key.SetValue(DevicePolicyValue, IrqPolicySpecifiedProcessors, RegistryValueKind.DWord);
                    key.SetValue(AssignmentSetOverrideValue, rtMask, RegistryValueKind.Binary);
                }, () => ReadPolicy(policyPath));
            }
            catch (Exception ex)
            {
                // Reached when reading the current policy throws before Apply starts; errors in
                // the write or read-back are caught inside Apply itself.
                Record(item, OutcomeFailed, $"读中断亲和失败: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>一项设定: 前值即目标 = 已在位; 演练 = 只记将写的值; 否则写入并回读核对。</summary>
    private void Apply(ReceiptItem item, string? before, string? target, Action write, Func<string?> readBack)
    {
        // After starts equal to Before, so an unchanged, planned or failed write leaves the
        // receipt showing the current value.
        item.Before = item.After = before;
        if (before == target) { Record(item, OutcomeUnchanged); return; }
        if (_dryRun) { Record(item, OutcomePlanned, $"将写入 {target}"); return; }
        try
        {
            write();
            // The value is read back rather than assumed, and only an exact text match with the
            // target counts as Modified.
            item.After = readBack();
        }
        catch (Exception ex)
        {
            Record(item, OutcomeFailed, $"写入失败: {ex.GetType().Name}: {ex.Message}");
            return;
        }
        if (item.After == target) Record(item, OutcomeModified);
        else Record(item, OutcomeFailed, $"回读 {item.After ?? "(无)"} ≠ 目标 {target}");
    }

    private ReceiptItem NewItem(string name, string key)
    {
        var item = new ReceiptItem { Id = _items.Count + 1, Name = name, Key = key };
        _items.Add(item);
        return item;
    }

    private void Record(ReceiptItem item, string outcome, string? detail = null)
    {
        item.Outcome = outcome;
        item.Detail = detail;
        string text;
        switch (outcome)
        {
            case OutcomeUnchanged: Unchanged++; text = "已在位"; break;
            // Planned also increments Modified but leaves NeedsReboot false; Undetermined falls to
            // default and changes no counter.
            case OutcomeModified: Modified++; NeedsReboot = true; text = "已写入, 重启后生效"; break;
            case OutcomePlanned: Modified++; text = "演练, 未写"; break;
            case OutcomeFailed: Failed++; FailedItems.Add(item.Id); text = "失败"; break;
            default: text = "判不了"; break;
        }
        string line = $"RT 优化 #{item.Id} {item.Name}: {text}{(detail == null ? "" : $" ({detail})")}";
        _progress?.Report(line);
        if (outcome == OutcomeFailed) InstallerLogger.Error(LogModule, $"{line} @ {item.Key}");
        else InstallerLogger.Info(LogModule, $"{line} @ {item.Key}");
    }

    private void WriteReceipt()
    {
        try
        {
            Directory.CreateDirectory(ReceiptDir);
            // The file name uses local time to the millisecond, while the Time field inside is UTC
            // in round-trip format.
            string path = Path.Combine(ReceiptDir, $"rt_{DateTime.Now:yyyyMMdd_HHmmss_fff}.json");
            var receipt = new { Time = DateTime.UtcNow.ToString("o"), DryRun = _dryRun, RtMasters = _rtMasters, Items = _items };
            File.WriteAllText(path, JsonSerializer.Serialize(receipt, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            InstallerLogger.Info(LogModule, $"RT 优化回执 → {path}");
        }
        catch (Exception ex)
        {
            // A receipt that cannot be written is only logged; Run still returns its counts, and
            // ReadLastReceipt then sees an older receipt or none.
            InstallerLogger.Error(LogModule, $"写 RT 优化回执失败 ({ReceiptDir}): {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// 判一份回执: 非演练、无失败/未写项、至少一项已确认 (修改或在位) 才算完成。
    /// 判不了的项不挡完成, 以「另有判不了: …」列在理由末尾。
    /// </summary>
    public static (bool Done, string Why) JudgeReceipt(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("Items", out var items) || items.ValueKind != JsonValueKind.Array)
            return (false, "回执格式无法识别");
        // Only a literal true DryRun rejects the receipt; a missing DryRun property is treated as
        // a real run.
        if (root.TryGetProperty("DryRun", out var dry) && dry.ValueKind == JsonValueKind.True)
            return (false, "演练回执, 未实际写入");

        int modified = 0, unchanged = 0;
        var notApplied = new List<string>();
        var undetermined = new List<string>();
        foreach (var item in items.EnumerateArray())
        {
            string outcome = Text(item, "Outcome");
            string label = $"#{(item.TryGetProperty("Id", out var id) ? id.ToString() : "?")} {Text(item, "Name")}";
            // Failed, Planned, any other text and a missing Outcome all count as not applied; an
            // empty outcome is labelled as having no result.
            if (outcome == OutcomeModified) modified++;
            else if (outcome == OutcomeUnchanged) unchanged++;
            else if (outcome == OutcomeUndetermined) undetermined.Add(label);
            else notApplied.Add($"{label} ({(outcome.Length == 0 ? "无结果" : outcome)})");
        }
        // Example: items Modified and Undetermined give done, with the undetermined label
        // appended; add one Failed item and the receipt is not done. A receipt whose items are all
        // Undetermined is also not done.
        if (notApplied.Count > 0) return (false, "未生效: " + string.Join("; ", notApplied));
        if (modified + unchanged == 0) return (false, "回执里没有已确认生效的项");
        string why = $"修改 {modified} 项, 已在位 {unchanged} 项";
        return (true, undetermined.Count == 0 ? why : $"{why}; 另有判不了: {string.Join("; ", undetermined)}");
    }

    /// <summary>判最新一份回执 (按写入时间), 供完成页显示。</summary>
    public static (bool Applied, string Detail) ReadLastReceipt()
    {
        try
        {
            var newest = Directory.Exists(ReceiptDir)
                ? new DirectoryInfo(ReceiptDir).EnumerateFiles("*.json").OrderByDescending(f => f.LastWriteTime).FirstOrDefault()
                : null;
            if (newest == null) return (false, "未找到 RT 优化回执");
            // A read or parse failure lands in the catch and is reported as not applied.
            using var doc = JsonDocument.Parse(File.ReadAllText(newest.FullName));
            return JudgeReceipt(doc.RootElement);
        }
        catch (Exception ex)
        {
            InstallerLogger.Warn(LogModule, $"读 RT 优化回执失败: {ex.GetType().Name}: {ex.Message}");
            return (false, $"RT 优化回执读不了 ({ex.GetType().Name})");
        }
    }

    private static string Text(JsonElement item, string name)
        => item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    private static string? ReadPolicy(string path)
    {
        using var key = Registry.LocalMachine.OpenSubKey(path, false);
        // A DWORD DevicePolicy comes back from the registry as an int; a value of any other type,
        // an absent value, or a missing mask shows as "-".
        return key == null ? null : PolicyText(key.GetValue(DevicePolicyValue) as int?, key.GetValue(AssignmentSetOverrideValue) as byte[]);
    }

    private static string PolicyText(int? devicePolicy, byte[]? assignmentSetOverride)
        => $"{DevicePolicyValue}={devicePolicy?.ToString() ?? "-"}; {AssignmentSetOverrideValue}={Hex(assignmentSetOverride) ?? "-"}";

    /// <summary>
    /// Uppercase hex with no separators; null stays null so absent values compare as equal.
    /// </summary>
    private static string? Hex(byte[]? bytes) => bytes == null ? null : Convert.ToHexString(bytes);

    /// <summary>回执里的一项: 前值/后值以十六进制文本记 (掩码按注册表字节序)。</summary>
    private sealed class ReceiptItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Key { get; set; } = "";
        public string? Before { get; set; }
        public string? After { get; set; }
        public string Outcome { get; set; } = "";
        public string? Detail { get; set; }
    }
}
