// Stand-in for the maker's display-rotation plug-in (Pivot): its command "DisplayChanged" is
// accepted and does nothing, as there is no display to rotate.
using DTuneInterface;

namespace Pivot
{
    public class PivotPlugin : PlugInBase
    {
        public PivotPlugin(IConfigurationManager cfg)
            : base(PluginNames.Pivot, cfg)
        {
            m_Commands.Add("DisplayChanged", new pdiCommand(param => null));
            RegisterCommand(this);
            Status = PluginStatus.On;
        }
    }
}
