using System;
using DTuneInterface;
using DTuneInterface.Displays;
using DTuneInterface.Plugin;
using product.scalar;

namespace product
{
    /// <summary>
    /// Tells the kind of monitor from the VCP codes it answers: a Vespoli answers 0xE2, a Blaster
    /// 0xE3, a Superion both. A null display or no DDC plug-in gives false.
    /// </summary>
    public static class RALRALOR_SYSINFO
    {
        public static bool IsBlasterSystem(IDisplayInfo info, IConfigurationManager config)
        {
            return IsCapSupported(info, config, ScalarConsts.kVCPxE3_BLASTER);
        }

        public static bool IsVespoliSystem(IDisplayInfo info, IConfigurationManager config)
        {
            return IsCapSupported(info, config, ScalarConsts.kVCPxE2_VESPOLI);
        }

        public static bool IsSuperionSystem(IDisplayInfo info, IConfigurationManager config)
        {
            return IsVespoliSystem(info, config) && IsBlasterSystem(info, config);
        }

        /// <summary>
        /// The same test on the control display of the display manager.
        /// </summary>
        public static bool IsSuperionSystem(IConfigurationManager config)
        {
            IDisplayManager displayManager = config.GetPlugin(PluginNames.DisplayMgr.ToString()) as IDisplayManager;
            if (displayManager == null)
            {
                return false;
            }

            return IsSuperionSystem(displayManager.GetControlDisplayInfo(), config);
        }

        /// <summary>
        /// A Zephyr is told by its name.
        /// </summary>
        public static bool IsZephyrSystem(IDisplayInfo info)
        {
            return info != null && info.Description != null
                && info.Description.IndexOf("Zephyr", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsCapSupported(IDisplayInfo info, IConfigurationManager config, int vcp)
        {
            if (info == null)
            {
                return false;
            }

            IDdc ddc = config.GetPlugin(PluginNames.DDC.ToString()) as IDdc;
            return ddc != null && ddc.IsCapSupported(info.DispID, vcp);
        }
    }
}
