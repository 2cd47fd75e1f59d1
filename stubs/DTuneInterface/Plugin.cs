// Stand-in for the host application's SDK (DTuneInterface): the plug-in model that the host hands
// to the product. Written from the product's calls; the host itself is not part of this project.
using System;
using System.Collections.Generic;

namespace DTuneInterface
{
    /// <summary>
    /// What the host answers through IPdiApp.QueryAppInfo.
    /// </summary>
    public enum AppInfo
    {
        MainWindowHandle,
        ManufacturerId,
    }

    /// <summary>
    /// The host application, as the product sees it.
    /// </summary>
    public interface IPdiApp
    {
        object QueryAppInfo(AppInfo info);
        bool ShowSysTray { get; }
        bool SilentStart { get; }
    }

    public enum Products
    {
        RALRALOR,
    }

    /// <summary>
    /// Where settings and stored data live: the machine's part of this product, the machine's part
    /// shared by every product, and the user's part.
    /// </summary>
    public enum DataScope
    {
        Machine,
        MachineGlobal,
        Global,
    }

    /// <summary>
    /// Plug-in status. Ready, Initialized and Active are other names of On.
    /// </summary>
    public enum PluginStatus
    {
        Off = 0,
        On = 1,
        Ready = On,
        Initialized = On,
        Active = On,
    }

    /// <summary>
    /// Plug-in names. Each name is one instance whose ToString() is its lowercase name; aliases are
    /// the same instance, so == compares names.
    /// </summary>
    public sealed class PluginNames
    {
        private readonly string m_name;

        private PluginNames(string name)
        {
            m_name = name;
        }

        public override string ToString()
        {
            return m_name;
        }

        public static readonly PluginNames UIManager = new PluginNames("uimanager");
        public static readonly PluginNames UIEngine = UIManager;
        public static readonly PluginNames UserInterface = UIManager;

        public static readonly PluginNames DisplayMgr = new PluginNames("displaymgr");
        public static readonly PluginNames DisplayManager = DisplayMgr;
        public static readonly PluginNames MonitorControls = DisplayMgr;
        public static readonly PluginNames Display = DisplayMgr;

        public static readonly PluginNames MiniOSD = new PluginNames("osd");
        public static readonly PluginNames OSD = MiniOSD;

        public static readonly PluginNames WMI = new PluginNames("wmi");
        public static readonly PluginNames DTune_WMI_Brightness = WMI;

        public static readonly PluginNames Volume = new PluginNames("volume");
        public static readonly PluginNames Mute = Volume;

        public static readonly PluginNames WSH = new PluginNames("wsh");
        public static readonly PluginNames Win32System = WSH;

        public static readonly PluginNames DMM = new PluginNames("displaymodemanager");

        public static readonly PluginNames DDC = new PluginNames("ddc");
        public static readonly PluginNames GDI = new PluginNames("gdi");
        public static readonly PluginNames Pivot = new PluginNames("pivot");
        public static readonly PluginNames VPM = new PluginNames("vpm");
        public static readonly PluginNames Preferences = new PluginNames("preferences");
        public static readonly PluginNames BrightnessSync = new PluginNames("brightnesssync");
        public static readonly PluginNames HudsonUSB = new PluginNames("hudsonusb");
        public static readonly PluginNames pdiApp = new PluginNames("pdiapp");
        public static readonly PluginNames Updater = new PluginNames("updater");
    }

    public class PluginChangedArgs : EventArgs
    {
        public PluginChangedArgs(PluginNames name, PluginStatus status)
        {
            Name = name;
            Status = status;
        }

        public PluginNames Name { get; private set; }
        public PluginStatus Status { get; private set; }
    }

    public delegate void PluginChanged(object sender, PluginChangedArgs args);

    public interface IPlugin
    {
        PluginStatus Status { get; }
        event PluginChanged m_PluginChanged;
    }

    /// <summary>
    /// A command that a plug-in publishes by name.
    /// </summary>
    public interface IPdiCommand
    {
        object Execute(object param);
        void ExecuteAsync(object param);
    }

    public class pdiCommand : IPdiCommand
    {
        private readonly Func<object, object> m_proc;

        public pdiCommand(Func<object, object> proc)
        {
            m_proc = proc;
        }

        public object Execute(object param)
        {
            return m_proc(param);
        }

        /// <summary>
        /// Runs the command off the caller's thread; its result is dropped.
        /// </summary>
        public void ExecuteAsync(object param)
        {
            DTuneInterface.Execute.OnBackground(() => m_proc(param));
        }
    }

