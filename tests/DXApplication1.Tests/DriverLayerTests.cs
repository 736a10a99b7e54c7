using DXApplication1.Services;
using Microsoft.Win32;
using Xunit;
using static DXApplication1.Services.DriverManager;

namespace DXApplication1.Tests;

/// <summary>Shares the service key with other HKLM tests, so they run one at a time.</summary>
[Collection("HKLM")]
public class DriverLayerTests
{
    /// <summary>
    /// These expected paths hold because the resolver is handed C:\Windows as the system root.
    /// </summary>
    private const string Drivers = @"C:\Windows\System32\drivers";
    private const string OurSys = Drivers + @"\GarlavexRTEth.sys";

    // No System32 here (Mono reports none), so the gate can't tell and refuses every pair.
    [Fact]
    public void RebootQueueGate_CannotTellWithoutSystem32_AndRefuses()
    {
        // An empty path is rejected outright. A real path cannot be judged without System32, so it
        // gives Undeterminable.
        Assert.Equal(RebootQueueVerdict.Rejected, RebootQueueGate.Judge("", out _, out _));
        Assert.Equal(RebootQueueVerdict.Undeterminable, RebootQueueGate.Judge(OurSys, out _, out _));
        // When the gate cannot tell, validation throws rather than letting the entry through.
        Assert.Throws<InvalidOperationException>(() => RebootQueueGate.ValidateDriverSysOrThrow(OurSys));
        Assert.Throws<InvalidOperationException>(() => RebootQueueGate.ValidateReplaceOrThrow(OurSys + ".new", OurSys));
    }

    [Fact]
    public void RebootQueueGate_FilterPairs_DropsWholePairsAndKeepsTail()
    {
        // Entries are read as source/destination pairs. The a.sys pair is dropped whole (removed
        // counts 2 entries), the b.tmp pair is kept, and the unpaired "tail" stays as it is.
        string[] entries = { @"\??\C:\a.sys", "", @"\??\C:\b.tmp", @"!\??\C:\c.tmp", "tail" };
        string[] kept = RebootQueueGate.FilterPairs(entries, (src, dst) => src.EndsWith("a.sys"), out int removed);
        Assert.Equal(new[] { @"\??\C:\b.tmp", @"!\??\C:\c.tmp", "tail" }, kept);
        Assert.Equal(2, removed);
    }

    /// <summary>
    /// Exit code 0 gives Present in any language. Exit code 1 gives Absent only with the English
    /// text, so the localized text is Unparseable. Failure codes give Inconclusive with a reason.
    /// </summary>
    [Theory]
    [InlineData(0, "garlavexrteth is installed.", NetcfgQueryVerdict.Present, NetcfgInconclusiveReason.None)]
    [InlineData(1, "garlavexrteth is not installed.", NetcfgQueryVerdict.Absent, NetcfgInconclusiveReason.None)]
    [InlineData(-2147024891, "Access is denied.", NetcfgQueryVerdict.Inconclusive, NetcfgInconclusiveReason.AccessDenied)]
    [InlineData(0, "已安装", NetcfgQueryVerdict.Present, NetcfgInconclusiveReason.None)]
    [InlineData(1, "未安装", NetcfgQueryVerdict.Inconclusive, NetcfgInconclusiveReason.Unparseable)]
    [InlineData(-2147467259, "", NetcfgQueryVerdict.Inconclusive, NetcfgInconclusiveReason.OtherMachineFault)]
    public void NetcfgQuery_ExitCodeCarriesTheVerdict_EnglishTextOnlyWhereItIsOpen(int exitCode, string output, NetcfgQueryVerdict verdict, NetcfgInconclusiveReason reason)
    {
        Assert.Equal(verdict, ParseNetcfgQueryOutput(exitCode, output, out var actualReason));
        Assert.Equal(reason, actualReason);
    }

