/*
 * Extends Preferences with two boolean data items in m_Datas. Each is seeded from the current
 * system state: whether a valid desktop shortcut exists, and the registry "startup" value.
 * Changing either item's Value runs a handler that applies the change. The shortcut handler asks
 * the Win32System plugin to create or remove the shortcut, and the startup handler writes the bool
 * back to the same registry key.
 */
using System;
using System.ComponentModel;
using DTuneInterface;
using melbeRel;
using WshPlugin;

namespace product
{
    public class PreferencesRALRALOR : Preferences
    {
        public PreferencesRALRALOR(IConfigurationManager iConfigMgr)
            : base(iConfigMgr)
        {
            // Runs after the base constructor, so m_Datas already exists when the two items are
            // added.
            InitDataEx();
        }


        void InitDataEx()
        {
            // The value is read before the handler is attached, so seeding does not call back into
            // the shortcut code.
            IDataService dataCreateShortcut = new pdiBoolBase(SyncEnableShortcutValue());
            dataCreateShortcut.PropertyChanged += new PropertyChangedEventHandler(EnableShortcutHandler);
            m_Datas.Add("EnableDesktopShortcut", dataCreateShortcut);

            IDataService dataEnableStartup = new pdiBoolBase(SyncEnableSystemStartupValue());
            dataEnableStartup.PropertyChanged += new PropertyChangedEventHandler(EnableSystemStartupHandler);
            m_Datas.Add("EnableSystemStartup", dataEnableStartup);
        }


        /// <summary>
        /// Only changes to Value act. The product title is passed by ref as an object to
        /// CreateShortcut or RemoveShortcut.
        /// </summary>
        void EnableShortcutHandler(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Value"))
            {
                pdiBoolBase data = sender as pdiBoolBase;
                if (data != null)
                {
                    object titleLong = GetProductTitle();

                    if (data.Value)
                    {
                        ConfigManager.Call(PluginNames.Win32System.ToString(), "CreateShortcut", ref titleLong);
                    }
                    else
                    {
                        ConfigManager.Call(PluginNames.Win32System.ToString(), "RemoveShortcut", ref titleLong);
                    }
                }
            }
        }

        String GetProductTitle()
        {
            // Fallback title, used only when the manager is not ConfigManager_RALRALOR.
            String productTitle = "Northwind Screen Center";
            ConfigManager_RALRALOR cfgManager_RALRALOR = ConfigManager as ConfigManager_RALRALOR;
            if (cfgManager_RALRALOR != null)
            {
                productTitle = cfgManager_RALRALOR.ProductTitleLong;
            }
            return productTitle;
        }

        void EnableSystemStartupHandler(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Value"))
            {
                pdiBoolBase data = sender as pdiBoolBase;
                if (data != null)
                {
                    // Same key path as SyncEnableSystemStartupValue, so a written value is read
                    // back on the next start.
                    string regPath = pdiWin32.Reg.GetDTuneKeyName(pdiWin32.Reg.REG_KEY.CURRENT, ConfigManager.Product.ToString());
                    pdiWin32.Reg.SetBoolValue(regPath, "startup", data.Value);
                }
            }            
        }


        /// <summary>
        /// True only when the shortcut for the product title exists and points to the expected
        /// executable path.
        /// </summary>
        bool SyncEnableShortcutValue()
        {
            ShortcutInfo info = ShortcutInfo.CreateShortcutInfo(GetProductTitle());

            pdiWinShell.WshAdaptor WshAdaptor = new pdiWinShell.WshAdaptor();
            return WshAdaptor.IsShortcutValid(info.PathLink, info.ExePath);
        }


        /// <summary>
        /// Reads "startup" with 0 as the default and returns true only for a value that parses as
        /// 1; for example "1" gives true, while "0" or non-numeric text gives false.
        /// </summary>
        bool SyncEnableSystemStartupValue()
        {            
            string regPath = pdiWin32.Reg.GetDTuneKeyName(pdiWin32.Reg.REG_KEY.CURRENT, ConfigManager.Product.ToString());
            object enableStartup = pdiWin32.Reg.GetValue(regPath, "startup", 0);
            int data = 0;
            if (int.TryParse(enableStartup.ToString(), out data))
            {
                if (data != 1)
                {
                    return false;
                }

                return true;
            }

            return false;
        }
    }
}
