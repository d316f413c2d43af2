using WELNEVEL.NAVIS.Plugins.RoutingPlugin;
using Xunit;

public class LocalizationTests
{
    [Fact]
    public void RibbonCaptionComesFromTheEmbeddedResources()
    {
        Assert.Equal("Export POI", Localization.Localise("c_export_poi"));
    }
}
