using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DTuneInterface;
using DTuneInterface.Displays;
using MiniOSD;
using UIEngine;

namespace product
{
    /// <summary>
    /// The product's UI manager: adds the floating OSD that the brightness and preset keys show.
    /// </summary>
    public class UIManagerRALRALOR : melbeRel.UIManager
    {
        /// <summary>Seconds a floating OSD stays shown.</summary>
        private const int FloatOSDTime = 3;
        /// <summary>Distance in pixels of a floating OSD from the control display's right and bottom edges.</summary>
        private const int FloatOSDMargin = 60;

        private IPdiPresenter m_floatOSD;
        private DispatcherTimer m_floatOSDTimer;

        public UIManagerRALRALOR(IConfigurationManager iConfigMgr)
            : base(iConfigMgr)
        {
        }

        /// <summary>
        /// Shows the page in a borderless topmost window near the bottom right of the control
        /// display, in place of the one shown before; it closes itself after a few seconds. The
        /// window's Tag holds the panel.
        /// </summary>
        public void ShowFloatOSD(string page, OSDPanelType panel)
        {
            try
            {
                CloseFloatOSD(null, EventArgs.Empty);

                INavigation host = CreateHostWindow();
                m_floatOSD = new pdiPresenter(ConfigManager, host);
                Page view = m_floatOSD.Build(page) as Page;
                if (view == null)
                {
                    return;
                }

                host.window.WindowStyle = WindowStyle.None;
                host.window.ResizeMode = ResizeMode.NoResize;
                host.window.Topmost = true;
                host.window.ShowInTaskbar = false;
                host.window.ShowActivated = false;
                host.window.Tag = panel;
                host.CanMoveWindow = false;
                SetWindowSize(host, ref view);
                m_floatOSD.Navigate("", view);

                IDisplayManager displayManager = GetDisplayManager();
                IDisplayInfo display = displayManager == null ? null : displayManager.GetControlDisplayInfo();
                if (display != null)
                {
                    host.window.Left = display.Position.x + display.Resolution.width - host.window.Width - FloatOSDMargin;
                    host.window.Top = display.Position.y + display.Resolution.height - host.window.Height - FloatOSDMargin;
                }
                host.Show();

                m_floatOSDTimer = new DispatcherTimer(TimeSpan.FromSeconds(FloatOSDTime), DispatcherPriority.Normal,
                                                      CloseFloatOSD, Dispatcher.CurrentDispatcher);
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }
        }

        private void CloseFloatOSD(object sender, EventArgs e)
        {
            if (m_floatOSDTimer != null)
            {
                m_floatOSDTimer.Stop();
                m_floatOSDTimer = null;
            }

            if (m_floatOSD != null)
            {
                m_floatOSD.Dispose();
                m_floatOSD = null;
            }
        }
    }
}
