// Stand-in for the maker's display-rotation plug-in (Pivot): it only keeps the display size it was
// last told of through its command "DisplayChanged".
using DTuneInterface;
using DTuneInterface.HIL;

namespace Pivot
{
    public class PivotPlugin : PlugInBase
    {
        public PivotPlugin(IConfigurationManager cfg)
            : base(PluginNames.Pivot, cfg)
        {
            m_Commands.Add("DisplayChanged", new pdiCommand(param =>
            {
                DisplaySize = param as Size;
                return null;
            }));
            RegisterCommand(this);
            Status = PluginStatus.On;
        }

        /// <summary>The size that "DisplayChanged" last gave, or null.</summary>
        public Size DisplaySize { get; private set; }
    }
}
