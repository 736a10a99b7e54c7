/*
 * Runs five probes for leftovers of the product and folds them into one verdict. Each probe goes
 * through Probe, which puts its name in found when it returns true, and in unknown with the
 * exception text when it throws. Detect then ranks found over unknown over nothing, and logs the
 * result.
 */
using Microsoft.Win32;

namespace DXApplication1.Services;

/// <summary>产品痕迹探测的结论与依据。</summary>
public sealed class PresenceReport
{
    public PresenceVerdict Verdict { get; init; }

    /// <summary>找到的痕迹, 或判不了的那几项及原因。</summary>
    public string Detail { get; init; } = string.Empty;
}

/// <summary>
/// 本机有没有本产品的痕迹 (只读): 驱动服务键、协议注册、安装目录里的产品文件、卸载入口、产品注册表值
/// (防重置封条族与机器角色 RT 值不算, 卸载也不删它们)。任一项找到 = Any; 每项都答了且都没有 = None; 有一项答不了 = Undeterminable。
/// </summary>
public static class ProductPresence
{
    private const string LogModule = "ProductPresence";

    public static PresenceReport Detect(string? installRoot)
    {
        var found = new List<string>();
        var unknown = new List<string>();
        Probe("驱动服务键", () => KeyExists(CmdTokens.EthServiceKey), found, unknown);
        Probe("协议注册", () => DriverManager.IsProtocolRegistered(CmdTokens.EthServiceWord, throwOnProbeError: true), found, unknown);
        // A null installRoot checks the default root; any fingerprint state other than Match or
        // Mismatch throws, so this probe is reported as undeterminable rather than absent.
        Probe("安装目录产品文件", () => InstallRootAdmission.IsProductDirectory(installRoot ?? InstallRootAdmission.DefaultRoot) switch
        {
            FingerprintState.Match => true,
            FingerprintState.Mismatch => false,
            _ => throw new IOException("产品指纹文件读不到"),
        }, found, unknown);
        Probe("卸载入口", () => KeyExists(InstallRootAdmission.UninstallEntryRegistryPath), found, unknown);
        Probe("产品注册表值", HasProductValues, found, unknown);

        // A single hit wins even when other probes failed: one found and two unknown still gives
        // Any.
        var report = found.Count > 0
            ? new PresenceReport { Verdict = PresenceVerdict.Any, Detail = "找到: " + string.Join("、", found) }
            : unknown.Count > 0
                ? new PresenceReport { Verdict = PresenceVerdict.Undeterminable, Detail = "判不了: " + string.Join("; ", unknown) }
                : new PresenceReport { Verdict = PresenceVerdict.None, Detail = "各项都没有" };
        InstallerLogger.Info(LogModule, $"产品痕迹: {report.Verdict} — {report.Detail}");
        return report;
    }

    private static void Probe(string name, Func<bool> probe, List<string> found, List<string> unknown)
    {
        try
        {
            if (probe()) found.Add(name);
        }
        catch (Exception ex)
        {
            unknown.Add($"{name} ({ex.GetType().Name}: {ex.Message})");
        }
    }

    private static bool KeyExists(string path)
    {
        using RegistryKey key = Registry.LocalMachine.OpenSubKey(path);
        return key != null;
    }

    private static bool HasProductValues()
    {
        using RegistryKey key = Registry.LocalMachine.OpenSubKey(CmdTokens.SoftwareProductKey);
        // Value names and subkey names both count; names in the grace seal family or the
        // machine-role values are ignored, so a key holding only those reads as no presence. A
        // missing key is also false.
        return key != null && key.GetValueNames().Concat(key.GetSubKeyNames())
            .Any(n => !Garlavex.EtherCAT.Ledger.GraceSealLedger.IsSealValueName(n) && !RtProfilePreserver.IsMachineRoleValue(n));
    }
}
