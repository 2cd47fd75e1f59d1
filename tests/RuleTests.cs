/*
 * Tests that VersionInfo builds its update URL, that product settings keep known names only, that
 * a scalar game menu maps a VCP code to an item, and that the configuration manager looks up data,
 * calls published commands and keeps app settings. The settings test builds two TestConfig
 * instances in turn within one test; both use the same storage folder that TestBase set for that
 * test, so the second reads what the first wrote.
 */
using DTuneInterface;
using GdiPlugin;
using melbeRel;
using product;
using product.scalar;
using Xunit;

namespace tests
{
    /// <summary>
    /// The mappings, tables and rules that the product's features rest on, and the configuration manager's own.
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
            info.IncludeParam("NDevDesc", "A&B=C #1");
            // The expected URL puts BUILD, NDevDesc, VER and COUNT in that order, not the order
            // they were added, and drops both APPNAME and MFGID, which is empty. The trailing "? "
            // of the base becomes a bare "?", and space, &, = and # become %20, %26, %3D and %23.
            Assert.Equal("http://updates.example/check.php?BUILD=1%20b&NDevDesc=A%26B%3DC%20%231&VER=3.1.20&COUNT=2", info.ToUpdateUrl());
        }

        [Fact]
        public void ProductSetting_DisplayModeKept_UnknownNameNot()
        {
            Assert.True(pdiProduct.SetProductSetting("DisplayMode", DisplayMode.Gaming));
            Assert.Equal(DisplayMode.Gaming, pdiProduct.GetProductSetting("DisplayMode"));
            Assert.True(pdiProduct.SetProductSetting("DisplayMode", DisplayMode.Undefined));
            Assert.Equal(DisplayMode.Undefined, pdiProduct.GetProductSetting("DisplayMode"));

            // An unknown name is refused, and reading it back gives null.
            Assert.False(pdiProduct.SetProductSetting("NoSuchSetting", 1));
            Assert.Null(pdiProduct.GetProductSetting("NoSuchSetting"));
        }

        [Theory]
        [InlineData(ScalarGameState.Adjust, 0x62, ScalarGameMenuItem.Volume)]
        [InlineData(ScalarGameState.Adjust, 0x99, ScalarGameMenuItem.Invalid)]
        [InlineData(ScalarGameState.Menu, 0x10, ScalarGameMenuItem.Invalid)]     // an item only while adjusting
        public void ScalarGameMenu_ItemFromVcp(ScalarGameState state, int vcp, ScalarGameMenuItem item)
        {
            ScalarGameMenu menu = new ScalarGameMenu(state, vcp);
            // The same code 0x10 gives Invalid in the Menu state, so the state decides the item as
            // well as the code.
            Assert.Equal(item, menu.Menu);
            Assert.Equal(vcp, menu.VCP);
        }

        [Fact]
        public void ConfigManager_LookupsDefaultsCallAndSettings()
        {
            using (TestConfig c = new TestConfig())
            {
                // The plug-in name matches in any case and returns the same data object.
                Assert.Same(c.GetData("ddc", "VCP16"), c.GetData("DDC", "VCP16"));
                Assert.Equal(-1, c.GetDataValue("ddc", "VCP999", -1));
                Assert.Equal(-1, c.GetDataValue("nosuchplugin", "VCP16", -1));

                Published mine = new Published();
                mine.Commands["Twice"] = new pdiCommand(p => (int)p * 2);
                c.Register("Mine", typeof(ICmdCollection), mine);
                object param = 21;
                // "mine" finds the plug-in registered as "Mine", and the command doubles 21
                // through the ref parameter to give 42.
                Assert.True(c.Call("mine", "Twice", ref param));
                Assert.Equal(42, param);
                // An unknown command returns false and leaves the parameter at 42.
                Assert.False(c.Call("mine", "NoSuchCommand", ref param));
                Assert.Equal(42, param);

                c.SetAppSettings("Count", 3);
                c.SetAppSettings("Ratio", 0.5);
                c.SetAppSettings("Mode", DisplayMode.Cinema);
                c.SetAppSettings("Gone", "x");
                // Setting null removes the value, so the second instance gets the default "dft".
                c.SetAppSettings("Gone", null);
                c.GetData("pdiapp", "AlwaysOnTop").Value = true;
                c.GetData("pdiapp", "Transparency").Value = 0.25;
            }

            using (TestConfig c = new TestConfig())
            {
                Assert.Equal(3, c.GetAppSettings("Count", null));
                Assert.Equal(0.5, c.GetAppSettings("Ratio", null));
                Assert.Equal(DisplayMode.Cinema, c.GetAppSettings("Mode", null));
                Assert.Equal("dft", c.GetAppSettings("Gone", "dft"));
                Assert.Equal(true, c.GetDataValue("pdiapp", "AlwaysOnTop", null));
                Assert.Equal(0.25, c.GetDataValue("pdiapp", "Transparency", null));
                Assert.False(string.IsNullOrEmpty(c.GetLocalString("ProductName")));
            }
        }
    }
}