    /// <summary>
    /// Published commands, registered with IConfigurationManager.Register as typeof(ICmdCollection).
    /// </summary>
    public interface ICmdCollection
    {
        IPdiCommand GetCommand(string name);
    }

    /// <summary>
    /// Published data items, registered with IConfigurationManager.Register as typeof(IDataCollection).
    /// </summary>
    public interface IDataCollection
    {
        IDataService GetData(string name);
    }

    /// <summary>
    /// The product's configuration manager: plug-ins, their published commands and data, settings
    /// and strings.
    /// </summary>
    public interface IConfigurationManager
    {
        Products Product { get; }
        IPlugin GetPlugin(string name);
        IPlugin RequestPluginService(PluginNames name, PluginChanged handler);
        void Register(string name, Type type, object obj);
        IDataService GetData(string plugin, string name);
        object GetDataValue(string plugin, string name, object dftValue);
        IPdiCommand GetCommand(string plugin, string name);
        bool Call(string plugin, string name, ref object param);
        object GetAppSettings(string name, object dftValue);
        bool SetAppSettings(string name, object value);
        void SetAppLanguage(string language);
        string GetLocalString(string name);
        void Cleanup();
    }

    /// <summary>
    /// Base of every plug-in: name, status, and the commands and data it publishes.
    /// </summary>
    public abstract class PlugInBase : IPlugin, ICmdCollection, IDataCollection
    {
        private readonly PluginNames m_Name;
        protected IConfigurationManager m_iConfigMgr;
        protected PluginStatus m_Status = PluginStatus.Off;
        protected Dictionary<string, IPdiCommand> m_Commands = new Dictionary<string, IPdiCommand>();
        protected Dictionary<string, IDataService> m_Datas = new Dictionary<string, IDataService>();
        protected int m_disposed;

        public event PluginChanged m_PluginChanged;

        protected PlugInBase(PluginNames name, IConfigurationManager iConfigMgr)
        {
            m_Name = name;
            m_iConfigMgr = iConfigMgr;
        }

        public string PluginName
        {
            get { return m_Name.ToString(); }
        }

        public IConfigurationManager ConfigManager
        {
            get { return m_iConfigMgr; }
        }

        /// <summary>
        /// Setting a new status tells every subscriber of m_PluginChanged.
        /// </summary>
        public PluginStatus Status
        {
            get { return m_Status; }
            protected set
            {
                if (m_Status != value)
                {
                    m_Status = value;
                    PluginChanged handler = m_PluginChanged;
                    if (handler != null)
                    {
                        handler(this, new PluginChangedArgs(m_Name, value));
                    }
                }
            }
        }

        /// <summary>
        /// Publishes the plug-in's commands under its name.
        /// </summary>
        protected void RegisterCommand(PlugInBase plugin)
        {
            m_iConfigMgr.Register(plugin.PluginName, typeof(ICmdCollection), plugin);
        }

        public IPdiCommand GetCommand(string name)
        {
            IPdiCommand cmd;
            return m_Commands.TryGetValue(name, out cmd) ? cmd : null;
        }

        public IDataService GetData(string name)
        {
            IDataService data;
            return m_Datas.TryGetValue(name, out data) ? data : null;
        }

        /// <summary>
        /// Turns the plug-in Off; dependents hear of it through m_PluginChanged.
        /// </summary>
        public virtual void Dispose()
        {
            m_disposed = 1;
            Status = PluginStatus.Off;
        }
    }

    public class DTException : Exception
    {
        public DTException(string message, Exception inner, bool isCritical = false)
            : base(message, inner)
        {
            IsCritical = isCritical;
        }

        public bool IsCritical { get; private set; }
    }

    /// <summary>
    /// Notifications that the product's Windows service reports.
    /// </summary>
    public enum DTuneNotification
    {
        None = 0,
        UACSecureThreatStatus,
    }

    public class DTuneNotificationArgs : EventArgs
    {
        public DTuneNotificationArgs(DTuneNotification msg)
        {
            Msg = msg;
        }

        public DTuneNotification Msg { get; private set; }
    }

    public delegate void DTuneNotified(object sender, DTuneNotificationArgs args);

    /// <summary>
    /// Implemented by a host application that times its start-up.
    /// </summary>
    public interface IPdiAppPerfMeter
    {
        void StopAndReport(string what, string who);
    }
}
