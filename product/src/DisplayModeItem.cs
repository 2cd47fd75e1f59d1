using System;
using System.Xml.Linq;
using DTuneInterface;

namespace product
{
    /// <summary>
    /// One set of display settings: mode, brightness, contrast, white point and volume. A set is
    /// kept as one XML document per profile in the SDK's storage.
    /// </summary>
    public class DisplayModeItem
    {
        /// <summary>Profile of the values to restore on Reset, captured on the first run.</summary>
        public const string prof_reset = "reset";
        /// <summary>Profile of the values last set.</summary>
        public const string prof_current = "current";

        private const string StorageName = "DisplayModeItem.";

        public DisplayModeItem()
        {
        }

        public DisplayModeItem(DisplayMode mode, double brightness, double contrast, ColorTemp whitepoint)
            : this(mode, brightness, contrast, whitepoint, 0)
        {
        }

        public DisplayModeItem(DisplayMode mode, double brightness, double contrast, ColorTemp whitepoint, double volume)
        {
            Mode = mode;
            Brightness = brightness;
            Contrast = contrast;
            WhitePoint = whitepoint;
            Volume = volume;
        }

        public DisplayMode Mode { get; set; }
        public double Brightness { get; set; }
        public double Contrast { get; set; }
        public ColorTemp WhitePoint { get; set; }
        public double Volume { get; set; }

        /// <summary>
        /// False when nothing was saved under the profile.
        /// </summary>
        public bool LoadSettings(string profile)
        {
            string xml;
            if (!pdiStorageAPI.Load(DataScope.Global, StorageName + profile, out xml))
            {
                return false;
            }

            XElement root = XElement.Parse(xml);
            Mode = (DisplayMode)Enum.Parse(typeof(DisplayMode), (string)root.Attribute("Mode"));
            Brightness = (double)root.Attribute("Brightness");
            Contrast = (double)root.Attribute("Contrast");
            WhitePoint = (ColorTemp)Enum.Parse(typeof(ColorTemp), (string)root.Attribute("WhitePoint"));
            Volume = (double)root.Attribute("Volume");
            return true;
        }

        public bool SaveSettings(string profile)
        {
            XElement root = new XElement("DisplayModeItem",
                                         new XAttribute("Mode", Mode),
                                         new XAttribute("Brightness", Brightness),
                                         new XAttribute("Contrast", Contrast),
                                         new XAttribute("WhitePoint", WhitePoint),
                                         new XAttribute("Volume", Volume));
            return pdiStorageAPI.Save(DataScope.Global, StorageName + profile, root.ToString());
        }
    }
}
