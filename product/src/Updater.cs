using System;
using System.Diagnostics;
using DTuneInterface;
using melbeRel;

namespace product
{
    /// <summary>
    /// The update check: the command "CheckForUpdate" opens the update-check page for this version
    /// in the browser. Nothing is checked at start.
    /// </summary>
    public class Updater : PlugInBase
    {
        public Updater(IConfigurationManager iConfigMgr)
            : base(PluginNames.Updater, iConfigMgr)
        {
            m_Commands.Add("CheckForUpdate", new pdiCommand(CheckForUpdateProc));
            RegisterCommand(this);
            Status = PluginStatus.On;
        }

        /// <summary>
        /// Returns the page's URL, or null when there is none or it could not be opened.
        /// </summary>
        private object CheckForUpdateProc(object param)
        {
            try
            {
                melbeRel.VersionInfo info = ((ConfigurationManagerBase)ConfigManager).VersionInfo as melbeRel.VersionInfo;
                if (info != null)
                {
                    string url = info.ToUpdateUrl();
                    Process.Start(url);
                    return url;
                }
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }

            return null;
        }
    }
}
