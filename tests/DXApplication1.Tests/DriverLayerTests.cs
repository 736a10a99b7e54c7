using DXApplication1.Services;
using Microsoft.Win32;
using Xunit;
using static DXApplication1.Services.DriverManager;

namespace DXApplication1.Tests;

/// <summary>Shares the service key with other HKLM tests, so they run one at a time.</summary>
[Collection("HKLM")]
public class DriverLayerTests
{
    private const string Drivers = @"C:\Windows\System32\drivers";
    private const string OurSys = Drivers + @"\GarlavexRTEth.sys";

    private static T WithDriversDir<T>(string dir, Func<T> body)
    {
        var saved = RebootQueueGate.DriversDirSource;
        RebootQueueGate.DriversDirSource = () => dir;
        try { return body(); }
        finally { RebootQueueGate.DriversDirSource = saved; }
    }

    [Theory]
    [InlineData(OurSys, RebootQueueVerdict.Allowed)]
    [InlineData(@"!\??\c:\windows\system32\DRIVERS\garlavexrteth_alt.sys", RebootQueueVerdict.Allowed)]
    [InlineData(Drivers + @"\ndis.sys", RebootQueueVerdict.Rejected)]
    [InlineData(@"C:\Temp\GarlavexRTEth.sys", RebootQueueVerdict.Rejected)]
    [InlineData(Drivers + @"\..\GarlavexRTEth.sys", RebootQueueVerdict.Rejected)]
    [InlineData(@"drivers\GarlavexRTEth.sys", RebootQueueVerdict.Rejected)]
    [InlineData("", RebootQueueVerdict.Rejected)]
    public void RebootQueueGate_AdmitsOnlyOurDriverSys(string dest, RebootQueueVerdict expected)
    {
        Assert.Equal(expected, WithDriversDir(Drivers, () => RebootQueueGate.Judge(dest, out _, out _)));
    }

    [Fact]
    public void RebootQueueGate_ReplaceAndDeleteRules()
    {
        WithDriversDir(Drivers, () =>
        {
            Assert.Equal(RebootQueueVerdict.Allowed, RebootQueueGate.JudgeReplace(@"\??\" + OurSys + ".new", @"!\??\" + OurSys, out _));
            Assert.Equal(RebootQueueVerdict.Rejected, RebootQueueGate.JudgeReplace(@"C:\Temp\GarlavexRTEth.sys", OurSys, out _));
            Assert.Equal(OurSys, RebootQueueGate.ValidateDriverSysOrThrow(RebootQueueGate.ToNtDeleteSource(OurSys)));
            Assert.Throws<InvalidOperationException>(() => RebootQueueGate.ValidateDriverSysOrThrow(Drivers + @"\ndis.sys"));
            return 0;
        });
        Assert.Equal(RebootQueueVerdict.Undeterminable, WithDriversDir(null, () => RebootQueueGate.Judge(OurSys, out _, out _)));
    }

    [Fact]
    public void RebootQueueGate_FilterPairs_DropsWholePairsAndKeepsTail()
    {
        string[] entries = { @"\??\C:\a.sys", "", @"\??\C:\b.tmp", @"!\??\C:\c.tmp", "tail" };
        string[] kept = RebootQueueGate.FilterPairs(entries, (src, dst) => src.EndsWith("a.sys"), out int removed);
        Assert.Equal(new[] { @"\??\C:\b.tmp", @"!\??\C:\c.tmp", "tail" }, kept);
        Assert.Equal(2, removed);
    }

    [Theory]
    [InlineData(false, false, true)]
    [InlineData(true, false, false)]
    [InlineData(true, true, true)]
    public void MustRunNetcfgInstall_UnlessProtocolAlreadyRegistered(bool registeredBefore, bool force, bool expected)
    {
        Assert.Equal(expected, MustRunNetcfgInstall(registeredBefore, force));
    }

    [Theory]
    [InlineData(0, "garlavexrteth is installed.", NetcfgQueryVerdict.Present, NetcfgInconclusiveReason.None)]
    [InlineData(1, "garlavexrteth is not installed.", NetcfgQueryVerdict.Absent, NetcfgInconclusiveReason.None)]
    [InlineData(-2147024891, "Access is denied.", NetcfgQueryVerdict.Inconclusive, NetcfgInconclusiveReason.AccessDenied)]
    [InlineData(0, "已安装", NetcfgQueryVerdict.Inconclusive, NetcfgInconclusiveReason.Unparseable)]
    [InlineData(-2147467259, "", NetcfgQueryVerdict.Inconclusive, NetcfgInconclusiveReason.OtherMachineFault)]
    public void NetcfgQueryOutput_IsParsedIntoVerdictAndReason(int exitCode, string output, NetcfgQueryVerdict verdict, NetcfgInconclusiveReason reason)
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
        Assert.Equal(expected, ResolveDriverImagePathToWin32(imagePath, @"C:\Windows"));
    }

    [Fact]
    public void RegistryReads_ServiceKeyImagePathAndProtocolClass()
    {
        const string protocolKey = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E975-E325-11CE-BFC1-08002BE10318}\0007";
        const string imagePath = @"\SystemRoot\System32\drivers\GarlavexRTEth.sys";
        string name = CmdTokens.EthServiceWord;
        try
        {
            Assert.False(IsServiceKeyPresent(name));
            Assert.False(IsProtocolRegistered(name, throwOnProbeError: true));

            using (var key = Registry.LocalMachine.CreateSubKey(CmdTokens.EthServiceKey)) key.SetValue("Start", 3);
            Assert.True(IsServiceKeyPresent(name));
            Assert.Null(GetServiceImagePath(name));
            var partial = InspectProtocolRegistrationIntegrity(name, explainProtocolRegistered: false);
            Assert.Equal(ProtocolCriterionState.ConfirmedAbsent, partial.ImagePathState);
            Assert.Equal(ProtocolCriterionState.ConfirmedAbsent, partial.NetworkClassState);
            Assert.True(partial.RepairRequired);
            Assert.True(partial.NetcfgQuerySkipped);

            using (var key = Registry.LocalMachine.CreateSubKey(CmdTokens.EthServiceKey)) key.SetValue("ImagePath", imagePath);
            using (var key = Registry.LocalMachine.CreateSubKey(protocolKey)) key.SetValue("ComponentId", "garlavexrteth");
            Assert.Equal(imagePath, GetServiceImagePath(name));
            Assert.True(IsProtocolRegistered(name, throwOnProbeError: true));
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
            Registry.LocalMachine.DeleteSubKeyTree(protocolKey, false);
        }
    }
}
