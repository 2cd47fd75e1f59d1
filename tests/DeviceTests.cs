/*
 * Exercises brightness sync between the WMI and DDC brightness items, the power-button settings
 * kept through WMI, what Scalar writes to the monitor, and DTuneService.RunAsAdmin. Most tests
 * build a TestConfig in a using block, change an item or the monitor, then check the monitor's
 * current VCP values or its log of writes. The sync tests pause with PastSyncGuard before each
 * change that follows one in the other direction. Without the pause, the second change can fall
 * inside the guard window and go unsynced.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DTuneInterface;
using melbeRel;
using product;
using product.scalar;
using Xunit;

namespace tests
{
    /// <summary>
    /// Brightness sync, the power button, and what Scalar writes to the monitor.
    /// </summary>
    public class DeviceTests : TestBase
    {
        /// <summary>Past BrightnessSync's 500 ms guard against the other direction's echo.</summary>
        private static void PastSyncGuard()
        {
            // 600 ms leaves a 100 ms margin over the 500 ms guard, so a slow thread wake-up still
            // lands past it.
            Thread.Sleep(600);
        }

        [Fact]
        public void BrightnessSync_OnBlaster_MonitorWinsAtStart_BothWays_DeltaAfterRegister()
        {
            // The setup lambda sets the monitor's brightness to 45 before the plug-ins start, so
            // the assertion below shows the monitor's value being copied to WMI at start.
            using (TestConfig c = new TestConfig(t =>
            {
                TestConfig.Blaster(t);
                t.GetData("ddc", "VCP16").Value = 45;
            }))
            {
                IDataService wmi = c.GetData("wmi", "VCP16");
                IDataService ddc = c.GetData("ddc", "VCP16");
                Assert.Equal(PluginStatus.On, c.GetPlugin("brightnesssync").Status);
                Assert.Equal(45.0, Convert.ToDouble(wmi.Value));

                PastSyncGuard();
                wmi.Value = 60.0;
                // The DDC item is named "VCP16" and writes monitor code 0x10, which is 16 in
                // decimal.
                Assert.Equal(60, c.Monitor.Get(0x10));

                PastSyncGuard();
                ddc.Value = 30;
                Assert.Equal(30.0, Convert.ToDouble(wmi.Value));

                // The stand-in's status goes Off and back On as the WMI plug-in's own does.
                var statusProperty = typeof(PlugInBase).GetProperty("Status");
                // Status is set through reflection so the test can turn the WMI plug-in Off and On
                // again from outside.
                statusProperty.SetValue(c.GetPlugin("wmi"), PluginStatus.Off);
                PastSyncGuard();
                wmi.Value = 40.0;
                Assert.Equal(30, c.Monitor.Get(0x10));      // a side Off: no sync
                statusProperty.SetValue(c.GetPlugin("wmi"), PluginStatus.On);   // back On: the monitor wins again
                Assert.Equal(30.0, Convert.ToDouble(wmi.Value));
                PastSyncGuard();
                // Only the writes caused by the next change are counted. A sync hooked up again on
                // every Off/On restart would add more than one write here.
                int writes = c.Monitor.Writes.Count(w => w.Code == 0x10);
                wmi.Value = 50.0;
                Assert.Equal(writes + 1, c.Monitor.Writes.Count(w => w.Code == 0x10));   // once, not once per restart

                PastSyncGuard();
                ((BrightnessSync)c.GetPlugin("brightnesssync")).register_brightness_sync_value(50, 70);
                wmi.Value = 60.0;
                Assert.Equal(80, c.Monitor.Get(0x10));      // 60 - 50 + 70
                wmi.Value = 100.0;
                Assert.Equal(100, c.Monitor.Get(0x10));     // 120, clamped
            }
        }

        /// <summary>
        /// When 0xE3 is unset there is no sync, and the monitor keeps its brightness of 80. In
        /// every row, a DDC change never reaches WMI.
        /// </summary>
        [Theory]
        [InlineData(false, false, false)]   // not a Blaster: no sync
        [InlineData(true, true, true)]      // Superion: WMI to DDC only
        public void BrightnessSync_DirectionsBySystem(bool blaster, bool vespoli, bool wmiToDdc)
        {
            using (TestConfig c = new TestConfig(t =>
            {
                if (blaster)
                {
                    t.Monitor.Set(0xE3, 1);
                }
                if (vespoli)
                {
                    t.Monitor.Set(0xE2, 1);
                }
            }))
            {
                IDataService wmi = c.GetData("wmi", "VCP16");
                PastSyncGuard();
                wmi.Value = 60.0;
                // 80 is the monitor's brightness when nothing has been written to 0x10.
                Assert.Equal(wmiToDdc ? 60 : 80, c.Monitor.Get(0x10));

                PastSyncGuard();
                c.GetData("ddc", "VCP16").Value = 30;
                Assert.Equal(60.0, Convert.ToDouble(wmi.Value));
            }
        }

        [Fact]
        public void PowerButton_DisableKeepsOldValues_LoadFromFileRestoresThem()
        {
            // Every setting index value is set to 3 first, so disable has a known old value to
            // keep.
            foreach (var mo in new System.Management.ManagementObjectSearcher("", "SELECT * FROM Win32_PowerSettingDataIndex").Get())
            {
                mo["SettingIndexValue"] = 3U;
                mo.Put();
            }

            // The second disable sees the 0s the first one wrote, and it must not store them as
            // the old values.
            PowerButton.disable();
            PowerButton.disable();      // the first seen value stays the old one
            Assert.All(PowerButtonValues(), v => Assert.Equal("0", v));
            Assert.All(PowerButtonValues("5ca83367"), v => Assert.Equal("3", v));   // lid: untouched

            PowerButton.restore();      // forgets them in memory; the file keeps them
            // All values are set to "0" after restore, so only loadFromFile can bring back the 3s.
            foreach (var mo in new System.Management.ManagementObjectSearcher("", "SELECT * FROM Win32_PowerSettingDataIndex").Get())
            {
                mo["SettingIndexValue"] = "0";
                mo.Put();
            }
            PowerButton.loadFromFile();
            Assert.All(PowerButtonValues(), v => Assert.Equal("3", v));
            // The count confirms that six power-button values come back, no more and no fewer.
            Assert.Equal(6, PowerButtonValues().Count);
        }

        [Fact]
        public void ScalarVolume_MasterChangeWritesVcp62_RestoreDefaultClearsMute()
        {
            using (TestConfig c = new TestConfig())
            {
                Scalar scalar = new Scalar(c, 1);
                IDataService master = c.GetData("volume", "volume");
                // Setting the master volume to 30 writes 30 to monitor code 0x62.
                master.Value = 30;
                Assert.Equal(30, c.Monitor.Get(0x62));

                // Mute is set before the restore so the test can show that RestoreDefaultVolume
                // clears it.
                c.GetData("volume", "Mute").Value = true;
                scalar.RestoreDefaultVolume(40);
                Assert.Equal(40, c.Monitor.Get(0x62));
                Assert.Equal(40, master.Value);
                Assert.Equal(false, c.GetData("volume", "Mute").Value);
            }
        }

        [Fact]
        public void Scalar_BrightnessGoesThroughItem_ValueBeyondShortIsDropped()
        {
            using (TestConfig c = new TestConfig())
            {
                Scalar scalar = new Scalar(c, 1);
                // Code 0x10 goes through the DDC "VCP16" item, so both the item and the monitor
                // end up holding 70.
                scalar.SendVCPCommand(0x10, 70);
                Assert.Equal(70, c.GetData("ddc", "VCP16").Value);
                Assert.Equal(70, c.Monitor.Get(0x10));

                // 70000 is above 32767, the largest short, so 0x12 is never written at all.
                scalar.SendVCPCommand(0x12, 70000);
                Assert.DoesNotContain(c.Monitor.Writes, w => w.Code == 0x12);
            }
        }

        [Fact]
        public void RunAsAdmin_ProgramGetsExactlyItsArguments()
        {
            // CreateDirectory returns the folder even when it already exists, so reruns reuse it.
            // The output is deleted so a result left from an earlier run cannot pass the test.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "runasadmin")).FullName;
            string script = Path.Combine(folder, "args.sh");
            string output = Path.Combine(folder, "args.out");
            File.Delete(output);
            // The script writes the arguments it received to the output file. An argument that ran
            // into leftover buffer contents would show up there.
            File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > " + output + "\n");
            // chmod makes the script executable so that RunAsAdmin can start it.
            Process.Start("chmod", "+x " + script).WaitForExit();

            // Long requests first, so that the next request's buffer is likely one they used.
            Assert.False(DTuneService.RunAsAdmin(folder, "nosuch.exe", new string('x', 400)));
            Assert.False(DTuneService.RunAsAdmin(folder, "nosuch.exe", new string('x', 400)));
            Assert.True(DTuneService.RunAsAdmin(folder, "args.sh", "/silent"));
            // echo writes the newline last, so waiting for it avoids reading a half-written file.
            WaitFor(() => File.Exists(output) && File.ReadAllText(output).EndsWith("\n"));
            Assert.Equal("/silent\n", File.ReadAllText(output));
        }
    }
}
