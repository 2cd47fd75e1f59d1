namespace product.scalar
{
    /// <summary>
    /// Conversions of scaler codes: input sources, scan codes and E0 states.
    /// </summary>
    public static class ScalarExtension
    {
        /// <summary>
        /// VCP 0x60 value to mode: the HDMI inputs 0x11 and 0x12 are Game, the other inputs
        /// 0x01 to 0x10 are PC, anything else is Unknown.
        /// </summary>
        public static ScalarMode ToScalarMode(this int inputSource)
        {
            if (inputSource == 0x11 || inputSource == 0x12)
            {
                return ScalarMode.Game;
            }

            if (inputSource >= 0x01 && inputSource <= 0x10)
            {
                return ScalarMode.PC;
            }

            return ScalarMode.Unknown;
        }

        /// <summary>
        /// Scan code of a scaler shortcut button to its command; None for any other code.
        /// </summary>
        public static ScalarCommand ToCommand(this uint scancode)
        {
            switch (scancode)
            {
                case 14680184:
                    return ScalarCommand.Minus;
                case 14680185:
                    return ScalarCommand.Plus;
                case 14680187:
                    return ScalarCommand.Exit;
                case 14680191:
                    return ScalarCommand.Input;
            }

            return ScalarCommand.None;
        }

        /// <summary>
        /// E0 high byte to state: 0 closed, 1 menu open, 2 adjusting an item; else Unknown.
        /// </summary>
        public static ScalarGameState ToGameState(this uint state)
        {
            return state <= (uint)ScalarGameState.Adjust ? (ScalarGameState)state : ScalarGameState.Unknown;
        }

        /// <summary>
        /// The scaler's auto switch code: 0xE00018 it went to Game, 0xE00016 it went to PC.
        /// </summary>
        public static ScalarMode FromAutoSwitch(uint scancode)
        {
            switch (scancode)
            {
                case 0xE00018:
                    return ScalarMode.Game;
                case 0xE00016:
                    return ScalarMode.PC;
            }

            return ScalarMode.Unknown;
        }
    }
}
