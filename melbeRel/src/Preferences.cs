using System;
using DTuneInterface;

namespace melbeRel
{
    /// <summary>
    /// Plug-in that publishes the user's preferences as its data; the product adds its items to
    /// m_Datas after this constructor.
    /// </summary>
    public class Preferences : PlugInBase
    {
        public Preferences(IConfigurationManager iConfigMgr)
            : base(PluginNames.Preferences, iConfigMgr)
        {
            ConfigManager.Register(PluginName, typeof(IDataCollection), this);
            Status = PluginStatus.On;
        }
    }
}
