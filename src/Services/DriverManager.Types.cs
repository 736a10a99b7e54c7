/*
 * Declares the result and interop types the driver manager fills in: a three-way protocol
 * registration verdict, located driver package files, catalog coverage and binding audit reports,
 * and fixed-layout structs for native calls. Derived properties combine per-criterion
 * ProtocolCriterionState values and counts into single verdicts, so callers read one flag instead
 * of re-deriving it. The report classes have init-only properties, so each is filled when built
 * and only read afterwards.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;

namespace DXApplication1.Services
{
    /// <summary>
    /// 驱动程序管理器: 协议注册完整性、驱动包定位、CAT 覆盖与绑定审计的结果类型.
    /// </summary>
    public static partial class DriverManager
    {
        public sealed partial class ProtocolRegistrationIntegrity
        {
            /// <summary>
            /// True as soon as any one criterion is ConfirmedAbsent. The netcfg criterion counts
            /// only when its query was not skipped, so a skipped query can never mark the
            /// registration broken. Undetermined values never make this true.
            /// </summary>
            public bool HasConfirmedAbsence
            {
                get
                {
                    return ServiceKeyState == ProtocolCriterionState.ConfirmedAbsent
                        || ImagePathState == ProtocolCriterionState.ConfirmedAbsent
                        || StartState == ProtocolCriterionState.ConfirmedAbsent
                        || NetworkClassState == ProtocolCriterionState.ConfirmedAbsent
                        || NicBindingState == ProtocolCriterionState.ConfirmedAbsent
                        || (!NetcfgQuerySkipped && NetcfgState == ProtocolCriterionState.ConfirmedAbsent);
                }
            }

            /// <summary>
            /// Needs all five registry and binding criteria ConfirmedPresent, but netcfg only has
            /// to avoid ConfirmedAbsent: with the query not skipped and NetcfgState Undetermined,
            /// the registration still counts as complete. Because any ConfirmedAbsent criterion
            /// blocks this, Complete and HasConfirmedAbsence are never both true.
            /// </summary>
            public bool Complete
            {
                get
                {
                    return ServiceKeyState == ProtocolCriterionState.ConfirmedPresent
                        && ImagePathState == ProtocolCriterionState.ConfirmedPresent
                        && StartState == ProtocolCriterionState.ConfirmedPresent
                        && NetworkClassState == ProtocolCriterionState.ConfirmedPresent
                        && NicBindingState == ProtocolCriterionState.ConfirmedPresent
                        && (NetcfgQuerySkipped || NetcfgState != ProtocolCriterionState.ConfirmedAbsent);
                }
            }

            public bool RepairRequired
            {
                get { return HasConfirmedAbsence; }
            }

            /// <summary>
            /// Covers the remaining cases, so exactly one of Complete, RepairRequired and
            /// Indeterminate holds. Example: four criteria ConfirmedPresent, StartState
            /// Undetermined and no absence gives Indeterminate, not a repair.
            /// </summary>
            public bool Indeterminate
            {
                get { return !Complete && !HasConfirmedAbsence; }
            }
        }

        public sealed class DriverPackageFiles
        {
            public string SysPath { get; init; }
            public string InfPath { get; init; }
            public string CatPath { get; init; }
            public string PackageDir { get; init; }

            /// <summary>
            /// Depends on PackageDir alone; InfPath and CatPath may still be empty for a located
            /// package, and Detail prints a placeholder for them.
            /// </summary>
            public bool Located
            {
                get { return !string.IsNullOrEmpty(PackageDir); }
            }

            public string Detail
            {
                get
                {
                    // Without a package directory the text says coverage cannot be judged, which
                    // is distinct from being judged bad.
                    if (!Located)
                    {
                        return "未定位到与已部署 sys 同字节的驱动包 (driver-pending / DriverStore / 载荷暂存 / 安装根均无匹配) — CAT 覆盖判定不了 (判定不了 ≠ 判定为坏; 逐候选跳过原因见日志)";
                    }
                    string cat = string.IsNullOrEmpty(CatPath) ? "<无>" : CatPath;
                    string inf = string.IsNullOrEmpty(InfPath) ? "<无>" : InfPath;
                    return "包目录=" + PackageDir + " cat=" + cat + " inf=" + inf
                        + " (判据: 包内 sys 与已部署 sys 字节相同)";
                }
            }
        }

        public sealed class CatalogCoverageReport
        {
            public bool SysCovered { get; init; }
            public bool InfCovered { get; init; }
            public string SysPath { get; init; }
            public string InfPath { get; init; }
            public string CatPath { get; init; }
            public bool PackageLocated { get; init; }

            /// <summary>
            /// Both the sys and the inf must be covered; one covered file alone gives false.
            /// </summary>
            public bool AllCovered
            {
                get { return SysCovered && InfCovered; }
            }

            public string Detail
            {
                get
                {
                    // An empty CatPath is shown as relying on the system catalog database. A
                    // report without a located package gets a trailing marker, so the two cases
                    // stay distinguishable in logs.
                    string cat = string.IsNullOrEmpty(CatPath) ? "<按系统目录库>" : CatPath;
                    string inf = string.IsNullOrEmpty(InfPath) ? "<未定位>" : InfPath;
                    return "sys覆盖=" + SysCovered + " inf覆盖=" + InfCovered + " cat=" + cat
                        + " sys=" + SysPath + " inf=" + inf
                        + (PackageLocated ? "" : " 包未定位");
                }
            }
        }

        public sealed class ProtocolDeviceInstanceReport
        {
            /// <summary>
            /// Nullable, so null is a third outcome separate from true and false.
            /// </summary>
            public bool? Found { get; init; }
            public string Evidence { get; init; }
            public string Detail { get; init; }
        }

        /// <summary>
        /// Pairs one NIC binding criterion state with the counts behind it; it has the same count
        /// fields as ProtocolBindingAudit.
        /// </summary>
        private sealed class ProtocolNicBindingReport
        {
            public ProtocolCriterionState State { get; init; }
            public int BindCount { get; init; }
            public int ResolvedNicCount { get; init; }
            public int LiveNicCount { get; init; }
            public System.Collections.Generic.List<string> UnresolvedBindEntries { get; init; }
            public bool NicTableUnknown { get; init; }
            public string Detail { get; init; }
        }

        public sealed class ProtocolBindingAudit
        {
            public bool BindListNonEmpty { get; init; }
            public int BindCount { get; init; }
            public bool? DeviceInstancePresent { get; init; }
            public string DeviceInstanceDetail { get; init; }
            public int ResolvedNicCount { get; init; }
            public int LiveNicCount { get; init; }
            public System.Collections.Generic.List<string> UnresolvedBindEntries { get; init; }
            public bool NicTableUnknown { get; init; }
            public string Evidence { get; init; }

            /// <summary>
            /// All-phantom means bind entries exist but none resolved to a NIC, and only while the
            /// NIC table was readable. Example: BindCount 3, ResolvedNicCount 0, NicTableUnknown
            /// false gives true; the same counts with NicTableUnknown true give false.
            /// </summary>
            public bool BindTargetsAllPhantom
            {
                get { return !NicTableUnknown && BindListNonEmpty && ResolvedNicCount == 0; }
            }

            /// <summary>
            /// An unreadable NIC table therefore leaves a non-empty bind list counted as bound even
            /// with zero resolved NICs, while an empty bind list is never bound.
            /// </summary>
            public bool IsReallyBound
            {
                get { return BindListNonEmpty && !BindTargetsAllPhantom; }
            }
        }

        /// <summary>
        /// Sequential Unicode layout with an inline buffer of 260 UTF-16 characters, so a longer
        /// path cannot fit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CATALOG_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string wszCatalogFile;
        }

        /// <summary>
        /// These catalog structs carry no StructLayout attribute and use the default sequential
        /// layout of C# structs. Their nint fields hold native pointers, so struct sizes follow the
        /// process bitness.
        /// </summary>
        private struct CatalogAlgorithm
        {
            public nint pszObjId;
            public CatalogBlob Parameters;
        }

        private struct CatalogAttributeValue
        {
            public nint pszObjId;
            public CatalogBlob Value;
        }

        private struct CatalogBlob
        {
            public uint cbData;
            public nint pbData;
        }

        private struct CatalogIndirectData
        {
            public CatalogAttributeValue Data;
            public CatalogAlgorithm DigestAlgorithm;
            public CatalogBlob Digest;
        }

        private struct CatalogMember
        {
            public uint cbStruct;
            public nint pwszReferenceTag;
            public nint pwszFileName;
            public Guid gSubjectType;
            public uint fdwMemberFlags;
            public nint pIndirectData;
        }

        private struct BraneniaInstanceCmdRaw
        {
            public uint InstanceId;
        }

        /// <summary>
        /// Pack = 1 removes padding, so the struct spans exactly its field widths, 64 bytes, with
        /// CycleCount at offset 16 and ApicTicksPerUs at 40. Changing a field's type or order
        /// shifts every later offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct BraneniaStatusRaw
        {
            public uint State;
            public uint LastError;
            public uint CycleUs;
            public uint CpuIndex;
            public ulong CycleCount;
            public uint ActualCycleUs;
            public uint MaxJitterNs;
            public uint MinJitterNs;
            public uint AvgJitterNs;
            public ulong ApicTicksPerUs;
            public ulong TscTicksPerUs;
            public uint NicBound;
            public uint TaskCount;
        }

        private enum DriverImportErrorKind
        {
            CertChainUnverified = 0,
            PolicyBlocked = 1,
            FileLockedNeedsReboot = 2,
            PrivilegeMissing = 3,
            Unknown = 9,
        }

        /// <summary>
        /// None is the zero value, so a default-initialized field reads as no reason recorded.
        /// </summary>
        public enum NetcfgInconclusiveReason
        {
            None = 0,
            AccessDenied = 1,
            OtherMachineFault = 2,
            NetcfgMissing = 3,
            TimedOut = 4,
            LaunchFailed = 5,
            Unparseable = 6,
        }

        public enum NetcfgQueryVerdict
        {
            Present = 0,
            Absent = 1,
            Inconclusive = 2,
        }

        /// <summary>
        /// Size comes first, followed by two inline 260-character Unicode buffers, so these
        /// declarations fix the whole byte layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OriginalInfInformation
        {
            public uint Size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string OriginalInfName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string OriginalCatalogName;
        }

        /// <summary>
        /// Undetermined is neither present nor absent: it cannot trigger RepairRequired, and it
        /// blocks Complete for every criterion except netcfg.
        /// </summary>
        public enum ProtocolCriterionState
        {
            ConfirmedPresent = 0,
            ConfirmedAbsent = 1,
            Undetermined = 2,
        }
    }
}
