/*
 * Wraps each Windows facility the driver install and uninstall paths touch, turning tool runs,
 * registry reads and Win32 calls into logged results. Registry probes read the service,
 * protocol-class and Enum keys and report present, absent or undetermined. SCM changes go through
 * WithService, which opens and closes both handles around one action; netcfg, pnputil and schtasks
 * run through RunSystemTool, which never kills a tool on timeout. Binding changes go through
 * NetCfgBindService visits, so enabled bindings can be recorded first and restored on failure.
 * Catalog coverage uses wintrust with SHA-256, then SHA-1, and kernel checks reuse CoreNative's
 * device handle for IOCTLs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace DXApplication1.Services {
    /// <summary>
    /// 驱动程序管理器与 Windows 的交界: 服务控制管理器、服务与网络类注册表键、netcfg / pnputil / schtasks、
    /// INetCfg 绑定、驱动设备节点 IOCTL、wintrust 目录 (CAT) 与 setupapi OEM INF 查找。
    /// </summary>
    public static partial class DriverManager {
        private const string LogModule = "Driver";
        private const string DriverServiceName = CmdTokens.EthServiceWord;
        internal const string DriverSysFileName = CmdTokens.SysName;
        private const string DriverAltSysFileName = CmdTokens.AltSysName;
        private const string DriverInfFileName = CmdTokens.InfName;

        /// <summary>NetTrans (协议) 类。</summary>
        private const string ProtocolClassGuid = "{4D36E975-E325-11CE-BFC1-08002BE10318}";
        /// <summary>协议组件实例键所在的两处: 类键与网络配置键。</summary>
        private static readonly string[] ProtocolInstanceRoots = {
            @"SYSTEM\CurrentControlSet\Control\Class\" + ProtocolClassGuid,
            @"SYSTEM\CurrentControlSet\Control\Network\" + ProtocolClassGuid,
        };

        // 驱动的控制码: 必须与驱动头文件里的定义逐位一致 (CTL_CODE(0x8000, 0x800 / 0x801, METHOD_BUFFERED, FILE_ANY_ACCESS))。
        private const uint IOCTL_GET_STATUS = 0x80002000;
        /// <summary>
        /// Sent with instance 0 before the service is stopped; a refusal makes
        /// TryPrepareKernelUnload return false without touching SCM.
        /// </summary>
        private const uint IOCTL_PREPARE_UNLOAD = 0x80002004;

        /// <summary>出货签名者 (生产 EV) 指纹, 由发布方随出货证书填入; 空 = 一律不认 (TestCertGate 判 Unknown, fail-closed)。</summary>
        private static readonly HashSet<string> ProductionSignerThumbprints = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>微软 WHCP 副签证书指纹, 同上由发布方维护; 空 = 一律不认。</summary>
        private static readonly HashSet<string> WhcpSignerThumbprints = new(StringComparer.OrdinalIgnoreCase);

        // ───────────── 入口 ─────────────

        /// <summary>
        /// 安装/更新驱动的唯一公开入口 (安装引擎调用)。pendingReboot = 新驱动要重启后才生效;
        /// bindVerified = 本趟已确认协议真绑到网卡 (要重启的各路径恒为 false);
        /// protocolStateChanged = 装前协议未注册。失败抛出, 网卡绑定已按装前原样恢复。
        /// </summary>
        public static (bool pendingReboot, bool bindVerified, bool protocolStateChanged) InstallOrUpdate(
            string installRoot,
            bool allowUnlockRetry,
            bool forceNetcfg = false)
            => InstallOrUpdateCore(installRoot, allowUnlockRetry, forceNetcfg);

        // ───────────── 路径 ─────────────

        private static string DataRoot
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Garlavex", "EtherCAT");

        /// <summary>载荷里的驱动三件套可解到这里 (安装根缺件时改用)。</summary>
        internal static string DriverStagingDir => Path.Combine(DataRoot, "driver-staging");

        /// <summary>开机补装的待装源: INF + sys (+ cat), 重启后由控制面执行 netcfg 重建协议。</summary>
        private static string PendingDriverDir => Path.Combine(DataRoot, "driver-pending");

        /// <summary>
        /// Throws rather than guessing when System32 is unknown; e.g. a.sys with System32 at
        /// C:\Windows\System32 gives C:\Windows\System32\drivers\a.sys.
        /// </summary>
        internal static string GetSystem32DriverPath(string fileName) {
            string system32 = SystemDirs.TrySystem32()
                ?? throw new InvalidOperationException("取不到 System32 目录, 无法定位驱动文件");
            return Path.Combine(system32, "drivers", fileName);
        }

        /// <summary>
        /// Builds the same key shape as CmdTokens.EthServiceKey, for any service name.
        /// </summary>
        private static string ServiceKeyPath(string serviceName)
            => @"SYSTEM\CurrentControlSet\" + CmdTokens.RegServicesSeg + @"\" + serviceName;

        /// <summary>
        /// 服务 ImagePath 还原成 Win32 路径: \SystemRoot\…、%SystemRoot%\…、相对 SystemRoot 的 System32\…、
        /// \??\C:\… 与 C:\…; 其余形态 (如 \Device\…) 或取不到 SystemRoot 时返回 ""。systemRoot 为 null 时取本机的。
        /// </summary>
        internal static string ResolveDriverImagePathToWin32(string imagePath, string? systemRoot) {
            // Blank input resolves to empty, so the callers' File.Exists checks fail instead of
            // probing a bad path.
            if (string.IsNullOrWhiteSpace(imagePath)) return "";
            // Surrounding whitespace and quotes are removed before matching, so a quoted ImagePath
            // resolves too.
            string path = imagePath.Trim().Trim('"');
            // The root loses its trailing backslash so each concatenation below has exactly one
            // separator; an empty root makes every root-relative form resolve to empty.
            string root = (systemRoot ?? Environment.GetEnvironmentVariable("SystemRoot") ?? "").TrimEnd('\\');
            // Environment forms are expanded first: %SystemRoot%\System32\drivers\a.sys with root
            // C:\Windows becomes C:\Windows\System32\drivers\a.sys, which then passes the
            // fully-qualified check.
            foreach (string variable in new[] { "%SystemRoot%", "%windir%" }) {
                if (path.StartsWith(variable, StringComparison.OrdinalIgnoreCase))
                    path = root.Length == 0 ? "" : root + path.Substring(variable.Length);
            }
            if (path.Length == 0) return "";
            // Both NT prefixes are four characters long: \??\C:\d\a.sys returns C:\d\a.sys.
            if (path.StartsWith(@"\??\", StringComparison.Ordinal) || path.StartsWith(@"\\?\", StringComparison.Ordinal))
                return path.Substring(4);
            // Must come before the rooted-path rejection below: \SystemRoot\System32\drivers\a.sys
            // becomes C:\Windows\System32\drivers\a.sys.
            if (path.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
                return root.Length == 0 ? "" : root + path.Substring(@"\SystemRoot".Length);
            if (Path.IsPathFullyQualified(path)) return path;
            // Any other rooted form, such as a \Device path, has no Win32 equivalent here and
            // yields empty.
            if (path.StartsWith(@"\", StringComparison.Ordinal)) return "";
            // A bare relative path is taken from SystemRoot: System32\drivers\a.sys becomes
            // C:\Windows\System32\drivers\a.sys.
            return root.Length == 0 ? "" : root + @"\" + path;
        }

        // ───────────── 服务 (SCM + 服务键) ─────────────

        internal static bool IsServiceKeyPresent(string serviceName) {
            using RegistryKey key = Registry.LocalMachine.OpenSubKey(ServiceKeyPath(serviceName));
            // A null key means absent; read errors are not caught here.
            return key != null;
        }

        internal static string? GetServiceImagePath(string serviceName) {
            try {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(ServiceKeyPath(serviceName));
                return key?.GetValue("ImagePath") as string;
            } catch (Exception ex) {
                InstallerLogger.Warn(LogModule, $"读服务 {serviceName} 的 ImagePath 失败: {ex.GetType().Name} — {ex.Message}");
                return null;
            }
        }

        /// <summary>SCM 认得这个服务 (含已标记删除、尚未清掉的)。</summary>
        private static bool IsServiceExists(string serviceName) {
            // Constructing a ServiceController does not query SCM; reading Status forces the
            // lookup.
            try {
                using var service = new ServiceController(serviceName);
                _ = service.Status;
                return true;
            } catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception { NativeErrorCode: 1060 }) {
                // Only this inner error code means absent; any other failure propagates to the
                // caller.
                return false;
            }
        }

        public static bool IsDriverRunning(string serviceName) {
            try {
                using var service = new ServiceController(serviceName);
                return service.Status == ServiceControllerStatus.Running;
            } catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception { NativeErrorCode: 1060 }) {
                // 服务不存在: 不算运行中; 其余查询失败 (拒绝访问、SCM 不通) 判不了, 抛给调用方
                return false;
            }
        }

        /// <summary>SCM 状态文本; 服务不存在 = "NotFound", 读不到 = "Unknown"。</summary>
        public static string GetServiceStatusText(string serviceName) {
            try {
                using var service = new ServiceController(serviceName);
                // Status.ToString gives the enum name, e.g. Running or StopPending.
                return service.Status.ToString();
            } catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception { NativeErrorCode: 1060 }) {
                return "NotFound";
            } catch (Exception ex) {
                InstallerLogger.Warn(LogModule, $"读服务 {serviceName} 状态失败: {ex.GetType().Name} — {ex.Message}");
                // Every other failure is logged and reported as Unknown, so this method does not
                // throw.
                return "Unknown";
            }
        }

        private static void TryStartService(string serviceName) {
            // Two attempts one second apart; failures are only logged, the caller checks the state
            // afterwards.
            for (int attempt = 1; attempt <= 2; attempt++) {
                try {
                    using var service = new ServiceController(serviceName);
                    // An already running service ends the attempt without a start request.
                    if (service.Status == ServiceControllerStatus.Running) return;
                    // A start already pending is only waited on, not requested again.
                    if (service.Status != ServiceControllerStatus.StartPending) service.Start();
                    // A 10 s timeout throws and counts as a failed attempt, so the worst case is
                    // two waits plus the 1 s pause.
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                    return;
                } catch (Exception ex) {
                    InstallerLogger.Warn(LogModule, $"启动驱动服务第 {attempt}/2 次失败: {ex.GetType().Name} — {(ex.InnerException ?? ex).Message}");
                    if (attempt < 2) Thread.Sleep(1000);
                }
            }
        }

        /// <summary>SCM 里没有该服务时按内核驱动补建 (按需启动); 已在则不动。</summary>
        private static void EnsureServiceRegistered(string serviceName, string sysPath) {
            // An existing registration, including one marked for deletion, is left untouched.
            if (IsServiceExists(serviceName)) return;
            InstallerLogger.Warn(LogModule, $"检测: SCM 里没有服务 {serviceName}。动作: 按内核驱动补建, 加载路径 {sysPath}");
            // Needs the create-service right, which the connect-only handle in WithService does
            // not request.
            IntPtr scm = OpenSCManagerW(null, null, ScManagerCreateService);
            // The parameterless Win32Exception picks up the last Win32 error of the failed call.
            if (scm == IntPtr.Zero) throw new InvalidOperationException("打不开服务控制管理器, 驱动服务补建失败", new Win32Exception());
            try {
                // Registers a kernel driver with demand start and normal error control, loading
                // sysPath, with no group, dependencies or account.
                IntPtr service = CreateServiceW(scm, serviceName, serviceName, ServiceAllAccess, ServiceKernelDriver,
                    ServiceDemandStart, ServiceErrorNormal, sysPath, null, IntPtr.Zero, null, null, null);
                if (service == IntPtr.Zero) throw new InvalidOperationException($"驱动服务 {serviceName} 补建失败", new Win32Exception());
                // Only the registration is needed, so the new service handle is closed at once;
                // the manager handle closes in finally even when creation throws.
                CloseServiceHandle(service);
            } finally {
                CloseServiceHandle(scm);
            }
        }

        /// <summary>把 ImagePath 指回原名 sys 的标准形态 (\SystemRoot\System32\drivers\…); 已指向原名则不动。</summary>
        private static void NormalizeServiceImagePath() {
            // Resolved paths are compared rather than raw strings, so any spelling of the primary
            // System32 path already counts as normal.
            string primary = GetSystem32DriverPath(DriverSysFileName);
            // A missing ImagePath resolves to empty, never equals the primary path, and so is
            // rewritten too.
            string current = GetServiceImagePath(DriverServiceName) ?? "";
            if (string.Equals(ResolveDriverImagePathToWin32(current, null), primary, StringComparison.OrdinalIgnoreCase)) return;
            string normalized = @"\SystemRoot\System32\drivers\" + DriverSysFileName;
            // SERVICE_NO_CHANGE keeps type, start and error control, and only the binary path is
            // replaced; a failure throws to the caller.
            WithService(DriverServiceName, ServiceChangeConfig, service => {
                if (!ChangeServiceConfigW(service, ServiceNoChange, ServiceNoChange, ServiceNoChange, normalized, null, IntPtr.Zero, null, null, null, null))
                    throw new Win32Exception();
            });
            InstallerLogger.Info(LogModule, $"ImagePath 已规范: {current} → {normalized}");
        }

        /// <summary>启动类型改为按需 (Start=demand), 重启后驱动不自启, 由开机补装跑完 netcfg 再起。</summary>
        private static void SetDriverStartDemand(bool throwOnFailure) {
            // With throwOnFailure false, any exception, including a missing service, is logged and
            // swallowed by the filter.
            try {
                WithService(DriverServiceName, ServiceChangeConfig, service => {
                    if (!ChangeServiceConfigW(service, ServiceNoChange, ServiceDemandStart, ServiceNoChange, null, null, IntPtr.Zero, null, null, null, null))
                        throw new Win32Exception();
                });
                InstallerLogger.Info(LogModule, "驱动服务启动类型已改为按需 (Start=demand)");
            } catch (Exception ex) when (!throwOnFailure) {
                InstallerLogger.Warn(LogModule, $"改驱动启动类型失败: {ex.GetType().Name} — {ex.Message}");
            }
        }

        /// <summary>SCM 标记删除服务; 已标记 / 已不在不算失败。</summary>
        private static void MarkServiceForDeletion(string serviceName) {
            try {
                WithService(serviceName, ServiceDelete, service => {
                    if (!ScmDeleteService(service)) throw new Win32Exception();
                });
                InstallerLogger.Info(LogModule, $"服务 {serviceName} 已标记删除");
            } catch (Win32Exception ex) when (ex.NativeErrorCode is 1072 or 1060) {
                // These two codes are logged as already done; other Win32 errors are only warned,
                // and non-Win32 exceptions propagate.
                InstallerLogger.Info(LogModule, $"服务 {serviceName} 已标记删除或已不在 (win32={ex.NativeErrorCode})");
            } catch (Win32Exception ex) {
                InstallerLogger.Warn(LogModule, $"{CmdTokens.ScDelete} {serviceName} 失败: win32={ex.NativeErrorCode} {ex.Message}");
            }
        }

        private static void DeleteService(string serviceName) => MarkServiceForDeletion(serviceName);

        /// <summary>
        /// Connect-level manager access is enough to open a service with the requested rights; the
        /// handles close service first, then manager, even when the action throws.
        /// </summary>
        private static void WithService(string serviceName, uint access, Action<IntPtr> action) {
            IntPtr scm = OpenSCManagerW(null, null, ScManagerConnect);
            if (scm == IntPtr.Zero) throw new Win32Exception();
            try {
                IntPtr service = OpenServiceW(scm, serviceName, access);
                if (service == IntPtr.Zero) throw new Win32Exception();
                try {
                    action(service);
                } finally {
                    CloseServiceHandle(service);
                }
            } finally {
                CloseServiceHandle(scm);
            }
        }

        /// <summary>驱动 Parameters 下崩溃计数清零。Parameters 不在 (驱动未建) 时无可清, 不新建。</summary>
        private static bool WriteServiceCrashCountZero() {
            try {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(CmdTokens.EthParametersKey, writable: true);
                // A missing Parameters key counts as success: there is nothing to reset, and the
                // key is not created.
                if (key == null) return true;
                key.SetValue(CmdTokens.CrashCountWord, 0, RegistryValueKind.DWord);
                // The value is read back, so success means it really reads as DWORD 0, not just
                // that SetValue returned.
                return key.GetValue(CmdTokens.CrashCountWord) is int count && count == 0;
            } catch (Exception ex) {
                InstallerLogger.Error(LogModule, $"写 {CmdTokens.CrashCountWord}=0 失败: {ex.GetType().Name} — {ex.Message}");
                return false;
            }
        }

        /// <summary>绑定操作互斥 (跨进程); 等不到返回 null。</summary>
        private static Mutex? TryAcquireBindOpMutex(int timeoutMs) {
            // The Global prefix makes the name machine-wide, so installer processes in different
            // sessions share one lock.
            Mutex? mutex = TryAcquireNamedMutex(@"Global\" + CmdTokens.EthBase + ".BindOp", timeoutMs);
            if (mutex == null) InstallerLogger.Warn(LogModule, $"{timeoutMs} ms 内等不到绑定操作互斥 (另一个绑定操作正在进行), 本趟不动驱动");
            return mutex;
        }

        /// <summary>跨进程命名互斥; timeoutMs 内等不到返回 null。</summary>
        internal static Mutex? TryAcquireNamedMutex(string name, int timeoutMs) {
            // Created unowned, then waited on; a timeout of 0 makes this a non-blocking probe, as
            // the run mutex uses it.
            var mutex = new Mutex(false, name);
            try {
                // The caller owns the returned mutex and must release and dispose it.
                if (mutex.WaitOne(timeoutMs)) return mutex;
            } catch (AbandonedMutexException) {
                // The previous holder died; ownership passes to this process.
                return mutex;
            }
            // On timeout only this handle is closed; the other holder keeps the mutex.
            mutex.Dispose();
            return null;
        }

        // ───────────── 协议注册 (注册表 + netcfg) ─────────────

        /// <summary>协议组件实例键 (ComponentId 与组件名相同, 不分大小写) 的 InfPath; 不在返回 null。读失败抛出。</summary>
        private static string? FindProtocolInstance(string componentId) {
            // The class key is searched before the network-config key, and the first match wins.
            foreach (string rootPath in ProtocolInstanceRoots) {
                using RegistryKey root = Registry.LocalMachine.OpenSubKey(rootPath);
                if (root == null) continue;
                foreach (string sub in root.GetSubKeyNames()) {
                    // Subkeys NetAdapterHelper marks as class metadata are not component instances
                    // and are skipped.
                    if (NetAdapterHelper.IsNicClassMetadataSubKey(sub)) continue;
                    using RegistryKey instance = root.OpenSubKey(sub);
                    // ComponentId compares case-insensitively; a matching instance with no InfPath
                    // returns empty, so non-null still means found.
                    if (instance != null && string.Equals(instance.GetValue("ComponentId") as string, componentId, StringComparison.OrdinalIgnoreCase))
                        return instance.GetValue("InfPath") as string ?? "";
                }
            }
            // Null only when neither root has a match; a missing root is skipped, not treated as
            // an error.
            return null;
        }

        /// <summary>协议组件在协议类注册表键里。读失败时 throwOnProbeError 决定抛出还是按未注册返回。</summary>
        public static bool IsProtocolRegistered(string serviceName, bool throwOnProbeError) {
            // Registration here means a class instance exists; netcfg is not consulted.
            try {
                return FindProtocolInstance(serviceName) != null;
            } catch (Exception ex) when (!throwOnProbeError) {
                InstallerLogger.Warn(LogModule, $"读协议注册状态失败 (按未注册返回): {ex.GetType().Name} — {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 协议注册完整性: 服务键 / ImagePath / Start / 协议类实例 / Linkage\Bind 网卡绑定 各判一态;
        /// explainProtocolRegistered 时再用 netcfg -q 佐证, 否则 netcfg 一项记为跳过。
        /// </summary>
        internal static ProtocolRegistrationIntegrity InspectProtocolRegistrationIntegrity(string serviceName, bool explainProtocolRegistered) {
            ProtocolCriterionState serviceKey, imagePath, start, networkClass;
            try {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(ServiceKeyPath(serviceName));
                // A missing service key makes ImagePath and Start absent too, because key?. yields
                // null.
                serviceKey = key != null ? ProtocolCriterionState.ConfirmedPresent : ProtocolCriterionState.ConfirmedAbsent;
                imagePath = string.IsNullOrWhiteSpace(key?.GetValue("ImagePath") as string)
                    ? ProtocolCriterionState.ConfirmedAbsent : ProtocolCriterionState.ConfirmedPresent;
                // A DWORD reads as int: Start=3 gives present, Start=4 absent, no value absent,
                // and a non-integer value undetermined.
                object startValue = key?.GetValue("Start");
                // Start 0..3 loads the driver; 4 (disabled) or no value means it never loads.
                start = startValue is int s ? (s >= 0 && s <= 3 ? ProtocolCriterionState.ConfirmedPresent : ProtocolCriterionState.ConfirmedAbsent)
                      : startValue == null ? ProtocolCriterionState.ConfirmedAbsent : ProtocolCriterionState.Undetermined;
            } catch (Exception ex) {
                InstallerLogger.Warn(LogModule, $"读服务键失败 (判不了): {ex.GetType().Name} — {ex.Message}");
                // One read failure leaves all three service criteria undetermined rather than
                // guessing.
                serviceKey = imagePath = start = ProtocolCriterionState.Undetermined;
            }
            try {
                networkClass = FindProtocolInstance(serviceName) != null ? ProtocolCriterionState.ConfirmedPresent : ProtocolCriterionState.ConfirmedAbsent;
            } catch (Exception ex) {
                InstallerLogger.Warn(LogModule, $"读协议类实例失败 (判不了): {ex.GetType().Name} — {ex.Message}");
                networkClass = ProtocolCriterionState.Undetermined;
            }
            // Binding is inspected on every call; only the netcfg query is optional.
            ProtocolNicBindingReport nic = InspectNicBinding(serviceName);
            ProtocolCriterionState netcfg = ProtocolCriterionState.Undetermined;
            string netcfgText = "跳过";
            // The netcfg query can take up to 60 s, so it runs only when asked for.
            if (explainProtocolRegistered) {
                bool? registered = QueryNetcfgComponentRegistered(serviceName, out string error);
                netcfg = registered == true ? ProtocolCriterionState.ConfirmedPresent
                       : registered == false ? ProtocolCriterionState.ConfirmedAbsent : ProtocolCriterionState.Undetermined;
                // An inconclusive query keeps its reason and evidence in the detail text.
                netcfgText = registered == null ? "判不了 (" + error + ")" : StateText(netcfg);
            }
            return new ProtocolRegistrationIntegrity {
                ServiceKeyState = serviceKey,
                ImagePathState = imagePath,
                StartState = start,
                NetworkClassState = networkClass,
                NicBindingState = nic.State,
                NetcfgState = netcfg,
                NetcfgQuerySkipped = !explainProtocolRegistered,
                Detail = $"服务键={StateText(serviceKey)}; ImagePath={StateText(imagePath)}; Start={StateText(start)}; "
                       + $"协议类实例={StateText(networkClass)}; 网卡绑定={StateText(nic.State)} ({nic.Detail}); {CmdTokens.NetcfgQ}={netcfgText}",
            };
        }

        private static string StateText(ProtocolCriterionState state) => state switch {
            ProtocolCriterionState.ConfirmedPresent => "在",
            ProtocolCriterionState.ConfirmedAbsent => "缺",
            _ => "判不了",
        };

        /// <summary>
        /// 只在服务键已不在时才问这个 (全新安装路径): 强制要求或装前协议未注册就跑 netcfg -l;
        /// 协议已注册则不再 netcfg -l (会卡 60s)。
        /// </summary>
        internal static bool MustRunNetcfgInstall(bool protocolRegisteredBefore, bool forceNetcfg)
            => forceNetcfg || !protocolRegisteredBefore;

        /// <summary>netcfg -q: true = 已注册, false = 确证未注册, null = 判不了 (error 说明原因)。</summary>
        public static bool? QueryNetcfgComponentRegistered(string componentId, out string error) {
            // 60 s limit; error stays empty unless the verdict is inconclusive.
            NetcfgQueryVerdict verdict = RunNetcfgQuery(componentId, 60000, out NetcfgInconclusiveReason reason, out string evidence);
            error = verdict == NetcfgQueryVerdict.Inconclusive ? $"{reason}: {evidence}" : "";
            return verdict switch {
                NetcfgQueryVerdict.Present => true,
                NetcfgQueryVerdict.Absent => false,
                _ => null,
            };
        }

        private static NetcfgQueryVerdict RunNetcfgQuery(string componentId, int timeoutMs, out NetcfgInconclusiveReason reason, out string evidence) {
            string netcfg = SystemToolPath(CmdTokens.NetcfgExe);
            // A missing tool is reported without starting any process.
            if (!File.Exists(netcfg)) {
                reason = NetcfgInconclusiveReason.NetcfgMissing;
                evidence = "找不到 " + netcfg;
                return NetcfgQueryVerdict.Inconclusive;
            }
            int? exitCode;
            string output;
            try {
                // Launch failures are caught here so they become an inconclusive verdict instead
                // of an exception.
                exitCode = RunSystemTool(CmdTokens.NetcfgExe, "-q " + componentId, timeoutMs, out output);
            } catch (Exception ex) {
                reason = NetcfgInconclusiveReason.LaunchFailed;
                evidence = $"{ex.GetType().Name}: {ex.Message}";
                return NetcfgQueryVerdict.Inconclusive;
            }
            // A timeout leaves netcfg running; only the verdict records it.
            if (exitCode == null) {
                reason = NetcfgInconclusiveReason.TimedOut;
                evidence = $"{CmdTokens.NetcfgQ} {timeoutMs / 1000}s 未返回";
                return NetcfgQueryVerdict.Inconclusive;
            }
            // The exit code is shown as eight hex digits, e.g. 1 as 0x00000001.
            evidence = $"退出码 0x{exitCode.Value:X8}: {output}";
            return ParseNetcfgQueryOutput(exitCode.Value, output, out reason);
        }

        /// <summary>
        /// netcfg -q 的判读: 退出码 0 = Present (不看输出, 本地化系统的输出不是英文); 退出码 1 且输出 "is not installed" = Absent;
        /// 拒绝访问 = AccessDenied; 退出码 1 而输出认不出 = Unparseable; 其余退出码 = OtherMachineFault。
        /// </summary>
        internal static NetcfgQueryVerdict ParseNetcfgQueryOutput(int exitCode, string output, out NetcfgInconclusiveReason reason) {
            // Examples: (0, any text) Present; (1, …is not installed…) Absent; (1, Access is
            // denied) AccessDenied; (1, other text) Unparseable; (2, empty) OtherMachineFault.
            string text = output ?? "";
            bool notInstalled = text.IndexOf("is not installed", StringComparison.OrdinalIgnoreCase) >= 0;
            reason = NetcfgInconclusiveReason.None;
            // The reason stays None for the two conclusive verdicts.
            if (exitCode == 0) return NetcfgQueryVerdict.Present;
            if (exitCode == 1 && notInstalled) return NetcfgQueryVerdict.Absent;
            // The HRESULT is compared as a negative int because exit codes arrive signed; the text
            // checks catch a denial reported under another exit code.
            if (exitCode == 5 || exitCode == unchecked((int)0x80070005)
                || text.IndexOf("0x80070005", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Access is denied", StringComparison.OrdinalIgnoreCase) >= 0)
                reason = NetcfgInconclusiveReason.AccessDenied;
            else
                reason = exitCode == 1 ? NetcfgInconclusiveReason.Unparseable : NetcfgInconclusiveReason.OtherMachineFault;
            return NetcfgQueryVerdict.Inconclusive;
        }

        /// <summary>全新安装前确认 netcfg 能用: 没有别的 netcfg 在跑, 且 netcfg -q 在时限内有回应。否则抛出。</summary>
        private static void EnsureNetcfgResponsive() {
            // Checked first so a second netcfg is never started beside a running one; an
            // unreadable process list counts as running.
            if (IsNetcfgProcessRunning())
                throw new InvalidOperationException("另一个网络配置程序正在运行。请等它结束 (或重启电脑) 后重新运行安装程序。");
            // Uses a shorter 30 s limit than the normal query.
            NetcfgQueryVerdict verdict = RunNetcfgQuery(DriverServiceName, 30000, out NetcfgInconclusiveReason reason, out string evidence);
            // The switch is on the reason, not the verdict: Present, Absent, Unparseable and
            // OtherMachineFault all pass and are only logged.
            switch (reason) {
                case NetcfgInconclusiveReason.TimedOut:
                    InstallerLogger.Error(LogModule, $"{CmdTokens.Netcfg} 健康探测超时: {evidence}");
                    throw new InvalidOperationException("系统网络配置组件无响应。请重启电脑后重新运行安装程序。");
                case NetcfgInconclusiveReason.NetcfgMissing:
                case NetcfgInconclusiveReason.LaunchFailed:
                    InstallerLogger.Error(LogModule, $"{CmdTokens.Netcfg} 健康探测: 无法运行 ({evidence})");
                    throw new InvalidOperationException($"无法运行系统网络配置组件 {CmdTokens.NetcfgExe}。请先修复系统组件。");
                case NetcfgInconclusiveReason.AccessDenied:
                    InstallerLogger.Error(LogModule, $"{CmdTokens.Netcfg} 健康探测: 拒绝访问 ({evidence})");
                    throw new InvalidOperationException("权限不足, 请以管理员身份运行安装程序。");
            }
            InstallerLogger.Info(LogModule, $"{CmdTokens.Netcfg} 健康探测通过 ({verdict}; {evidence})");
        }

        private static bool IsNetcfgProcessRunning() {
            try {
                // Every returned Process is disposed before the count is used; only the count
                // matters.
                Process[] running = Process.GetProcessesByName(CmdTokens.Netcfg);
                foreach (Process p in running) p.Dispose();
                return running.Length > 0;
            } catch (Exception ex) {
                // 判不了 ≠ 没有: 按在跑处理, 不起第二个 netcfg
                InstallerLogger.Warn(LogModule, $"列进程失败 (按 {CmdTokens.Netcfg} 在跑处理): {ex.GetType().Name} — {ex.Message}");
                return true;
            }
        }

        /// <summary>
        /// netcfg -l 装/重绑协议。rebindExpected = 协议或服务键装前已在: 此时 netcfg 拒绝重绑属已知情形,
        /// 只记警告。返回是否完成。
        /// </summary>
        private static bool TryInstallProtocolViaNetcfg(string infPath, bool rebindExpected) {
            // -l installs from the INF, -c p selects the protocol class and -i names the
            // component, with a 300 s limit.
            int? exitCode = RunSystemTool(CmdTokens.NetcfgExe, $"-l \"{infPath}\" -c p -i {DriverServiceName}", 300000, out string output);
            if (exitCode == 0) {
                InstallerLogger.Info(LogModule, $"{CmdTokens.NetcfgL} 完成: {output}");
                return true;
            }
            // A timeout leaves netcfg running, because RunSystemTool never kills it.
            string what = exitCode == null ? "300s 未返回 (进程保留, 不强杀)" : $"退出码 0x{exitCode.Value:X8}: {output}";
            if (rebindExpected)
                InstallerLogger.Warn(LogModule, $"{CmdTokens.NetcfgL} 未完成重绑 ({what})");
            else
                InstallerLogger.Error(LogModule, $"{CmdTokens.NetcfgL} 安装协议失败 ({what})");
            // False at either severity; the caller decides what an incomplete rebind means.
            return false;
        }

        private static void RunNetcfgUninstall(string serviceName) {
            // A non-zero exit or a timeout is only warned; a launch failure from RunSystemTool
            // still propagates.
            int? exitCode = RunSystemTool(CmdTokens.NetcfgExe, "-u " + serviceName, 300000, out string output);
            if (exitCode == 0)
                InstallerLogger.Info(LogModule, $"{CmdTokens.NetcfgU} {serviceName} 完成: {output}");
            else
                InstallerLogger.Warn(LogModule, $"{CmdTokens.NetcfgU} {serviceName} 未完成 ("
                    + (exitCode == null ? "300s 未返回 (进程保留, 不强杀)" : $"退出码 0x{exitCode.Value:X8}: {output}") + ")");
        }

        // ───────────── 网卡绑定 (INetCfg + Linkage) ─────────────

        private static List<string> RecordEnabledBindingAdapters() {
            var adapters = new List<string>();
            try {
                // Read-only visit: IsEnabled returning 0 (S_OK) means the binding is enabled, and
                // the callback returns false.
                NetCfgBindService.VisitProtocolBindings(DriverServiceName, write: false, (path, nic) => {
                    if (path.IsEnabled() == 0) adapters.Add(nic);
                    return false;
                });
                InstallerLogger.Info(LogModule, $"装前已启用的协议绑定: {adapters.Count} 个");
            } catch (Exception ex) {
                // On failure the list may be empty or partial, so a later restore can re-enable
                // only what was recorded.
                InstallerLogger.Warn(LogModule, $"记录装前绑定失败 (出错时无从恢复): {ex.GetType().Name} — {ex.Message}");
            }
            return adapters;
        }

        private static void DisableAllAdapterBindings() {
            try {
                // The callback is true only for an enabled path whose Enable(false) returned a
                // non-negative HRESULT.
                NetCfgBindService.VisitProtocolBindings(DriverServiceName, write: true,
                    (path, nic) => path.IsEnabled() == 0 && path.Enable(false) >= 0);
            } catch (Exception ex) {
                // Errors are logged, not thrown, so a failed unbind does not stop the caller.
                InstallerLogger.Warn(LogModule, $"解绑失败: {ex.GetType().Name} — {ex.Message}");
            }
        }

        /// <summary>启用中的协议绑定数; 数不出返回 -1。</summary>
        private static int CountEnabledBindings(string serviceName) {
            int count = 0;
            try {
                NetCfgBindService.VisitProtocolBindings(serviceName, write: false, (path, nic) => {
                    if (path.IsEnabled() == 0) count++;
                    return false;
                });
                return count;
            } catch (Exception ex) {
                InstallerLogger.Warn(LogModule, $"数启用绑定失败 (按 -1 报): {ex.GetType().Name} — {ex.Message}");
                // -1 keeps a failed count apart from a real zero.
                return -1;
            }
        }

        /// <summary>把装前启用的绑定原样启用回去。在异常路径上调用: 自身失败只记日志, 不盖住原始异常。</summary>
        private static void RestoreAdapterBindings(List<string> adapters) {
            // Nothing recorded means nothing to restore, and no visit is made.
            if (adapters == null || adapters.Count == 0) return;
            try {
                // Only recorded adapters that are currently disabled are re-enabled; names match
                // case-insensitively, and other paths are left alone.
                NetCfgBindService.VisitProtocolBindings(DriverServiceName, write: true,
                    (path, nic) => adapters.Contains(nic, StringComparer.OrdinalIgnoreCase) && path.IsEnabled() != 0 && path.Enable(true) >= 0);
                InstallerLogger.Info(LogModule, $"已恢复装前的 {adapters.Count} 个协议绑定");
            } catch (Exception ex) {
                InstallerLogger.Warn(LogModule, $"恢复装前绑定失败: {ex.GetType().Name} — {ex.Message}");
            }
        }

        /// <summary>Linkage\Bind 对照网卡类实例与网络接口表。</summary>
        private static ProtocolNicBindingReport InspectNicBinding(string serviceName) {
            string[] bind;
            try {
                using RegistryKey linkage = Registry.LocalMachine.OpenSubKey(ServiceKeyPath(serviceName) + @"\" + CmdTokens.EthLinkageSeg);
                // Bind is a multi-string value; a missing key or value becomes an empty list, not
                // an error.
                bind = linkage?.GetValue("Bind") as string[] ?? new string[0];
            } catch (Exception ex) {
                return new ProtocolNicBindingReport {
                    State = ProtocolCriterionState.Undetermined,
                    UnresolvedBindEntries = new List<string>(),
                    NicTableUnknown = true,
                    Detail = $"Linkage\\Bind 读不到: {ex.GetType().Name} — {ex.Message}",
                };
            }
            // Null means the NIC class table could not be read; every entry is then unresolved and
            // the state undetermined.
            HashSet<string> nics = NetAdapterHelper.ReadNicInstanceGuids();
            HashSet<string> live = NetAdapterHelper.GetLiveInterfaceGuids();
            int resolved = 0, liveCount = 0;
            var unresolved = new List<string>();
            foreach (string entry in bind) {
                string guid = NetAdapterHelper.ExtractBindGuid(entry);
                // An entry counts as resolved only when its GUID is a NIC class instance; live
                // entries are resolved ones also present in the interface table.
                if (guid != null && nics != null && nics.Contains(guid)) {
                    resolved++;
                    if (live.Contains(guid)) liveCount++;
                } else {
                    unresolved.Add(entry);
                }
            }
            ProtocolCriterionState state;
            // Any resolved entry confirms binding; otherwise an unknown table is undetermined, and
            // a non-empty list pointing at no NIC is a confirmed gap. E.g. two entries, neither
            // matching, give ConfirmedAbsent with both listed as unresolved.
            if (resolved > 0) state = ProtocolCriterionState.ConfirmedPresent;
            else if (nics == null) state = ProtocolCriterionState.Undetermined;
            else if (bind.Length > 0) state = ProtocolCriterionState.ConfirmedAbsent;
            // An empty bind list is a gap only when there is an eligible physical NIC to bind to.
            else state = NetAdapterHelper.EnumeratePhysical().Count > 0 ? ProtocolCriterionState.ConfirmedAbsent : ProtocolCriterionState.Undetermined;
            return new ProtocolNicBindingReport {
                State = state,
                BindCount = bind.Length,
                ResolvedNicCount = resolved,
                LiveNicCount = liveCount,
                UnresolvedBindEntries = unresolved,
                NicTableUnknown = nics == null,
                Detail = $"Linkage\\Bind {bind.Length} 条, 指向真实网卡 {resolved} 条 (在机 {liveCount} 条)"
                       + (nics == null ? ", 网卡类键读不到" : "")
                       + (unresolved.Count > 0 ? ", 对不上: " + NetAdapterHelper.SummarizeNames(unresolved) : ""),
            };
        }

        public static ProtocolBindingAudit AuditProtocolBinding(string serviceName) {
            ProtocolNicBindingReport nic = InspectNicBinding(serviceName);
            // The device-instance lookup is independent of the bind list; a null result stays null
            // in the audit.
            bool? device = FindProtocolDeviceInstance(serviceName, out string deviceEvidence);
            return new ProtocolBindingAudit {
                BindListNonEmpty = nic.BindCount > 0,
                BindCount = nic.BindCount,
                DeviceInstancePresent = device,
                DeviceInstanceDetail = deviceEvidence,
                ResolvedNicCount = nic.ResolvedNicCount,
                LiveNicCount = nic.LiveNicCount,
                UnresolvedBindEntries = nic.UnresolvedBindEntries,
                NicTableUnknown = nic.NicTableUnknown,
                Evidence = nic.Detail + "; 设备实例: " + deviceEvidence,
            };
        }

        private static bool ConfirmRealBinding() => AuditProtocolBinding(DriverServiceName).IsReallyBound;

        /// <summary>协议设备实例: 服务 Enum 计数或 Enum\ROOT 下 Service 指向本服务的实例。null = 判不了。</summary>
        private static bool? FindProtocolDeviceInstance(string serviceName, out string evidence) {
            // A positive Count under the service's Enum key settles it without scanning Enum\ROOT.
            try {
                using (RegistryKey serviceEnum = Registry.LocalMachine.OpenSubKey(ServiceKeyPath(serviceName) + @"\Enum")) {
                    if (serviceEnum?.GetValue("Count") is int count && count > 0) {
                        // Value 0 under Enum is recorded as the evidence.
                        evidence = $"{CmdTokens.RegServicesSeg}\\{serviceName}\\Enum\\0={serviceEnum.GetValue("0")}";
                        return true;
                    }
                }
                using RegistryKey root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\ROOT");
                // An unreadable Enum\ROOT gives null, not false.
                if (root == null) {
                    evidence = "Enum\\ROOT 读不到";
                    return null;
                }
                int unreadable = 0;
                foreach (string device in root.GetSubKeyNames()) {
                    try {
                        using RegistryKey deviceKey = root.OpenSubKey(device);
                        if (deviceKey == null) continue;
                        foreach (string instance in deviceKey.GetSubKeyNames()) {
                            using RegistryKey instanceKey = deviceKey.OpenSubKey(instance);
                            // Matches an instance whose Service value names this service,
                            // case-insensitively; the first match returns.
                            if (string.Equals(instanceKey?.GetValue("Service") as string, serviceName, StringComparison.OrdinalIgnoreCase)) {
                                evidence = $"Enum\\ROOT\\{device}\\{instance}";
                                return true;
                            }
                        }
                    } catch (Exception) {
                        // An unreadable device key is counted, and the scan goes on.
                        unreadable++;
                    }
                }
                evidence = unreadable == 0
                    ? $"服务 Enum 无实例, Enum\\ROOT 下没有 Service={serviceName} 的设备"
                    : $"Enum\\ROOT 有 {unreadable} 个设备键读不动, 实例在不在判不了";
                // Any unreadable key turns not-found into undetermined, since the instance could
                // sit under that key.
                return unreadable == 0 ? false : null;
            } catch (Exception ex) {
                evidence = $"设备实例读不到: {ex.GetType().Name} — {ex.Message}";
                return null;
            }
        }

        public static ProtocolDeviceInstanceReport InspectProtocolDeviceInstanceWithRetry(string serviceName, int attempts, int delayMs, bool logAttempts) {
            bool? found = null;
            string evidence = "";
            // At least one probe runs even when attempts is 0 or negative; sleeps fall only
            // between attempts, so 3 attempts at 500 ms probe three times and sleep 1 s.
            for (int attempt = 1; attempt <= Math.Max(1, attempts); attempt++) {
                found = FindProtocolDeviceInstance(serviceName, out evidence);
                // Stops at the first true; false and null both retry.
                if (found == true) break;
                if (logAttempts) InstallerLogger.DebugLog(LogModule, $"协议设备实例第 {attempt}/{attempts} 次未找到: {evidence}");
                if (attempt < attempts) Thread.Sleep(delayMs);
            }
            // Evidence is kept only for a found instance; otherwise the detail carries the last
            // probe's evidence.
            return new ProtocolDeviceInstanceReport {
                Found = found,
                Evidence = found == true ? evidence : "",
                Detail = found == true ? "设备实例在位: " + evidence : $"{attempts} 次查找后: {evidence}",
            };
        }

        public static string DeviceStateText(bool? present) => present switch {
            true => "在位",
            false => "未找到",
            _ => "判不了",
        };

        // ───────────── 驱动文件、开机换入与待装源 ─────────────

        /// <summary>
        /// 新 sys 落 "&lt;原名&gt;.new" 并挂开机换入; 加载路径指回原名, 仓库副本一并换掉, INF/sys 落 driver-pending
        /// 待装源 + Start=demand, 最后确认重启后加载的就是本次载荷。
        /// </summary>
        private static void StageNewSysForNextBoot(string sourceSysPath) {
            string target = GetSystem32DriverPath(DriverSysFileName);
            // The staged copy is placed beside the target in System32\drivers.
            string staged = target + ".new";
            // Overwrites any earlier staged copy.
            File.Copy(sourceSysPath, staged, overwrite: true);
            // Unless the queue entry is Confirmed this throws, before ImagePath or driver-pending
            // are touched.
            RebootQueueCheck queued = RebootQueueService.QueueReplaceThroughGate(staged, target);
            if (queued != RebootQueueCheck.Confirmed)
                throw new InvalidOperationException("开机换入未能登记, 不能重启: " + RebootQueueService.Describe(queued, $"{staged} → {target}"));
            // The boot swap writes the new file under the primary name, so ImagePath must point
            // there and not at the alternate name.
            NormalizeServiceImagePath();
            TryOverwriteDriverStoreSys(sourceSysPath);
            // Gets the payload's own folder as its source.
            ArmNextBootProtocolInstall(Path.GetDirectoryName(sourceSysPath));
            // Runs last, so it checks the state the previous steps left.
            VerifyStagedSysMatchesPayload(sourceSysPath);
            InstallerLogger.Info(LogModule, $"新 sys 已挂开机换入: {staged} → {target}");
        }

        /// <summary>队列里有本包 sys 的活换入对 (&lt;原名&gt;.new → 原名)。</summary>
        private static bool IsBootSwapArmed() {
            string target = GetSystem32DriverPath(DriverSysFileName);
            string staged = target + ".new";
            // The queued entry and the live swap-pair check must both agree.
            return RebootQueueService.Instance.ProbeReplace(staged, target) == RebootQueueCheck.Confirmed
                && RebootQueueService.IsLiveOwnSwapPair(staged, target, out _);
        }

        /// <summary>INF + sys (+ cat) 落 driver-pending; payloadDir 为 null 时取驱动暂存目录。落不齐抛出。</summary>
        private static void StagePendingInfForControlPlane(string? payloadDir) {
            string source = payloadDir ?? DriverStagingDir;
            string inf = Path.Combine(source, DriverInfFileName);
            string sys = Path.Combine(source, DriverSysFileName);
            // The CAT name follows the INF name: x.inf gives x.cat.
            string cat = Path.Combine(source, Path.ChangeExtension(DriverInfFileName, ".cat"));
            // INF and sys are required and checked before anything is copied; the CAT is optional.
            if (!File.Exists(inf) || !File.Exists(sys))
                throw new InvalidOperationException($"driver-pending 待装源落不下: {source} 缺 INF 或 sys");
            // CreateDirectory does nothing when the folder exists, and each copy overwrites.
            Directory.CreateDirectory(PendingDriverDir);
            File.Copy(inf, Path.Combine(PendingDriverDir, DriverInfFileName), overwrite: true);
            File.Copy(sys, Path.Combine(PendingDriverDir, DriverSysFileName), overwrite: true);
            if (File.Exists(cat)) File.Copy(cat, Path.Combine(PendingDriverDir, Path.GetFileName(cat)), overwrite: true);
            InstallerLogger.Info(LogModule, $"driver-pending 待装源已落: {PendingDriverDir}");
        }

        /// <summary>
        /// Mirrors the staging rule: INF and sys make a usable source, and the CAT is not required.
        /// </summary>
        private static bool HasPendingRepairSource()
            => File.Exists(Path.Combine(PendingDriverDir, DriverInfFileName))
               && File.Exists(Path.Combine(PendingDriverDir, DriverSysFileName));

        /// <summary>撤掉旧版装的开机任务 (任务名带本产品驱动名的计划任务)。失败只记日志。</summary>
        private static void UnregisterLegacyBootTask() {
            try {
                // CSV without a header, so the first field of each row is the task name.
                int? exitCode = RunSystemTool("schtasks.exe", "/Query /FO CSV /NH", 30000, out string output);
                // A timeout (null) also lands here, since null is not 0.
                if (exitCode != 0) {
                    InstallerLogger.Warn(LogModule, $"列计划任务失败, 旧版开机任务未核对: {output}");
                    return;
                }
                // Only rows starting with a quote are data rows, and the first field loses its
                // quotes: "\T1","N/A","Ready" gives \T1. Names containing the base word in any
                // case are kept once each.
                var names = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(line => line.StartsWith("\"", StringComparison.Ordinal))
                    .Select(line => line.Split(',')[0].Trim('"'))
                    .Where(name => name.IndexOf(CmdTokens.EthBase, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase);
                foreach (string name in names) {
                    // /F deletes without a confirmation prompt; each failure is logged and the
                    // loop goes on.
                    int? deleted = RunSystemTool("schtasks.exe", $"/Delete /TN \"{name}\" /F", 30000, out string deleteOutput);
                    if (deleted == 0) InstallerLogger.Info(LogModule, $"已撤掉旧版开机任务: {name}");
                    else InstallerLogger.Warn(LogModule, $"撤旧版开机任务失败: {name} — {deleteOutput}");
                }
            } catch (Exception ex) {
                InstallerLogger.Warn(LogModule, $"撤旧版开机任务失败: {ex.GetType().Name} — {ex.Message}");
            }
        }

        private static bool TryDeleteFile(string path) {
            // File.Delete does not throw for a missing file, so an already-gone path returns true.
            try {
                File.Delete(path);
                return !File.Exists(path);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                // Only IO and access errors are caught; other exceptions propagate.
                InstallerLogger.Warn(LogModule, $"删不掉 (将排队重启删除): {path} — {ex.Message}");
                return false;
            }
        }

        private static bool QueueRebootFileDeletion(string path) {
            try {
                RebootQueueCheck check = RebootQueueService.QueueDeleteThroughGate(path);
                InstallerLogger.Info(LogModule, RebootQueueService.Describe(check, path));
                // Only Confirmed counts; any other result is logged as described and returns
                // false.
                return check == RebootQueueCheck.Confirmed;
            } catch (Exception ex) {
                InstallerLogger.Error(LogModule, $"排队重启删除失败: {path}", ex);
                return false;
            }
        }

        /// <summary>卸载收尾: 删 .new 开机副本、driver-pending 与驱动暂存目录。还有删不掉的 = true (需重启后收尾)。</summary>
        private static bool CleanResidualDriverFiles() {
            bool left = false;
            string staged = GetSystem32DriverPath(DriverSysFileName) + ".new";
            // The staged boot copy goes first; a failure only marks something as left.
            if (File.Exists(staged) && !TryDeleteFile(staged)) left = true;
            foreach (string dir in new[] { PendingDriverDir, DriverStagingDir }) {
                try {
                    // Each folder is tried even after an earlier failure.
                    if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
                } catch (Exception ex) {
                    InstallerLogger.Warn(LogModule, $"残留目录删不掉: {dir} — {ex.GetType().Name}: {ex.Message}");
                    left = true;
                }
            }
            return left;
        }

        /// <summary>卸载核对: 服务键 / SCM 服务 / 协议 / sys / 驱动仓库 OEM 包, 任一还在 = true。</summary>
        private static bool HasUninstallResiduals(out string detail) {
            bool serviceKey = IsServiceKeyPresent(DriverServiceName);
            // Any status value counts as the SCM service still being present.
            bool scmService = ReadServiceStatusForUninstall().HasValue;
            // A protocol read failure counts as not registered here.
            bool protocol = IsProtocolRegistered(DriverServiceName, throwOnProbeError: false);
            // Either the primary or the alternate sys name counts.
            bool sys = File.Exists(GetSystem32DriverPath(DriverSysFileName)) || File.Exists(GetSystem32DriverPath(DriverAltSysFileName));
            int oemPackages;
            try {
                oemPackages = FindOurOemInfs().Count;
            } catch (Exception ex) {
                InstallerLogger.Warn(LogModule, $"驱动仓库 OEM 包判不了: {ex.GetType().Name} — {ex.Message}");
                // -1 is not zero, so an unreadable driver store counts as a residual.
                oemPackages = -1;
            }
            detail = $"服务键={(serviceKey ? "在" : "无")}; SCM服务={(scmService ? "在" : "无")}; 协议={(protocol ? "已注册" : "无")}; "
                   + $"sys={(sys ? "在" : "无")}; 驱动仓库OEM包={(oemPackages < 0 ? "判不了" : oemPackages.ToString(CultureInfo.InvariantCulture))}";
            // E.g. all checks absent but the OEM scan failed still returns true, with 判不了 in the
            // detail.
            return serviceKey || scmService || protocol || sys || oemPackages != 0;
        }

        // ───────────── 驱动包 (pnputil + setupapi) ─────────────

        private static void ImportDriverPackage(string infPath) {
            int? exitCode = RunSystemTool(CmdTokens.PnpUtil + ".exe", $"/add-driver \"{infPath}\"", 120000, out string output);
            // 0 = 已导入, 259 = 没有要装的设备 (协议包属此), 3010 = 已导入但需重启。
            if (exitCode is 0 or 259 or 3010) {
                InstallerLogger.Info(LogModule, $"{CmdTokens.PnpUtil} 导入驱动包完成 (退出码 {exitCode}): {output}");
                return;
            }
            // Null means the 120 s limit passed; the tool keeps running.
            if (exitCode == null) {
                InstallerLogger.Error(LogModule, $"{CmdTokens.PnpUtil} 导入 120s 未返回");
                throw new InvalidOperationException("驱动包导入超时, 请重启电脑后重新运行安装程序。");
            }
            // Unrecognised codes fall through to a generic message carrying the hex code.
            DriverImportErrorKind kind = ClassifyDriverImportError(exitCode.Value, output);
            InstallerLogger.Error(LogModule, $"{CmdTokens.PnpUtil} 导入驱动包失败 [{kind}] 退出码 0x{exitCode.Value:X8}: {output}");
            throw new InvalidOperationException(kind switch {
                DriverImportErrorKind.CertChainUnverified => "驱动签名校验未通过 (证书链不受信任), 驱动包未能导入。请确认安装包完整且来自官方渠道。",
                DriverImportErrorKind.PolicyBlocked => "系统策略阻止安装该驱动 (组策略 / 设备安装限制)。请联系管理员放行后重试。",
                DriverImportErrorKind.FileLockedNeedsReboot => "驱动文件被占用, 请重启电脑后重新运行安装程序。",
                DriverImportErrorKind.PrivilegeMissing => "权限不足, 请以管理员身份运行安装程序。",
                _ => $"驱动包导入失败 (退出码 0x{exitCode.Value:X8}), 详见安装日志。",
            });
        }

        private static DriverImportErrorKind ClassifyDriverImportError(int exitCode, string output) {
            // Cast to uint so negative HRESULT-style exit codes match the hex cases: -2146762496
            // is 0x800B0100 and gives CertChainUnverified.
            switch (unchecked((uint)exitCode)) {
                case 5:
                case 0x80070005:
                    return DriverImportErrorKind.PrivilegeMissing;
                case 577:           // ERROR_INVALID_IMAGE_HASH
                case 0x80070241:
                case 0x800B0100:    // TRUST_E_NOSIGNATURE
                case 0x800B0109:    // CERT_E_UNTRUSTEDROOT
                case 0x800B010A:    // CERT_E_CHAINING
                case 0xE000022F:    // ERROR_NO_CATALOG_FOR_OEM_INF
                case 0xE0000241:    // ERROR_AUTHENTICODE_TRUST_NOT_ESTABLISHED
                case 0xE0000242:    // ERROR_AUTHENTICODE_PUBLISHER_NOT_TRUSTED
                case 0xE000024A:    // ERROR_FILE_HASH_NOT_IN_CATALOG
                    return DriverImportErrorKind.CertChainUnverified;
                case 1260:          // ERROR_ACCESS_DISABLED_BY_POLICY
                case 0x800704EC:
                case 0xE0000247:    // ERROR_DEVICE_INSTALL_BLOCKED
                case 0xE0000248:    // ERROR_DRIVER_INSTALL_BLOCKED
                    return DriverImportErrorKind.PolicyBlocked;
                case 32:            // ERROR_SHARING_VIOLATION
                case 0x80070020:
                    return DriverImportErrorKind.FileLockedNeedsReboot;
            }
            // With no code match, the English access-denied text is checked; anything else is
            // Unknown.
            return output.IndexOf("Access is denied", StringComparison.OrdinalIgnoreCase) >= 0
                ? DriverImportErrorKind.PrivilegeMissing : DriverImportErrorKind.Unknown;
        }

        /// <summary>升级前清掉不在用的旧 OEM 包 (本产品 INF 的副本, 协议当前所用的那份保留)。失败只记日志。</summary>
        private static void CleanupStaleOemPackagesForUpgrade() {
            try {
                // The in-use package is the file name of the protocol's InfPath, e.g. oem12.inf;
                // with the protocol unregistered this is empty, and no package is skipped.
                string inUse = Path.GetFileName(FindProtocolInstance(DriverServiceName) ?? "");
                foreach (string oem in FindOurOemInfs()) {
                    if (string.Equals(oem, inUse, StringComparison.OrdinalIgnoreCase)) continue;
                    // Runs without /force or /uninstall; a failure is logged and the next package
                    // is tried.
                    int? exitCode = RunSystemTool(CmdTokens.PnpUtil + ".exe", $"/delete-driver {oem}", 120000, out string output);
                    if (exitCode == 0) InstallerLogger.Info(LogModule, $"已清旧 OEM 包 {oem}");
                    else InstallerLogger.Warn(LogModule, $"旧 OEM 包 {oem} 未清掉 (可能仍被占用): {output}");
                }
            } catch (Exception ex) {
                InstallerLogger.Warn(LogModule, $"清旧 OEM 包失败 (不阻塞): {ex.GetType().Name} — {ex.Message}");
            }
        }

        /// <summary>卸载: 从驱动仓库删掉本产品的全部 OEM 包。</summary>
        private static void CleanupDriverStore(IWriteLedger? ledger) {
            const string op = "清驱动仓库";
            try {
                foreach (string oem in FindOurOemInfs()) {
                    // Uninstall adds /uninstall /force, unlike the upgrade cleanup.
                    int? exitCode = RunSystemTool(CmdTokens.PnpUtil + ".exe", $"/delete-driver {oem} /uninstall /force", 120000, out string output);
                    if (exitCode == 0) {
                        InstallerLogger.Info(LogModule, $"驱动仓库已删 {oem}");
                        ledger?.Succeeded(op, oem);
                    } else {
                        InstallerLogger.Warn(LogModule, $"驱动仓库删 {oem} 失败: {output}");
                        // Per-package failures go to the optional ledger as non-blocking, with no
                        // reboot.
                        ledger?.Failed(op, $"{oem}: {output}", needsReboot: false, blocking: false);
                    }
                }
            } catch (Exception ex) {
                InstallerLogger.Warn(LogModule, $"{op}失败: {ex.GetType().Name} — {ex.Message}");
                // An exception from the scan itself is recorded once for the whole step.
                ledger?.Failed(op, ex, needsReboot: false, blocking: false);
            }
        }

        /// <summary>%windir%\INF 下原名是本产品 INF 的 OEM 副本 (oemN.inf)。</summary>
        private static List<string> FindOurOemInfs() {
            var ours = new List<string>();
            // Windows\INF holds the published oemN.inf copies; an unreadable directory throws to
            // the caller.
            string infDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
            foreach (string published in Directory.GetFiles(infDir, "oem*.inf")) {
                try {
                    // A file whose original name cannot be read is skipped, not fatal.
                    if (string.Equals(OriginalInfNameOf(published), DriverInfFileName, StringComparison.OrdinalIgnoreCase))
                        ours.Add(Path.GetFileName(published));
                } catch (Exception ex) {
                    InstallerLogger.DebugLog(LogModule, $"读 {published} 原名失败, 跳过: {ex.Message}");
                }
            }
            return ours;
        }

        private static string OriginalInfNameOf(string publishedInfPath) {
            // The first call only asks for the size; a failure with any error other than 122
            // throws, otherwise size sets the buffer length.
            if (!SetupGetInfInformationW(publishedInfPath, InfInfoInfNameIsAbsolute, IntPtr.Zero, 0, out uint size)
                && Marshal.GetLastWin32Error() != 122)
                throw new Win32Exception();
            // The unmanaged buffer is freed in finally on every path.
            IntPtr buffer = Marshal.AllocHGlobal((int)size);
            try {
                if (!SetupGetInfInformationW(publishedInfPath, InfInfoInfNameIsAbsolute, buffer, size, out size)) throw new Win32Exception();
                // Size must be set before the call, as versioned Win32 structures require.
                var original = new OriginalInfInformation { Size = (uint)Marshal.SizeOf<OriginalInfInformation>() };
                // A failed original-name query yields empty, which never matches the product INF
                // name.
                if (!SetupQueryInfOriginalFileInformationW(buffer, 0, IntPtr.Zero, ref original)) return "";
                return Path.GetFileName(original.OriginalInfName ?? "");
            } finally {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// 已部署 sys 对应的驱动包: 依次看 driver-pending、DriverStore 仓库、驱动暂存、安装根, 包内 sys 与已部署 sys
        /// 同字节者为准。找不到 = 未定位 (不是判为坏)。
        /// </summary>
        public static DriverPackageFiles ResolveInstalledDriverPackage(string deployedSysPath, string installRoot) {
            // Candidates in order: driver-pending, DriverStore folders named with the lower-case
            // base plus .inf_*, driver-staging, then the install root; the first whose sys is
            // byte-identical wins.
            var candidates = new List<string> { PendingDriverDir };
            try {
                string system32 = SystemDirs.TrySystem32();
                string repository = system32 == null ? null : Path.Combine(system32, CmdTokens.DriverStoreWord, "FileRepository");
                if (repository != null && Directory.Exists(repository))
                    candidates.AddRange(Directory.GetDirectories(repository, CmdTokens.EthLowerBase + ".inf_*"));
            } catch (Exception ex) {
                // A failed DriverStore scan only drops those candidates.
                InstallerLogger.Warn(LogModule, $"扫 {CmdTokens.DriverStoreWord} 仓库失败: {ex.GetType().Name} — {ex.Message}");
            }
            candidates.Add(DriverStagingDir);
            if (!string.IsNullOrWhiteSpace(installRoot)) candidates.Add(installRoot);
            foreach (string dir in candidates) {
                string sys = Path.Combine(dir, DriverSysFileName);
                if (!File.Exists(sys)) {
                    InstallerLogger.DebugLog(LogModule, $"驱动包候选跳过 (无 sys): {dir}");
                    continue;
                }
                // A sys of another build is skipped, so the package found matches what is
                // deployed.
                if (!FilesHaveSameContent(sys, deployedSysPath)) {
                    InstallerLogger.DebugLog(LogModule, $"驱动包候选跳过 (sys 与已部署的不同字节): {dir}");
                    continue;
                }
                string inf = Path.Combine(dir, DriverInfFileName);
                string cat = Path.Combine(dir, Path.ChangeExtension(DriverInfFileName, ".cat"));
                // If the INF-named CAT is missing, any CAT in the folder is used, else empty.
                if (!File.Exists(cat)) cat = Directory.GetFiles(dir, "*.cat").FirstOrDefault() ?? "";
                return new DriverPackageFiles {
                    PackageDir = dir,
                    SysPath = sys,
                    InfPath = File.Exists(inf) ? inf : "",
                    CatPath = cat,
                };
            }
            // Not found: the deployed sys stays as SysPath with empty package, INF and CAT,
            // meaning unlocated rather than bad.
            return new DriverPackageFiles { PackageDir = "", SysPath = deployedSysPath, InfPath = "", CatPath = "" };
        }

        // ───────────── 签名与目录 (wintrust) ─────────────

        public static bool IsKnownProductionSigner(string thumbprint)
            => !string.IsNullOrEmpty(thumbprint) && ProductionSignerThumbprints.Contains(thumbprint);

        /// <summary>
        /// False for null, empty or unlisted thumbprints; the lookup ignores case.
        /// </summary>
        public static bool IsMicrosoftWhcpSigner(string thumbprint)
            => !string.IsNullOrEmpty(thumbprint) && WhcpSignerThumbprints.Contains(thumbprint);

        /// <summary>sys 与 inf 是否被目录覆盖: 给了 CAT 就查该 CAT 的成员摘要, 否则查系统目录库。</summary>
        public static CatalogCoverageReport CheckCatalogCoverage(string sysPath, string infPath, string catPath, bool packageLocated) {
            // InfCovered is false when no INF path is known; packageLocated is only carried
            // through.
            return new CatalogCoverageReport {
                SysCovered = IsCoveredByCatalog(sysPath, catPath),
                InfCovered = !string.IsNullOrEmpty(infPath) && IsCoveredByCatalog(infPath, catPath),
                SysPath = sysPath,
                InfPath = infPath,
                CatPath = catPath,
                PackageLocated = packageLocated,
            };
        }

        private static bool IsCoveredByCatalog(string filePath, string catPath) {
            // A missing file is never covered.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return false;
            try {
                // Catalogs carry either SHA-256 or SHA-1 member digests; both are tried.
                foreach (string algorithm in new[] { "SHA256", "SHA1" }) {
                    // A fresh admin context is acquired per algorithm; a failure to acquire throws
                    // and ends as not covered.
                    if (!CryptCATAdminAcquireContext2(out IntPtr admin, IntPtr.Zero, algorithm, IntPtr.Zero, 0)) throw new Win32Exception();
                    try {
                        byte[] hash = CatalogHashOf(admin, filePath);
                        // A file this algorithm cannot hash moves on to the next algorithm;
                        // finally still releases the context.
                        if (hash == null) continue;
                        // No CAT path means the system catalog database is searched; otherwise
                        // only that CAT's members are checked.
                        bool covered = string.IsNullOrEmpty(catPath) ? SystemCatalogCovers(admin, hash, filePath) : CatalogFileCovers(catPath, hash);
                        if (covered) return true;
                    } finally {
                        CryptCATAdminReleaseContext(admin, 0);
                    }
                }
                return false;
            } catch (Exception ex) {
                // Errors are logged and answer false, so undetermined and not covered look the
                // same to callers.
                InstallerLogger.Warn(LogModule, $"CAT 覆盖判不了 ({filePath}): {ex.GetType().Name} — {ex.Message}");
                return false;
            }
        }

        private static byte[]? CatalogHashOf(IntPtr admin, string filePath) {
            // ReadWrite sharing allows hashing a file another process holds open for writing.
            using var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // 64 bytes holds a SHA-256 (32) or SHA-1 (20) digest; the call sets size to the real
            // length and the array is trimmed to it, e.g. 20 for SHA-1.
            uint size = 64;
            var hash = new byte[size];
            if (!CryptCATAdminCalcHashFromFileHandle2(admin, file.SafeFileHandle.DangerousGetHandle(), ref size, hash, 0)) return null;
            Array.Resize(ref hash, (int)size);
            return hash;
        }

        private static bool SystemCatalogCovers(IntPtr admin, byte[] hash, string filePath) {
            IntPtr previous = IntPtr.Zero;
            // Any catalog holding the hash counts as coverage; only the first one is looked at.
            IntPtr catalog = CryptCATAdminEnumCatalogFromHash(admin, hash, (uint)hash.Length, 0, ref previous);
            if (catalog == IntPtr.Zero) return false;
            try {
                var info = new CATALOG_INFO { cbStruct = (uint)Marshal.SizeOf<CATALOG_INFO>() };
                // Catalog info is used only for the debug log; a failure here does not change the
                // answer.
                if (CryptCATCatalogInfoFromContext(catalog, ref info, 0))
                    InstallerLogger.DebugLog(LogModule, $"系统目录库命中: {filePath} ← {info.wszCatalogFile}");
                return true;
            } finally {
                CryptCATAdminReleaseCatalogContext(admin, catalog, 0);
            }
        }

        private static bool CatalogFileCovers(string catPath, byte[] hash) {
            IntPtr catalog = CryptCATOpen(catPath, CryptCatOpenExisting, IntPtr.Zero, 0, 0);
            // Both zero and -1 are treated as failed opens.
            if (catalog == IntPtr.Zero || catalog == new IntPtr(-1)) throw new Win32Exception();
            try {
                IntPtr member = IntPtr.Zero;
                // Walks every member; members without indirect data or with a digest of another
                // length are skipped before bytes are compared.
                while ((member = CryptCATEnumerateMember(catalog, member)) != IntPtr.Zero) {
                    CatalogMember entry = Marshal.PtrToStructure<CatalogMember>(member);
                    if (entry.pIndirectData == IntPtr.Zero) continue;
                    CatalogIndirectData indirect = Marshal.PtrToStructure<CatalogIndirectData>(entry.pIndirectData);
                    if (indirect.Digest.cbData != hash.Length || indirect.Digest.pbData == IntPtr.Zero) continue;
                    var digest = new byte[indirect.Digest.cbData];
                    Marshal.Copy(indirect.Digest.pbData, digest, 0, digest.Length);
                    if (digest.SequenceEqual(hash)) return true;
                }
                return false;
            } finally {
                CryptCATClose(catalog);
            }
        }

        // ───────────── 驱动设备节点 (IOCTL) ─────────────

        /// <summary>驱动设备节点在 10s 内可打开。</summary>
        private static bool WaitForDriverReady() {
            // 20 probes 500 ms apart, about 10 s; returns at the first Present.
            for (int i = 0; i < 20; i++) {
                if (CoreNative.ProbeKernelDevice() == CoreNative.DeviceProbeResult.Present) return true;
                Thread.Sleep(500);
            }
            return false;
        }

        /// <summary>GET_STATUS (主实例 0) 返回成功。</summary>
        private static bool ProbeDriverIoctlStatus() {
            try {
                // Any failure, an exception included, returns false; success also logs the status
                // fields.
                using var device = CoreNative.OpenDevice(out int openError);
                if (device == null) {
                    InstallerLogger.Warn(LogModule, $"GET_STATUS: 设备打不开 win32={openError}");
                    return false;
                }
                var command = new BraneniaInstanceCmdRaw { InstanceId = 0 };
                // Input and output sizes come from the structs' marshalled sizes, so they follow
                // the struct layouts.
                if (!DeviceIoControlStatus(device, IOCTL_GET_STATUS, ref command, Marshal.SizeOf<BraneniaInstanceCmdRaw>(),
                        out BraneniaStatusRaw status, Marshal.SizeOf<BraneniaStatusRaw>(), out int returned, IntPtr.Zero)) {
                    InstallerLogger.Warn(LogModule, $"GET_STATUS 失败 win32={Marshal.GetLastWin32Error()}");
                    return false;
                }
                InstallerLogger.Info(LogModule, $"GET_STATUS: State={status.State} LastError={status.LastError} NicBound={status.NicBound} TaskCount={status.TaskCount} ({returned} 字节)");
                return true;
            } catch (Exception ex) {
                InstallerLogger.Warn(LogModule, $"GET_STATUS 探针异常: {ex.GetType().Name} — {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// IOCTL_PREPARE_UNLOAD 取得卸载准入 → 有界 SCM 停止 → 复核设备节点已不在。任一步不成 = false (等重启收尾)。
        /// </summary>
        private static bool TryPrepareKernelUnload() {
            // Admission: an open device must accept PREPARE_UNLOAD; a missing device (2 or 3)
            // skips straight to the stop step; any other open error returns false.
            using (var device = CoreNative.OpenDevice(out int openError)) {
                if (device != null) {
                    var command = new BraneniaInstanceCmdRaw { InstanceId = 0 };
                    if (!DeviceIoControlCommand(device, IOCTL_PREPARE_UNLOAD, ref command, Marshal.SizeOf<BraneniaInstanceCmdRaw>(),
                            IntPtr.Zero, 0, out _, IntPtr.Zero)) {
                        InstallerLogger.Warn(LogModule, $"IOCTL_PREPARE_UNLOAD 准入被拒 win32={Marshal.GetLastWin32Error()}");
                        return false;
                    }
                } else if (openError != 2 && openError != 3) {
                    InstallerLogger.Warn(LogModule, $"IOCTL_PREPARE_UNLOAD: 设备打不开 win32={openError}, 准入判不了");
                    return false;
                }
            }
            // Stops only when a status is read and it is not Stopped; no status means nothing to
            // stop.
            if (ReadServiceStatusForUninstall() is { } state && state != ServiceControllerStatus.Stopped) {
                using var service = new ServiceController(DriverServiceName);
                try {
                    // A stop already pending is waited on without another request.
                    if (service.Status != ServiceControllerStatus.StopPending) service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                } catch (System.ServiceProcess.TimeoutException) {
                    // Only the 15 s timeout is mapped to false here.
                    InstallerLogger.Warn(LogModule, "SCM 停止驱动 15s 未完成");
                    return false;
                }
            }
            // Polls up to 10 × 500 ms = 5 s, then checks once more for the result.
            for (int i = 0; i < 10 && !IsKernelUnloadedForUninstall(); i++) Thread.Sleep(500);
            return IsKernelUnloadedForUninstall();
        }

        // ───────────── 进程 ─────────────

        /// <summary>系统工具的完整路径; 32 位进程在 64 位系统上走 Sysnative (System32 会被重定向, 那里没有 pnputil)。</summary>
        private static string SystemToolPath(string exe) {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // A 32-bit process on 64-bit Windows is redirected away from System32, so Sysnative is
            // used, e.g. C:\Windows\Sysnative\netcfg.exe.
            if (!Environment.Is64BitProcess && Environment.Is64BitOperatingSystem && SystemDirs.IsUsableDir(windows))
                return Path.Combine(windows, "Sysnative", exe);
            string system32 = SystemDirs.TrySystem32();
            // With no System32 found, the bare exe name is used.
            return system32 == null ? exe : Path.Combine(system32, exe);
        }

        /// <summary>跑系统工具并收输出; 超时返回 null 且进程保留 (不强杀正在改网络配置的进程)。启动失败抛出。</summary>
        private static int? RunSystemTool(string exe, string arguments, int timeoutMs, out string output) {
            // Console tools write in the OEM code page, so output is decoded with it rather than
            // UTF-8.
            var oem = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            var start = new ProcessStartInfo(SystemToolPath(exe), arguments) {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = oem,
                StandardErrorEncoding = oem,
            };
            using Process process = Process.Start(start) ?? throw new InvalidOperationException("启动失败: " + exe);
            // Both streams are read asynchronously before waiting, so a full pipe cannot stall the
            // tool.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            // On timeout the Process object is disposed but the tool is not killed, and output is
            // empty.
            if (!process.WaitForExit(timeoutMs)) {
                output = "";
                InstallerLogger.Warn(LogModule, $"{exe} {arguments} {timeoutMs / 1000}s 未返回");
                return null;
            }
            // After the timed wait succeeds, this wait and the Result reads below block until the
            // tool has exited and both streams are fully read.
            process.WaitForExit();
            // Stdout, then stderr, joined by one space and trimmed.
            output = (stdout.Result + " " + stderr.Result).Trim();
            return process.ExitCode;
        }

        // ───────────── Win32 ─────────────

        private const uint ScManagerConnect = 0x0001;
        private const uint ScManagerCreateService = 0x0002;
        private const uint ServiceChangeConfig = 0x0002;
        private const uint ServiceDelete = 0x00010000;
        private const uint ServiceAllAccess = 0x000F01FF;
        private const uint ServiceKernelDriver = 0x1;
        private const uint ServiceDemandStart = 0x3;
        private const uint ServiceErrorNormal = 0x1;
        /// <summary>
        /// SERVICE_NO_CHANGE: ChangeServiceConfigW leaves that field as it is.
        /// </summary>
        private const uint ServiceNoChange = 0xFFFFFFFF;
        private const uint InfInfoInfNameIsAbsolute = 2;
        private const uint CryptCatOpenExisting = 0x4;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManagerW(string? machineName, string? databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenServiceW(IntPtr scManager, string serviceName, uint desiredAccess);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateServiceW(IntPtr scManager, string serviceName, string displayName, uint desiredAccess,
            uint serviceType, uint startType, uint errorControl, string binaryPathName, string? loadOrderGroup, IntPtr tagId,
            string? dependencies, string? serviceStartName, string? password);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfigW(IntPtr service, uint serviceType, uint startType, uint errorControl,
            string? binaryPathName, string? loadOrderGroup, IntPtr tagId, string? dependencies, string? serviceStartName,
            string? password, string? displayName);

        /// <summary>
        /// Imported as ScmDeleteService so the managed DeleteService(string) wrapper keeps its
        /// name.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "DeleteService", SetLastError = true)]
        private static extern bool ScmDeleteService(IntPtr service);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// The two DeviceIoControl imports differ only in the output buffer: a typed status struct,
        /// or none.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        private static extern bool DeviceIoControlStatus(Microsoft.Win32.SafeHandles.SafeFileHandle device, uint ioControlCode,
            ref BraneniaInstanceCmdRaw inBuffer, int inBufferSize, out BraneniaStatusRaw outBuffer, int outBufferSize,
            out int bytesReturned, IntPtr overlapped);

        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        private static extern bool DeviceIoControlCommand(Microsoft.Win32.SafeHandles.SafeFileHandle device, uint ioControlCode,
            ref BraneniaInstanceCmdRaw inBuffer, int inBufferSize, IntPtr outBuffer, int outBufferSize,
            out int bytesReturned, IntPtr overlapped);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupGetInfInformationW(string infSpec, uint searchControl, IntPtr returnBuffer, uint returnBufferSize, out uint requiredSize);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupQueryInfOriginalFileInformationW(IntPtr infInformation, uint infIndex, IntPtr alternatePlatformInfo, ref OriginalInfInformation originalFileInfo);

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptCATAdminAcquireContext2(out IntPtr catAdmin, IntPtr subsystem, string hashAlgorithm, IntPtr strongHashPolicy, uint flags);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminReleaseContext(IntPtr catAdmin, uint flags);

        /// <summary>
        /// hashSize is in/out: the buffer capacity goes in, and the digest length comes out.
        /// </summary>
        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr catAdmin, IntPtr file, ref uint hashSize, byte[] hash, uint flags);

        /// <summary>
        /// previousCatalog is passed by ref, as IntPtr.Zero for this single lookup.
        /// </summary>
        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr catAdmin, byte[] hash, uint hashSize, uint flags, ref IntPtr previousCatalog);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr catAdmin, IntPtr catalog, uint flags);

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptCATCatalogInfoFromContext(IntPtr catalog, ref CATALOG_INFO info, uint flags);

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CryptCATOpen(string fileName, uint openFlags, IntPtr provider, uint publicVersion, uint encodingType);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern IntPtr CryptCATEnumerateMember(IntPtr catalog, IntPtr previousMember);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATClose(IntPtr catalog);

        public sealed partial class ProtocolRegistrationIntegrity {
            public ProtocolCriterionState ServiceKeyState { get; init; }
            public ProtocolCriterionState ImagePathState { get; init; }
            public ProtocolCriterionState StartState { get; init; }
            public ProtocolCriterionState NetworkClassState { get; init; }
            public ProtocolCriterionState NicBindingState { get; init; }
            public ProtocolCriterionState NetcfgState { get; init; }
            /// <summary>
            /// True means NetcfgState is undetermined because the query was skipped, not because it
            /// failed.
            /// </summary>
            public bool NetcfgQuerySkipped { get; init; }
            public string Detail { get; init; }
        }
    }
}
