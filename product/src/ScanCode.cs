using MiniOSD;

namespace product
{
    /// <summary>
    /// A key scan code and the OSD panel that it shows.
    /// </summary>
    public class ScanCode
    {
        public ScanCode(uint keyCode, OSDPanelType panel)
        {
            KeyCode = keyCode;
            Panel = panel;
        }

        public uint KeyCode { get; private set; }
        public OSDPanelType Panel { get; private set; }
    }
}
