/*
 * Checks that the VC++ 2015-2022 x64 runtime needed by the product's native modules is present, as
 * a preflight gate for every setup action. VcRuntimeGate.Check probes the install root and the
 * running program's base directory. VcRuntimeProbe.Probe looks for two fixed module names in each
 * directory, asks VcRuntimeProbeCore which runtime imports are missing, logs read problems and
 * collects the result in a Report. Judge maps that Report to Pass, Reject or Unknown, with Detail
 * as the message.
 */
using System.IO;
using System.Reflection;
using Garlavex.NativeDeps;

namespace DXApplication1.Services;

    /// <summary>
    /// VC++ 2015-2022 x64 运行库探针: 逐个读产品原生模块的导入表, 问它要的运行库在不在系统上.
    /// 判定实现在 NativeDeps.VcRuntimeProbeCore, 本类只做汇总与记日志.
    /// </summary>
    internal static class VcRuntimeProbe
    {
        public sealed class Report
        {
            public bool Required { get; set; }
            public List<string> Missing { get; } = [];
            public bool Confirmed { get; set; } = true;
            /// <summary>
            /// An unconfirmed lookup never counts as present, even when no runtime is required.
            /// </summary>
            public bool Present => Confirmed && (!Required || Missing.Count == 0);
            public string Detail { get; set; } = "";
        }

        /// <summary>
        /// 逐个原生模块比对.
        /// 探针自身异常 → Required 保守置 true + Confirmed=false, 上层判 Unknown (fail closed).
        /// </summary>
        public static Report Probe(params string[] directories)
        {
            var rep = new Report();
            try
            {
                foreach (var dir in directories)
                {
                    // Skips blank or missing directories. If no module is found anywhere, Required
                    // stays false and Confirmed true, so the report is Present.
                    if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) continue;
                    foreach (var file in new[] { "Garlavex.Core.dll", "Core.dll" })
                    {
                        var path = Path.Combine(dir, file);
                        if (!File.Exists(path)) continue;

                        var missing = MissingCrtOf(path, out var missingConfirmed);
                        if (!missingConfirmed) rep.Confirmed = false;
                        // A module that imports any VC++ runtime needs it, even when none is missing.
                        if (VcRuntimeProbeCore.ReadPeImportNames(path, out _, out _).Any(VcRuntimeProbeCore.IsVcCrtModule))
                            rep.Required = true;
                        foreach (var m in missing)
                        {
                            rep.Required = true;
                            // Names are de-duplicated, so probing the same directory twice lists
                            // each missing module once.
                            if (!rep.Missing.Contains(m)) rep.Missing.Add(m);
                        }
                    }
                }

                // Detail precedence: missing names first, then unconfirmed lookups, then no
                // runtime needed, then runtime present.
                if (rep.Missing.Count > 0)
                    rep.Detail = "缺少 VC++ 2015-2022 x64 运行库: " + string.Join(", ", rep.Missing) +
                                 "。请先安装 Visual C++ 2015-2022 Redistributable (x64)。";
                else if (!rep.Confirmed)
                    rep.Detail = "VC++ 运行库是否齐备无法确认: 系统目录取不到或列不出来 (判不了)";
                else if (!rep.Required)
                    rep.Detail = "产品原生库不依赖 VC++ 运行库 (静态 CRT), 不拦";
                else
                    rep.Detail = "VC++ 2015-2022 x64 运行库已就位";
            }
            catch (Exception ex)
            {
                // Missing is cleared and Confirmed is false, so Judge returns Unknown rather than
                // Reject.
                rep.Required = true;
                rep.Missing.Clear();
                rep.Confirmed = false;
                rep.Detail = "VC++ 运行库无法判定: " + ex.GetType().Name + ": " + ex.Message;
            }

            return rep;
        }

        /// <summary>
        /// Wraps the core lookup and only adds logging: a read error, an unreadable import table
        /// and an unconfirmed lookup each produce a warning, and the missing list is returned
        /// unchanged.
        /// </summary>
        private static List<string> MissingCrtOf(string pePath, out bool missingConfirmed)
        {
            var missing = VcRuntimeProbeCore.MissingCrtOf(pePath, out var importConfirmed, out missingConfirmed,
                out var readError);
            if (readError != null)
            {
                InstallerLogger.Warn("Preflight", $"PE 导入表读取失败: {pePath} — {readError.GetType().Name}: {readError.Message}");
            }
            if (!importConfirmed) InstallerLogger.Warn("Preflight", $"原生模块 PE 导入表读不出: {pePath}");
            if (!missingConfirmed) InstallerLogger.Warn("Preflight", $"VC++ 运行库是否存在无法确认 (系统目录取不到或列不出来): {pePath}");
            return missing;
        }
    }

    /// <summary>
    /// VC++ 2015-2022 x64 运行库护栏门, 对所有动作都生效.
    ///
    /// Present=false 且 Missing 为空 = 无法确认 → 门 Unknown.
    /// </summary>
    public sealed class VcRuntimeGate : IPreflightGate
    {
        public string Name => "VC++ 运行库";

        public bool AppliesTo(Models.SetupAction action) => true;

        public PreflightResult Check(string installRoot)
        {
            try
            {
                // Both the install root and the setup program's own directory are probed.
                var rep = VcRuntimeProbe.Probe(installRoot, System.AppDomain.CurrentDomain.BaseDirectory);
                switch (Judge(rep))
                {
                    case GateVerdict.Pass:
                        return PreflightResult.Pass(Name, rep.Detail);
                    case GateVerdict.Reject:
                        return PreflightResult.Reject(Name, rep.Detail);
                    default:
                        return PreflightResult.Unknown(Name, rep.Detail);
                }
            }
            catch (Exception ex)
            {
                return PreflightResult.Unknown(Name, "VC++ 运行库无法确认: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>运行库裁决: 齐备 → 放行, 有缺 → 拦, 其余 → 判不了.</summary>
        internal static GateVerdict Judge(VcRuntimeProbe.Report rep)
        {
            // Missing names outweigh the lack of confirmation: an unconfirmed report with one
            // missing module still rejects, while an unconfirmed report with none missing gives
            // Unknown.
            if (rep.Present) return GateVerdict.Pass;
            if (rep.Missing.Count > 0) return GateVerdict.Reject;
            return GateVerdict.Unknown;
        }
    }
