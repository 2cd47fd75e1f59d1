using System;
using System.Windows.Forms;
using DTuneInterface;

namespace product
{
    /// <summary>
    /// Receives the messages that other processes send to the main window (whose handle is shared
    /// under "PDIDTUNEMAP0002") and hands them to the OSD manager. One message per OSD manager
    /// call; wParam and lParam carry its arguments.
    /// </summary>
    public class WndProc : IDisposable
    {
        private const int WM_APP = 0x8000;
        /// <summary>ParseScanCode(wParam scan code, lParam).</summary>
        public const int WM_DTUNE_SCANCODE = WM_APP + 1;
        /// <summary>ParseScanCodeSilently(wParam scan code, lParam).</summary>
        public const int WM_DTUNE_SCANCODE_SILENT = WM_APP + 2;
        /// <summary>UpdateScalarMode(wParam scan code).</summary>
        public const int WM_DTUNE_UPDATE_SCALAR_MODE = WM_APP + 3;
        /// <summary>ToggleScalarMode().</summary>
        public const int WM_DTUNE_TOGGLE_SCALAR_MODE = WM_APP + 4;
        /// <summary>VespoliAudioPassThrough(wParam flag).</summary>
        public const int WM_DTUNE_AUDIO_PASS_THROUGH = WM_APP + 5;

        private readonly IConfigurationManager _config;
        private MainWindowHook _hook;

        /// <summary>
        /// Hooks the host's main window, whose handle is shared, shown or hidden; with no handle
        /// nothing is hooked.
        /// </summary>
        public WndProc(IConfigurationManager config, IntPtr hwnd)
        {
            _config = config;

            if (hwnd != IntPtr.Zero)
            {
                _hook = new MainWindowHook(this);
                _hook.AssignHandle(hwnd);
            }
        }

        public void Dispose()
        {
            if (_hook != null)
            {
                _hook.ReleaseHandle();
                _hook = null;
            }
        }

        /// <summary>
        /// Hands one message to the OSD manager; false when the message is not one of ours or there
        /// is no OSD manager.
        /// </summary>
        internal bool Dispatch(int msg, IntPtr wParam, IntPtr lParam)
        {
            if (msg < WM_DTUNE_SCANCODE || msg > WM_DTUNE_AUDIO_PASS_THROUGH)
            {
                return false;
            }

            OSDManager osd = _config.GetPlugin(PluginNames.OSD.ToString()) as OSDManager;
            if (osd == null)
            {
                return false;
            }

            uint wparam = unchecked((uint)wParam.ToInt64());
            uint lparam = unchecked((uint)lParam.ToInt64());
            switch (msg)
            {
                case WM_DTUNE_SCANCODE:
                    osd.ParseScanCode(wparam, lparam);
                    break;
                case WM_DTUNE_SCANCODE_SILENT:
                    osd.ParseScanCodeSilently(wparam, lparam);
                    break;
                case WM_DTUNE_UPDATE_SCALAR_MODE:
                    osd.UpdateScalarMode(wparam);
                    break;
                case WM_DTUNE_TOGGLE_SCALAR_MODE:
                    osd.ToggleScalarMode();
                    break;
                case WM_DTUNE_AUDIO_PASS_THROUGH:
                    osd.VespoliAudioPassThrough(unchecked((int)wparam));
                    break;
            }
            return true;
        }

        /// <summary>
        /// Subclasses the main window; an error of the OSD manager is logged, not thrown into the
        /// window's message loop.
        /// </summary>
        private class MainWindowHook : NativeWindow
        {
            private readonly WndProc _owner;

            public MainWindowHook(WndProc owner)
            {
                _owner = owner;
            }

            protected override void WndProc(ref Message m)
            {
                try
                {
                    if (_owner.Dispatch(m.Msg, m.WParam, m.LParam))
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    pdiLog.Add(ex);
                    return;
                }

                base.WndProc(ref m);
            }
        }
    }
}
