using DevExpress.XtraBars.Docking2010.Views.WindowsUI;
using DXApplication1.Models;
using DXApplication1.ViewModels;

namespace DXApplication1
{
    /// <summary>
    /// Drives the seven-page wizard: page view models and documents share one order, Next needs the
    /// current page's IsComplete and Prev its CanReturn, Confirm moves to the Install page and asks
    /// it to start. Cancel while a run executes cancels it instead of closing the window.
    /// </summary>
    public sealed class WizardViewModel : IWizardViewModel
    {
        private readonly IWizardPageViewModel[] _pages;
        private readonly WindowsUIView _view;
        private readonly Form1 _form;

        public WizardViewModel(IWizardPageViewModel[] pages, WindowsUIView view, Form1 form, InstallState state)
        {
            _pages = pages;
            _view = view;
            _form = form;
            State = state;
            // Every page view model declares its own State; the one shared instance goes to each.
            foreach (IWizardPageViewModel page in pages)
                page.GetType().GetProperty(nameof(State))?.SetValue(page, state);
            // The documents are added after this constructor; the view shows its first container's
            // first document (page 0) at start-up, which is where CurrentIndex begins.
        }

        /// <summary>Raised by Confirm; the Install page subscribes while it is shown.</summary>
        public event Action StartExecutionRequested;

        public InstallState State { get; }

        public int CurrentIndex { get; private set; }

        public IWizardPageViewModel CurrentPage => _pages[CurrentIndex];

        public int ConfirmPageIndex => Array.FindIndex(_pages, p => p is ConfirmPageViewModel);

        public int FinishPageIndex => Array.FindIndex(_pages, p => p is FinishPageViewModel);

        /// <summary>The run reached its end state (success, failure or cancel): it started and is no longer executing.</summary>
        public bool ExecutionFinished => !State.Executing && State.ExecutionCts != null;

        public bool CanPrev() => CurrentIndex > 0 && CurrentPage.CanReturn && !State.Executing;

        public void Prev()
        {
            if (CanPrev()) ShowPage(CurrentIndex - 1);
        }

        public bool CanNext() => CurrentIndex < _pages.Length - 1 && CurrentPage.IsComplete;

        public void Next()
        {
            if (CanNext()) ShowPage(CurrentIndex + 1);
        }

        public bool CanConfirm() => CurrentIndex == ConfirmPageIndex && CurrentPage.IsComplete;

        public void Confirm()
        {
            if (!CanConfirm()) return;
            ShowPage(ConfirmPageIndex + 1);
            StartExecutionRequested?.Invoke();
        }

        public bool CanClose() => !State.Executing || State.ExecutionCts?.IsCancellationRequested != true;

        public void Close(bool isClosing)
        {
            if (State.Executing)
            {
                State.ExecutionCts?.Cancel();
                return;
            }
            if (!isClosing) _form.Close();
        }

        public void RequestClose() => _form.Close();

        public void PageCompleted() => _view.UpdateDocumentActions();

        private void ShowPage(int index)
        {
            CurrentIndex = index;
            _view.Controller.Activate(_view.Documents.ElementAt(index));
        }
    }
}
