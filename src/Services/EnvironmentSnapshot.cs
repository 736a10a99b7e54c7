using System.Collections.Generic;
using Microsoft.Win32;

namespace DXApplication1.Services
{
    /// <summary>
    /// 安装前环境体检快照.
    /// </summary>
    public sealed class EnvironmentSnapshot
    {
        public bool IsAdmin { get; set; }
        public bool OperatingSystemSupported { get; set; }
        public string OperatingSystemDescription { get; set; }
        public string PlatformError { get; set; }
        /// <summary>
        /// Windows IoT/嵌入式 机型识别结果。
        /// </summary>
        public bool IsWindowsIot { get; set; }
        /// <summary>
        /// 本机软实时基线 CIM 类是否可用。
        /// </summary>
        public bool SoftRealTimeCimAvailable { get; set; }
        public string InstallRoot { get; set; }
        public long FreeDiskBytes { get; set; }
        public string TargetDrive { get; set; }
        public long RequiredDiskBytes { get; set; }
        public bool DiskSpaceOk { get; set; }
        public string TempPath { get; set; }
        public string TempDrive { get; set; }
        public long TempFreeBytes { get; set; }
        public long RequiredTempBytes { get; set; }
        public bool TempWritable { get; set; }
        public bool TempSpaceOk { get; set; }
        public long AvailableMemoryBytes { get; set; }
        public long RequiredMemoryBytes { get; set; }
        public bool MemoryOk { get; set; }
        /// <summary>netcfg 组件查询结果.</summary>
        public bool NetcfgAvailable { get; set; }
        /// <summary>netcfg 组件的门判决. Failed 是信号门没开, 不是结论, 不算缺失.</summary>
        public GateVerdict NetcfgVerdict { get; set; }
        public string NetcfgPath { get; set; }
        public GateVerdict RebootPendingVerdict { get; set; }
        /// <summary>RebootPendingVerdict=Missing 时的触发项名;
        /// 其余时候为 null. 日志/诊断快照用, UI 只看判决.</summary>
        public string RebootPendingDetail { get; set; }
        public GateVerdict VcRuntimeVerdict { get; set; }
        /// <summary>VcRuntimeVerdict=Missing 时的找不到项列表.
        /// 其余时候为 null.</summary>
        public string VcRuntimeDetail { get; set; }
        public DriverInstallStatus DriverStatus { get; set; }
        public PresenceVerdict Presence { get; set; }
        public string DriverVersion { get; set; }
        public bool DriverServiceRunning { get; set; }
        /// <summary>
        /// True when QueryServiceStatus could positively determine the state.
        /// False for access/query failures normalized into "Unknown".
        /// </summary>
        public bool DriverServiceCheckReliable { get; set; }
        /// <summary>服务状态字符串. DriverServiceCheckReliable=false 时表示"查询失败"而非"已停止",
        /// 消费方不能只看 Running 布尔.</summary>
        public string DriverServiceStatus { get; set; }
        public bool RtOptimizationDone { get; set; }
        public string RtOptimizationSummary { get; set; }
        /// <summary>最小绑定审计: 是否已形成真实绑定(至少一个 bind 条目最终解析为一张 NIC).
        /// false 表示有 bind 条目却没有一张解析得通.</summary>
        public bool AdapterBound { get; set; }
        /// <summary>绑定适配器的单名展示. null=无绑定或无法解析.</summary>
        public string BoundAdapterName { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
        public string WarningText
        {
            get
            {
                // Returns an empty string, not null, when there are no warnings. Warnings must be
                // non-null or this throws.
                if (Warnings.Count == 0)
                    return "";
                // Entries are joined with a full-width semicolon to match the Chinese UI text.
                return string.Join("；", Warnings);
            }
        }
    }
}
