/*
 * Managed declarations of the Windows network configuration (INetCfg) COM interfaces, used to list
 * network components, walk binding paths, switch bindings on or off, and install or remove
 * components. Each interface derives from IUnknown, so its methods map to vtable slots in
 * declaration order. Reordering, inserting or removing any method, even an unused one, shifts
 * every later slot and calls the wrong native function. Every method keeps PreserveSig and returns
 * the raw HRESULT, because several answer yes or no through S_OK versus S_FALSE. Strings, handles
 * and one enumerator come back as IntPtr, so releasing them is left to the caller.
 */
using System;
using System.Runtime.InteropServices;

namespace DXApplication1.Services
{
    /// <summary>
    /// Standard COM enumerator shape: Next fills up to celt entries of rgelt, which must have at
    /// least celt slots, reports the count in pceltFetched, and returns S_FALSE when fewer remain.
    /// </summary>
    [ComImport, Guid("C0E8AE90-306E-11D1-AACF-00805FC1270E"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumNetCfgBindingInterface
    {
        [PreserveSig]
        int Next(uint celt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)]
                 INetCfgBindingInterface[] rgelt, out uint pceltFetched);
        [PreserveSig] int Skip(uint celt);
        [PreserveSig] int Reset();
        [PreserveSig] int Clone([MarshalAs(UnmanagedType.Interface)] out IEnumNetCfgBindingInterface ppenum);
    }

    /// <summary>
    /// Same enumerator pattern, yielding binding paths one COM reference each.
    /// </summary>
    [ComImport, Guid("C0E8AE91-306E-11D1-AACF-00805FC1270E"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumNetCfgBindingPath
    {
        [PreserveSig]
        int Next(uint celt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)]
                 INetCfgBindingPath[] rgelt, out uint pceltFetched);
        [PreserveSig] int Skip(uint celt);
        [PreserveSig] int Reset();
        [PreserveSig] int Clone([MarshalAs(UnmanagedType.Interface)] out IEnumNetCfgBindingPath ppenum);
    }

    /// <summary>
    /// Same enumerator pattern over components, as returned by EnumComponents on INetCfg and
    /// INetCfgClass.
    /// </summary>
    [ComImport, Guid("C0E8AE92-306E-11D1-AACF-00805FC1270E"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumNetCfgComponent
    {
        [PreserveSig]
        int Next(uint celt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)]
                 INetCfgComponent[] rgelt, out uint pceltFetched);
        [PreserveSig] int Skip(uint celt);
        [PreserveSig] int Reset();
        [PreserveSig] int Clone([MarshalAs(UnmanagedType.Interface)] out IEnumNetCfgComponent ppenum);
    }

