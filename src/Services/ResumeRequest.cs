using DXApplication1.Models;

namespace DXApplication1.Services;

/// <summary>重启后续装的参数：动作、安装目录、RT 主站数、是否做 RT 优化。</summary>
public readonly record struct ResumeRequest(SetupAction Action, string InstallPath, int RtMasters, bool RunRtOptimize);
