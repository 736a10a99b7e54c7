/*
 * Tests the rules of WriteLedger.BuildSummary and the verdict table of GraceSealLedger.Judge.
 */
using DXApplication1.Services;
using Garlavex.EtherCAT.Ledger;
using Xunit;

namespace DXApplication1.Tests;

public class LedgerTests
{
    [Fact]
    public void Summary_LeadsWithBlockingFailures_AndNamesSoftOnes()
    {
        var ledger = new WriteLedger("Test");
        ledger.Succeeded("A", "ok");
        Assert.Equal("done", ledger.BuildSummary("done", "failed:"));

        // A non-blocking failure keeps AllOk true but sets AnyNeedsReboot, and the summary appends
        // the soft failure with its reason after the success text.
        ledger.Failed("Soft", "x", needsReboot: true, blocking: false);
        Assert.True(ledger.AllOk);
        Assert.True(ledger.AnyNeedsReboot);
        Assert.Equal("done 另有未写上: Soft(x)", ledger.BuildSummary("done", "failed:"));

        // RecordTry returns the success flag it was given, so false records a blocking failure;
        // the summary then leads with the failure prefix and the hard reason, and the soft failure
        // is listed by name only.
        Assert.False(ledger.RecordTry("Hard", false, "why"));
        Assert.False(ledger.AllOk);
        Assert.Equal("failed: Hard(why); 另有未写上: Soft", ledger.BuildSummary("done", "failed:"));
    }

    /// <summary>
    /// Both stores missing gives Fresh, and both Ok with equal values gives Intact. A differing
    /// value, one side missing, a damaged store, or both Ok at zero all give Tampered.
    /// </summary>
    [Theory]
    [InlineData(GraceSealMedia.Missing, 0UL, GraceSealMedia.Missing, 0UL, GraceSealVerdict.Fresh)]
    [InlineData(GraceSealMedia.Ok, 7UL, GraceSealMedia.Ok, 7UL, GraceSealVerdict.Intact)]
    [InlineData(GraceSealMedia.Ok, 7UL, GraceSealMedia.Ok, 8UL, GraceSealVerdict.Tampered)]
    [InlineData(GraceSealMedia.Ok, 7UL, GraceSealMedia.Missing, 0UL, GraceSealVerdict.Tampered)]
    [InlineData(GraceSealMedia.Damaged, 0UL, GraceSealMedia.Missing, 0UL, GraceSealVerdict.Tampered)]
    [InlineData(GraceSealMedia.Ok, 0UL, GraceSealMedia.Ok, 0UL, GraceSealVerdict.Tampered)]
    internal void TrialSeal_Verdicts(GraceSealMedia reg, ulong regVal, GraceSealMedia file, ulong fileVal, GraceSealVerdict expected)
    {
        Assert.Equal(expected, GraceSealLedger.Judge(reg, regVal, file, fileVal));
    }
}
