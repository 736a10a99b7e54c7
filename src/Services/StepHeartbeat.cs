/*
 * Reports periodic progress during a long step. A thread-pool timer fires every 5 seconds, and
 * each tick reports the fixed percent together with the step name and the seconds elapsed on a
 * stopwatch started in the constructor. Dispose sets a flag that makes later ticks return early,
 * then calls Stop, where an atomic exchange lets only the first caller dispose the timer and log
 * the total time.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace DXApplication1.Services;

/// <summary>
/// 长步骤执行期间的定时心跳: 由 System.Threading.Timer 按固定间隔触发,
/// 不受子进程输出/等待被阻塞的影响, 持续向前端上报"已耗时 N 秒 + 环境反馈"。
/// 用法:
///   using var hb = new StepHeartbeat(_progress, percent, stepName);
///   ... 长时间子进程执行 ...
///   // using 释放时自动停止
/// </summary>
public sealed class StepHeartbeat : IDisposable
{
    private const string LogModule = "StepHeartbeat";

    private readonly IProgress<InstallProgress> _progress;
    private readonly int _percent;
    private readonly string _stepName;
    private readonly Stopwatch _stopwatch;
    private readonly Timer _timer;
    private volatile bool _disposed;
    // 0/1 终止位: 先把 1 抢到手的那个线程做实际释放 (CAS 语义);
    // 第二个线程发现已经停了, 静默返回。
    private int _stopped;

    private const int TickIntervalMs = 5000;

    public StepHeartbeat(IProgress<InstallProgress> progress, int percent, string stepName)
    {
        _progress = progress;
        _percent = percent;
        _stepName = stepName;
        _stopwatch = Stopwatch.StartNew();
        // The first tick comes 5000 ms after construction, so a step that finishes within 5
        // seconds reports nothing.
        _timer = new Timer(OnTick, null, TickIntervalMs, TickIntervalMs);
    }

    /// <summary>
    /// 停止心跳: 释放定时器并停表, 记录总耗时。可重复调用, 只有第一次生效。
    /// </summary>
    public void Stop()
    {
        // Exchange returns the prior value, so only the caller that saw 0 proceeds.
        if (Interlocked.Exchange(ref _stopped, 1) != 0) return;   // CAS: 已停 → 静默返回
        try { _timer.Dispose(); }
        catch (Exception ex) { InstallerLogger.Warn(LogModule, $"心跳停止异常: {ex.GetType().Name} — {ex.Message}"); }
        _stopwatch.Stop();
        InstallerLogger.DebugLog(LogModule, $"心跳已停止: [{_stepName}] 总耗时 {_stopwatch.Elapsed.TotalSeconds:F0} 秒");
    }

    public void Dispose() { if (_disposed) return; _disposed = true; Stop(); }

    private void OnTick(object state)
    {
        try
        {
            // A tick that passed this check before Dispose can still report once.
            if (_disposed) return;
            // The cast truncates, so 12.9 seconds reports as 12.
            long seconds = (long)_stopwatch.Elapsed.TotalSeconds;
            _progress.Report(new InstallProgress(
                _percent,
                $"{_stepName} (已耗时 {seconds}s)...",
                $"(环境反馈) {_stepName} 仍在执行, 已耗时 {seconds} 秒, 无新输出"));
        }
        catch (Exception ex)
        {
            // Catching here matters because an unhandled exception on a timer thread would end the
            // process.
            InstallerLogger.Warn(LogModule, $"心跳报告失败: {ex.GetType().Name} — {ex.Message}");
        }
    }
}
