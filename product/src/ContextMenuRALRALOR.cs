using System;
using System.Windows.Forms;
using DTuneInterface;

namespace product
{
    /// <summary>
    /// The main window's context menu: check items that mirror the preference bool items and
    /// toggle them. It shows on the window's WM_CONTEXTMENU once attached to the preferences.
    /// </summary>
    public class ContextMenuRALRALOR : NativeWindow
    {
        private const int WM_CONTEXTMENU = 0x007B;

        private readonly ContextMenuStrip _menu = new ContextMenuStrip();

        public ContextMenuRALRALOR(IntPtr mainWindow, IConfigurationManager iConfigMgr)
        {
            if (mainWindow != IntPtr.Zero)
            {
                AssignHandle(mainWindow);
            }
        }

        /// <summary>
        /// Builds the items from the preferences' data; false when prefs is null or has none of
        /// the items.
        /// </summary>
        public bool AttachToPreferenceData(PlugInBase prefs)
        {
            if (prefs == null)
            {
                return false;
            }

            _menu.Items.Clear();
            AddItem(prefs.GetData("EnableDesktopShortcut"), "Desktop shortcut");
            AddItem(prefs.GetData("EnableSystemStartup"), "Start with Windows");
            return _menu.Items.Count > 0;
        }

        public void Dispose()
        {
            ReleaseHandle();
            _menu.Dispose();
        }

        private void AddItem(IDataService data, string text)
        {
            if (data != null)
            {
                ToolStripMenuItem item = new ToolStripMenuItem(text);
                item.Tag = data;
                item.Click += (sender, e) => data.Value = !Convert.ToBoolean(data.Value);
                _menu.Items.Add(item);
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_CONTEXTMENU && _menu.Items.Count > 0)
            {
                foreach (ToolStripMenuItem item in _menu.Items)
                {
                    item.Checked = Convert.ToBoolean(((IDataService)item.Tag).Value);
                }
                _menu.Show(Control.MousePosition);
                return;
            }

            base.WndProc(ref m);
        }
    }
}
