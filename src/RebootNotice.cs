/*
 * Turns a setup action and whether the driver is running into one of three notice kinds, then
 * builds reboot texts for dialogs, the wizard's stay page, closing the wizard and logs by joining
 * fixed pieces chosen per kind. Callers first get a kind from For, optionally feeding it
 * IsDriverRunningNow, and then pass that kind to any text builder. Each switch here sends every
 * kind other than Uninstall and DriverRunning to the driver-not-running wording, so an unlisted
 * kind still gets text instead of an exception.
 */
using DXApplication1.Models;
using DXApplication1.Services;

namespace DXApplication1;

/// <summary>
/// 重启提示文案 — 按安装/卸载动作与驱动是否正在运行，给出需要重启时的标题、原因、下一步
/// 以及弹窗 / 停留页 / 关向导 / 日志所用的文本。
///
/// 设计：
///   - `For(action, driverRunning)` → 卸载 = `Uninstall`；安装且驱动在跑 = `DriverRunning`；
///     安装且驱动未运行 = `DriverNotRunning`。
///   - `PopupBody(kind)` 是对话框正文（附「是 / 否」选择说明）。
///   - `LeavePrompt(kind)` / `DoRebootBody(kind)` 用于关向导时的手动重启提示。
/// </summary>
public static class RebootNotice
{
    /// <summary>
    /// 「向导不自动重启, 用户须手动重启」统一文案（UI 侧）.
    /// </summary>
    public const string ManualRestart =
        "本安装向导不会自动重启电脑 (避免关机蓝屏事故)。\r\n" +
        "请保存工作后, 从 开始菜单 → 电源 → 重启 手动重启电脑。";

    /// <summary>
    /// Only PopupBody appends this. It starts with a blank line so the yes/no explanation stands
    /// apart from the NextStep sentence before it.
    /// </summary>
    private const string ChoiceSuffix =
        "\r\n\r\n选择「是」= 查看立即重启说明; " +
        "选择「否」= 稍后手动重启 (不推荐)。";

    /// <summary>
    /// Passes the live check to DriverManager.IsDriverRunning with the service word from CmdTokens.
    /// The bool it returns has the shape For expects as its driverRunning argument.
    /// </summary>
    public static bool IsDriverRunningNow()
        => DriverManager.IsDriverRunning(CmdTokens.EthServiceWord);

    /// <summary>
    /// action × 驱动是否运行 → 提示类别：
    ///   Install + Running      → DriverRunning
    ///   Install + NotRunning   → DriverNotRunning
    ///   Uninstall              → Uninstall
    /// </summary>
    public static RebootNoticeKind For(SetupAction action, bool driverRunning) =>
        action == SetupAction.Uninstall
            ? RebootNoticeKind.Uninstall
            : (driverRunning ? RebootNoticeKind.DriverRunning : RebootNoticeKind.DriverNotRunning);

    /// <summary>对话框/结果卡片的核心标题句, 以类别区分.</summary>
    public static string Headline(RebootNoticeKind kind) => kind switch
    {
        RebootNoticeKind.DriverRunning => "必须重启后才能继续安装",
        RebootNoticeKind.Uninstall => "必须重启后才能完成卸载",
        _ => "必须重启后才能使用",
    };

    /// <summary>**为何**重启（驱动是否在运行 → 安装原因/卸载残留）.</summary>
    public static string Cause(RebootNoticeKind kind) => kind switch
    {
        RebootNoticeKind.Uninstall =>
            "个别驱动文件需重启电脑后才能彻底清除; " +
            "本向导不会自动重启, 请保存工作后手动重启。",
        RebootNoticeKind.DriverRunning =>
            "驱动正在运行。安装器不会在驱动运行时原地替换内核文件或解绑协议, " +
            "已把停止旧驱动与换装安排到下次开机。",
        _ =>
            "驱动未在运行。本趟已移除旧驱动并安装新版本。",
    };

    /// <summary>重启后发生什么 / 下一步.</summary>
    public static string NextStep(RebootNoticeKind kind) => kind switch
    {
        RebootNoticeKind.Uninstall   => "重启后产品即完全移除, 无需再次运行本安装包。",
        RebootNoticeKind.DriverRunning => "重启后安装会自动继续; 若重启后仍未完成, 重新运行本安装包。",
        _ => "重启后生效, 从开始菜单正常启动即可, 无需再次运行安装包。",
    };

    /// <summary>结果摘要句 = Cause + NextStep.</summary>
    public static string ResultSummary(RebootNoticeKind kind) => Cause(kind) + NextStep(kind);

    /// <summary>
    /// 停留页提示框正文 = Headline + Cause + NextStep; 驱动未运行时另附安全门拒绝说明.
    /// </summary>
    public static string HintBody(RebootNoticeKind kind) =>
        Headline(kind) + ": " + Cause(kind) + "\r\n" + NextStep(kind) +
        (kind == RebootNoticeKind.DriverNotRunning ? "\r\n重启前打开 GUI 会被驱动安全门拒绝 (ACCESS_DENIED)。" : "");

    /// <summary>重启**弹窗**正文, 附「**是 / 否**」选择说明.</summary>
    public static string PopupBody(RebootNoticeKind kind)
        => Headline(kind) + "。\r\n\r\n" + Cause(kind) + "\r\n" + NextStep(kind) + ChoiceSuffix;

    /// <summary>Leave 关向导正文 = Headline + Cause + 手动重启提示 + NextStep.</summary>
    public static string LeavePrompt(RebootNoticeKind kind)
        => Headline(kind) + "。\r\n\r\n" + Cause(kind) + "\r\n\r\n" +
           ManualRestart + "\r\n" + NextStep(kind);

    /// <summary>DoReboot 关向导正文（只提示手动重启 + 下一步）.</summary>
    public static string DoRebootBody(RebootNoticeKind kind)
        => ManualRestart + "\r\n" + NextStep(kind);

    /// <summary>
    /// Gives a short single-line tag per kind for logging, with no line breaks. For example,
    /// For(Install, false) yields DriverNotRunning, which falls to the default arm and logs the
    /// "new version installed, awaiting restart" label.
    /// </summary>
    public static string LogLabel(RebootNoticeKind kind) => kind switch
    {
        RebootNoticeKind.Uninstall   => "卸载需重启清残留",
        RebootNoticeKind.DriverRunning => "驱动在运行, 已安排下次开机停止/换装",
        _ => "驱动未在运行, 已装新版本待重启生效",
    };
}
