/*
 * Checks that Localization.Localise resolves keys from the plug-in's embedded string resources,
 * and that each file-dialog filter lists its patterns in the order the windows expect.
 */
using System.Linq;
using System.Reflection;
using WELNEVEL.NAVIS.Plugins.RoutingPlugin;
using Xunit;

public class LocalizationTests
{
    [Fact]
    public void RibbonCaptionComesFromTheEmbeddedResources()
    {
        Assert.Equal("Export POI", Localization.Localise("c_export_poi"));
    }

    [Fact]
    public void EveryKeyOfTheResourcesHasAText()
    {
        // The resources class is found by reflection, and each of its non-public static string
        // properties names one key.
        var keys = typeof(Localization).Assembly.GetType("WELNEVEL.NAVIS.Plugins.RoutingPlugin.Resources")
            .GetProperties(BindingFlags.Static | BindingFlags.NonPublic).Where(p => p.PropertyType == typeof(string));
        Assert.All(keys, key => Assert.False(string.IsNullOrEmpty(Localization.Localise(key.Name)), key.Name));
    }

    /// <summary>The windows pick the exporter and importer by FilterIndex: 1 GPX, 2 text.</summary>
    [Theory]
    [InlineData("c_wpt_export_filtere")]
    [InlineData("c_wpt_import_filtere")]
    [InlineData("c_route_export_filtere")]
    [InlineData("c_route_import_filtere")]
    public void FileDialogFiltersListGpxFirstAndTextSecond(string key)
    {
        // Splitting on '|' alternates description and pattern, so odd indices are the patterns:
        // "GPX|*.gpx|Text|*.txt" yields *.gpx, *.txt.
        var patterns = Localization.Localise(key).Split('|').Where((part, i) => i % 2 == 1);
        Assert.Equal(new[] { "*.gpx", "*.txt" }, patterns);
    }
}
