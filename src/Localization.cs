using System.Resources;
using WELNEVEL.SystemEx.Localization;

namespace WELNEVEL.NAVIS.Plugins.RoutingPlugin
{
    /// <summary>
    /// The plug-in's translator: captions and tooltips come from Resources.resx.
    /// </summary>
    public class Localization : ATranslator<Localization>
    {
        protected override ResourceManager ResourceManager
        {
            get { return Resources.ResourceManager; }
        }
    }
}
