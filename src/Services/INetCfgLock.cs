/*
 * Declares the NetCfg write lock, which can be acquired with a timeout and client description,
 * released, or queried; holder descriptions come back as raw pointers the caller must marshal and
 * free.
 */
using System;
using System.Runtime.InteropServices;

namespace DXApplication1.Services;

[ComImport]
[Guid("C0E8AE9F-306E-11D1-AACF-00805FC1270E")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface INetCfgLock
{
    [PreserveSig]
    Int32 AcquireWriteLock(UInt32 cmsTimeout,
        [MarshalAs(UnmanagedType.LPWStr), In] String pszwClientDescription,
        out IntPtr ppszwClientDescription);

    [PreserveSig]
    Int32 ReleaseWriteLock();

    [PreserveSig]
    Int32 IsWriteLocked(out IntPtr ppszwClientDescription);
}
