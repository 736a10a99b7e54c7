using System;
using System.IO;

namespace DXApplication1.Services;

/// <summary>
/// 系统目录解析工具。
/// <para>
/// 统一"拿不到 System32 时怎么说话"这一件事: 拿不到就返回 null,
/// 调用方只需对 null 显式补回合理默认值，或者上浮异常。
/// </para>
/// </summary>
internal static class SystemDirs
{
    /// <summary>
    /// 安全地读取 System32 路径。拿不到或路径不可用时返回 <c>null</c>（显式告诉调用方）而不是空串。
    /// </summary>
    internal static string TrySystem32()
    {
        try
        {
            string s = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // A relative or blank result is mapped to null, so callers never receive an unusable
            // path.
            return IsUsableDir(s) ? s : null;
        }
        catch
        {
            // Any failure collapses to null; the caller decides whether to supply a default or
            // raise.
            return null;
        }
    }

    /// <summary>
    /// 判断一个解析出来的系统目录是否可用。
    /// <para>
    /// <c>dir</c> 只在两半皆真时才可用:
    /// <list type="bullet">
    /// <item><c>!string.IsNullOrWhiteSpace(dir)</c> —— 空 / 仅空白不是路径。</item>
    /// <item><c>Path.IsPathFullyQualified(dir)</c> —— 绝对路径, 不是相对路径。</item>
    /// </list>
    /// </para>
    /// </summary>
    internal static bool IsUsableDir(string dir)
        => !string.IsNullOrWhiteSpace(dir) && Path.IsPathFullyQualified(dir);
}
