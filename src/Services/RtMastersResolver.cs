/*
 * Works out the RT master count. TryParseExplicit validates the text given after --rt-masters.
 * Without that argument, TryReadCurrent probes three sources in priority order: the live
 * Parameters DWORD, the ReservedCpuSets mask popcount, then the stash's declared value.
 * ResolveFrom turns a null result into DefaultMasters. Each source must fall within 1..4, and
 * values that are missing, out of range, of the wrong kind or unreadable are logged and skipped.
 * Every registry access here is read-only.
 */
using System;
using Microsoft.Win32;

namespace DXApplication1.Services;

/// <summary>RT 主站数的解析: 外带参数 <c>--rt-masters=N</c> 的校验,
/// 以及从活位置 / ReservedCpuSets 掩码 / 保留仓推算当前值。</summary>
public static class RtMastersResolver
{
    private static readonly string ParametersKeyPath = CmdTokens.EthParametersKey; // 活位置 Parameters
    private static readonly string StashKeyPath = CmdTokens.RealtimeProfileKey; // 保留仓
    /// <summary>
    /// These value names match the ones RtMastersPersistence writes; the two copies must stay in
    /// step.
    /// </summary>
    private const string CoresValueName = "RtReservedCores"; // Parameters DWORD
    private const string DeclaredValueName = "RtMastersDeclared"; // 保留仓声明值
    /// <summary>RT 主站数合法区间 1..4。</summary>
    private const int MinMasters = 1;
    private const int MaxMasters = 4;

    /// <summary>无可判值时使用的内建默认值 (1)。</summary>
    public const int DefaultMasters = 1;

    /// <summary>无外带参数时: 按 <see cref="TryReadCurrent"/> 取当前值, 取不到则用 <see cref="DefaultMasters"/>。</summary>
    public static int ResolveUnspecified() => ResolveFrom(TryReadCurrent());

    /// <summary><paramref name="current"/> 在合法区间内就用它, 否则返回内建默认值。</summary>
    public static int ResolveFrom(int? current) => current is >= MinMasters and <= MaxMasters ? current.Value : DefaultMasters;

    /// <summary>解析 `--rt-masters=N`, <paramref name="raw"/> 是 '=' 后的原始文本。
    /// 合法 → true + <paramref name="value"/>; 空/非整数/越界 → false + <paramref name="error"/>。</summary>
    public static bool TryParseExplicit(string? raw, out int value, out string error)
    {
        // value is set to the default on every failure path, so callers must check the return
        // value rather than value.
        value = DefaultMasters;
        if (string.IsNullOrWhiteSpace(raw))
        {
            error = $"--rt-masters 后面缺少主站数值 (合法区间 {MinMasters}..{MaxMasters})";
            return false;
        }
        // The text is trimmed first, so " 3 " parses to 3. "abc" fails here, while "5" parses and
        // then fails the range check below.
        if (!int.TryParse(raw.Trim(), out var n))
        {
            error = $"--rt-masters 的值不是整数: \"{raw}\" (合法区间 {MinMasters}..{MaxMasters})";
            return false;
        }
        if (n is < MinMasters or > MaxMasters)
        {
            error = $"--rt-masters 越界: {n} (合法区间 {MinMasters}..{MaxMasters})";
            return false;
        }
        value = n;
        error = "";
        return true;
    }

    /// <summary>推算当前主站数 (任一层合法即返回):
    /// <para>① 活位置 Parameters\RtReservedCores;</para>
    /// <para>② ReservedCpuSets 掩码 popcount (1..4 合法);</para>
    /// <para>③ 保留仓 RtMastersDeclared (声明值, 不代表已生效);</para>
    /// <para>④ 都判不出 → null。</para></summary>
    public static int? TryReadCurrent()
    {
        // The live value wins even when the mask disagrees. For example, Parameters = 2 with a
        // three-bit mask returns 2.
        var fromParams = TryReadDword(ParametersKeyPath, CoresValueName, "活位置 Parameters");
        if (fromParams is not null)
        {
            InstallerLogger.Info("RtMasters", $"取值来源①: 活位置 Parameters\\RtReservedCores={fromParams.Value}");
            return fromParams;
        }

        // A count outside 1..4, such as 0 when no bits are reserved, falls through to the stash.
        var cores = RtMastersCapacity.PopCount(RtMastersCapacity.TryReadMask());
        if (cores is >= MinMasters and <= MaxMasters)
        {
            InstallerLogger.Info("RtMasters", $"活位置无 RtReservedCores (容器被删/驱动未建), 取值来源②: ReservedCpuSets 权威掩码回算 = {cores}");
            return cores;
        }

        // The stash holds only what was last requested, which may never have reached the driver.
        var stash = TryReadDword(StashKeyPath, DeclaredValueName, "RT 配置保留仓");
        if (stash is not null)
        {
            InstallerLogger.Info("RtMasters", $"活位置/掩码都判不出, 取值来源③: 保留仓 RtMastersDeclared={stash.Value} (声明值, 不代表已生效)");
            return stash;
        }

        InstallerLogger.Warn("RtMasters", $"活位置/掩码/保留仓都判不出 RT 主站数, 本次按默认 {DefaultMasters} 处理");
        // A null result makes ResolveUnspecified fall back to DefaultMasters.
        return null;
    }

    /// <summary>从 HKLM 读一个合法区间内的 DWORD; 键或值缺失、类型不符、越界或读失败时返回 null。
    /// <paramref name="label"/> 是日志用的可读名。</summary>
    private static int? TryReadDword(string keyPath, string valueName, string label)
    {
        try
        {
            using var mk = Registry.LocalMachine.OpenSubKey(keyPath, writable: false);
            if (mk is null) return null;
            // A DWORD arrives as an int. Any other kind, such as REG_SZ "2", fails the int test
            // below and is logged as out of range.
            var v = mk.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (v is null) return null;
            // A DWORD above int.MaxValue reads back as a negative int, so it is rejected like 0 or
            // 7.
            if (v is int i && i is >= MinMasters and <= MaxMasters) return i;
            InstallerLogger.Warn("RtMasters", $"{label} 的 {valueName} 不在 {MinMasters}..{MaxMasters} ({v}), 跳下一级取值");
            return null;
        }
        catch (Exception ex)
        {
            // Read errors such as access denial are treated like an absent value, so resolution
            // continues with the next source.
            InstallerLogger.Warn("RtMasters", $"读 {label}\\{valueName} 失败 (跳下一级): {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }
}
