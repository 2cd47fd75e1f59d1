using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Win32;
using DTuneInterface;
using DTuneInterface.DataService;
using pdiWin32;

namespace melbeRel
{
    /// <summary>
    /// Base of the product's configuration manager: the registry of the commands and data that
    /// plug-ins publish, the app settings, the product's strings and the registry helpers.
    /// </summary>
    public class ConfigurationManagerBase : IConfigurationManager
    {
        private const string AppSettingsName = "AppSettings";
        private const string LanguageSetting = "Language";
        private const string StringsResource = "melbeRel.Strings.xml";

        protected IPdiApp m_iApp;
        protected bool m_bInitialized;
        /// <summary>
        /// Set by the product's manager. The base reaches the UI only through its registered
        /// commands, so it also runs where UIManager cannot load.
        /// </summary>
        protected UIManager m_UIManager;

        private readonly object m_lock = new object();
        private readonly Dictionary<string, ICmdCollection> m_CmdCollections = new Dictionary<string, ICmdCollection>();
        private readonly Dictionary<string, IDataCollection> m_DataCollections = new Dictionary<string, IDataCollection>();
        private readonly Dictionary<string, object> m_AppSettings = new Dictionary<string, object>();
        private Dictionary<string, string> m_Strings;
        private pdiBoolBase m_AlwaysOnTop;
        private pdiDoubleBase m_Transparency;

        public ConfigurationManagerBase(IPdiApp iApp)
        {
            m_iApp = iApp;
            LoadAppSettings();
        }

        /// <summary>
        /// Publishes the app-level data under PluginNames.pdiApp.
        /// </summary>
        public void Initialize()
        {
            m_AlwaysOnTop = new pdiBoolBase(Convert.ToBoolean(GetAppSettings("AlwaysOnTop", false)));
            m_AlwaysOnTop.PropertyChanged += AppDataChanged;
            m_Transparency = new pdiDoubleBase(Convert.ToDouble(GetAppSettings("Transparency", 0.0)));
            m_Transparency.PropertyChanged += AppDataChanged;

            AppData appData = new AppData();
            appData.Items.Add("AlwaysOnTop", m_AlwaysOnTop);
            appData.Items.Add("Transparency", m_Transparency);
            Register(PluginNames.pdiApp.ToString(), typeof(IDataCollection), appData);
        }

        public Products Product
        {
            get { return Products.RALRALOR; }
        }

        /// <summary>
        /// Version parameters of the update check; the base has none.
        /// </summary>
        public virtual object VersionInfo
        {
            get { return null; }
        }

        #region Plug-ins, commands and data

        /// <summary>
        /// The base owns no plug-ins.
        /// </summary>
        public virtual IPlugin GetPlugin(string name)
        {
            return null;
        }

        /// <summary>
        /// The plug-in, with the handler told of its status changes; null when there is none.
        /// </summary>
        public IPlugin RequestPluginService(PluginNames name, PluginChanged handler)
        {
            IPlugin plugin = GetPlugin(name.ToString());
            if (plugin != null && handler != null)
            {
                plugin.m_PluginChanged += handler;
            }
            return plugin;
        }

        /// <summary>
        /// Publishes obj's commands (typeof(ICmdCollection)) or data (typeof(IDataCollection))
        /// under the lowercase name.
        /// </summary>
        public void Register(string name, Type type, object obj)
        {
            string key = name.ToLowerInvariant();
            lock (m_lock)
            {
                if (type == typeof(ICmdCollection))
                {
                    m_CmdCollections[key] = (ICmdCollection)obj;
                }
                else if (type == typeof(IDataCollection))
                {
                    m_DataCollections[key] = (IDataCollection)obj;
                }
            }
        }

        public IDataService GetData(string plugin, string name)
        {
            IDataCollection datas;
            lock (m_lock)
            {
                m_DataCollections.TryGetValue(plugin.ToLowerInvariant(), out datas);
            }
            return datas == null ? null : datas.GetData(name);
        }

        /// <summary>
        /// The item's value, or dftValue when there is no such item.
        /// </summary>
        public object GetDataValue(string plugin, string name, object dftValue)
        {
            IDataService data = GetData(plugin, name);
            return data == null ? dftValue : data.Value;
        }

        public IPdiCommand GetCommand(string plugin, string name)
        {
            ICmdCollection commands;
            lock (m_lock)
            {
                m_CmdCollections.TryGetValue(plugin.ToLowerInvariant(), out commands);
            }
            return commands == null ? null : commands.GetCommand(name);
        }

        /// <summary>
        /// Runs the command with param and puts its result into param; false when there is no
        /// such command.
        /// </summary>
        public bool Call(string plugin, string name, ref object param)
        {
            IPdiCommand command = GetCommand(plugin, name);
            if (command == null)
            {
                return false;
            }
            param = command.Execute(param);
            return true;
        }

        #endregion

        #region App settings and strings

        /// <summary>
        /// The stored value, or dftValue when there is none.
        /// </summary>
        public virtual object GetAppSettings(string name, object dftValue)
        {
            lock (m_AppSettings)
            {
                object value;
                return m_AppSettings.TryGetValue(name, out value) ? value : dftValue;
            }
        }

        /// <summary>
        /// Stores the value (null removes it) and saves every setting, each with its type.
        /// </summary>
        public virtual bool SetAppSettings(string name, object value)
        {
            lock (m_AppSettings)
            {
                if (value == null)
                {
                    m_AppSettings.Remove(name);
                }
                else
                {
                    m_AppSettings[name] = value;
                }

                XElement root = new XElement(AppSettingsName,
                    m_AppSettings.Select(pair => new XElement("Setting",
                        new XAttribute("name", pair.Key),
                        new XAttribute(xName.type, pair.Value.GetType().FullName + ", " + pair.Value.GetType().Assembly.GetName().Name),
                        new XAttribute("value", TypeDescriptor.GetConverter(pair.Value).ConvertToInvariantString(pair.Value)))));
                return pdiStorageAPI.Save(DataScope.Global, AppSettingsName, root.ToString());
            }
        }

