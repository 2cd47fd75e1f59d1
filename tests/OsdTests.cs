/*
 * Drives OSDManager through TestConfig's Osd with scan codes, direct calls and a reflected
 * session-end handler. It then checks the mini OSD panels recorded in MiniOSDControler.Shown, the
 * monitor's VCP values and writes, the input, sleep and touch-screen flags, and the power-button
 * values. Key handling runs asynchronously, so assertions come after WaitUI or WaitFor. The scalar
 * tests wait on the power-button values because they are the last side effect of a mode switch.
 */
using System;
using System.Linq;
using System.Reflection;
using DDCPlugIn;
using DTuneInterface;
using DTuneInterface.DataService;
using DTuneInterface.Plugin;
using DTunePlugins;
using Microsoft.Win32;
using MiniOSD;
using product;
using product.scalar;
using Xunit;

namespace tests
{
    /// <summary>
    /// The keys that reach OSDManager and what they do: mini OSD panels, scaler navigation, mode
    /// switches, preset sync. The lock-key panel is not tested: OSDManager.CheckKeysStatus reads
    /// WPF's Keyboard, which Mono lacks.
    /// </summary>
    public class OsdTests : TestBase
    {
        private const uint Play = 14680098;
        private const uint Minus = 14680184;
        private const uint Plus = 14680185;
        private const uint Input = 14680191;

        /// <summary>
        /// Lists, in order, every value written to code 0xE1, so tests can compare the exact
        /// sequence of forwarded keys.
        /// </summary>
        private static int[] E1Writes(TestConfig c)
        {
            return c.Monitor.Writes.Where(w => w.Code == 0xE1).Select(w => w.Value).ToArray();
        }

        /// <summary>
        /// Detach(1) removes the default display, so only the two attached here are listed.
        /// Placement follows the display named DISPLAY1 when present, otherwise the first listed,
        /// even though DISPLAY2 is the one attached with true.
        /// </summary>
        [Theory]
        [InlineData(@"\\.\DISPLAY1", 2560, 1440)]   // DISPLAY1 wins, though listed second
        [InlineData(@"\\.\DISPLAY3", 1280, 1024)]   // no DISPLAY1: the first listed
        public void ParseScanCode_ShowsPanelPlacedFromPrimaryDisplay(string secondName, int width, int height)
        {
            using (TestConfig c = new TestConfig(t =>
            {
                t.Gdi.Detach(1);
                t.Gdi.Attach(Display(2, @"\\.\DISPLAY2", 1280, 1024, true));
                t.Gdi.Attach(Display(3, secondName, 2560, 1440));
            }))
            {
                // 12345 produces no panel; only Play and Minus add entries to Shown.
                c.Osd.ParseScanCode(12345, 0);
                c.Osd.ParseScanCode(Play, 0);
                c.Osd.ParseScanCode(Minus, 0);     // PC mode: the indicator is drawn
                WaitUI();

                var shown = MiniOSDControler.Shown;
                Assert.Equal(2, shown.Count);
                Assert.Equal(OSDPanelType.MEDIA_ROW1, shown[0].Panel);
                // In the first row the media row sits at (100, 1440 - 136 = 1304) and the minus
                // panel at (2560 - 87 = 2473, 1440 - 393 = 1047).
                Assert.Equal(new[] { 100.0, height - 136 }, new[] { shown[0].X, shown[0].Y });
                Assert.Equal(1, shown[0].Indicators.Play);
                Assert.Equal(5, shown[0].FadeSeconds);
                Assert.Equal(OSDPanelType.MINUS, shown[1].Panel);
                Assert.Equal(new[] { width - 87.0, height - 393 }, new[] { shown[1].X, shown[1].Y });
                Assert.Equal(1, shown[1].Indicators.NotifyMinus);
            }
        }

