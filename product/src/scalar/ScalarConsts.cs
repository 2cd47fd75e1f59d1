/*
 * VCP command codes that Scalar, ScalarController and ScalarGameMenu pass to the DDC plugin or
 * match against reported status bytes.
 */
namespace product.scalar
{
    public class ScalarConsts
    {
        public const int kVCPx60_InputSource = 0x60;
        public const int kVCPx10_Brightness = 0x10;
        public const int kVCPx62_SpeakerVolume = 0x62;
        public const int kVCPx12_Contrast = 0x12;
        public const int kVCPx14_ColorTemp = 0x14;
        public const int kVCPx04_FactoryDefaults = 0x04;
        /// <summary>
        /// GetFirmwareVersion packs its high and low bytes as major*100+minor.
        /// </summary>
        public const int kVCPxC9_DispFirmwareLvl = 0xC9;
        public const int kVCPxE0_RALRALOR_OSD_STATUS = 0xE0;
        public const int kVCPxE1_RALRALOR_OSD_SCAN_CODE = 0xE1;
        public const int kVCPxE2_VESPOLI = 0xE2;
        public const int kVCPxE3_BLASTER = 0xE3;
        public const int kVCPxE4_BRIGHTNESS_101STEPS = 0xE4;
        public const int kVCPxE8_VESPOLI_AUDIO_PASS_THROUGH = 0xE8;
    }
}
