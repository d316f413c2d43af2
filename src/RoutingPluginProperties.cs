using System;
using System.ComponentModel.Composition;
using System.Windows.Controls;

namespace WELNEVEL.NAVIS.Plugins.RoutingPlugin
{
    /// <summary>
    /// The plug-in's settings: the layout of the route-detail grid.
    /// </summary>
    [Export]
    public class RoutingPluginProperties
    {
        public void ApplyGridSettings(ref DataGrid grid) { throw new NotImplementedException(); }
        public void SaveGridSettings(DataGrid grid) { throw new NotImplementedException(); }
    }
}
