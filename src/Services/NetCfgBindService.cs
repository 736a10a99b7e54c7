/*
 * Removes this product's protocol binding from every adapter that the physical-Ethernet rule does
 * not accept, using the Windows INetCfg COM API. StripNonEthercatNics gives VisitProtocolBindings
 * a callback for each binding path. VisitProtocolBindings runs VisitCore on its own STA thread and
 * rethrows any failure on the caller's thread. VisitCore takes the write lock when asked and
 * initializes INetCfg. It then walks the paths below the component, naming each path's bottom
 * adapter through LowestAdapterGuid, and calls Apply only if a callback reports a change.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using PritaRia;

namespace DXApplication1.Services
{
    /// <summary>
    /// 经 INetCfg 改本产品协议的网卡绑定: 协议只留在物理以太网卡 (EtherCAT 主口) 上,
    /// 虚拟网卡 / 无线 / 隧道等非物理口一律摘掉 (判据统一走 <see cref="PhysicalEthernetNic"/>)。
    /// </summary>
    public static class NetCfgBindService
    {
        private const string LogModule = "StaleBind";
        private const string ClientDescription = "Garlavex EtherCAT Setup";
        private const uint EbpBelow = 0x2;
        private static readonly Guid NetAdapterClassGuid = new Guid("4D36E972-E325-11CE-BFC1-08002BE10318");

        /// <summary>CLSID_CNetCfg。</summary>
        [ComImport, Guid("5B035261-40F9-11D1-AAEC-00805FC1270E")]
        private class CNetCfg
        {
        }

        /// <summary>摘掉本协议在非物理以太网卡上的绑定。失败只记日志, 不阻塞安装。</summary>
        public static void StripNonEthercatNics()
        {
            try
            {
                int stripped = 0;
                VisitProtocolBindings(CmdTokens.EthServiceWord, write: true, (path, nicGuid) =>
                {
                    // Any IsEnabled result other than S_OK, such as S_FALSE for a path already
                    // disabled, leaves the path alone, as does a NIC the physical rule accepts;
                    // returning false keeps such paths from triggering Apply.
                    if (path.IsEnabled() != 0 || PhysicalEthernetNic.MatchesInstanceId(nicGuid)) return false;
                    int hr = path.Enable(false);
                    // A failed HRESULT is negative; the path is neither counted nor reported as
                    // changed, so Apply is skipped if no path succeeds.
                    if (hr < 0)
                    {
                        InstallerLogger.Warn(LogModule, $"摘除非物理口绑定失败: 网卡 {nicGuid} hr=0x{hr:X8}");
                        return false;
                    }
                    stripped++;
                    InstallerLogger.Info(LogModule, $"已摘除非物理口绑定: 网卡 {nicGuid}");
                    return true;
                });
                InstallerLogger.Info(LogModule, $"协议绑定整理完成: 摘除非物理口 {stripped} 个, 物理以太网卡上的绑定保留");
            }
            catch (Exception ex)
            {
                // Failures in locking, initialization, enumeration or Apply all end here, so this
                // method never throws and installation goes on.
                InstallerLogger.Warn(LogModule, $"整理协议绑定失败 (非物理口可能仍绑着协议, 不阻塞安装): {ex.GetType().Name} — {ex.Message}");
            }
        }

        /// <summary>
        /// 逐条走协议到网卡的绑定路径: visit(路径, 网卡实例 GUID) 返回 true 表示改了该路径, 结束时 Apply。
        /// write=true 时先取 INetCfg 写锁。组件未安装 = 没有路径可走。失败抛出。
        /// </summary>
        internal static void VisitProtocolBindings(string componentId, bool write, Func<INetCfgBindingPath, string, bool> visit)
        {
            // The network configuration objects are driven from their own STA thread, whatever
            // apartment the caller runs in.
            Exception failure = null;
            var worker = new Thread(() =>
            {
                try { VisitCore(componentId, write, visit); }
                catch (Exception ex) { failure = ex; }
            });
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
            worker.Join();
            // ExceptionDispatchInfo rethrows the worker's exception with its original stack trace
            // instead of wrapping it.
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        private static void VisitCore(string componentId, bool write, Func<INetCfgBindingPath, string, bool> visit)
        {
            object netCfgObject = new CNetCfg();
            var netCfg = (INetCfg)netCfgObject;
            INetCfgLock writeLock = null;
            try
            {
                if (write)
                {
                    // The lock comes from casting the same COM object, and it has to be held
                    // before Initialize for changes to be writable.
                    writeLock = (INetCfgLock)netCfgObject;
                    // Waits up to 5000 ms; on failure the holder pointer may carry a COM-allocated
                    // name of the current owner, which is copied and then freed.
                    int hrLock = writeLock.AcquireWriteLock(5000, ClientDescription, out IntPtr holder);
                    if (hrLock != 0)
                    {
                        string holderName = holder != IntPtr.Zero ? Marshal.PtrToStringUni(holder) : "";
                        if (holder != IntPtr.Zero) Marshal.FreeCoTaskMem(holder);
                        // Cleared so the outer finally does not release a lock that was never
                        // acquired.
                        writeLock = null;
                        throw new InvalidOperationException($"取不到网络配置写锁 (占用方: {holderName}; hr=0x{hrLock:X8})");
                    }
                }
                // If Initialize fails it throws before the inner try, so Uninitialize is skipped
                // while the outer finally still releases the lock and the object.
                Marshal.ThrowExceptionForHR(netCfg.Initialize(IntPtr.Zero));
                try
                {
                    // S_FALSE with no component means the protocol is not installed.
                    if (netCfg.FindComponent(componentId, out INetCfgComponent component) != 0 || component == null) return;
                    var bindings = (INetCfgComponentBindings)component;
                    // The wrapper from GetObjectForIUnknown takes its own reference to the
                    // enumerator, so the raw reference returned by EnumBindingPaths is released at
                    // once.
                    Marshal.ThrowExceptionForHR(bindings.EnumBindingPaths(EbpBelow, out IntPtr pathsPtr));
                    var paths = (IEnumNetCfgBindingPath)Marshal.GetObjectForIUnknown(pathsPtr);
                    Marshal.Release(pathsPtr);
                    bool changed = false;
                    var one = new INetCfgBindingPath[1];
                    while (paths.Next(1, one, out uint fetched) == 0 && fetched == 1)
                    {
                        INetCfgBindingPath path = one[0];
                        string nicGuid = LowestAdapterGuid(path);
                        // Paths whose bottom component is not an adapter are never shown to the
                        // callback; one true result is enough to make Apply run.
                        if (nicGuid != null && visit(path, nicGuid)) changed = true;
                        // Each path is released right after its callback, so the callback must not
                        // keep it.
                        Marshal.ReleaseComObject(path);
                    }
                    Marshal.ReleaseComObject(paths);
                    Marshal.ReleaseComObject(component);
                    if (changed) Marshal.ThrowExceptionForHR(netCfg.Apply());
                }
                finally
                {
                    netCfg.Uninitialize();
                }
            }
            finally
            {
                writeLock?.ReleaseWriteLock();
                Marshal.FinalReleaseComObject(netCfgObject);
            }
        }

        /// <summary>绑定路径最底层接口的下层组件若是网卡, 返回其实例 GUID (小写 "D" 形); 否则 null。</summary>
        private static string LowestAdapterGuid(INetCfgBindingPath path)
        {
            if (path.EnumBindingInterfaces(out IntPtr interfacesPtr) != 0 || interfacesPtr == IntPtr.Zero) return null;
            var interfaces = (IEnumNetCfgBindingInterface)Marshal.GetObjectForIUnknown(interfacesPtr);
            Marshal.Release(interfacesPtr);
            INetCfgBindingInterface last = null;
            var one = new INetCfgBindingInterface[1];
            // Keeps only the last interface, the bottom of the path, releasing each earlier one as
            // it is superseded.
            while (interfaces.Next(1, one, out uint fetched) == 0 && fetched == 1)
            {
                if (last != null) Marshal.ReleaseComObject(last);
                last = one[0];
            }
            Marshal.ReleaseComObject(interfaces);
            if (last == null) return null;
            try
            {
                if (last.GetLowerComponent(out INetCfgComponent lower) != 0 || lower == null) return null;
                try
                {
                    // Only a lower component whose class GUID matches NetAdapterClassGuid yields
                    // an instance GUID; any other class returns null.
                    if (lower.GetClassGuid(out Guid classGuid) != 0 || classGuid != NetAdapterClassGuid) return null;
                    return lower.GetInstanceGuid(out Guid instance) == 0 ? NetAdapterHelper.NormalizeGuid(instance.ToString()) : null;
                }
                finally
                {
                    Marshal.ReleaseComObject(lower);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(last);
            }
        }
    }
}
