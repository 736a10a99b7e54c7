/*
 * Tests RtOptimizationService.Optimize against a seeded registry: one NIC class key with its
 * linkage, a matching PCI device instance and an empty kernel key. The first run reserves the
 * highest core for one RT master and pins the NIC's interrupts to that same mask. A second run
 * must find both already in place. The receipts each run writes under ProgramData are then judged
 * by RtOptimizationCore.JudgeReceipt, whose verdicts the theory checks separately on hand-written
 * receipts.
 */
using System.IO;
using System.Text.Json;
using DXApplication1.Services;
using Microsoft.Win32;
using PritaRia;
using Xunit;

namespace DXApplication1.Tests;

public class RtOptimizationTests
{
    private const string KernelKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel";
    /// <summary>
    /// The 0907 suffix ties this class key to the device instance's Driver value below.
    /// </summary>
    private const string NicKey = PhysicalEthernetNic.NicClassKey + @"\0907";
    private const string DeviceKey = @"SYSTEM\CurrentControlSet\Enum\PCI\VEN_8086&DEV_1533";

    [Fact]
    public void Optimize_ReservesRtCores_PinsNicInterrupts_ThenReportsUnchanged()
    {
        // One bound physical NIC: what PhysicalEthernetNic recognises, plus its device instance.
        using (var nic = Registry.LocalMachine.CreateSubKey(NicKey))
        {
            nic.SetValue("Characteristics", 0x4, RegistryValueKind.DWord);
            nic.SetValue("*IfType", 6, RegistryValueKind.DWord);
            // A fresh GUID stands as the NIC's registry value under the token name, so no real
            // adapter is named.
            nic.SetValue(CmdTokens.NicRegValueName, "{" + Guid.NewGuid() + "}");
        }
        using (var linkage = Registry.LocalMachine.CreateSubKey(NicKey + @"\Linkage"))
            linkage.SetValue("UpperBind", new[] { CmdTokens.EthBase }, RegistryValueKind.MultiString);
        using (var device = Registry.LocalMachine.CreateSubKey(DeviceKey + @"\4&1a2b3c&0&00E0"))
            device.SetValue("Driver", @"{4d36e972-e325-11ce-bfc1-08002be10318}\0907");
        // Only makes sure the kernel key exists; the finally block removes it again.
        Registry.LocalMachine.CreateSubKey(KernelKey)!.Dispose();

        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GarlavexEtherCAT");
        string dir = Path.Combine(root, "rt_backup");
        bool fresh = !Directory.Exists(root);
        // Receipts are filtered by this start time, because the folder may already hold receipts
        // from other runs.
        DateTime start = DateTime.UtcNow;
        // The folder is the machine's: this run's receipts are the ones whose written time is not older than the run.
        List<string> ReceiptsOfThisRun() => Directory.GetFiles(dir, "*.json")
            .Where(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement.TryGetProperty("Time", out var time) && time.GetDateTime() >= start).ToList();
        // Capped at 64 because the mask is one 64-bit value built with 1UL shifts.
        int cpus = Math.Min(Environment.ProcessorCount, 64);
        try
        {
            var first = RtOptimizationService.Optimize(rtMasters: 1);
            // On a single-processor machine Optimize fails the mask item, so the test checks that
            // outcome and stops.
            if (cpus < 2)
            {
                // One RT master must leave the system a core: with a single processor the mask item fails.
                Assert.Equal((0, 0, 1), (first.Modified, first.Unchanged, first.Failed));
                return;
            }
            byte[] mask = RtMastersCapacity.TryReadMask()!;
            // The reserved core is the highest one: with 8 CPUs, 1UL << 7 = 0x80, compared as the
            // 8 bytes BitConverter produces.
            Assert.Equal(BitConverter.GetBytes(1UL << (cpus - 1)), mask);
            // The first run modifies two items and asks for a reboot.
            Assert.Equal((2, 0, 0, true, true), (first.Modified, first.Unchanged, first.Failed, first.NeedsReboot, first.Succeeded));
            using (var policy = Registry.LocalMachine.OpenSubKey(DeviceKey + @"\4&1a2b3c&0&00E0\Device Parameters\Interrupt Management\Affinity Policy")!)
            {
                Assert.Equal(4, policy.GetValue("DevicePolicy"));
                // The interrupt override uses the same bytes as the reservation mask, so the NIC's
                // interrupts go to the reserved core.
                Assert.Equal(mask, policy.GetValue("AssignmentSetOverride"));
            }

            var second = RtOptimizationService.Optimize(rtMasters: 1);
            // Running again changes nothing: both items report Unchanged and no reboot is needed.
            Assert.Equal((0, 2, 0, false), (second.Modified, second.Unchanged, second.Failed, second.NeedsReboot));

            var receipts = ReceiptsOfThisRun();
            // One receipt per Optimize call.
            Assert.Equal(2, receipts.Count);
            foreach (var receipt in receipts)
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(receipt));
                Assert.True(RtOptimizationCore.JudgeReceipt(doc.RootElement).Done);
            }
            Assert.True(RtOptimizationCore.ReadLastReceipt().Applied);
        }
        finally
        {
            // A folder this run created goes entirely. Otherwise only this run's receipts are
            // removed, leaving earlier ones untouched.
            if (fresh) Directory.Delete(root, true);
            else ReceiptsOfThisRun().ForEach(File.Delete);
            // Passing false makes deletion silent when the key is already gone.
            Registry.LocalMachine.DeleteSubKeyTree(NicKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(DeviceKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(KernelKey, false);
        }
    }

    /// <summary>
    /// Modified plus Unchanged counts as done. A Failed item blocks and is named with its id, and a
    /// dry run is never done. Undetermined alongside confirmed items stays done but is listed. Only
    /// Undetermined items, or an unknown receipt shape, is not done.
    /// </summary>
    [Theory]
    [InlineData("""{"DryRun":false,"Items":[{"Id":1,"Name":"M","Outcome":"Modified"},{"Id":2,"Name":"N","Outcome":"Unchanged"}]}""", true, "修改 1 项, 已在位 1 项")]
    [InlineData("""{"DryRun":false,"Items":[{"Id":1,"Name":"M","Outcome":"Modified"},{"Id":2,"Name":"N","Outcome":"Failed"}]}""", false, "#2 N (Failed)")]
    [InlineData("""{"DryRun":true,"Items":[{"Id":1,"Name":"M","Outcome":"Planned"}]}""", false, "演练")]
    [InlineData("""{"DryRun":false,"Items":[{"Id":1,"Name":"M","Outcome":"Unchanged"},{"Id":2,"Name":"N","Outcome":"Undetermined"}]}""", true, "; 另有判不了: #2 N")]
    [InlineData("""{"DryRun":false,"Items":[{"Id":1,"Name":"N","Outcome":"Undetermined"}]}""", false, "没有已确认")]
    [InlineData("""{"Power":{"a":1}}""", false, "格式无法识别")]
    public void JudgeReceipt_DoneOnlyWhenEveryItemIsConfirmedOrUndeterminable(string json, bool done, string whyPart)
    {
        using var doc = JsonDocument.Parse(json);
        var (isDone, why) = RtOptimizationCore.JudgeReceipt(doc.RootElement);
        Assert.Equal(done, isDone);
        Assert.Contains(whyPart, why);
    }
}
