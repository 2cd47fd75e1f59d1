// Stand-in for the maker's system audio plug-in (mmdevice): the master volume, mute and whether
// unmuting is allowed are in-memory data items, read and set through GetData.
using DTuneInterface;

namespace mmdevice
{
    /// <summary>
    /// The system audio: data "MasterVolume" (also "volume", the same item), "Mute", "AllowUnMute".
    /// </summary>
    public class mmdplugin : PlugInBase
    {
        public mmdplugin(IConfigurationManager cfg)
            : base(PluginNames.Volume, cfg)
        {
            pdiIntBase volume = new SystemVolume(50);
            m_Datas.Add("MasterVolume", volume);
            m_Datas.Add("volume", volume);
            m_Datas.Add("Mute", new pdiBoolBase(false));
            m_Datas.Add("AllowUnMute", new pdiBoolBase(true));
            ConfigManager.Register(PluginName, typeof(IDataCollection), this);
            Status = PluginStatus.On;
        }

        /// <summary>
        /// The item is the system's master volume itself, so a re-read always has it.
        /// </summary>
        private class SystemVolume : pdiIntBase
        {
            public SystemVolume(int value)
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
