namespace product.scalar
{
    /// <summary>
    /// The scaler's mode: PC is the computer's own input, Game the HDMI input.
    /// </summary>
    public enum ScalarMode
    {
        PC,
        Game,
        Unknown
    }

    /// <summary>
    /// The scaler's on-screen menu state, the high byte of the E0 reply.
    /// </summary>
    public enum ScalarGameState
    {
        Closed = 0,
        Menu = 1,
        Adjust = 2,
        Unknown
    }

    /// <summary>
    /// The menu item being adjusted, from the low byte of the E0 reply.
    /// </summary>
    public enum ScalarGameMenuItem
    {
        Invalid,
        PCMode,
        Brightness,
        Volume,
        Contrast,
        WhitePoint,
        RestoreDefault
    }

    /// <summary>
    /// The scaler's platform, as ScalarInfo tells it.
    /// </summary>
    public enum ScalarPlatform
    {
        Nisene,
        Legacy,
        Unknown
    }

    /// <summary>
    /// The scaler's shortcut buttons, as navigation commands.
    /// </summary>
    public enum ScalarCommand
    {
        None,
        Minus,
        Plus,
        Exit,
        Input
    }
}
