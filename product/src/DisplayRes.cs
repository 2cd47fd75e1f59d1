using DTuneInterface.Displays;

namespace product
{
    /// <summary>
    /// A display resolution in pixels; the default one is empty and not valid.
    /// </summary>
    public class DisplayRes
    {
        private readonly int _width;
        private readonly int _height;

        public DisplayRes()
        {
        }

        public DisplayRes(DisplayResolution resolution)
        {
            _width = resolution.width;
            _height = resolution.height;
        }

        public bool IsValid
        {
            get { return _width > 0 && _height > 0; }
        }

        public System.Windows.Size ToSize()
        {
            return new System.Windows.Size(_width, _height);
        }
    }
}