        [Fact]
        public void ScalerKeys_ModeUnreadableAtStartIsPC_InputToGame_KeysAsE1_InputOnPCModeItemBackToPC()
        {
            using (TestConfig c = new TestConfig(t =>
            {
                t.Monitor.Set(0xE2, 1);     // a Superion
                t.Monitor.Set(0xE3, 1);
                t.Monitor.Set(0xE0, 0x0260);    // adjusting the PC mode item
                // With 0x60 removed, every read of the mode fails, and the manager falls back to
                // PC.
                t.Monitor.Remove(0x60);
            }))
            {
                Assert.Equal(ScalarMode.PC, c.Osd.ScalarMode);
                c.Osd.UpdateScalarMode(0);      // still unreadable: about 2 s of retries, then PC
                Assert.Equal(ScalarMode.PC, c.Osd.ScalarMode);
                c.GetData("volume", "volume").Value = 21;
                // In PC mode the volume change reaches 0x62 exactly once.
                Assert.Equal(new[] { 21 }, c.Monitor.Writes.Where(w => w.Code == 0x62).Select(w => w.Value));

                // 0x0F is read as PC mode here, and the switch to game mode writes 0x11.
                c.Monitor.Set(0x60, 0x0F);
                c.Osd.ParseScanCode(Input, 0);
                WaitFor(() => PowerButtonValues().All(v => v == "0"));    // the last of the switch's side effects
                Assert.Equal(ScalarMode.Game, c.Osd.ScalarMode);
                Assert.Equal(0x11, c.Monitor.Get(0x60));
                Assert.Equal("lock", DTuneSrvc.InputLock);
                Assert.False(pdiWin32.Win32.SleepEnabled);
                Assert.False(DTuneSrvc.TouchScreenEnabled);

                // Plus is 0xE00079 and Minus 0xE00078. In game mode each key is written to 0xE1 as
                // 0xE0 followed by the scan code's low byte, and the silent call forwards too.
                c.Osd.ParseScanCode(Plus, 0);
                c.Osd.ParseScanCodeSilently(Minus, 0);
                WaitFor(() => E1Writes(c).Length == 2);
                Assert.Equal(new[] { 0xE079, 0xE078 }, E1Writes(c));

                // Input pressed while E0 reports the PC mode item switches back to PC.
                c.Osd.ParseScanCode(Input, 0);
                WaitFor(() => PowerButtonValues().All(v => v == "1"));    // the last of the switch's side effects
                Assert.Equal(ScalarMode.PC, c.Osd.ScalarMode);
                Assert.Equal(0x0F, c.Monitor.Get(0x60));
                Assert.Equal("unlock", DTuneSrvc.InputLock);
                Assert.True(pdiWin32.Win32.SleepEnabled);
                Assert.True(DTuneSrvc.TouchScreenEnabled);
                // Still two writes: the Input key is not forwarded to 0xE1.
                Assert.Equal(2, E1Writes(c).Length);
                WaitUI();
                Assert.Empty(MiniOSDControler.Shown);
            }
        }

        [Theory]
        [InlineData(true, 0xE00016u)]     // two displays before the switch; back by the auto switch code
        [InlineData(false, 0xE0006Eu)]    // the second one attached in game mode; back by a resync
        public void ScalarModeSwitch_MovesPrimaryAwayAndBack(bool twoDisplaysFirst, uint back)
        {
            using (TestConfig c = new TestConfig(TestConfig.Blaster))
            {
                // With two displays before the switch, input stays unlocked. With one, input is
                // locked until a second display is attached, and then it unlocks.
                if (twoDisplaysFirst)
                {
                    c.Gdi.Attach(Display(2, @"\\.\DISPLAY2", 1280, 1024));
                }
                c.Osd.ToggleScalarMode();
                WaitFor(() => PowerButtonValues().All(v => v == "0"));
                Assert.Equal(twoDisplaysFirst ? "unlock" : "lock", DTuneSrvc.InputLock);
                if (!twoDisplaysFirst)
                {
                    c.Gdi.Attach(Display(2, @"\\.\DISPLAY2", 1280, 1024));
                    Assert.Equal("unlock", DTuneSrvc.InputLock);
                }
                Assert.Equal(2u, c.Gdi.GetDisplaysInfo().Single(d => d.IsPrimary).DispID);

                // 0x60 is set to 0x0F first so that the mode read after the code says PC, and the
                // primary display returns to 1.
                c.Monitor.Set(0x60, 0x0F);
                c.Osd.UpdateScalarMode(back);
                Assert.Equal(ScalarMode.PC, c.Osd.ScalarMode);
                Assert.Equal(1u, c.Gdi.GetDisplaysInfo().Single(d => d.IsPrimary).DispID);
            }
        }

