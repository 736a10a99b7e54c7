/*
 * Contracts for a paged wizard: pages report completion and whether back is allowed, and the
 * wizard exposes guarded prev, next and close.
 */
namespace DXApplication1
{
    public interface IWizardPageViewModel
    {
        bool IsComplete { get; }
        bool CanReturn { get; }
    }

    public interface IWizardViewModel
    {
        void PageCompleted();
        bool CanPrev();
        void Prev();
        bool CanNext();
        void Next();
        IWizardPageViewModel CurrentPage { get; }
        bool CanClose();
        void Close(bool isClosing);
    }
}
