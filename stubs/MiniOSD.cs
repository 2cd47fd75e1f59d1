// Stand-in for the maker's native mini OSD (MiniOSD): nothing is drawn; each panel it would show is
// recorded in MiniOSDControler.Shown, which a test reads and clears.
using System.Collections.Generic;

namespace MiniOSD
{
    public enum OSDPanelType
    {
        LOCK_KEYS,
        MEDIA_ROW1,
        BRIGHTNESS_MINUS_PLUS,
        PRESET_BUTTON,
        MINUS,
        PLUS,
        EXIT,
        INPUT,
        COLOR_PRESET_SYNC_MSG,
        CONTRAST_PRESET_SYNC_MSG,
        BRIGHTNESS_PRESET_SYNC_MSG,
    }

    /// <summary>
    /// The lights of a panel: 1 lit, 0 not.
    /// </summary>
    public class OSDIndicators
    {
        public int NumLock;
        public int ScrollLock;
        public int CapsLock;
        public int Eject;
        public int Rewind;
        public int Forward;
        public int FastRewind;
        public int Stop;
        public int Play;
        public int FastForward;
        public int NotifyMinus;
        public int NotifyPlus;
        public int NotifyExit;
        public int NotifyInput;
    }

    /// <summary>
    /// A panel that the OSD would have drawn.
    /// </summary>
    public class ShownPanel
    {
        public ShownPanel(OSDPanelType panel, int fadeSeconds, double x, double y, OSDIndicators indicators)
        {
            Panel = panel;
            FadeSeconds = fadeSeconds;
            X = x;
            Y = y;
            Indicators = indicators;
        }

        public OSDPanelType Panel { get; private set; }
        public int FadeSeconds { get; private set; }
        public double X { get; private set; }
        public double Y { get; private set; }
        public OSDIndicators Indicators { get; private set; }
    }

    public class MiniOSDControler
    {
        private static readonly List<ShownPanel> s_shown = new List<ShownPanel>();

        /// <summary>
        /// Every panel shown by any controller, in order.
        /// </summary>
        public static List<ShownPanel> Shown
        {
            get
            {
                lock (s_shown)
                {
                    return new List<ShownPanel>(s_shown);
                }
            }
        }

        public static void ClearShown()
        {
            lock (s_shown)
            {
                s_shown.Clear();
            }
        }

        /// <summary>
        /// Shows the panel at (x, y) for fadeSeconds with its indicators.
        /// </summary>
        public void ActivatePanel(OSDPanelType panel, int fadeSeconds, double x, double y, OSDIndicators indicators)
        {
            lock (s_shown)
            {
                s_shown.Add(new ShownPanel(panel, fadeSeconds, x, y, indicators));
            }
        }

        /// <summary>
        /// Nothing is drawn, so nothing is released.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
