/*
 * Drives Form1 by pumping its messages by hand, finding pages and buttons by walking the control
 * tree and matching button captions. It goes from Welcome through Action to Options and checks
 * that Next stays shut because this machine fails the platform check. It then steps back and
 * checks that Cancel during execution only signals the token, while Cancel when idle closes the
 * form.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

namespace DXApplication1.Tests;

/// <summary>The wizard window under Xvfb (needs administrator rights, i.e. root, or Form1 refuses to start).</summary>
public class WizardTests
{
    private static void PumpUntil(Func<bool> done)
    {
        // Processes pending window messages every 20 ms until the condition holds, and fails the
        // test after 30 seconds.
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "timed out waiting for the window");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Depth-first over the whole tree, each parent before its children.
    /// </summary>
    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// Returns null when no page is visible yet, so the is checks in PumpUntil keep waiting.
    /// </summary>
    private static Control ShownPage(Form form) => All(form).FirstOrDefault(c => c is Views.BaseWizardPage && c.Visible);

    /// <summary>
    /// Single throws if the caption is missing or shared, which catches duplicate buttons.
    /// </summary>
    private static Button Action(Form form, string caption) => All(form).OfType<Button>().Single(b => b.Text == caption);

    private static void Click(Form form, string caption)
    {
        Button button = Action(form, caption);
        // The caption is the failure message, so a failure names the disabled button.
        Assert.True(button.Enabled, caption);
        button.PerformClick();
    }

    /// <summary>Welcome -> Action -> Options as this machine allows: its platform check keeps the Options page's Next shut.</summary>
    [Fact]
    public void Window_FollowsTheGatesFromWelcomeToOptions_CancelWhileRunningOnlyCancels()
    {
        var form = new Form1();
        Assert.False(form.PrecheckFailed);
        form.Show();
        PumpUntil(() => ShownPage(form) is ucWelcomePage);
        Assert.False(Action(form, "上一步").Enabled);

        Click(form, "下一步");
        // Env is filled in after Next, so the test pumps until it appears before checking the
        // page.
        PumpUntil(() => form.SharedState.Env != null);
        Assert.IsType<ucActionPage>(ShownPage(form));
        Assert.False(form.SharedState.Env.OperatingSystemSupported);

        Click(form, "下一步");
        PumpUntil(() => ShownPage(form) is ucOptionsPage);
        Assert.False(Action(form, "下一步").Enabled);
        // The action is Install, which needs the network configuration component this machine lacks.
        Assert.Contains("系统网络配置组件缺失", All(form).Single(c => c.Name == "lblEnvWarning").Text);
        Click(form, "上一步");
        PumpUntil(() => ShownPage(form) is ucActionPage);

        // Setting these fields directly fakes a running execution without starting one.
        form.SharedState.Executing = true;
        form.SharedState.ExecutionCts = new CancellationTokenSource();
        Click(form, "取消");
        Assert.True(form.SharedState.ExecutionCts.IsCancellationRequested);
        Assert.False(form.IsDisposed);

        form.SharedState.Executing = false;
        Click(form, "取消");
        // The form closes through the message loop, so it must be pumped before IsDisposed turns
        // true.
        PumpUntil(() => form.IsDisposed);
    }
}
