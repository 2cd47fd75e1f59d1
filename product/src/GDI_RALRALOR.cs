using DTuneInterface;

namespace product
{
    /// <summary>
    /// The product's display library plug-in.
    /// </summary>
    public class GDI_RALRALOR : GdiPlugin.GDI
    {
        public GDI_RALRALOR(IConfigurationManager iConfigMgr)
            : base(iConfigMgr)
        {
        }
    }
}
