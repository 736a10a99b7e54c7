/*
 * Checks, before setup, whether the network configuration tool exists in the system directory, and
 * reports the answer as a PreflightResult. Check finds the system folder, probes for the file, and
 * passes a found, missing or undecidable answer through PreflightJudge.JudgeNetcfg to get Pass,
 * Reject or Unknown. Exceptions also become Unknown. PreflightJudge also merges several
 * reboot-pending source states into one verdict.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DXApplication1.Services;

using DXApplication1.Models;

public readonly record struct PreflightResult(
    string GateName,
    GateVerdict Verdict,
    string Detail,
    string Warning = "")
{
    public bool Passed => Verdict == GateVerdict.Pass;

    /// <summary>
    /// Unknown blocks as well as Reject, so a gate that cannot decide does not let setup proceed.
    /// </summary>
    public bool Blocks => Verdict != GateVerdict.Pass;

    public static PreflightResult Pass(string gate, string detail = "通过", string warning = "") =>
        new(gate, GateVerdict.Pass, detail, warning);

    public static PreflightResult Reject(string gate, string detail) =>
        new(gate, GateVerdict.Reject, detail, "");

    public static PreflightResult Unknown(string gate, string detail) =>
        new(gate, GateVerdict.Unknown, detail, "");
}

internal static class PreflightJudge
{
    internal enum SourceState { Clear, Pending, Unreadable }

    internal readonly record struct ProbeReading(
        SourceState State,
        string Reason,
        string Evidence,
        string Warning = "");

    /// <summary>
    /// A null reading, where the probe itself failed, maps to Unknown rather than Pass or Reject.
    /// </summary>
    internal static GateVerdict JudgeNetcfg(bool? exists) => exists switch
    {
        true => GateVerdict.Pass,
        false => GateVerdict.Reject,
        _ => GateVerdict.Unknown,
    };

    /// <summary>
    /// Pending outranks Unreadable: [Unreadable, Pending] gives Reject, [Clear, Unreadable] gives
    /// Unknown, and an empty list gives Pass.
    /// </summary>
    internal static GateVerdict JudgeRebootPending(IReadOnlyList<SourceState> sources)
    {
        bool pending = false;
        bool unreadable = false;
        foreach (SourceState state in sources)
        {
            if (state == SourceState.Pending) pending = true;
            else if (state == SourceState.Unreadable) unreadable = true;
        }
        if (pending) return GateVerdict.Reject;
        if (unreadable) return GateVerdict.Unknown;
        return GateVerdict.Pass;
    }
}

public sealed class NetcfgGate : IPreflightGate
{
    public string Name => "网络配置组件";

    public bool AppliesTo(SetupAction action) => action != SetupAction.Uninstall;

    public PreflightResult Check(string installRoot)
    {
        try
        {
            string systemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // Without a usable system folder the file cannot be located, so the verdict is
            // Unknown, not Reject.
            if (!SystemDirs.IsUsableDir(systemDir))
                return PreflightResult.Unknown(Name,
                    $"系统目录解析不出来, 无法确认网络配置组件 {CmdTokens.NetcfgExe} (判不了, 不放行)");
            string path = Path.Combine(systemDir, CmdTokens.NetcfgExe);
            switch (PreflightJudge.JudgeNetcfg(ProbeFileExists(systemDir, path)))
            {
                case GateVerdict.Pass: return PreflightResult.Pass(Name, path);
                case GateVerdict.Reject:
                    return PreflightResult.Reject(Name,
                        $"系统缺少网络配置组件 {CmdTokens.NetcfgExe}, 无法安装网络协议。请先修复系统组件。");
                default:
                    return PreflightResult.Unknown(Name,
                        $"网络配置组件 {CmdTokens.NetcfgExe} 无法确认 (判不了, 不放行): {path}");
            }
        }
        catch (Exception ex)
        {
            // A failure in any step above is reported as Unknown, with the exception type and
            // message.
            return PreflightResult.Unknown(Name,
                $"网络配置组件无法确认 (判不了, 不放行): {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static bool? ProbeFileExists(string systemDir, string path)
    {
        // A false here is not final: the directory listing below decides, only an empty listing
        // yields false (Reject), and a failing listing yields null (Unknown).
        if (File.Exists(path)) return true;
        try
        {
            return Directory.GetFileSystemEntries(systemDir, CmdTokens.NetcfgExe).Length > 0;
        }
        catch
        {
            return null;
        }
    }
}
