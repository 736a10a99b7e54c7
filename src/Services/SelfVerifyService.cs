/*
 * Runs a post-install self-check and returns a list of diagnostic rows for the UI, and never
 * throws to its caller. Run picks one of two paths from driverWasRunning. When it is false,
 * VerifyBindingAndSlaves emits one row per physical adapter, and for bound adapters FillSlaveCount
 * resolves a pcap name and runs a quick slave scan. When it is true, VerifyPendingRebootDeployment
 * emits a fixed sequence of nine check rows covering the driver file, load path, protocol,
 * service, binding, reboot queue, catalog, netcfg and Linkage\Bind. Every row uses NicVerifyRow:
 * Bound is reused as each check's pass flag, and SlaveCount is -1 wherever no scan result applies.
 * Run then tallies statuses into the log, and any exception is folded into the last row or into a
 * single Error row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;                      // FileVersionInfo — 读驱动版本
using System.IO;
using DXApplication1.Models;
using Microsoft.Win32;                        // 注册表: 服务 ImagePath
using PritaRia;                   // MacNormalizer (Core 真值源)

namespace DXApplication1.Services
{
    /// <summary>
    /// 安装后自验证服务:
    /// <para>
    /// <b>本类只做编排</b>: 决定走哪条验证路径, 汇总各步结果成 <see cref="NicVerifyRow"/> 列表,
    /// 并把整体结果打进日志。具体验证逻辑由辅助类/辅助方法完成:
    /// </para>
    /// <list type="bullet">
    ///   <item>网卡绑定状态: <see cref="NetAdapterHelper.GetBoundAdapterNames"/></item>
    ///   <item>物理网卡枚举: <see cref="NetAdapterHelper.EnumeratePhysical"/></item>
    ///   <item>从站数查询: <see cref="CoreNative.SafeQuickSlaveCount"/></item>
    ///   <item>友好名 → pcap 名: <see cref="CoreNative.EnumerateNetworks"/></item>
    ///   <item>Garlavex.Core.dll 路径定位: <see cref="CoreNative.ResolveCorePath"/></item>
    ///   <item>重启生效部署校验 (覆盖安装): 驱动文件/加载路径/协议组件/服务/重启队列/CAT/绑定</item>
    /// </list>
    /// <para><b>新安装 vs 覆盖安装: 校验口径完全分开</b> —
    /// <list type="bullet">
    ///   <item><b>新安装</b>: 装之前驱动没运行, 证据就是「绑定 + 从站」(<see cref="VerifyBindingAndSlaves"/>);</item>
    ///   <item><b>覆盖安装</b>: 装之前驱动正在运行 (<c>driverWasRunning=true</c>), 替换属重启生效,
    ///     自验证校验<b>磁盘文件 + 重启队列 + 注册状态</b> (<see cref="VerifyPendingRebootDeployment"/>),
    ///     不校验"扫从站"。</item>
    /// </list></para>
    /// <para>扫描结果三态 — 0=无从站应答; >0=扫到 N 从站; &lt;0=扫描失败。&lt;0 不显示为从站数。</para>
    /// </summary>
    public static class SelfVerifyService
    {
        /// <summary>
        /// Module tag passed to every InstallerLogger call in this class, so all self-check log
        /// lines can be filtered together.
        /// </summary>
        private const string LogModule = "SelfVerify";

        /// <summary>"已绑定但无从站应答" 的统一提示。</summary>
        private const string NoSlaveHintPlain = "从站未上电 / 网线未插 / 未接线也会这样";
        /// <summary><see cref="NoSlaveHintPlain"/> 前缀 " — " 后拼进 <c>Note</c> 的版本。</summary>
        private const string NoSlaveHint = " — " + NoSlaveHintPlain + ", 不代表安装失败";

        /// <summary>
        /// 安装后跑自验证, 返回逐项诊断行列表。
        /// <para><paramref name="installRoot"/> = 本次安装根。</para>
        /// <para><paramref name="driverWasRunning"/> = 装之前驱动服务是否在运行:
        /// <list type="bullet">
        ///   <item><c>true</c> (覆盖安装): 校验重启后生效的部署 (<see cref="VerifyPendingRebootDeployment"/>)。</item>
        ///   <item><c>false</c> (新安装): 校验"绑定 + 从站"(<see cref="VerifyBindingAndSlaves"/>)。</item>
        /// </list></para>
        /// </summary>
        public static List<NicVerifyRow> Run(string installRoot, bool driverWasRunning = false)
        {
            // The path methods build their own lists, and this variable is replaced only when one
            // returns. An exception thrown inside a path therefore leaves it empty, and the catch
            // adds the single fallback row.
            var results = new List<NicVerifyRow>();
            try
            {
                InstallerLogger.Separator("自验证开始");
                InstallerLogger.Info(LogModule, $"自验证目标: installRoot={installRoot}, driverWasRunning={driverWasRunning}");

                // The flag alone selects the path; the two paths share no rows, and only one of
                // them runs per call.
                if (driverWasRunning)
                {
                    // 覆盖安装: 旧驱动在线 → 本次替换走"重启后生效", 校验磁盘/注册表状态
                    InstallerLogger.Info(LogModule, "覆盖安装(旧驱动运行中), 校验重启后生效的部署...");
                    results = VerifyPendingRebootDeployment(installRoot);
                }
                else
                {
                    InstallerLogger.Info(LogModule, "新安装/覆盖安装(驱动未运行), 验证绑定+从站数...");
                    results = VerifyBindingAndSlaves(installRoot);
                }

                // Counted once and reused both in the summary line and in the hint condition
                // below.
                int boundNoSlaveFinal = CountStatus(results, NicVerifyStatus.BoundNoSlave);
                InstallerLogger.Info(LogModule, $"自验证完成: 共 {results.Count} 行, " +
                    $"Ok={CountStatus(results, NicVerifyStatus.Ok)}, " +
                    $"BoundNoSlave={boundNoSlaveFinal}, " +
                    $"NotBound={CountStatus(results, NicVerifyStatus.NotBound)}, " +
                    $"Unknown={CountStatus(results, NicVerifyStatus.Unknown)}, " +
                    $"Error={CountStatus(results, NicVerifyStatus.Error)}");
                // The no-slave explanation is logged only when at least one row ended as
                // BoundNoSlave, for example 2 such rows produce one hint line.
                if (boundNoSlaveFinal > 0)
                {
                    InstallerLogger.Info(LogModule, $"BoundNoSlave {boundNoSlaveFinal} 行 = 已绑定但无从站应答, {NoSlaveHintPlain}, 不是安装失败");
                }
            }
            catch (Exception ex)
            {
                // 整体入口永不抛出:
                // 已有结果行 → 末行追加异常文案, 非 Ok 的末行标为 Error;
                // 结果为空时补一条 Error 行兜底, UI 不至于空白。
                InstallerLogger.Error(LogModule, $"自验证整体异常 (返回部分结果): {ex.GetType().Name} — {ex.Message}", ex);
                // Rows can exist here only if the failure happened after a path returned, such as
                // during the summary logging above.
                if (results.Count > 0)
                {
                    // Appends to an existing note instead of replacing it; a note "扫到 2 个从站"
                    // becomes "扫到 2 个从站; 整体异常: <message>".
                    results[^1].Note = string.IsNullOrEmpty(results[^1].Note)
                        ? $"整体异常: {ex.Message}"
                        : $"{results[^1].Note}; 整体异常: {ex.Message}";
                    // An Ok last row keeps its Ok status and only gains the note text; any other
                    // status on the last row is overwritten with Error.
                    if (results[^1].Status != NicVerifyStatus.Ok)
                    {
                        results[^1].Status = NicVerifyStatus.Error;
                    }
                }
                else
                {
                    // Placeholder row so the caller always gets at least one entry; SlaveCount -1
                    // keeps the UI from showing a slave number.
                    results.Add(new NicVerifyRow
                    {
                        Name = "—",
                        Description = "自验证未能执行",
                        Mac = "",
                        LinkStatus = "",
                        Bound = false,
                        SlaveCount = -1,
                        Status = NicVerifyStatus.Error,
                        Note = $"自验证未能执行: {ex.Message}",
                    });
                }
            }
            return results;
        }

        // ─────────────────────────────────────────────────
        // 绑定 + 从站验证路径
        // ─────────────────────────────────────────────────
        /// <summary>
        /// 绑定 + 从站验证路径: 逐张物理网卡出一行。
        /// </summary>
        private static List<NicVerifyRow> VerifyBindingAndSlaves(string installRoot)
        {
            // Produces exactly one row per enumerated adapter, in enumeration order; an empty
            // enumeration yields an empty list.
            var results = new List<NicVerifyRow>();

            // Throws when no adapter is found and the binding registry is unreadable; that
            // exception is not caught here and reaches Run's catch.
            var psNics = EnumeratePhysicalNics();
            // Row membership below is a Contains test of the adapter's Name against this set,
            // using whatever comparer the set was built with.
            var boundNames = GetGarlavexEthBoundAdapterNames();
            InstallerLogger.Info(LogModule, $"物理网卡 {psNics.Count} 张, {CmdTokens.EthBase} 绑定网卡 {boundNames.Count} 张");

            // Resolved once before the loop, so every bound adapter shares the same decision about
            // whether a native scan can run.
            bool useNative = CoreNative.ResolveCorePath(installRoot);
            if (!useNative)
            {
                InstallerLogger.Warn(LogModule, "Garlavex.Core.dll 不可用, 跳过从站扫描 (仅报告绑定状态)");
            }

            foreach (var nic in psNics)
            {
                // Desc and Status come from EnumeratePhysicalNics, which fills Desc with the
                // adapter name and Status with an empty string.
                var row = new NicVerifyRow
                {
                    Name = nic.Name,
                    Description = nic.Desc,
                    Mac = nic.Mac,
                    LinkStatus = nic.Status,
                    Bound = boundNames.Contains(nic.Name),
                };

                // The binding check comes before the core-library check, so a missing library
                // never changes the outcome for unbound adapters.
                if (!row.Bound)
                {
                    row.Status = NicVerifyStatus.NotBound;
                    row.Note = "未绑定 EtherCAT 主口驱动";
                    row.SlaveCount = -1;
                    results.Add(row);
                    continue;
                }

                // Without the core library a bound adapter is reported as BoundNoSlave rather than
                // Error, because binding itself was confirmed.
                if (!useNative)
                {
                    row.Status = NicVerifyStatus.BoundNoSlave;
                    row.Note = "已绑定, 但核心组件缺失, 无法扫描从站";
                    row.SlaveCount = -1;
                    results.Add(row);
                    continue;
                }

                // FillSlaveCount sets Status, Note and SlaveCount itself and catches its own
                // exceptions, so one failing adapter does not stop the loop.
                FillSlaveCount(row, nic.Name, nic.Desc, nic.Mac);
                results.Add(row);
            }
            return results;
        }

        // ─────────────────────────────────────────────────
        // 覆盖安装/重启生效 校验路径 (driverWasRunning=true 时使用)
        // ─────────────────────────────────────────────────
        /// <summary>
        /// 覆盖安装路径: 装之前驱动在运行, 本次替换必须重启生效。校验本次部署是否正确落地:
        /// 系统驱动文件 + 加载路径 + 协议组件 + 服务 + 网卡绑定 + 重启队列 + CAT + netcfg 注册 + Linkage 绑定。
        /// </summary>
        internal static List<NicVerifyRow> VerifyPendingRebootDeployment(string installRoot)
        {
            // Each numbered step adds one row; an exception thrown by a helper here propagates to
            // Run, and the rows built so far are lost.
            var results = new List<NicVerifyRow>();

            // 1) 系统驱动文件状态 — 区分两态:
            //    a) 开机替换挂队列 (.new 文件已落盘)
            //    b) 文件已就绪, 重启时新驱动自动生效
            string drivers = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers");
            // Both candidate driver file names are resolved under System32\drivers; which one
            // counts depends on the service ImagePath.
            string sysPath = Path.Combine(drivers, CmdTokens.SysName);
            string altSysPath = Path.Combine(drivers, CmdTokens.AltSysName);
            // GetDriverImagePath returns an empty string when it cannot read the value, which
            // makes the test below fall back to the primary name.
            var imagePath = GetDriverImagePath();
            // A case-insensitive suffix test picks the alternate file; any other ImagePath,
            // including an empty one, selects the primary file.
            string currentTarget = imagePath.EndsWith(CmdTokens.AltSysName, StringComparison.OrdinalIgnoreCase)
                ? altSysPath
                : sysPath;                                                  // ImagePath 当前目标

            // Here Bound means "file exists and is larger than zero bytes"; a zero-length file
            // counts as missing.
            var newTargetRow = new NicVerifyRow
            {
                Name = Path.GetFileName(currentTarget),
                Description = "系统驱动文件 (新目标)",
                Bound = File.Exists(currentTarget) && new FileInfo(currentTarget).Length > 0,
                SlaveCount = -1,
            };
            // A sibling file with the ".new" suffix only changes the note wording; it does not
            // affect the row status.
            bool hasPending = File.Exists(currentTarget + ".new");
            if (newTargetRow.Bound)
            {
                var fi = new FileInfo(currentTarget);
                // 读系统驱动文件版本 (诊断: 重启后生效的文件是哪一版?)
                string driverVer = "未知";
                // FileVersion is preferred over ProductVersion; if reading fails or both are
                // blank, the version stays "未知" and the row remains Ok.
                try
                {
                    var vi = FileVersionInfo.GetVersionInfo(currentTarget);
                    if (!string.IsNullOrWhiteSpace(vi.FileVersion)) driverVer = vi.FileVersion;
                    else if (!string.IsNullOrWhiteSpace(vi.ProductVersion)) driverVer = vi.ProductVersion;
                }
                catch (Exception ex) { InstallerLogger.Warn(LogModule, $"读取驱动版本失败: {ex.Message}"); }
                newTargetRow.Status = NicVerifyStatus.Ok;
                newTargetRow.Note = hasPending
                    ? "新驱动已挂开机替换 (重启换入), 重启后生效"
                    : $"驱动文件已就绪 ({fi.Length:N0} 字节, 版本 {driverVer}), 重启后自动生效";
            }
            else
            {
                // A missing or empty target file is the one condition in this step that yields
                // Error.
                newTargetRow.Status = NicVerifyStatus.Error;
                newTargetRow.Note = "系统驱动文件缺失或为空 (升级部署未完成)";
            }
            results.Add(newTargetRow);

            // 2) ImagePath 切换状态 — ImagePath 非空且其目标文件存在
            bool imagePathFullyAligned = !string.IsNullOrEmpty(imagePath)
                && (imagePath.EndsWith(CmdTokens.AltSysName, StringComparison.OrdinalIgnoreCase)
                    ? File.Exists(altSysPath)
                    : File.Exists(sysPath));
            // Alignment needs a non-empty ImagePath and an existing file for the name it ends
            // with; unlike step 1, file size is not checked, and an empty ImagePath gives Error
            // here.
            var imagePathRow = new NicVerifyRow
            {
                Name = "驱动加载路径",
                Description = "重启后加载路径状态",
                Bound = imagePathFullyAligned,
                SlaveCount = -1,
                Status = imagePathFullyAligned ? NicVerifyStatus.Ok : NicVerifyStatus.Error,
                Note = imagePathFullyAligned
                    ? (hasPending ? "加载路径已指向该文件, 重启时换入新驱动" : "已切换, 重启后新驱动自动生效")
                    : "未切换, 重启后仍加载旧驱动 (详见日志文件)",
            };
            results.Add(imagePathRow);

            // 3) 协议组件注册 + 设备实例 — 设备实例未找到只降为 Unknown, 不作为安装失败判据
            bool protoRegistered;
            string protoStatusText;
            NicVerifyStatus protoRowStatus;
            // Any exception during registration or instance inspection turns this row into Error
            // with Bound false instead of aborting the other steps.
            try
            {
                protoRegistered = DriverManager.IsProtocolRegistered(CmdTokens.EthServiceWord, true);
                protoStatusText = protoRegistered
                    ? "协议组件已注册, 重启后网卡可绑定协议驱动"
                    : "协议组件未注册 — 网卡无法绑定协议驱动 (安装未完成)";
                protoRowStatus = protoRegistered ? NicVerifyStatus.Ok : NicVerifyStatus.Error;
                // The device-instance lookup runs only after registration is confirmed; an
                // unregistered protocol stays Error without it.
                if (protoRegistered)
                {
                    DriverManager.ProtocolDeviceInstanceReport instanceReport =
                        DriverManager.InspectProtocolDeviceInstanceWithRetry(CmdTokens.EthServiceWord, 3, 400, true);
                    // Found is three-valued: false and null both downgrade the row to Unknown, and
                    // true keeps Ok and records the evidence, so a device-instance result never
                    // produces Error.
                    if (instanceReport.Found == false)
                    {
                        protoRowStatus = NicVerifyStatus.Unknown;
                        protoStatusText += "; 协议设备实例未找到 — 不作为安装失败判据; 可能需要重插设备或重启后生效 (" + instanceReport.Detail + ")";
                        InstallerLogger.Warn(LogModule, "协议设备实例未找到 (不判安装失败): " + instanceReport.Detail);
                    }
                    else if (instanceReport.Found == true)
                    {
                        protoStatusText += "; 设备实例在位 (依据: " + instanceReport.Evidence + ")";
                    }
                    else
                    {
                        protoRowStatus = NicVerifyStatus.Unknown;
                        protoStatusText += "; " + instanceReport.Detail;
                    }
                }
            }
            catch (Exception ex)
            {
                // Catch assignments give every local a definite value before the row is built
                // below.
                protoRegistered = false;
                protoStatusText = "协议组件注册状态读取失败: " + ex.GetType().Name + " — " + ex.Message;
                protoRowStatus = NicVerifyStatus.Error;
                InstallerLogger.Error(LogModule, protoStatusText, ex);
            }
            var protoRow = new NicVerifyRow
            {
                Name = "协议组件",
                Description = "NDIS 协议组件 ({4D36E975}) + 设备实例",
                Mac = "", LinkStatus = "",
                Bound = protoRegistered, SlaveCount = -1,
                Status = protoRowStatus,
                Note = protoStatusText,
            };
            results.Add(protoRow);

            // 4) 驱动服务已注册
            string svcStatus = DriverManager.GetServiceStatusText(CmdTokens.EthServiceWord);
            // Only an exact, case-insensitive "NotFound" counts as missing; any other returned
            // text, whatever state it names, counts as registered.
            bool serviceRegistered = !string.Equals(svcStatus, "NotFound", StringComparison.OrdinalIgnoreCase);
            var svcRow = new NicVerifyRow
            {
                Name = "驱动服务",
                Description = $"服务 ({CmdTokens.EthServiceWord})",
                Mac = "", LinkStatus = "",
                Bound = serviceRegistered, SlaveCount = -1,
                Status = serviceRegistered ? NicVerifyStatus.Ok : NicVerifyStatus.Error,
                Note = serviceRegistered
                    ? $"服务已注册 (当前状态 {svcStatus}), 重启后按加载路径加载新驱动"
                    : "驱动服务不存在 — 重启也不会加载新驱动 (安装未完成)",
            };
            results.Add(svcRow);

            // 5) 物理网卡绑定数 — 绑定注册表读不到时绑定数记 -1;
            //    "网卡接口表读不到" 与 "协议没绑定" 分开上屏, 前者只是判定不了。
            bool bindingRegistryReadable = NetAdapterHelper.CanReadBindingState();
            // -1 marks "not measured" when the binding registry is unreadable, keeping it distinct
            // from a real count of zero.
            int boundCountNow = bindingRegistryReadable ? NetAdapterHelper.GetBoundAdapterNames().Count : -1;
            bool bindLineItemBound = bindingRegistryReadable && boundCountNow > 0;
            // The adapter-interface table can be unreadable even when the binding registry is
            // readable, so this flag separates "cannot judge" from "not bound".
            bool nicTableReadable = bindingRegistryReadable &&
                                    NetAdapterHelper.LastNicTableState == NetAdapterHelper.NicTableState.Readable;
            const string bindNicTableUnreadableNote =
                "网卡接口表读不到, 绑定情况无法判定 (判定不了 ≠ 没绑定; 不影响安装, 装完后在程序「加载网卡」里看有哪些口可选)";
            // The status ladder is checked in order: registry unreadable gives Error, table
            // unreadable gives Unknown, count above zero gives Ok, and otherwise NotBound; for
            // example readable, readable, 0 gives NotBound.
            var bindRow = new NicVerifyRow
            {
                Name = "网卡绑定",
                Description = "已绑定本协议的物理网卡",
                Mac = "", LinkStatus = "",
                Bound = bindLineItemBound, SlaveCount = -1,
                Status = !bindingRegistryReadable ? NicVerifyStatus.Error
                       : !nicTableReadable ? NicVerifyStatus.Unknown
                       : boundCountNow > 0 ? NicVerifyStatus.Ok
                       // BoundProtocol=0: 协议刚装完, 网卡绑定待 PnP 物化, 重启生效
                       : NicVerifyStatus.NotBound,
                Note = !bindingRegistryReadable
                    ? "绑定注册表读不到 — 绑定状态未知 (未测到)"
                    : !nicTableReadable
                        ? bindNicTableUnreadableNote
                        : boundCountNow > 0
                            ? $"{boundCountNow} 张物理网卡已绑定协议驱动 (BoundProtocol; 依据: Linkage\\Bind ∩ 网卡接口表)"
                            : "BoundProtocol=0 — 尚无物理网卡绑定协议驱动 (协议安装后待 PnP 物化, 重启后生效)",
            };
            results.Add(bindRow);

            // 6) 重启队列 PendingFileRenameOperations — 报告本程序的排队项
            var queueReport = RebootQueueService.Instance.InspectOurEntries();
            // Only an Unknown check result maps to Unknown; every other check value becomes Ok, so
            // this row never reports Error and Bound stays false.
            results.Add(new NicVerifyRow
            {
                Name = "重启队列",
                Description = "PendingFileRenameOperations 待执行项",
                Mac = "",
                LinkStatus = "",
                Bound = false,
                SlaveCount = -1,
                Status = queueReport.Check == RebootQueueCheck.Unknown
                    ? NicVerifyStatus.Unknown
                    : NicVerifyStatus.Ok,
                Note = queueReport.Detail,
            });

            // 7) CAT 目录服务覆盖 — 仅诊断: 同时覆盖=Ok; 否则 Unknown, 不作为安装失败判据
            string catDir = Path.Combine(Environment.SystemDirectory, "drivers");
            // The alternate file is chosen only when it exists and the primary does not; otherwise
            // the primary path is used even if it is missing, which differs from step 1's
            // ImagePath rule.
            string catSysPath = File.Exists(Path.Combine(catDir, CmdTokens.AltSysName))
                && !File.Exists(Path.Combine(catDir, CmdTokens.SysName))
                ? Path.Combine(catDir, CmdTokens.AltSysName)
                : Path.Combine(catDir, CmdTokens.SysName);
            // Locating the installed package may fail; the Located flag is passed on so the
            // coverage check and the note can say that nothing was judged.
            DriverManager.DriverPackageFiles driverPackage = DriverManager.ResolveInstalledDriverPackage(
                catSysPath,
                installRoot);
            DriverManager.CatalogCoverageReport catCoverage = DriverManager.CheckCatalogCoverage(
                catSysPath, driverPackage.InfPath, driverPackage.CatPath, driverPackage.Located);
            // Incomplete coverage gives Unknown rather than Error, so catalog results never mark
            // the installation as failed.
            bool catOverallOk = catCoverage.AllCovered;
            results.Add(new NicVerifyRow
            {
                Name = "CAT覆盖",
                Description = $"目录服务覆盖 {CmdTokens.SysName} + {CmdTokens.InfName}",
                Mac = "",
                LinkStatus = "",
                Bound = catOverallOk,
                SlaveCount = -1,
                Status = catOverallOk ? NicVerifyStatus.Ok : NicVerifyStatus.Unknown,
                Note = catOverallOk
                    ? $"CAT 同时覆盖 sys 与 inf (CryptCATAdmin 哈希命中; {catCoverage.Detail})"
                    : $"CAT 覆盖未确认 — " +
                      $"{(driverPackage.Located ? "已锁定驱动包, 但包内成员未全部命中目录库" : "未锁定到本次装载的驱动包 (判定不了, 不是判定为坏)")}" +
                      $" ({catCoverage.Detail}); 只作诊断, 不作为安装失败判据",
            });

            // 8) netcfg 组件注册: true=Ok / false=Error / 判不了=Unknown
            bool? netcfgRegistered = DriverManager.QueryNetcfgComponentRegistered(CmdTokens.EthServiceWord, out string netcfgError);
            // The nullable result maps true to Ok, false to Error and null to Unknown; only in the
            // null case is the out error text shown in the note.
            results.Add(new NicVerifyRow
            {
                Name = CmdTokens.Netcfg + "注册",
                Description = CmdTokens.NetcfgQ + " " + CmdTokens.EthServiceWord,
                Mac = "", LinkStatus = "",
                Bound = netcfgRegistered == true, SlaveCount = -1,
                Status = netcfgRegistered == true ? NicVerifyStatus.Ok
                       : netcfgRegistered == false ? NicVerifyStatus.Error
                       : NicVerifyStatus.Unknown,
                Note = netcfgRegistered == true
                    ? $"协议组件已注册 (依据: {CmdTokens.NetcfgQ} 退出码 0; 属纸面注册, 真绑定看下一行设备实例)"
                    : (netcfgRegistered == false
                        ? $"{CmdTokens.NetcfgQ} 确证未注册"
                        : $"判不了 (未执行或输出无法识别): {netcfgError}"),
            });

            // 9) Linkage\Bind 审计: 全是不存在的网卡 / 有合格卡但未绑定 → Error;
            //    无合格卡且绑定为空 → NotBound; 否则 Ok
            DriverManager.ProtocolBindingAudit bindAudit = DriverManager.AuditProtocolBinding(CmdTokens.EthServiceWord);
            // Physical adapters are enumerated again at this point, independently of the binding
            // row above, to decide whether an empty bind list is expected.
            bool hasEligibleNow = NetAdapterHelper.EnumeratePhysical().Count > 0;
            var linkRow = new NicVerifyRow
            {
                Name = "Linkage绑定",
                Description = $"设备实例 (Enum\\ROOT) + {CmdTokens.RegServicesSeg}\\{CmdTokens.EthServiceWord}\\{CmdTokens.EthLinkageSeg}\\Bind",
                Mac = "", LinkStatus = "",
                Bound = bindAudit.IsReallyBound,
                SlaveCount = -1,
            };
            // Conditions are checked by priority: bind entries that all fail to resolve to an
            // adapter come first, for example 2 entries with none resolving gives Error listing
            // both.
            if (bindAudit.BindTargetsAllPhantom)
            {
                linkRow.Status = NicVerifyStatus.Error;
                linkRow.Note = $"绑定了不存在的网卡: Linkage\\Bind {bindAudit.BindCount} 条里没有一条能对应到本机网卡 ({string.Join("; ", bindAudit.UnresolvedBindEntries)})";
            }
            else if (!bindAudit.BindListNonEmpty && hasEligibleNow)
            {
                linkRow.Status = NicVerifyStatus.Error;
                linkRow.Note = "有合格网卡但 Linkage\\Bind 为空 — 协议未绑定";
            }
            else if (!bindAudit.BindListNonEmpty)
            {
                linkRow.Status = NicVerifyStatus.NotBound;
                linkRow.Note = $"无合格有线网卡, 绑定为空属预期 (NotBound); 设备实例{DriverManager.DeviceStateText(bindAudit.DeviceInstancePresent)}";
            }
            else
            {
                linkRow.Status = NicVerifyStatus.Ok;
                linkRow.Note = $"Linkage\\Bind {bindAudit.BindCount} 条, {bindAudit.ResolvedNicCount} 条指向真实网卡 " +
                    $"(其中在机 {bindAudit.LiveNicCount} 条); 协议设备实例{DriverManager.DeviceStateText(bindAudit.DeviceInstancePresent)}" +
                    $"（PnP 枚举产物, 非绑定必要条件; 仅诊断）(依据: {bindAudit.Evidence})";
                // A missing or undetermined protocol device instance is only logged; the row
                // status stays Ok.
                if (bindAudit.DeviceInstancePresent != true)
                {
                    InstallerLogger.Info(LogModule,
                        $"Linkage\\Bind 已命中真实网卡; 协议设备实例{DriverManager.DeviceStateText(bindAudit.DeviceInstancePresent)} — 仅诊断, 不影响绑定结论");
                }
            }
            results.Add(linkRow);

            return results;
        }

        /// <summary>读驱动服务的 ImagePath; 读不到时返回空串。</summary>
        private static string GetDriverImagePath()
        {
            // Returns an empty string when the service key is missing, when ImagePath is not a
            // string value, or when the read throws; callers treat that as "not aligned".
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CmdTokens.EthServiceKey, false))
                {
                    if (key == null)
                    {
                        return "";
                    }
                    return key.GetValue("ImagePath") as string ?? "";
                }
            }
            catch (Exception ex)
            {
                InstallerLogger.Warn(LogModule, $"读取 ImagePath 失败: {ex.Message}");
                return "";
            }
        }

        /// <summary>枚举物理网卡; 一张也没有且绑定注册表不可读时抛出, 由 <see cref="Run"/> 兜底。</summary>
        private static List<PsNic> EnumeratePhysicalNics()
        {
            var nics = new List<PsNic>();
            // The adapter name fills both Name and Desc, and Status is left empty; the MAC is read
            // separately by adapter GUID.
            foreach (NetAdapterHelper.NicInfo info in NetAdapterHelper.EnumeratePhysical())
            {
                nics.Add(new PsNic(info.Name, info.Name, AdapterBindingService.ReadMacAddress(info.Guid), ""));
            }

            // Zero adapters are a hard failure only when the binding registry is unreadable;
            // otherwise the list comes back empty and the cause is told apart in the log.
            if (nics.Count == 0)
            {
                if (!NetAdapterHelper.CanReadBindingState())
                {
                    throw new InvalidOperationException("物理网卡枚举失败 (网卡/绑定注册表不可读), 无法验证绑定状态");
                }
                if (NetAdapterHelper.LastNicTableState != NetAdapterHelper.NicTableState.Readable)
                {
                    InstallerLogger.Warn(LogModule, "物理网卡枚举为 0: 网卡接口表读不到 — 不代表本机没有物理网卡");
                }
                else
                {
                    InstallerLogger.Warn(LogModule, "物理网卡枚举无输出 (0 张物理网卡)");
                }
            }
            return nics;
        }

        /// <summary>
        /// 已绑定本协议驱动的网卡名集合, 经由 <see cref="NetAdapterHelper.GetBoundAdapterNames"/>。
        /// </summary>
        private static HashSet<string> GetGarlavexEthBoundAdapterNames()
        {
            // Plain pass-through, kept so the binding path reads its bound-name set through one
            // local entry point.
            return NetAdapterHelper.GetBoundAdapterNames();
        }

        /// <summary>
        /// 给一行 row 扫从站数 (三态契约实现)。
        /// <list type="bullet">
        ///   <item>先解析 pcap 名, 解析不到时用友好名直接扫描。</item>
        ///   <item>&gt;0 → Ok; 0 → BoundNoSlave (无从站应答)。</item>
        ///   <item>&lt;0 → 探测驱动设备节点: 可打开 → BoundNoSlave; 否则 → Error 并给出原因。</item>
        ///   <item>异常 → Error, SlaveCount=-1。</item>
        /// </list>
        /// </summary>
        private static void FillSlaveCount(NicVerifyRow row, string friendlyName, string desc, string mac)
        {
            try
            {
                // Returns null when no match is found or when enumeration fails, and the friendly
                // name is substituted below.
                string pcapName = ResolvePcapName(friendlyName, desc, mac);
                // Captured before the fallback replaces the name, so the note hints still report
                // whether a real pcap name was found.
                bool pcapResolved = !string.IsNullOrEmpty(pcapName);
                if (string.IsNullOrEmpty(pcapName))
                {
                    // 友好名兜底: 由 Garlavex.Core 自己按网卡名解析
                    pcapName = friendlyName;
                    InstallerLogger.DebugLog(LogModule, $"网卡 {friendlyName} 未匹配到 pcap 名, 直接用友好名扫描");
                }

                int count = CoreNative.SafeQuickSlaveCount(pcapName);
                // The raw count is stored first; negative values are replaced with -1 further
                // down, so the row never carries another negative number.
                row.SlaveCount = count;

                // Three-way contract: a positive count is Ok, zero is BoundNoSlave, and a negative
                // count triggers a device probe.
                if (count > 0)
                {
                    row.Status = NicVerifyStatus.Ok;
                    row.Note = $"扫到 {count} 个从站";
                    InstallerLogger.Info(LogModule, $"网卡 {friendlyName} 扫描成功: {count} 个从站");
                    return;
                }

                if (count == 0)
                {
                    // 已绑定, 扫描成功但 0 从站 → "已绑定但无从站应答", 不是安装失败
                    row.Status = NicVerifyStatus.BoundNoSlave;
                    row.Note = "已绑定, 扫描成功但当前无从站应答 (0)" + NoSlaveHint + PcapNameHint(pcapResolved);
                    InstallerLogger.Info(LogModule, $"网卡 {friendlyName} 扫描成功但 0 从站 (无应答, {NoSlaveHintPlain})");
                    return;
                }

                // For example a scan result of -3 is stored as -1 here, and the probe decides
                // between BoundNoSlave and Error.
                row.SlaveCount = -1;
                var probe = CoreNative.ProbeKernelDevice();
                // An openable device node means the driver is loaded, so a failed scan is treated
                // like zero slaves rather than as an installation failure.
                if (probe == CoreNative.DeviceProbeResult.Present)
                {
                    row.Status = NicVerifyStatus.BoundNoSlave;
                    row.Note = "已绑定且驱动设备节点可打开, 扫描未获总线应答 (与 0 从站同一情形)" + NoSlaveHint + PcapNameHint(pcapResolved);
                    InstallerLogger.Warn(LogModule, $"网卡 {friendlyName} 扫描未获总线应答 (驱动设备节点可打开, 归无从站应答, 不报 Error)");
                }
                else
                {
                    row.Status = NicVerifyStatus.Error;
                    row.Note = $"扫描失败: {DeviceProbeReason(probe)}" + PcapNameHint(pcapResolved);
                    InstallerLogger.Warn(LogModule, $"网卡 {friendlyName} {row.Note}");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from name resolution, scanning or probing all end here as Error with
                // SlaveCount -1.
                row.Status = NicVerifyStatus.Error;
                row.SlaveCount = -1;
                row.Note = $"扫描异常: {ex.GetType().Name} — {ex.Message}";
                InstallerLogger.Warn(LogModule, $"网卡 {friendlyName} 扫描异常: {ex.GetType().Name} — {ex.Message}");
            }
        }

        /// <summary>pcap 名未解析到时附加的提示: 已按友好名直试。</summary>
        private static string PcapNameHint(bool pcapResolved)
        {
            // Empty when a pcap name was found, so notes only mention the fallback when it was
            // actually used.
            return pcapResolved ? string.Empty : "; 未能按 pcap 名定位本卡, 已按友好名直试";
        }

        private static string DeviceProbeReason(CoreNative.DeviceProbeResult probe)
        {
            // The discard arm covers every probe value not listed, including Present, which never
            // reaches here from FillSlaveCount.
            return probe switch
            {
                CoreNative.DeviceProbeResult.DeviceMissing => "驱动设备节点 (" + CmdTokens.DevicePath + ") 不存在 — 驱动未加载 / 未绑定 / 未安装",
                CoreNative.DeviceProbeResult.AccessDenied => "驱动设备节点 (" + CmdTokens.DevicePath + ") 打开被拒绝 — 权限不足",
                CoreNative.DeviceProbeResult.SignatureBlocked => "驱动设备节点 (" + CmdTokens.DevicePath + ") 被系统安全策略拦下 — 驱动签名无效或被 HVCI/Device Guard 阻止",
                _ => "驱动设备节点 (" + CmdTokens.DevicePath + ") 状态未知 (Win32 错误见日志文件)",
            };
        }

        /// <summary>
        /// 查 pcap 名 — 依次: Description 精确匹配, Description 子串互含匹配, MAC 匹配;
        /// 都不中返回 null。
        /// </summary>
        private static string ResolvePcapName(string friendlyName, string desc, string mac)
        {
            try
            {
                // Each entry is a tuple of pcap name (Item1) and description (Item2); an empty
                // list means no match is possible.
                var npcapList = CoreNative.EnumerateNetworks();
                if (npcapList.Count == 0)
                {
                    return null;
                }

                // The first exact, case-insensitive description match wins immediately, before any
                // looser rule is tried.
                if (!string.IsNullOrEmpty(desc))
                {
                    foreach (var rec in npcapList)
                    {
                        var pcapName = rec.Item1;
                        if (string.Equals(rec.Item2, desc, StringComparison.OrdinalIgnoreCase))
                        {
                            return pcapName;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(desc))
                {
                    string containing = null;
                    // Only the last matching name is kept; it is returned only when exactly one
                    // entry matched.
                    int containingCount = 0;
                    foreach (var rec in npcapList)
                    {
                        var pcapName = rec.Item1;
                        var pcapDesc = rec.Item2;
                        // Entries without a description are skipped, so they can never count
                        // toward the containment matches.
                        if (string.IsNullOrEmpty(pcapDesc))
                        {
                            continue;
                        }
                        // Containment is tested both ways, so a short description such as a
                        // generic adapter name can match a longer pcap description that contains
                        // it. It counts only when one entry matches; otherwise the MAC decides.
                        if (pcapDesc.Contains(desc, StringComparison.OrdinalIgnoreCase) ||
                            desc.Contains(pcapDesc, StringComparison.OrdinalIgnoreCase))
                        {
                            containing = pcapName;
                            containingCount++;
                        }
                    }
                    if (containingCount == 1)
                    {
                        return containing;
                    }
                }

                // The MAC fallback takes the first entry whose normalized description contains the
                // normalized MAC, with no uniqueness check.
                if (!string.IsNullOrEmpty(mac))
                {
                    var normalizedMac = NormalizeMac(mac);
                    foreach (var rec in npcapList)
                    {
                        var pcapName = rec.Item1;
                        var pcapDesc = rec.Item2;
                        // An empty normalized MAC is rejected so that it cannot produce a match.
                        if (!string.IsNullOrEmpty(normalizedMac) &&
                            !string.IsNullOrEmpty(pcapDesc) &&
                            NormalizeMac(pcapDesc).Contains(normalizedMac, StringComparison.OrdinalIgnoreCase))
                        {
                            return pcapName;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and yields null, which makes the caller scan by friendly
                // name instead.
                InstallerLogger.Warn(LogModule, $"pcap 名解析失败 ({friendlyName}): {ex.GetType().Name} — {ex.Message}");
            }
            return null;
        }

        /// <summary>统一 MAC 规范化 — 交给 Core 的 PritaRia.MacNormalizer.</summary>
        private static string NormalizeMac(string mac) => MacNormalizer.Normalize(mac);

        /// <summary>
        /// Linear count of rows with the given status; an empty list gives 0.
        /// </summary>
        private static int CountStatus(List<NicVerifyRow> rows, NicVerifyStatus status)
        {
            int count = 0;
            foreach (var row in rows)
            {
                if (row.Status == status)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>物理网卡的轻量投影 (名称 + 描述 + MAC + 状态).</summary>
        private sealed record PsNic(string Name, string Desc, string Mac, string Status);
    }
}
