using System.Collections.Generic;

namespace product
{
    /// <summary>
    /// Brightness, contrast and white point of each display mode, for monitors that cannot switch
    /// modes themselves through VCP 220. One table per system: "zephir", "superion", or the default
    /// one for any other name. A white point of Undefined keeps the original white point.
    /// </summary>
    public class PredefinedDisplayModesCollection
    {
        private readonly Dictionary<DisplayMode, DisplayModeItem> _modes = new Dictionary<DisplayMode, DisplayModeItem>();

        public PredefinedDisplayModesCollection(string system)
        {
            if (system == "zephir")
            {
                Add(DisplayMode.Undefined, 90, 50, ColorTemp.Undefined);
                Add(DisplayMode.Gaming, 100, 55, ColorTemp._6500K);
                Add(DisplayMode.eSport, 100, 70, ColorTemp._7500K);
                Add(DisplayMode.Cinema, 65, 45, ColorTemp._5000K);
            }
            else if (system == "superion")
            {
                Add(DisplayMode.Undefined, 80, 50, ColorTemp.Undefined);
                Add(DisplayMode.Gaming, 100, 60, ColorTemp._6500K);
                Add(DisplayMode.eSport, 100, 70, ColorTemp._9300K);
                Add(DisplayMode.Cinema, 60, 50, ColorTemp._6500K);
            }
            else
            {
                Add(DisplayMode.Undefined, 90, 50, ColorTemp.Undefined);
                Add(DisplayMode.Gaming, 100, 60, ColorTemp._6500K);
                Add(DisplayMode.eSport, 100, 75, ColorTemp._9300K);
                Add(DisplayMode.Cinema, 70, 50, ColorTemp._5000K);
            }
        }

        /// <summary>
        /// A mode missing from the table gets the Undefined (standard) parameters.
        /// </summary>
        public DisplayModeItem GetPredefinedParameters(DisplayMode mode)
        {
            DisplayModeItem item;
            if (!_modes.TryGetValue(mode, out item))
            {
                item = _modes[DisplayMode.Undefined];
            }

            return item;
        }

        private void Add(DisplayMode mode, double brightness, double contrast, ColorTemp whitepoint)
        {
            _modes.Add(mode, new DisplayModeItem(mode, brightness, contrast, whitepoint));
        }
    }
}
