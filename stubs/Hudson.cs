// Stand-in for the maker's USB device plug-in (Hudson, in the SDK's namespace): no device is
// present, so it stays Off and publishes nothing.
namespace DTuneInterface
{
    public class Hudson : PlugInBase
    {
        public Hudson(IConfigurationManager cfg)
            : base(PluginNames.HudsonUSB, cfg)
        {
        }
    }
}
