using System.Diagnostics;
using System.Windows.Forms;
using DevExpress.XtraBars.Docking2010.Views.WindowsUI;
using DXApplication1.Models;
using DXApplication1.Services;
using DXApplication1.ViewModels;
using Xunit;

namespace DXApplication1.Tests;

/// <summary>The wizard window under Xvfb (needs administrator rights, i.e. root, or Form1 refuses to start).</summary>
public class WizardTests
{
    private static void PumpUntil(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "timed out waiting for the window");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    private static Control ShownPage(Form form) => All(form).FirstOrDefault(c => c is Views.BaseWizardPage && c.Visible);

    private static void Click(Form form, string caption) =>
        All(form).OfType<Button>().Single(b => b.Text == caption && b.Enabled).PerformClick();

    [Fact]
    public void Window_OpensOnWelcome_NextCapturesTheEnvironment_CancelCloses()
    {
        var form = new Form1();
        Assert.False(form.PrecheckFailed);
        form.Show();
        PumpUntil(() => ShownPage(form) is ucWelcomePage);

        Click(form, "下一步");
        PumpUntil(() => form.SharedState.Env != null);
        Assert.IsType<ucActionPage>(ShownPage(form));
        Assert.False(form.SharedState.Env.OperatingSystemSupported);

        Click(form, "取消");
        PumpUntil(() => form.IsDisposed);
    }

    [Fact]
    public void Navigation_FollowsTheGates_ConfirmStartsTheRun_CancelWhileRunningOnlyCancels()
    {
        using var form = new Form1();
        var view = new WindowsUIView(null);
        for (int i = 0; i < 7; i++) view.AddDocument(new Control());
        var action = new ActionPageViewModel();
        var options = new OptionsPageViewModel();
        var install = new InstallPageViewModel();
        var state = new InstallState();
        var wizard = new WizardViewModel(new IWizardPageViewModel[]
        {
            new WelcomePageViewModel(), action, options, new ConfirmPageViewModel(), install,
            new VerifyPageViewModel(), new FinishPageViewModel(),
        }, view, form, state);
        int starts = 0;
        wizard.StartExecutionRequested += () => starts++;

        Assert.Same(state, install.State);
        Assert.False(wizard.CanPrev());
        wizard.Next();
        Assert.Equal(1, wizard.CurrentIndex);
        Assert.False(wizard.CanNext());
        action.ActionValid = true;
        state.Env = new EnvironmentSnapshot();
        wizard.Next();
        Assert.False(wizard.CanNext());
        options.EnvironmentOk = true;
        options.Path = "/opt/garlavex";
        Assert.False(wizard.CanConfirm());
        wizard.Next();
        Assert.True(wizard.CanConfirm());
        wizard.Confirm();
        Assert.Equal(4, wizard.CurrentIndex);
        Assert.Equal(1, starts);
        Assert.False(wizard.CanPrev());

        state.Executing = true;
        state.ExecutionCts = new CancellationTokenSource();
        Assert.False(wizard.ExecutionFinished);
        wizard.Close(false);
        Assert.True(state.ExecutionCts.IsCancellationRequested);
        Assert.False(form.IsDisposed);
        state.Executing = false;
        Assert.True(wizard.ExecutionFinished);
    }
}