    [Theory]
    [InlineData(@"\SystemRoot\System32\drivers\GarlavexRTEth.sys", OurSys)]
    [InlineData(@"System32\DRIVERS\GarlavexRTEth.sys", @"C:\Windows\System32\DRIVERS\GarlavexRTEth.sys")]
    [InlineData(@"%SystemRoot%\System32\drivers\GarlavexRTEth.sys", OurSys)]
    [InlineData(@"\??\" + OurSys, OurSys)]
    [InlineData(@"D:\Drivers\GarlavexRTEth.sys", @"D:\Drivers\GarlavexRTEth.sys")]
    [InlineData(@"\Device\HarddiskVolume3\GarlavexRTEth.sys", "")]
    public void DriverImagePath_ResolvesToWin32(string imagePath, string expected)
    {
        // Paths rooted at \SystemRoot, %SystemRoot% or a relative System32 join onto the given
        // root, and \??\ is stripped. A device-namespace path has no Win32 form and gives "".
        Assert.Equal(expected, ResolveDriverImagePathToWin32(imagePath, @"C:\Windows"));
    }

    private const string ProtocolClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E975-E325-11CE-BFC1-08002BE10318}";

    [Fact]
    public void ProtocolInstance_SkipsTheClassPropertiesSubKey_AndFindsTheInstanceBesideIt()
    {
        string name = CmdTokens.EthServiceWord;
        try
        {
            // Properties is a class-level subkey, not an instance, so a ComponentId there must not
            // count as registered.
            using (var key = Registry.LocalMachine.CreateSubKey(ProtocolClassKey + @"\Properties")) key.SetValue("ComponentId", name);
            Assert.False(IsProtocolRegistered(name, throwOnProbeError: true));
            using (var key = Registry.LocalMachine.CreateSubKey(ProtocolClassKey + @"\0007")) key.SetValue("ComponentId", name);
            Assert.True(IsProtocolRegistered(name, throwOnProbeError: true));
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(ProtocolClassKey, false);
        }
    }

    [Fact]
    public void ProtocolRegistrationIntegrity_JudgesServiceKeyImagePathStartAndProtocolClass()
    {
        string name = CmdTokens.EthServiceWord;
        try
        {
            using (var key = Registry.LocalMachine.CreateSubKey(CmdTokens.EthServiceKey)) key.SetValue("Start", 3);
            // With only Start set, ImagePath and the protocol class are absent. Repair is required
            // and the netcfg query is not run.
            var partial = InspectProtocolRegistrationIntegrity(name, explainProtocolRegistered: false);
            Assert.Equal(ProtocolCriterionState.ConfirmedAbsent, partial.ImagePathState);
            Assert.Equal(ProtocolCriterionState.ConfirmedAbsent, partial.NetworkClassState);
            Assert.True(partial.RepairRequired);
            Assert.True(partial.NetcfgQuerySkipped);

            using (var key = Registry.LocalMachine.CreateSubKey(CmdTokens.EthServiceKey)) key.SetValue("ImagePath", @"\SystemRoot\System32\drivers\GarlavexRTEth.sys");
            // A lowercase ComponentId still matches, so the class comparison ignores case.
            using (var key = Registry.LocalMachine.CreateSubKey(ProtocolClassKey + @"\0007")) key.SetValue("ComponentId", "garlavexrteth");
            var full = InspectProtocolRegistrationIntegrity(name, explainProtocolRegistered: false);
            Assert.Equal(ProtocolCriterionState.ConfirmedPresent, full.ServiceKeyState);
            Assert.Equal(ProtocolCriterionState.ConfirmedPresent, full.ImagePathState);
            Assert.Equal(ProtocolCriterionState.ConfirmedPresent, full.StartState);
            Assert.Equal(ProtocolCriterionState.ConfirmedPresent, full.NetworkClassState);
            Assert.False(full.RepairRequired);
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(CmdTokens.EthServiceKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(ProtocolClassKey, false);
        }
    }
}
