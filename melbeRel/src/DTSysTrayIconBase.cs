using System;
using System.Drawing;
using System.Windows.Forms;
using DTuneInterface;

namespace melbeRel
{
    /// <summary>
    /// The product's icon in the notification area: the product name as its text, and a double
    /// click opens the main UI.
    /// </summary>
    public class DTSysTrayIconBase
    {
        protected IConfigurationManager m_iConfigMgr;
        protected NotifyIcon m_NotifyIcon;

        public DTSysTrayIconBase(IConfigurationManager iConfigMgr)
        {
            m_iConfigMgr = iConfigMgr;
            m_NotifyIcon = new NotifyIcon();
            m_NotifyIcon.Text = iConfigMgr.GetLocalString("ProductName");
            m_NotifyIcon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            m_NotifyIcon.DoubleClick += OnDoubleClick;
            m_NotifyIcon.Visible = true;
        }

        private void OnDoubleClick(object sender, EventArgs e)
        {
            object param = null;
            m_iConfigMgr.Call(PluginNames.UIManager.ToString(), "ShowMainUI", ref param);
        }

        /// <summary>
        /// True removes the icon from the notification area.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (disposing && m_NotifyIcon != null)
            {
                m_NotifyIcon.Visible = false;
                m_NotifyIcon.Dispose();
                m_NotifyIcon = null;
            }
        }
    }
}
