using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Windows.Threading;
using DDCPlugIn;
using DTuneInterface;
using DTunePlugins;
using GdiPlugin;
using melbeRel;
using MiniOSD;
using product;
using Xunit;

// The stand-ins keep static state (shown panels, service, power plans, sleep, power button values).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    /// <summary>
    /// The plug-ins joined as ConfigManager_RALRALOR joins them (it cannot load under Mono: it holds
    /// a WPF Window), in its order, without UIManager, DisplayModeManager and PreferencesRALRALOR.
    /// setUp runs once the monitor and the desktop exist, before OSDManager is made. A plug-in that
    /// fails to be made is logged and left out, as there.
    /// </summary>
    internal sealed class TestConfig : ConfigurationManagerBase, IDisposable
    {
        private readonly Dictionary<string, PlugInBase> m_plugins = new Dictionary<string, PlugInBase>();

        public TestConfig(Action<TestConfig> setUp = null, bool ddc = true)
            : base(new App())
        {
            Initialize();
            Add(() => new DisplayManager(this));
            Add(() => new Hudson(this));
            if (ddc)
            {
                Add(() => PluginLoader.Load(this));
            }
            Add(() => new mmdevice.mmdplugin(this));
            Add(() => new Pivot.PivotPlugin(this));
            Add(() => new wmiMonitor.WmiMonitorPlugin(this));
            Add(() => new GDI_RALRALOR(this));
            if (setUp != null)
            {
                setUp(this);
            }
            Add(() => new OSDManager(this));
            Add(() => new WshPlugin.WshPlugin(this));
            Add(() => new BrightnessSync(this));
            Add(() => new Updater(this));
        }

        public VcpMonitor Monitor => ((DdcPlugin)GetPlugin("ddc")).Monitor;
        public GDI Gdi => (GDI)GetPlugin("gdi");
        public OSDManager Osd => (OSDManager)GetPlugin("osd");

        /// <summary>Makes the monitor answer 0xE3: a Blaster.</summary>
        public static void Blaster(TestConfig c)
        {
            c.Monitor.Set(0xE3, 1);
        }

        public override IPlugin GetPlugin(string name)
        {
            PlugInBase plugin;
            return m_plugins.TryGetValue(name.ToLower(), out plugin) ? plugin : null;
        }

        public void Dispose()
        {
            foreach (PlugInBase plugin in m_plugins.Values)
            {
                plugin.Dispose();
            }
            Cleanup();
        }

        private void Add(Func<PlugInBase> create)
        {
            try
            {
                PlugInBase plugin = create();
                m_plugins.Add(plugin.PluginName, plugin);
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }
        }

        private class App : IPdiApp
        {
            public object QueryAppInfo(AppInfo info)
            {
                return info == AppInfo.MainWindowHandle ? (object)IntPtr.Zero : "0";
            }

            public bool ShowSysTray => false;
            public bool SilentStart => true;
        }
    }

    /// <summary>
    /// Commands and data that a test publishes itself.
    /// </summary>
    internal sealed class Published : ICmdCollection, IDataCollection
    {
        public readonly Dictionary<string, IPdiCommand> Commands = new Dictionary<string, IPdiCommand>();
        public readonly Dictionary<string, IDataService> Datas = new Dictionary<string, IDataService>();

        public IPdiCommand GetCommand(string name)
        {
            IPdiCommand cmd;
            return Commands.TryGetValue(name, out cmd) ? cmd : null;
        }

        public IDataService GetData(string name)
        {
            IDataService data;
            return Datas.TryGetValue(name, out data) ? data : null;
        }
    }

    /// <summary>
    /// Puts the stand-ins' static state back and gives each test its own storage folder.
    /// </summary>
    public abstract class TestBase
    {
        private static readonly string s_root = Path.Combine(Path.GetTempPath(), "product-tests");
        private static int s_count;

        static TestBase()
        {
            if (Directory.Exists(s_root))
            {
                Directory.Delete(s_root, true);
            }
        }

        protected TestBase()
        {
            pdiStorageAPI.RootFolder = Path.Combine(s_root, (++s_count).ToString());
            MiniOSDControler.ClearShown();
            PowerButton.restore();
            ManagementStore.Reset();
            pdiWin32.Win32.EnableSleep(true);
            new DTSrvcController().LockInput(false);
            DTuneService.enableTouchScreen(true);
        }

        /// <summary>Waits until the UI thread has run what was queued on it.</summary>
        protected static void WaitUI()
        {
            ManualResetEvent done = new ManualResetEvent(false);
            Execute.UIThread.BeginInvoke(DispatcherPriority.Background, new Action(() => done.Set()));
            Assert.True(done.WaitOne(5000), "UI thread did not answer");
        }

        /// <summary>Polls until the condition holds; fails after 5 s.</summary>
        protected static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 5000, "timed out");
                Thread.Sleep(20);
            }
        }

        protected static DisplayInfo Display(uint id, string name, int width, int height, bool primary = false)
        {
            return new DisplayInfo
            {
                DispID = id,
                DeviceName = name,
                IsPrimary = primary,
                IsAttachedToDektop = true,
                Resolution = new DTuneInterface.Displays.DisplayResolution { width = width, height = height },
            };
        }

        /// <summary>The power button values of every plan, AC and DC (setting 7648efa3).</summary>
        protected static List<string> PowerButtonValues(string setting = "7648efa3")
        {
            return new ManagementObjectSearcher("root\\CIMV2\\power", "SELECT * FROM Win32_PowerSettingDataIndex").Get()
                .Where(o => ((string)o["InstanceID"]).Contains(setting))
                .Select(o => Convert.ToString(o["SettingIndexValue"])).ToList();
        }
    }
}