    /// <summary>
    /// Root object: Initialize must succeed before any other call and Uninitialize ends the
    /// session. Apply commits pending install or binding changes, and Cancel drops them.
    /// </summary>
    [ComImport, Guid("C0E8AE93-306E-11D1-AACF-00805FC1270E"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetCfg
    {
        [PreserveSig] int Initialize(IntPtr pvReserved);
        [PreserveSig] int Uninitialize();
        [PreserveSig] int Apply();
        [PreserveSig] int Cancel();
        /// <summary>
        /// pguidClass selects the component class whose members are listed.
        /// </summary>
        [PreserveSig]
        int EnumComponents([In] ref Guid pguidClass,
                           [MarshalAs(UnmanagedType.Interface)] out IEnumNetCfgComponent ppenumComponent);
        [PreserveSig]
        int FindComponent([In, MarshalAs(UnmanagedType.LPWStr)] string pszwInfId,
                          [MarshalAs(UnmanagedType.Interface)] out INetCfgComponent ppenumComponent);
        /// <summary>
        /// Returns an IUnknown for the class in pguidClass, which is cast to INetCfgClass or
        /// INetCfgClassSetup to match riid.
        /// </summary>
        [PreserveSig]
        int QueryNetCfgClass([In] ref Guid pguidClass, [In] ref Guid riid,
                             [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);
    }

    /// <summary>
    /// One hop of a binding path, joining an upper and a lower component. GetName hands back a
    /// COM-allocated string.
    /// </summary>
    [ComImport, Guid("C0E8AE94-306E-11D1-AACF-00805FC1270E"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetCfgBindingInterface
    {
        [PreserveSig] int GetName(out IntPtr ppszwInterfaceName);
        [PreserveSig] int GetUpperComponent([MarshalAs(UnmanagedType.Interface)] out INetCfgComponent ppnccItem);
        [PreserveSig] int GetLowerComponent([MarshalAs(UnmanagedType.Interface)] out INetCfgComponent ppnccItem);
    }

    /// <summary>
    /// IsSamePathAs, IsSubPathOf and IsEnabled answer in the HRESULT: S_OK means yes and S_FALSE
    /// means no. Because S_FALSE is also a success code, callers must compare with zero rather than
    /// test for success.
    /// </summary>
    [ComImport, Guid("C0E8AE96-306E-11D1-AACF-00805FC1270E"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetCfgBindingPath
    {
        [PreserveSig]
        int IsSamePathAs([In, MarshalAs(UnmanagedType.Interface)] INetCfgBindingPath pPath);
        [PreserveSig]
        int IsSubPathOf([In, MarshalAs(UnmanagedType.Interface)] INetCfgBindingPath pPath);
        [PreserveSig] int IsEnabled();
        [PreserveSig] int Enable(bool fEnable);
        /// <summary>
        /// The path token is a COM-allocated string the caller frees.
        /// </summary>
        [PreserveSig] int GetPathToken(out IntPtr ppszwPathToken);
        [PreserveSig] int GetOwner([MarshalAs(UnmanagedType.Interface)] out INetCfgComponent ppComponent);
        /// <summary>
        /// pcInterfaces receives how many binding interfaces make up the path.
        /// </summary>
        [PreserveSig] int GetDepth(out uint pcInterfaces);
        /// <summary>
        /// The enumerator arrives as a raw interface pointer, not a typed
        /// IEnumNetCfgBindingInterface, so the caller turns it into an object and releases the
        /// reference.
        /// </summary>
        [PreserveSig] int EnumBindingInterfaces(out IntPtr ppenumInterface);
    }

    /// <summary>
    /// Obtained through INetCfg.QueryNetCfgClass; it restricts finding and listing to one class.
    /// </summary>
    [ComImport, Guid("C0E8AE97-306E-11D1-AACF-00805FC1270E"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetCfgClass
    {
        [PreserveSig]
        int FindComponent([In, MarshalAs(UnmanagedType.LPWStr)] string pszwComponentId,
                          [MarshalAs(UnmanagedType.Interface)] out INetCfgComponent ppnccItem);
        [PreserveSig]
        int EnumComponents([MarshalAs(UnmanagedType.Interface)] out IEnumNetCfgComponent ppenumComponent);
    }

    /// <summary>
    /// Also obtained through QueryNetCfgClass; installs or removes components on behalf of the
    /// owner described by the OBO_TOKEN.
    /// </summary>
    [ComImport, Guid("C0E8AE9D-306E-11D1-AACF-00805FC1270E"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetCfgClassSetup
    {
        [PreserveSig]
        int SelectAndInstall(IntPtr hwndParent,
                             [In] ref OBO_TOKEN pOboToken,
                             [MarshalAs(UnmanagedType.Interface)] out INetCfgComponent ppnccItem);
        /// <summary>
        /// dwSetupFlags and dwUpgradeFromBuildNo pass straight to the native call, and the
        /// installed component comes back in ppnccItem.
        /// </summary>
        [PreserveSig]
        int Install([In, MarshalAs(UnmanagedType.LPWStr)] string pszwComponentId,
                    [In] ref OBO_TOKEN pOboToken,
                    uint dwSetupFlags,
                    uint dwUpgradeFromBuildNo,
                    [In, MarshalAs(UnmanagedType.LPWStr)] string pszwAnswerFile,
                    [In, MarshalAs(UnmanagedType.LPWStr)] string pszwAnswerSections,
                    [MarshalAs(UnmanagedType.Interface)] out INetCfgComponent ppnccItem);
        /// <summary>
        /// pmszwRefs lists other owners that still reference the component, so it may not be
        /// removed yet: one COM-allocated, double-null-terminated string list that the caller
        /// must free.
        /// </summary>
        [PreserveSig]
        int DeInstall([In, MarshalAs(UnmanagedType.Interface)] INetCfgComponent pComponent,
                      [In] ref OBO_TOKEN pOboToken,
                      out IntPtr pmszwRefs);
    }

    /// <summary>
    /// A single network component. The IntPtr string getters return COM-allocated memory the caller
    /// frees, and OpenParamKey returns a registry handle the caller closes.
    /// </summary>
    [ComImport, Guid("C0E8AE99-306E-11D1-AACF-00805FC1270E"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetCfgComponent
    {
        [PreserveSig] int GetDisplayName(out IntPtr ppszwDisplayName);
        [PreserveSig] int SetDisplayName([In, MarshalAs(UnmanagedType.LPWStr)] string ppszwDisplayName);
        [PreserveSig] int GetHelpText(out IntPtr pszwHelpText);
        [PreserveSig] int GetId(out IntPtr ppszwId);
        [PreserveSig] int GetCharacteristics(out uint pdwCharacteristics);
        /// <summary>
        /// GetInstanceGuid identifies this installed instance, while GetClassGuid gives its class.
        /// </summary>
        [PreserveSig] int GetInstanceGuid(out Guid pGuid);
        [PreserveSig] int GetPnpDevNodeId(out IntPtr ppszwDevNodeId);
        [PreserveSig] int GetClassGuid(out Guid pGuid);
        [PreserveSig] int GetBindName(out IntPtr ppszwBindName);
        [PreserveSig] int GetDeviceStatus(out uint pulStatus);
        [PreserveSig] int OpenParamKey(out IntPtr phkey);
        [PreserveSig]
        int RaisePropertyUi(IntPtr hwndParent, uint dwFlags,
                            [In, MarshalAs(UnmanagedType.IUnknown)] object punkContext);
    }
}
