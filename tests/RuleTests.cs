using DTuneInterface;
using GdiPlugin;
using melbeRel;
using product;
using product.scalar;
using Xunit;

namespace tests
{
    /// <summary>
    /// The mappings, tables and rules that the jobs rest on, and the configuration manager's own.
    /// </summary>
    public class RuleTests : TestBase
    {
        [Fact]
        public void ToUpdateUrl_ListedKeysInOrder_Encoded_EmptyLeftOut()
        {
            VersionInfo info = new VersionInfo("http://updates.example/check.php? ");
            info.IncludeParam("COUNT", "2");
            info.IncludeParam("APPNAME", "not listed");
            info.IncludeParam("MFGID", "");
            info.IncludeParam("BUILD", "1 b");
            info.IncludeParam("VER", "3.1.20");
            Assert.Equal("http://updates.example/check.php?BUILD=1%20b&VER=3.1.20&COUNT=2", info.ToUpdateUrl());
        }

        [Fact]
        public void ProductSetting_DisplayModeKept_UnknownNameNot()
        {
            Assert.True(pdiProduct.SetProductSetting("DisplayMode", DisplayMode.Gaming));
            Assert.Equal(DisplayMode.Gaming, pdiProduct.GetProductSetting("DisplayMode"));
            Assert.True(pdiProduct.SetProductSetting("DisplayMode", DisplayMode.Undefined));
            Assert.Equal(DisplayMode.Undefined, pdiProduct.GetProductSetting("DisplayMode"));

            Assert.False(pdiProduct.SetProductSetting("NoSuchSetting", 1));
            Assert.Null(pdiProduct.GetProductSetting("NoSuchSetting"));
        }

        [Theory]
        [InlineData(0, DisplayMode.Undefined)]
        [InlineData(3, DisplayMode.Cinema)]
        [InlineData(5, DisplayMode.Gaming)]
        [InlineData(6, DisplayMode.eSport)]
        [InlineData(4, DisplayMode.Undefined)]      // no such mode
        [InlineData(0xFF, DisplayMode.Undefined)]   // None is no VESA code
        public void FromVesaCode(int code, DisplayMode mode)
        {
            Assert.Equal(mode, code.FromVesaCode());
            Assert.Equal(mode, mode.ToVesaCode().FromVesaCode());
        }

        [Fact]
        public void ScalarExtension_Mappings()
        {
            Assert.Equal(ScalarMode.Unknown, 0x00.ToScalarMode());
            Assert.Equal(ScalarMode.PC, 0x01.ToScalarMode());
            Assert.Equal(ScalarMode.PC, 0x10.ToScalarMode());
            Assert.Equal(ScalarMode.Game, 0x11.ToScalarMode());
            Assert.Equal(ScalarMode.Game, 0x12.ToScalarMode());
            Assert.Equal(ScalarMode.Unknown, 0x13.ToScalarMode());

            Assert.Equal(new[] { ScalarCommand.Minus, ScalarCommand.Plus, ScalarCommand.Exit, ScalarCommand.Input, ScalarCommand.None },
                         new[] { 14680184u.ToCommand(), 14680185u.ToCommand(), 14680187u.ToCommand(), 14680191u.ToCommand(), 14680186u.ToCommand() });
            Assert.Equal(new[] { ScalarGameState.Closed, ScalarGameState.Menu, ScalarGameState.Adjust, ScalarGameState.Unknown },
                         new[] { 0u.ToGameState(), 1u.ToGameState(), 2u.ToGameState(), 3u.ToGameState() });
            Assert.Equal(new[] { ScalarMode.Game, ScalarMode.PC, ScalarMode.Unknown },
                         new[] { ScalarExtension.FromAutoSwitch(0xE00018), ScalarExtension.FromAutoSwitch(0xE00016), ScalarExtension.FromAutoSwitch(0xE0006E) });
        }

        [Theory]
        [InlineData(ScalarGameState.Adjust, 0x60, ScalarGameMenuItem.PCMode)]
        [InlineData(ScalarGameState.Adjust, 0x10, ScalarGameMenuItem.Brightness)]
        [InlineData(ScalarGameState.Adjust, 0x62, ScalarGameMenuItem.Volume)]
        [InlineData(ScalarGameState.Adjust, 0x12, ScalarGameMenuItem.Contrast)]
        [InlineData(ScalarGameState.Adjust, 0x14, ScalarGameMenuItem.WhitePoint)]
        [InlineData(ScalarGameState.Adjust, 0x04, ScalarGameMenuItem.RestoreDefault)]
        [InlineData(ScalarGameState.Adjust, 0x99, ScalarGameMenuItem.Invalid)]
        [InlineData(ScalarGameState.Menu, 0x10, ScalarGameMenuItem.Invalid)]     // an item only while adjusting
        public void ScalarGameMenu_ItemFromVcp(ScalarGameState state, int vcp, ScalarGameMenuItem item)
        {
            ScalarGameMenu menu = new ScalarGameMenu(state, vcp);
            Assert.Equal(item, menu.Menu);
            Assert.Equal(vcp, menu.VCP);
        }