        private void LoadAppSettings()
        {
            string xml;
            if (!pdiStorageAPI.Load(DataScope.Global, AppSettingsName, out xml))
            {
                return;
            }
            try
            {
                foreach (XElement setting in XElement.Parse(xml).Elements("Setting"))
                {
                    string text = (string)setting.Attribute("value");
                    Type type = Type.GetType((string)setting.Attribute(xName.type));
                    m_AppSettings[(string)setting.Attribute("name")] =
                        type == null ? text : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
                }
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }
        }

        /// <summary>
        /// Keeps the language in the app settings and switches the strings to it.
        /// </summary>
        public void SetAppLanguage(string language)
        {
            SetAppSettings(LanguageSetting, language);
            LoadStrings(language);
        }

        /// <summary>
        /// The product's string in the current language, else the default one; null when there is
        /// none.
        /// </summary>
        public string GetLocalString(string name)
        {
            if (m_Strings == null)
            {
                LoadStrings(GetAppSettings(LanguageSetting, null) as string);
            }
            string value;
            return m_Strings.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// Reads the default strings of the embedded Strings.xml, then the language's over them.
        /// </summary>
        private void LoadStrings(string language)
        {
            XElement root;
            using (System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(StringsResource))
            {
                root = XElement.Load(stream);
            }

            Dictionary<string, string> strings = new Dictionary<string, string>();
            foreach (string name in new string[] { "", language })
            {
                XElement lang = root.Elements("Language").FirstOrDefault(l => (string)l.Attribute("name") == name);
                if (lang != null)
                {
                    foreach (XElement str in lang.Elements("String"))
                    {
                        strings[(string)str.Attribute("name")] = str.Value;
                    }
                }
            }
            m_Strings = strings;
        }

        #endregion

        #region App-level data

        /// <summary>
        /// The data published under PluginNames.pdiApp.
        /// </summary>
        private class AppData : IDataCollection
        {
            public readonly Dictionary<string, IDataService> Items = new Dictionary<string, IDataService>();

            public IDataService GetData(string name)
            {
                IDataService data;
                return Items.TryGetValue(name, out data) ? data : null;
            }
        }

        /// <summary>
        /// Saves the changed pdiApp setting and hands it to UIManager's command.
        /// </summary>
        private void AppDataChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
            {
                bool onTop = sender == m_AlwaysOnTop;
                object param = onTop ? (object)m_AlwaysOnTop.Value : m_Transparency.Value;
                SetAppSettings(onTop ? "AlwaysOnTop" : "Transparency", param);
                Call(PluginNames.UIManager.ToString(), onTop ? "AlwaysOnTop" : "SetTransparency", ref param);
            }
        }

        #endregion

        #region Registry

        private string KeyName(DataScope scope)
        {
            Reg.REG_KEY key = Reg.REG_KEY.CURRENT;
            if (scope == DataScope.Machine)
            {
                key = Reg.REG_KEY.MACHINE;
            }
            else if (scope == DataScope.MachineGlobal)
            {
                key = Reg.REG_KEY.GLOBAL;
            }
            return Reg.GetDTuneKeyName(key, Product.ToString());
        }

        /// <summary>
        /// The value under the scope's product key as a string; null when it is missing.
        /// </summary>
        public string GetRegString(DataScope scope, string name)
        {
            object value = Reg.GetValue(KeyName(scope), name, null);
            return value == null ? null : value.ToString();
        }

        /// <summary>
        /// The value of a key under the machine's hive; null when it is missing.
        /// </summary>
        public string GetRegStringFromKey(DataScope scope, string key, string name)
        {
            object value = Reg.GetValue(Registry.LocalMachine.Name + @"\" + key, name, null);
            return value == null ? null : value.ToString();
        }

        public void SetRegUInt32(DataScope scope, string name, uint value)
        {
            Reg.SetUInt32Value(KeyName(scope), name, value);
        }

        /// <summary>
        /// The value under the scope's product key; dftValue when it is missing or not a number.
        /// </summary>
        public int GetRegInt(DataScope scope, string name, int dftValue)
        {
            object value = Reg.GetValue(KeyName(scope), name, dftValue);
            int result;
            return int.TryParse(value.ToString(), out result) ? result : dftValue;
        }

        #endregion

        #region Application

        /// <summary>
        /// The base has no tray icon.
        /// </summary>
        public virtual void ActivateSysTrayIcon()
        {
        }

        /// <summary>
        /// The base has no about box.
        /// </summary>
        public virtual void ShowAboutBox()
        {
        }

        /// <summary>
        /// The base has no user guide.
        /// </summary>
        public virtual void ShowUserGuide(object arg)
        {
        }

        /// <summary>
        /// Withdraws the app-level data and every published command and data.
        /// </summary>
        public virtual void Cleanup()
        {
            if (m_AlwaysOnTop != null)
            {
                m_AlwaysOnTop.PropertyChanged -= AppDataChanged;
                m_Transparency.PropertyChanged -= AppDataChanged;
            }
            lock (m_lock)
            {
                m_CmdCollections.Clear();
                m_DataCollections.Clear();
            }
            m_bInitialized = false;
        }

        /// <summary>
        /// Cleans up; true when done.
        /// </summary>
        public virtual bool App_Exit()
        {
            Cleanup();
            return true;
        }

        #endregion
    }
}
