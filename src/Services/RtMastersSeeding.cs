namespace DXApplication1.Services;

/// <summary>RT 主站数默认值的种值判定: 用户未编辑时才使用种值。</summary>
public static class RtMastersSeeding
{
    /// <summary>用户改写过 → <paramref name="userValue"/>, 否则 → <paramref name="seededValue"/>。</summary>
    /// <param name="userEdited">用户当次会话内是否动过 UI 值。</param>
    /// <param name="userValue">用户手输值</param>
    /// <param name="seededValue">缺省种值。</param>
    public static int Choose(bool userEdited, int userValue, int seededValue) => userEdited ? userValue : seededValue;
}