        [Fact]
        public void DisplayModeItem_ProfilesRoundTrip()
        {
            Assert.False(new DisplayModeItem().LoadSettings(DisplayModeItem.prof_current));
            Assert.True(new DisplayModeItem(DisplayMode.Cinema, 62.5, 40, ColorTemp._7500K, 33).SaveSettings(DisplayModeItem.prof_current));
            Assert.True(new DisplayModeItem(DisplayMode.Gaming, 90, 50, ColorTemp._5000K).SaveSettings(DisplayModeItem.prof_reset));

            DisplayModeItem item = new DisplayModeItem();
            Assert.True(item.LoadSettings(DisplayModeItem.prof_current));
            Assert.Equal(new object[] { DisplayMode.Cinema, 62.5, 40.0, ColorTemp._7500K, 33.0 },
                         new object[] { item.Mode, item.Brightness, item.Contrast, item.WhitePoint, item.Volume });
            Assert.True(item.LoadSettings(DisplayModeItem.prof_reset));
            Assert.Equal(DisplayMode.Gaming, item.Mode);
        }

        [Theory]
        [InlineData("zephir", DisplayMode.Cinema, 65, 45, ColorTemp._5000K)]
        [InlineData("superion", DisplayMode.eSport, 100, 70, ColorTemp._9300K)]
        [InlineData("", DisplayMode.Gaming, 100, 60, ColorTemp._6500K)]
        [InlineData("other", DisplayMode.None, 90, 50, ColorTemp.Undefined)]   // not in the table: standard
        public void PredefinedModes_PerSystem(string system, DisplayMode mode, double brightness, double contrast, ColorTemp whitepoint)
        {
            DisplayModeItem item = new PredefinedDisplayModesCollection(system).GetPredefinedParameters(mode);
            Assert.Equal(new object[] { brightness, contrast, whitepoint },
                         new object[] { item.Brightness, item.Contrast, item.WhitePoint });
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, false)]
        [InlineData(false, true)]
        [InlineData(true, true)]
        public void SysInfo_KindFromE2AndE3(bool e2, bool e3)
        {
            using (TestConfig c = new TestConfig())
            {
                if (e2)
                {
                    c.Monitor.Set(0xE2, 1);
                }
                if (e3)
                {
                    c.Monitor.Set(0xE3, 1);
                }
                var info = c.Gdi.GetControlDisplayInfo();
                Assert.Equal(e2, RALRALOR_SYSINFO.IsVespoliSystem(info, c));
                Assert.Equal(e3, RALRALOR_SYSINFO.IsBlasterSystem(info, c));
                Assert.Equal(e2 && e3, RALRALOR_SYSINFO.IsSuperionSystem(info, c));
                Assert.Equal(e2 && e3, RALRALOR_SYSINFO.IsSuperionSystem(c));
                Assert.False(RALRALOR_SYSINFO.IsBlasterSystem(null, c));
            }
        }

        [Fact]
        public void SysInfo_NoDdcNoKind_ZephyrByName()
        {
            using (TestConfig c = new TestConfig(ddc: false))
            {
                Assert.False(RALRALOR_SYSINFO.IsBlasterSystem(c.Gdi.GetControlDisplayInfo(), c));
            }
            Assert.True(RALRALOR_SYSINFO.IsZephyrSystem(new DisplayInfo { Description = "ACME ZEPHYR 27" }));
            Assert.False(RALRALOR_SYSINFO.IsZephyrSystem(new DisplayInfo { Description = "Generic Monitor" }));
            Assert.False(RALRALOR_SYSINFO.IsZephyrSystem(null));
        }

        [Fact]
        public void ConfigManager_LookupsDefaultsCallAndSettings()
        {
            using (TestConfig c = new TestConfig())
            {
                Assert.Same(c.GetData("ddc", "VCP16"), c.GetData("DDC", "VCP16"));
                Assert.Same(c.GetData(PluginNames.Volume.ToString(), "Mute"), c.GetData(PluginNames.Mute.ToString(), "Mute"));
                Assert.Equal(-1, c.GetDataValue("ddc", "VCP999", -1));
                Assert.Equal(-1, c.GetDataValue("nosuchplugin", "VCP16", -1));

                Published mine = new Published();
                mine.Commands["Twice"] = new pdiCommand(p => (int)p * 2);
                c.Register("Mine", typeof(ICmdCollection), mine);
                object param = 21;
                Assert.True(c.Call("mine", "Twice", ref param));
                Assert.Equal(42, param);
                Assert.False(c.Call("mine", "NoSuchCommand", ref param));
                Assert.Equal(42, param);

                c.SetAppSettings("Count", 3);
                c.SetAppSettings("Ratio", 0.5);
                c.SetAppSettings("Mode", DisplayMode.Cinema);
                c.SetAppSettings("Gone", "x");
                c.SetAppSettings("Gone", null);
                c.GetData("pdiapp", "AlwaysOnTop").Value = true;
            }

            using (TestConfig c = new TestConfig())
            {
                Assert.Equal(3, c.GetAppSettings("Count", null));
                Assert.Equal(0.5, c.GetAppSettings("Ratio", null));
                Assert.Equal(DisplayMode.Cinema, c.GetAppSettings("Mode", null));
                Assert.Equal("dft", c.GetAppSettings("Gone", "dft"));
                Assert.Equal(true, c.GetDataValue("pdiapp", "AlwaysOnTop", null));
                Assert.False(string.IsNullOrEmpty(c.GetLocalString("ProductName")));
            }
        }
    }
}
