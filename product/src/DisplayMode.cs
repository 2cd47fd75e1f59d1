namespace product
{
    /// <summary>
    /// Display modes. Each value is the mode's VESA code of VCP 0xDC (220), so a raw VCP 220 value
    /// casts straight to its mode.
    /// </summary>
    public enum DisplayMode
    {
        /// <summary>Standard (VESA 0).</summary>
        Undefined = 0,
        /// <summary>Movie (VESA 3).</summary>
        Cinema = 3,
        /// <summary>Games (VESA 5).</summary>
        Gaming = 5,
        /// <summary>Sports (VESA 6).</summary>
        eSport = 6,
        /// <summary>Leaves the monitor as it is; no VESA code has this value.</summary>
        None = 0xFF,
    }

    /// <summary>
    /// White point presets. Each value is the preset's VESA code of VCP 0x14 (20).
    /// </summary>
    public enum ColorTemp
    {
        Undefined = 0,
        _5000K = 4,
        _6500K = 5,
        _7500K = 6,
        _9300K = 8,
    }

    /// <summary>
    /// Conversions between display modes and VCP 220 codes.
    /// </summary>
    public static class DisplayModeExtension
    {
        public static int ToVesaCode(this DisplayMode mode)
        {
            return (int)mode;
        }

        /// <summary>
        /// A code that no mode has gives Undefined (standard).
        /// </summary>
        public static DisplayMode FromVesaCode(this int code)
        {
            DisplayMode mode = (DisplayMode)code;
            if (mode == DisplayMode.None || !System.Enum.IsDefined(typeof(DisplayMode), mode))
            {
                return DisplayMode.Undefined;
            }

            return mode;
        }
    }
}