        [Fact]
        public void SessionEnd_InGameMode_SwitchesToPCWithItsSideEffects()
        {
            using (TestConfig c = new TestConfig())
            {
                c.Osd.ToggleScalarMode();
                WaitFor(() => PowerButtonValues().All(v => v == "0"));
                Assert.Equal("lock", DTuneSrvc.InputLock);

                // SystemEvents never raise SessionEnding under Mono: its handler is called as they would.
                object scalar = typeof(OSDManager).GetField("_scalar", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c.Osd);
                typeof(ScalarController).GetMethod("SystemEvents_SessionEnding", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(scalar, new object[] { null, new SessionEndingEventArgs(SessionEndReasons.Logoff) });
                Assert.Equal(ScalarMode.PC, c.Osd.ScalarMode);
                Assert.Equal(0x0F, c.Monitor.Get(0x60));
                Assert.Equal("unlock", DTuneSrvc.InputLock);
                Assert.True(pdiWin32.Win32.SleepEnabled);
                Assert.True(DTuneSrvc.TouchScreenEnabled);
                Assert.All(PowerButtonValues(), v => Assert.Equal("1", v));
            }
        }

        /// <summary>
        /// The scan codes are 0xE00062, 0xE00063 and 0xE00064. Each row lists the DDC items that
        /// must be reread from the monitor, whether the call is silent or not.
        /// </summary>
        [Theory]
        [InlineData(14680162u, false, "VCP20")]
        [InlineData(14680163u, true, "VCP18")]
        [InlineData(14680164u, false, "VCP220 VCP18 VCP20")]
        [InlineData(14680164u, true, "VCP220 VCP18 VCP20")]
        public void PresetSyncMessage_RereadsItsItems(uint scancode, bool silently, string items)
        {
            using (TestConfig c = new TestConfig())
            {
                // Codes 0x12, 0x14 and 0xDC are 18, 20 and 220, matching items VCP18, VCP20 and
                // VCP220. The values given here let a reread be told apart from an item that was
                // never read.
                c.Monitor.Set(0x12, 77);
                c.Monitor.Set(0x14, 8);
                c.Monitor.Set(0xDC, 3);
                if (silently)
                {
                    c.Osd.ParseScanCodeSilently(scancode, 0);
                }
                else
                {
                    c.Osd.ParseScanCode(scancode, 0);
                }
                foreach (string item in items.Split(' '))
                {
                    // "VCP220" gives 220, the code the monitor value is read from.
                    int code = int.Parse(item.Substring(3));
                    WaitFor(() => (int)c.GetData("ddc", item).Value == c.Monitor.Get(code));
                }
            }
        }

        [Fact]
        public void VespoliAudioPassThrough_SendsE8WithTheFlag()
        {
            using (TestConfig c = new TestConfig())
            {
                c.Osd.VespoliAudioPassThrough(1);
                // Flag 1 arrives as the value 0xE001 written to code 0xE8.
                WaitFor(() => c.Monitor.Writes.Contains(new VcpWrite(0xE8, 0xE001)));
            }
        }

        /// <summary>
        /// In the 0x0210 and 0x0310 rows, the low byte becomes the VCP code, and a high byte of 2
        /// gives Adjust while 3 gives Unknown. 0xFFFF is read as the PC mode item at 0x60, and a
        /// failed read gives Closed.
        /// </summary>
        [Theory]
        [InlineData(0x0210, ScalarGameState.Adjust, ScalarGameMenuItem.Brightness, 0x10)]
        [InlineData(0xFFFF, ScalarGameState.Adjust, ScalarGameMenuItem.PCMode, 0x60)]
        [InlineData(0x0310, ScalarGameState.Unknown, ScalarGameMenuItem.Invalid, 0x10)]
        [InlineData(-1, ScalarGameState.Closed, ScalarGameMenuItem.Invalid, 0)]   // no E0: the read fails
        public void GetGameState_TurnsE0ReplyIntoMenu(int e0, ScalarGameState state, ScalarGameMenuItem menu, int vcp)
        {
            using (TestConfig c = new TestConfig())
            {
                if (e0 >= 0)
                {
                    c.Monitor.Set(0xE0, e0);
                }
                ScalarGameMenu result = new ScalarController(c, c.Gdi.GetControlDisplayInfo()).GetGameState(0);
                Assert.Equal(state, result.State);
                Assert.Equal(menu, result.Menu);
                Assert.Equal(vcp, result.VCP);
            }
        }

        [Fact]
        public void WndProc_HandsScanCodeMessageToOsdManager()
        {
            using (TestConfig c = new TestConfig())
            {
                WndProc wndProc = new WndProc(c, IntPtr.Zero);
                // 0x8000 is not the scan-code message, so Dispatch returns false and nothing is
                // shown.
                Assert.False(wndProc.Dispatch(0x8000, (IntPtr)Play, IntPtr.Zero));
                Assert.True(wndProc.Dispatch(WndProc.WM_DTUNE_SCANCODE, (IntPtr)Play, IntPtr.Zero));
                WaitUI();
                Assert.Equal(OSDPanelType.MEDIA_ROW1, MiniOSDControler.Shown.Single().Panel);
            }
        }

        /// <summary>
        /// The scan codes are 0xE00017 for up and 0xE00012 for down. With Interval 10, 95 steps to
        /// 105 and is clamped to 100, and 5 steps to -5 and is clamped to 0.
        /// </summary>
        [Theory]
        [InlineData(true, 14680087u, 95.0, 100.0)]    // up, clamped at Max
        [InlineData(true, 14680082u, 5.0, 0.0)]       // down, clamped at Min
        [InlineData(false, 14680087u, 50.0, 50.0)]    // not a pdiPercentage: logged, not stepped
        public void BrightnessKeySilently_StepsWrappedPercentage(bool percentage, uint scancode, double start, double expected)
        {
            using (TestConfig c = new TestConfig())
            {
                // The test reads the innermost item, so a step only counts if it passes through
                // both wrappers down to it.
                IDataService value = percentage ? (IDataService)new pdiDoubleBase(start) : new pdiIntBase((int)start);
                Published dmm = new Published();
                dmm.Datas["brightness"] = percentage
                    ? new pdiDataWrapper { DataService = new pdiPercentage { DataService = value, Interval = 10 } }
                    : value;
                c.Register("DisplayModeManager", typeof(IDataCollection), dmm);

                c.Osd.ParseScanCodeSilently(scancode, 0);
                WaitUI();
                Assert.Equal(expected, Convert.ToDouble(value.Value));
            }
        }

        [Fact]
        public void MissingDdcPlugin_NoScalarNoOsdManager()
        {
            using (TestConfig c = new TestConfig(ddc: false))
            {
                Assert.Throws<PluginNotFoundException>(() => new Scalar(c, 1));
                Assert.Null(c.Osd);
                // Without an OSDManager, even the scan-code message is not handled.
                Assert.False(new WndProc(c, IntPtr.Zero).Dispatch(WndProc.WM_DTUNE_SCANCODE, (IntPtr)Play, IntPtr.Zero));
                // Brightness sync stays Off when there is no DDC plug-in to sync with.
                Assert.Equal(PluginStatus.Off, c.GetPlugin("brightnesssync").Status);
            }
        }
    }
}
