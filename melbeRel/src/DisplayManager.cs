using System;
using System.Collections.Generic;
using DTuneInterface;
using DTuneInterface.Displays;

namespace melbeRel
{
    /// <summary>
    /// The desktop's displays, as the GDI plug-in reports them. GDI is created after this plug-in,
    /// so it is looked up on each call; without it there are no displays.
    /// </summary>
    public class DisplayManager : PlugInBase, IDisplayManager
    {
        public DisplayManager(IConfigurationManager iConfigMgr)
            : base(PluginNames.DisplayMgr, iConfigMgr)
        {
            // param: the id of the display to make primary.
            m_Commands.Add("SetPrimary", new pdiCommand(param =>
            {
                IPdiCommand cmd = ConfigManager.GetCommand(PluginNames.GDI.ToString(), "SetPrimary");
                return cmd == null ? null : cmd.Execute(param);
            }));
            RegisterCommand(this);
            Status = PluginStatus.On;
        }

        private IDisplayManager Gdi
        {
            get { return ConfigManager.GetPlugin(PluginNames.GDI.ToString()) as IDisplayManager; }
        }

        public List<IDisplayInfo> GetDisplaysInfo()
        {
            IDisplayManager gdi = Gdi;
            return gdi == null ? new List<IDisplayInfo>() : gdi.GetDisplaysInfo();
        }

        public IDisplayInfo GetControlDisplayInfo()
        {
            IDisplayManager gdi = Gdi;
            return gdi == null ? null : gdi.GetControlDisplayInfo();
        }

        public IDisplayInfo GetDisplayInfoByPos(System.Windows.Point pt)
        {
            IDisplayManager gdi = Gdi;
            return gdi == null ? null : gdi.GetDisplayInfoByPos(pt);
        }

        public void SetControlDisplay(uint dispId)
        {
            IDisplayManager gdi = Gdi;
            if (gdi != null)
            {
                gdi.SetControlDisplay(dispId);
            }
        }

        /// <summary>
        /// Subscribes to the GDI plug-in's event; nothing happens while there is no GDI plug-in.
        /// </summary>
        public event EventHandler<DisplayChangedArgs> DisplayChanged
        {
            add
            {
                IDisplayManager gdi = Gdi;
                if (gdi != null)
                {
                    gdi.DisplayChanged += value;
                }
            }
            remove
            {
                IDisplayManager gdi = Gdi;
                if (gdi != null)
                {
                    gdi.DisplayChanged -= value;
                }
            }
        }
    }
}
