/*
 * Holds one decoded OSD status reading from ScalarController.GetGameState: the game state, the raw
 * VCP and, for the Adjust state only, the menu item that VCP names.
 */
namespace product.scalar
{
    public class ScalarGameMenu
    {
        private readonly ScalarGameState _state;
        private readonly ScalarGameMenuItem _menuitem;
        private readonly int _vcp;

        public ScalarGameMenu(ScalarGameState state, int vcp)
        {
            _state = state;
            // Any other state gets Invalid, whatever the VCP.
            if (state == ScalarGameState.Adjust)
            {
                _menuitem = VcpToMenu(vcp);
            }
            else
            {
                _menuitem = ScalarGameMenuItem.Invalid;
            }
            
            _vcp = vcp;
        }

        public ScalarGameState State          
        {
            get { return _state; }          
        }

        public ScalarGameMenuItem Menu
        {
            get { return _menuitem; }
        }

        public int VCP
        {
            get { return _vcp; }
        }

        /// <summary>
        /// Maps six VCP codes from ScalarConsts to menu items; any other code, such as 0xE4, gives
        /// Invalid.
        /// </summary>
        private ScalarGameMenuItem VcpToMenu(int vcp)
        {
            switch (vcp)
            {
                case ScalarConsts.kVCPx60_InputSource:
                    return ScalarGameMenuItem.PCMode;
                case ScalarConsts.kVCPx10_Brightness:
                    return ScalarGameMenuItem.Brightness;
                case ScalarConsts.kVCPx62_SpeakerVolume:
                    return ScalarGameMenuItem.Volume;
                case ScalarConsts.kVCPx12_Contrast:
                    return ScalarGameMenuItem.Contrast;
                case ScalarConsts.kVCPx14_ColorTemp:
                    return ScalarGameMenuItem.WhitePoint;
                case ScalarConsts.kVCPx04_FactoryDefaults:
                    return ScalarGameMenuItem.RestoreDefault;
            }

            return ScalarGameMenuItem.Invalid;
        }
    }
}
