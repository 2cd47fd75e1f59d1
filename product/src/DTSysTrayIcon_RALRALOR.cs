using DTuneInterface;

namespace product
{
    /// <summary>
    /// The product's tray icon.
    /// </summary>
    public class DTSysTrayIcon_RALRALOR : melbeRel.DTSysTrayIconBase
    {
        public DTSysTrayIcon_RALRALOR(IConfigurationManager iConfigMgr)
            : base(iConfigMgr)
        {
        }
    }
}
