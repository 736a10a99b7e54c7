/*
 * Reads an anti-reset seal that is stored twice, as a QWORD registry value under the 64-bit HKLM
 * view and as a decimal ASCII number in a file under the common application data folder, and
 * judges the pair as Fresh, Intact or Tampered. Probe reads both media, and each reader reduces
 * its outcome to Ok, Missing or Damaged plus a value. JudgeDetailed then combines the two results
 * into a verdict and a reason string. AllowUninstallClear takes a verdict and decides which value
 * names an uninstall cleanup may delete. Read failures other than absence are traced and counted
 * as Damaged rather than Missing.
 */
using System;
using System.IO;
using DXApplication1.Services;
using Microsoft.Win32;

namespace Garlavex.EtherCAT.Ledger
{
    /// <summary>
    /// 双介质封条的探测结果：判据与原因。
    /// </summary>
    internal sealed partial class GraceSealProbe
    {
        /// <summary>
        /// Decided by JudgeDetailed; Reason carries its explanation, including the media states or
        /// values that tipped the decision.
        /// </summary>
        internal GraceSealVerdict Verdict { get; }
        internal string Reason { get; }

        internal GraceSealProbe(GraceSealVerdict verdict, string reason) { Verdict = verdict; Reason = reason; }
    }

    /// <summary>
    /// GraceSealLedger — 防重置封条判据唯一真源。
    ///
    /// 封条存两份：注册表 HKLM(64 位视图) 下 <see cref="SealKeyPath"/> 的值 <see cref="SealValueName"/>(QWORD)，
    /// 以及 <see cref="BootMarkFilePath"/> 文件里的十进制 ASCII 数字。
    /// 红线「静默≠损坏」：文件/目录不存在 → Missing；其它读失败 → Damaged。
    /// </summary>
    internal static class GraceSealLedger
    {
        internal const string SealValueName = "GarlavexRtGraceSeal";
        internal const string SealSubKeyName = "GraceSeal"; // 封条子键名，卸载清理时同样视作封条族
        internal static string BootMarkFilePath =>
            System.IO.Path.Combine(
                System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.CommonApplicationData),
                "Garlavex", "EtherCAT", "trial.bootmark");
        /// <summary>
        /// Opened read-only by ReadRegMedia relative to HKLM in the 64-bit registry view.
        /// </summary>
        internal static readonly string SealKeyPath =
            CmdTokens.SoftwareProductKey + "\\GraceSeal";
        /// <summary>
        /// Matches either the value name or the subkey name, ignoring case, so an entry named
        /// "graceseal" also counts as part of the seal family.
        /// </summary>
        internal static bool IsSealValueName(string valueName) =>
            string.Equals(SealValueName, valueName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(SealSubKeyName, valueName, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// 卸载清理时某个值名可不可以删的<b>纯判据</b>(零副作用)。
        /// 封条族(值名/子键名)永不删：卸载产品 ≠ 重置宽限/试用；判据为 Tampered 时原样留着继续判篡改。
        /// 非封条族的值名照常清。
        /// </summary>
        internal static bool AllowUninstallClear(string valueName, GraceSealVerdict verdict, out string reason)
        {
            if (IsSealValueName(valueName))
            {
                reason = verdict == GraceSealVerdict.Tampered
                    ? "封条族已被动过, 原样留着继续判篡改; 防重置标记永不删 (卸载产品 ≠ 重置宽限/试用)"
                    : "防重置标记永不删 (卸载产品 ≠ 重置宽限/试用)";
                return false;
            }
            // A non-seal name can still be cleared under Tampered; only the reason changes, so the
            // caller can record that the seal was disturbed.
            if (verdict == GraceSealVerdict.Tampered)
            {
                reason = "封条族已被动过, 本名非封条族照常清 (封条族原样留着继续判篡改)";
                return true;
            }
            // An empty reason means an ordinary clear with nothing worth reporting.
            reason = "";
            return true;
        }


        /// <summary>探测双介质形态(不判锁定、不武装封条)。调用方只凭本值决定提示画像。</summary>
        internal static GraceSealProbe Probe()
        {
            // Both media are read even if the first is Damaged, so the reason string can show the
            // state of each.
            UInt64 regVal = 0, fileVal = 0;
            var regMedia = ReadRegMedia(out regVal);
            var fileMedia = ReadBootMarkFile(out fileVal);
            string reason;
            var v = JudgeDetailed(regMedia, regVal, fileMedia, fileVal, out reason);
            return new GraceSealProbe(v, reason);
        }

        /// <summary>双介质判据(不带原因)。</summary>
        internal static GraceSealVerdict Judge(GraceSealMedia regMedia, UInt64 regVal, GraceSealMedia fileMedia, UInt64 fileVal)
        {
            string reason;
            return JudgeDetailed(regMedia, regVal, fileMedia, fileVal, out reason);
        }

        /// <summary>
        /// The order of the checks sets the outcome. Damaged is tested before Missing, so Damaged
        /// plus Missing is Tampered, and only Missing plus Missing is Fresh. Examples: reg Ok 5
        /// with file Missing gives Tampered; reg Ok 5 with file Ok 7 gives Tampered; 5 and 5 gives
        /// Intact.
        /// </summary>
        private static GraceSealVerdict JudgeDetailed(
            GraceSealMedia regMedia, UInt64 regVal, GraceSealMedia fileMedia, UInt64 fileVal,
            out string reason)
        {
            if (regMedia == GraceSealMedia.Damaged || fileMedia == GraceSealMedia.Damaged)
            {
                reason = "介质读失败或形态被改坏 (不当缺值) reg=" + regMedia.ToString() + " file=" + fileMedia.ToString();
                return GraceSealVerdict.Tampered;
            }

            if (regMedia == GraceSealMedia.Missing && fileMedia == GraceSealMedia.Missing)
            {
                reason = "双介质都不在, 从未起算";
                return GraceSealVerdict.Fresh;
            }

            if (regMedia == GraceSealMedia.Missing || fileMedia == GraceSealMedia.Missing)
            {
                reason = "只剩一份 (对侧被删) reg=" + regMedia.ToString() + " file=" + fileMedia.ToString();
                return GraceSealVerdict.Tampered;
            }

            // Through Probe, a zero can only come from the registry side, because ParseDecimal
            // already returns Damaged for 0; a zero QWORD is treated as tampered, not as unset.
            if (regVal == 0 || fileVal == 0)
            {
                reason = "双介质都在但值为 0 reg=" + regVal.ToString() + " file=" + fileVal.ToString();
                return GraceSealVerdict.Tampered;
            }

            if (regVal != fileVal)
            {
                reason = "双介质值不相等 reg=" + regVal.ToString() + " file=" + fileVal.ToString();
                return GraceSealVerdict.Tampered;
            }

            reason = "双介质齐且相等, 封条完整未被动过";
            return GraceSealVerdict.Intact;
        }

        // 注册表
        private static GraceSealMedia ReadRegMedia(out System.UInt64 value)
        {
            value = 0;
            try
            {
                // The 64-bit view makes a 32-bit process read the same key as a 64-bit process
                // instead of the WOW6432Node copy.
                using (var hklm = RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine,
                    Microsoft.Win32.RegistryView.Registry64))
                {
                    using (var key = hklm.OpenSubKey(SealKeyPath, false))
                    {
                        if (key == null) return GraceSealMedia.Missing;
                        var v = key.GetValue(
                            SealValueName, null,
                            Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames);
                        if (v == null) return GraceSealMedia.Missing;
                        // QWORD values arrive as Int64, and the unchecked cast maps negatives to
                        // high values, for example -1 becomes 18446744073709551615. Any other
                        // value type, such as DWORD or string, is Damaged.
                        if (v is System.Int64 l) { value = unchecked((System.UInt64)l); return GraceSealMedia.Ok; }
                        return GraceSealMedia.Damaged;
                    }
                }
            }
            catch (System.Exception ex) { TraceError("封条注册表值读取失败", ex); return GraceSealMedia.Damaged; }
        }

        // 文件介质
        private static GraceSealMedia ReadBootMarkFile(out System.UInt64 value)
        {
            value = 0;
            try
            {
                // Bytes are parsed exactly as stored, with no trimming, so a trailing newline or
                // space makes the file Damaged.
                var raw = System.IO.File.ReadAllBytes(BootMarkFilePath);
                return ParseDecimal(raw, out value);
            }
            catch (System.IO.FileNotFoundException) { return GraceSealMedia.Missing; }
            catch (System.IO.DirectoryNotFoundException) { return GraceSealMedia.Missing; }
            catch (System.Exception ex) { TraceError("封条文件读取失败", ex); return GraceSealMedia.Damaged; }
        }

        // 数值无效 不当缺值：空、超长、非数字、溢出或为 0 都判 Damaged
        private static GraceSealMedia ParseDecimal(byte[] raw, out System.UInt64 value)
        {
            value = 0;
            // UInt64.MaxValue has 20 digits, so longer input is rejected even if it is padded with
            // leading zeros.
            if (raw == null || raw.Length == 0 || raw.Length > 20) return GraceSealMedia.Damaged;
            System.UInt64 acc = 0;
            foreach (var b in raw)
            {
                if (b < 0x30 || b > 0x39) return GraceSealMedia.Damaged;
                // 超出 UInt64 范围即判损坏
                var d = (uint)(b - 0x30);
                // 1844674407370955161 is UInt64.MaxValue / 10, so at that value only a last digit
                // up to 5 still fits. For example, "18446744073709551616" is Damaged.
                if (acc > 1844674407370955161UL ||
                    (acc == 1844674407370955161UL && d > 5))
                    return GraceSealMedia.Damaged;
                acc = acc * 10 + d;
            }
            // All-zero text such as "000" parses to 0 and is Damaged, matching the zero rule in
            // JudgeDetailed.
            if (acc == 0) return GraceSealMedia.Damaged;
            value = acc;
            return GraceSealMedia.Ok;
        }


        private static void TraceError(string what, System.Exception ex)
        {
            var st = ex.StackTrace ?? "";
            // The stack trace is capped at 500 characters to keep each trace entry bounded.
            if (st.Length > 500) st = st.Substring(0, 500);
            System.Diagnostics.Trace.TraceError(
                "[Garlavex.EtherCAT.Ledger.GraceSealLedger] {0}: {1}: {2}\n{3}",
                what, ex.GetType().Name, ex.Message, st);
        }
    }
}
