namespace product.scalar
{
    /// <summary>
    /// What the scaler tells of itself, read once: firmware level (C9) and capabilities (E4).
    /// </summary>
    public class ScalarInfo
    {
        private readonly ScalarPlatform _platform;
        private readonly int _firmware;
        private readonly bool _brightness101;

        /// <summary>
        /// Unknown when the firmware level reads 0; Nisene when the scaler lists E4, else Legacy.
        /// </summary>
        public ScalarInfo(Scalar scalar)
        {
            _firmware = scalar.GetFirmwareVersion();
            _brightness101 = scalar.IsCapSupported(ScalarConsts.kVCPxE4_BRIGHTNESS_101STEPS);

            if (_firmware == 0)
            {
                _platform = ScalarPlatform.Unknown;
            }
            else
            {
                _platform = _brightness101 ? ScalarPlatform.Nisene : ScalarPlatform.Legacy;
            }
        }

        public ScalarPlatform Platform
        {
            get { return _platform; }
        }

        public int FirmwareMajor
        {
            get { return _firmware / 100; }
        }

        public int FirmwareMinor
        {
            get { return _firmware % 100; }
        }

        public bool IsBrightness101Steps
        {
            get { return _brightness101; }
        }
    }
}
