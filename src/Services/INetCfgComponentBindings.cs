/*
 * COM interop declarations for the Windows network-configuration binding API. They cover the
 * OBO_TOKEN struct and its type enum, the install-flag constants, and the INetCfgComponentBindings
 * interface, whose methods bind or unbind a component, test binding state, enumerate binding paths
 * and reorder them. Every interface method keeps its raw HRESULT, so callers must test the
 * returned Int32 themselves.
 */
using System;
using System.Runtime.InteropServices;

namespace DXApplication1.Services;

/// <summary>
/// Laid out sequentially by default, so field order must match the native struct. The string fields
/// marshal as pointers to UTF-16 strings, and fRegistered is a Win32 BOOL.
/// </summary>
public struct OBO_TOKEN
{
    public OboTokenType Type;
    public IntPtr pncc;
    [MarshalAs(UnmanagedType.LPWStr)]
    public string? pszwManufacturer;
    [MarshalAs(UnmanagedType.LPWStr)]
    public string? pszwProduct;
    [MarshalAs(UnmanagedType.LPWStr)]
    public string? pszwDisplayName;
    public Int32 fRegistered;
}

public enum OboTokenType
{
    OBO_USER = 1,
    OBO_COMPONENT = 2,
    OBO_SOFTWARE = 3,
}

/// <summary>NetCfg NSF install flags.</summary>
public static class NetCfgFlags
{
    public const UInt32 NSF_PRIMARYINSTALL = 0x1;
    public const UInt32 NSF_POSTSYSINSTALL = 0x2;
}

/// <summary>
/// InterfaceIsIUnknown makes declaration order the vtable order, so reordering or removing a method
/// would make calls land in the wrong slot.
/// </summary>
[ComImport]
[Guid("C0E8AE9E-306E-11D1-AACF-00805FC1270E")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface INetCfgComponentBindings
{
    [PreserveSig]
    Int32 BindTo([MarshalAs(UnmanagedType.Interface), In] INetCfgComponent pnccItem);

    [PreserveSig]
    Int32 UnbindFrom([MarshalAs(UnmanagedType.Interface), In] INetCfgComponent pnccItem);

    [PreserveSig]
    Int32 SupportsBindingInterface(UInt32 dwFlags,
        [MarshalAs(UnmanagedType.LPWStr), In] String pszwInterfaceName);

    /// <summary>
    /// INetCfgComponentBindings::IsBoundTo → S_OK 已绑定 / S_FALSE 未绑定 / 失败。
    /// </summary>
    [PreserveSig]
    Int32 IsBoundTo([MarshalAs(UnmanagedType.Interface), In] INetCfgComponent pnccItem);

    [PreserveSig]
    Int32 IsBindableTo([MarshalAs(UnmanagedType.Interface), In] INetCfgComponent pnccItem);

    /// <summary>
    /// 枚举到该组件的绑定 PATH 集合（PPENUMBINDINGPATHS）。
    /// </summary>
    [PreserveSig]
    Int32 EnumBindingPaths(UInt32 dwFlags, out IntPtr ppenumBindingPath);

    /// <summary>把 pncbItemSrc 对应的 PATH 移到 pncbItemDest 之前。</summary>
    [PreserveSig]
    Int32 MoveBefore([MarshalAs(UnmanagedType.Interface), In] INetCfgBindingPath pncbItemSrc,
        [MarshalAs(UnmanagedType.Interface), In] INetCfgBindingPath pncbItemDest);

    /// <summary>把 pncbItemSrc 对应的 PATH 移到 pncbItemDest 之后。</summary>
    [PreserveSig]
    Int32 MoveAfter([MarshalAs(UnmanagedType.Interface), In] INetCfgBindingPath pncbItemSrc,
        [MarshalAs(UnmanagedType.Interface), In] INetCfgBindingPath pncbItemDest);
}
