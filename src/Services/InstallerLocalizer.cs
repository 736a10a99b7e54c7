/*
 * Replaces the DevExpress active localizer with a single instance that returns Chinese captions
 * for the standard message-box buttons and the Prompt OK/Cancel captions. Every other string id
 * falls through to the base localizer. Install only affects strings that are requested after it
 * runs.
 */
using DevExpress.Utils.Localization;
using DevExpress.XtraEditors.Controls;

namespace DXApplication1.Services;

internal sealed class InstallerLocalizer : Localizer
{
    /// <summary>
    /// One shared instance, so repeated Install calls keep setting the same object as the active
    /// localizer.
    /// </summary>
    private static readonly InstallerLocalizer Instance = new();

    internal static void Install() => Localizer.Active = Instance;

    public override string GetLocalizedString(StringId id)
    {
        // The Prompt captions reuse the same words as the message-box OK and Cancel buttons, so
        // both kinds of dialog read alike.
        return id switch
        {
            // —— XtraMessageBox 标准按钮 ——
            StringId.XtraMessageBoxOkButtonText => "确定",
            StringId.XtraMessageBoxCancelButtonText => "取消",
            StringId.XtraMessageBoxYesButtonText => "是",
            StringId.XtraMessageBoxNoButtonText => "否",
            StringId.XtraMessageBoxAbortButtonText => "中止",
            StringId.XtraMessageBoxRetryButtonText => "重试",
            StringId.XtraMessageBoxIgnoreButtonText => "忽略",

            // —— Prompt.* 别名 ——
            StringId.PromptOkButtonCaption => "确定",
            StringId.PromptCancelButtonCaption => "取消",

            _ => base.GetLocalizedString(id)
        };
    }
}
