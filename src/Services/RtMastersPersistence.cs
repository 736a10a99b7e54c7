/*
 * Records a requested RT master count (1..4) in two HKLM locations. The first is a stash key that
 * holds the declared value and an ISO-8601 UTC timestamp. The second is the driver Parameters key,
 * which holds the applied DWORD and a FILETIME timestamp. Once the range check passes,
 * EnsurePersisted writes the stash first. It then compares the request with the popcount of the
 * ReservedCpuSets mask read through RtMastersCapacity, and only a match lets TryWriteLive run. The
 * stash key is created when missing, but the Parameters key never is.
 */
using System;
using Microsoft.Win32;

namespace DXApplication1.Services;

/// <summary>RT 主站数的持久化。写两个落点:
/// ① 保留仓 HKLM\CmdTokens.RealtimeProfileKey — 声明值 RtMastersDeclared 及其 UTC 时间戳 RtMastersDeclaredUtc;
/// ② 驱动 Parameters 活位置 HKLM\CmdTokens.EthParametersKey — RtReservedCores (DWORD)
///    与 RtReservedApplyTimeStamp (QWORD, 当前 UTC FILETIME)。</summary>
public static class RtMastersPersistence
{
    private const string LogModule = "RtMasters";

    /// <summary>保留仓内的声明值值名。</summary>
    private const string DeclaredValueName = "RtMastersDeclared";
    /// <summary>保留仓内的声明时间戳 (UTC 往返格式)。</summary>
    private const string DeclaredUtcValueName = "RtMastersDeclaredUtc";
    /// <summary>驱动 Parameters 活位置下的值名。</summary>
    private const string AppliedValueName = "RtReservedCores";
    /// <summary>活位置写入时刷新的时间戳值名 (FILETIME)。</summary>
    private const string AppliedTimeStampValueName = "RtReservedApplyTimeStamp";
    private const int MinMasters = 1;
    private const int MaxMasters = 4;

    /// <summary>把 <paramref name="requested"/> 写入保留仓, 掩码容量与之相符时再写入活位置。
    /// 两份都写成功才返回 true。requested 越界 → 直接拒写返回 false;
    /// ReservedCpuSets 掩码 popcount 不等于 requested → 只写保留仓, 返回 false。</summary>
    public static bool EnsurePersisted(int requested, out string detail, out bool needsReboot)
    {
        detail = "";
        needsReboot = false;

        // The range check comes before any registry access, so 0 or 5 writes nothing and leaves
        // needsReboot false.
        if (requested < MinMasters || requested > MaxMasters)
        {
            detail = $"RT 主站数越界 ({requested}), 未持久化";
            InstallerLogger.Warn(LogModule, detail);
            return false;
        }

        // ① 保留仓 (纯声明值, 容器必建)
        bool stashOk = TryWriteStash(requested, out var stashDetail);

        // 掩码没落到 requested → 不写活位置 ②, 但保留仓已记。
        var cores = RtMastersCapacity.PopCount(RtMastersCapacity.TryReadMask());
        // For example, a request for 2 with a three-bit mask gives cores = 3. The stash then holds
        // 2, the live value is left untouched, and the method returns false even if the stash
        // write succeeded; a stash failure shows only inside stashDetail.
        if (cores != requested)
        {
            // The effective capacity and its source only feed this message and do not change what
            // is written.
            var effective = RtMastersCapacity.ResolveEffective(requested, out var src);
            detail = $"本次请求 {requested} 主站未生效: ReservedCpuSets 掩码 popcount={cores} (可判容量 {effective}, 来源: {src}); 保留仓已记 {requested} ({stashDetail})";
            InstallerLogger.Warn(LogModule, detail);
            return false;
        }

        // ② 活位置
        bool liveOk = TryWriteLive(requested, out var liveDetail, out needsReboot);

        // The stash outcome is reported here, but a stash failure alone still logs at Info level,
        // because the log level follows liveOk only.
        detail = $"保留仓 {(stashOk ? "已记录" : "写入失败")} {DeclaredValueName}={requested}; 活位置 {liveDetail}; {RtMastersCapacity.Describe(requested)}";
        if (!liveOk) InstallerLogger.Warn(LogModule, detail);
        else InstallerLogger.Info(LogModule, detail);

        // 两份皆齐才返回真
        return liveOk && stashOk;
    }

    // —— 落点写入 ——

    private static bool TryWriteStash(int requested, out string detail)
    {
        detail = "";
        try
        {
            // CreateSubKey opens the stash key or creates it, so a missing container is not a
            // failure here.
            using var key = Registry.LocalMachine.CreateSubKey(CmdTokens.RealtimeProfileKey, writable: true);
            if (key is null)
            {
                detail = $"无法打开保留仓 HKLM\\{CmdTokens.RealtimeProfileKey}";
                return false;
            }
            key.SetValue(DeclaredValueName, requested, RegistryValueKind.DWord);
            // The "o" format round-trips the UTC instant as text, unlike the live timestamp, which
            // is stored as a QWORD FILETIME.
            key.SetValue(DeclaredUtcValueName, DateTime.UtcNow.ToString("o"), RegistryValueKind.String);
            detail = $"→ HKLM\\{CmdTokens.RealtimeProfileKey}";
            return true;
        }
        catch (Exception ex)
        {
            detail = $"写保留仓失败: {ex.GetType().Name}: {ex.Message}";
            return false;
        }
    }

    private static bool TryWriteLive(int requested, out string detail, out bool needsReboot)
    {
        detail = "";
        needsReboot = false;
        try
        {
            // 容器不存在 (驱动未建) — 不新建, 标记需要重启后补写。
            using var key = Registry.LocalMachine.OpenSubKey(CmdTokens.EthParametersKey, writable: true);
            // A missing driver container is not created here. It yields needsReboot = true and
            // false, which makes EnsurePersisted return false as well.
            if (key is null)
            {
                detail = "驱动 Parameters 容器不存在 (驱动未建), RtReservedCores 待下次安装/重启后续做补写";
                needsReboot = true;
                return false;
            }

            // 值已一致时只在缺少时间戳的情况下补写时间戳。
            var existing = key.GetValue(AppliedValueName);
            // A DWORD is read back as a boxed int. A value of another kind, such as a string "2",
            // counts as wrong and is replaced with a DWORD.
            bool alreadyCorrect = existing is int i && i == requested;
            if (!alreadyCorrect)
            {
                key.SetValue(AppliedValueName, requested, RegistryValueKind.DWord);
                key.SetValue(AppliedTimeStampValueName, DateTime.UtcNow.ToFileTime(), RegistryValueKind.QWord);
            }
            else if (key.GetValue(AppliedTimeStampValueName) is not long)
            {
                // When the value already matches, an existing QWORD timestamp is kept, so repeated
                // runs do not move it. Only a missing or non-QWORD timestamp is rewritten.
                key.SetValue(AppliedTimeStampValueName, DateTime.UtcNow.ToFileTime(), RegistryValueKind.QWord);
            }

            detail = alreadyCorrect
                ? $"{AppliedValueName}={requested} 已在位"
                : $"{AppliedValueName}={requested} 已补写; {AppliedTimeStampValueName}=当前 UTC FILETIME";
            return true;
        }
        catch (Exception ex)
        {
            // Registry errors such as access denial end up here with needsReboot still false.
            detail = $"写活位置失败: {ex.GetType().Name}: {ex.Message}";
            return false;
        }
    }
}
