/*
 * Determines the effective number of concurrent masters on this machine. ResolveEffective takes
 * the set-bit count of the kernel ReservedCpuSets binary value when it lies in 1–4. Otherwise it
 * uses a 1–4 DWORD recorded under the parameters key, and failing that the caller's request
 * clamped to 1–4. Describe turns that result into a report and flags any difference from the
 * request.
 */
using System.Text;

using Microsoft.Win32;

namespace DXApplication1.Services;

/// <summary>
/// 本机【可并发主站数】的判据。
/// 优先读内核 ReservedCpuSets 掩码（1 的个数 = RT 核数）；
/// 掩码不可用时读 Parameters\RtReservedCores 记账副本；都读不到按本次请求（夹在 1–4）。
/// </summary>
public static class RtMastersCapacity
{
    private const string KernelKeyPath = "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel";
    private const string ReservedCpuSetsValue = "ReservedCpuSets";
    private const string RtReservedCoresValue = "RtReservedCores";

    private const int MinMasters = 1;
    private const int MaxMasters = 4;
    private const string LogModule = "RtMasters";

    /// <summary>
    /// 读 ReservedCpuSets 掩码。键/值不存在或读失败 = null。
    /// </summary>
    public static byte[]? TryReadMask()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(KernelKeyPath, writable: false);
            // The as byte[] cast gives null for a missing key, a missing value or a value that is
            // not binary.
            return key?.GetValue(ReservedCpuSetsValue, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as byte[];
        }
        catch (Exception ex)
        {
            InstallerLogger.Warn(LogModule, $"读 ReservedCpuSets 掩码失败: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>掩码里 1 的个数 = RT 核数 = 有效主站上限。mask=null → 0。</summary>
    public static int PopCount(byte[]? mask)
    {
        if (mask is null) return 0;
        int bits = 0;
        // Set bits are counted byte by byte: for example, {0x0C, 0x01} gives 2 + 1 = 3.
        foreach (byte b in mask)
        {
            for (int i = 0; i < 8; i++)
            {
                if ((b & (1 << i)) != 0) bits++;
            }
        }
        return bits;
    }

    /// <summary>
    /// 读 Parameters\RtReservedCores 记账副本。值不存在、不是 1–4 的整数或读失败 = null。
    /// </summary>
    public static int? TryReadAppliedCores()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(CmdTokens.EthParametersKey, writable: false);
            // Only a DWORD, which the registry API returns as int, in the range 1–4 is accepted;
            // anything else reads as null.
            if (key?.GetValue(RtReservedCoresValue) is int n && n is >= MinMasters and <= MaxMasters)
                return n;
            return null;
        }
        catch (Exception ex)
        {
            InstallerLogger.Warn(LogModule, $"读 Parameters\\RtReservedCores 失败: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 有效主站数：ReservedCpuSets 掩码 → RtReservedCores 记账副本 → 本次请求（夹在 1–4）。
    /// <paramref name="source"/> 说明取自哪一处。
    /// </summary>
    public static int ResolveEffective(int requested, out string source)
    {
        int fromMask = PopCount(TryReadMask());
        // A count of 0 (no mask) or above 4 falls through to the next source.
        if (fromMask is >= MinMasters and <= MaxMasters)
        {
            source = "ReservedCpuSets 权威掩码";
            return fromMask;
        }

        if (TryReadAppliedCores() is int applied)
        {
            source = "Parameters\\RtReservedCores 记账副本";
            return applied;
        }

        // 两处都取不到 = 按本次请求
        source = "无可判容量 (按本次请求)";
        // For example, a request of 0 or below gives 1, a request of 9 gives 4, and 3 stays 3.
        return requested >= MinMasters ? Math.Min(requested, MaxMasters) : MinMasters;
    }

    public static string Describe(int requested)
    {
        int effective = ResolveEffective(requested, out string source);
        byte[]? mask = TryReadMask();
        string maskText = mask is { Length: > 0 } ? FormatMask(mask) : "缺失";

        var text = $"本机可并发主站数 = {effective}"
            + $"（RT 核 = {effective} 颗, ReservedCpuSets={maskText}, 来源: {source}）";

        // For example, a request of 2 while the mask has one bit set gives effective 1 and appends
        // the reinstall-and-reboot hint.
        if (requested != effective)
            text += $"；本次安装请求 = {requested} — 请求未生效, 需以 --rt-masters {requested} 重装并重启";

        return text;
    }

    /// <summary>十六进制显示掩码，高位在左。</summary>
    private static string FormatMask(byte[] mask)
    {
        var sb = new StringBuilder(mask.Length * 2);
        // 注意：高位字节在注册表里排在 **末尾**（小端）—— 从尾读起来才是人读的样子。
        for (int i = mask.Length - 1; i >= 0; i--) sb.Append(mask[i].ToString("X2"));
        // For example, stored bytes {0x0C, 0x01} print as 0x010C.
        return "0x" + sb.ToString();
    }
}
