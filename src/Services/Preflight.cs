using System.Linq;
using DXApplication1.Models;

namespace DXApplication1.Services;

/// <summary>
/// 动手前的前置检查门: 装前检查失败 = 该次不可启动。
/// <para>
/// 纯编排: 自己不下任何一个判断, 只管跑门、记日志、算出该不该挡。门的构成由调用方注入, 这里
/// 默认全部那几个 ── 这样测试能换假门来验"有阻塞就不放行 / 检查自己崩了按 UNKNOWN 挡 / 报的
/// 是门的 Name 不是类名"这些编排行为, 而不用真去摸一台机器的环境。
/// </para>
/// </summary>
public static class Preflight
{
    /// <summary>
    /// 跑一轮门, 返回全部结果 (放行的也返回 ── 界面/日志要能看到"检查过了, 都过")。
    /// 每一个门都跑完才返回: 有两个阻塞的话一次会全报出来, 用户不用修一个开一一次。
    /// </summary>
    public static System.Collections.Generic.List<PreflightResult> Run(
        SetupAction action, string installRoot = null, System.Collections.Generic.IEnumerable<IPreflightGate> gates = null)
    {
        var results = new System.Collections.Generic.List<PreflightResult>();
        // A null gates argument falls back to the default set; an empty sequence is honoured and
        // yields an empty list, which HasBlocker treats as ready.
        foreach (var gate in gates ?? DefaultGates)
        {
            // Skipped gates leave no result at all, not even a passing one.
            if (!gate.AppliesTo(action)) continue;

            PreflightResult result;
            try
            {
                // A throwing gate must not abort the loop: later gates still run so every blocker
                // is reported in one pass.
                result = gate.Check(installRoot);
            }
            catch (System.Exception ex)
            {
                // 门本身崩了 = 没检查 = Verdict UNKNOWN。Blocks 跟着是 true, 该门照样挡。
                // 绝不往那上面造一个"检查失败就当 OK 流程继续"的放行出口。
                result = PreflightResult.Unknown(gate.Name, $"检查本身出了错 (判不了, 不放行): {ex.GetType().Name}: {ex.Message}");
            }
            results.Add(result);

            // Logging is keyed off Blocks rather than Verdict, so a passing result that carries a
            // warning is still logged at warn level.
            if (result.Blocks)
                InstallerLogger.Warn(LogModule, $"{result.GateName}: {result.Verdict} — {result.Detail}");
            else if (!string.IsNullOrEmpty(result.Warning))
                InstallerLogger.Warn(LogModule, $"{result.GateName}: 放行 — {result.Warning}");
            else
                InstallerLogger.Info(LogModule, $"{result.GateName}: {result.Detail}");
        }
        // Passing results stay in the list alongside blockers, in gate order.
        return results;
    }

    /// <summary>有没有任何阻塞证据。</summary>
    public static bool HasBlocker(System.Collections.Generic.IEnumerable<PreflightResult> results) =>
        results.Any(r => r.Blocks);

    /// <summary>把全部阻塞项的 <see cref="PreflightResult.Detail"/> 拼成一段给用户看的说明 (每条单独成句, 不截断)。</summary>
    public static string DescribeBlockers(System.Collections.Generic.IEnumerable<PreflightResult> results)
    {
        // Only blocking details are joined with a single space; with no blockers the result is an
        // empty string.
        var lines = results.Where(r => r.Blocks).Select(r => r.Detail).ToList();
        return lines.Count == 0 ? "" : string.Join(" ", lines);
    }

    /// <summary>跑门并在有阻塞时抛出 <see cref="System.InvalidOperationException"/> —— 入口用这一个就行。</summary>
    public static void EnsureReady(SetupAction action, string installRoot = null, System.Collections.Generic.IEnumerable<IPreflightGate> gates = null)
    {
        var results = Run(action, installRoot, gates);
        // The exception message is the concatenated blocker text, so it is shown to the user as
        // is.
        if (HasBlocker(results)) throw new System.InvalidOperationException(DescribeBlockers(results));
    }

    /// <summary>默认门构成: VC++ 运行时、netcfg 幂等性、挂起重启。</summary>
    public static System.Collections.Generic.IReadOnlyList<IPreflightGate> DefaultGates { get; } =
        new IPreflightGate[] { new VcRuntimeGate(), new NetcfgGate(), new RebootPendingGate() };

    private const string LogModule = "Preflight";
}
