// Stand-in for the maker's WMI brightness plug-in (wmiMonitor): the laptop panel's brightness is
// an in-memory data item with the panel's brightness levels, read and set through GetData.
using DTuneInterface;
using DTuneInterface.DataService;

namespace wmiMonitor
{
    /// <summary>
    /// Data "VCP16" (the brightness; Values are the levels) and "IsWmiBrightnessSupported".
    /// </summary>
    public class WmiMonitorPlugin : PlugInBase
    {
        public WmiMonitorPlugin(IConfigurationManager cfg)
            : base(PluginNames.WMI, cfg)
        {
            pdiDoubleBase brightness = new PanelBrightness(80);
            brightness.Values = new double[] { 0, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 };
            m_Datas.Add("VCP16", brightness);
            m_Datas.Add("IsWmiBrightnessSupported", new pdiBoolBase(true));
            ConfigManager.Register(PluginName, typeof(IDataCollection), this);
            Status = PluginStatus.On;
        }

        /// <summary>
        /// The item is the panel's brightness itself, so a re-read always has it.
        /// </summary>
        private class PanelBrightness : pdiDoubleBase
        {
            public PanelBrightness(double value)
                : base(value)
            {
            }

            public override bool Update()
            {
                return IsValid;
            }
        }
    }
}
