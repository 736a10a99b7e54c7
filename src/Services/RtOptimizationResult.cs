using System;

namespace DXApplication1.Services;

/// <summary>RT 优化一次执行的结果。</summary>
/// <param name="Modified">写入变更数。</param>
/// <param name="Unchanged">已一致跳过数。</param>
/// <param name="Failed">失败数。</param>
/// <param name="NeedsReboot">需要重启才完整生效。</param>
/// <param name="Completed">执行已完成 (不保证全部设置成功)。</param>
/// <param name="DryRun">演练 (不实际提交)。</param>
/// <param name="FailedItems">失败设定清单。</param>
public sealed record RtOptimizationResult(int Modified, int Unchanged, int Failed, bool NeedsReboot, bool Completed = false, bool DryRun = false, int[]? FailedItems = null)
{
    /// <summary>Completed、非演练且 0 失败。</summary>
    public bool Succeeded => Completed && !DryRun && Failed == 0;

    /// <summary>未生效的设定。</summary>
    public string[] UnappliedSettings { get; init; } = Array.Empty<string>();

    /// <summary>结果不确定的设定。</summary>
    public string[] IndeterminateSettings { get; init; } = Array.Empty<string>();

    /// <summary>交由系统处置的设定 (不计为失败也不计为成功)。</summary>
    public string[] DeferredSettings { get; init; } = Array.Empty<string>();
}
