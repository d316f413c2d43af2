using System;
using System.Collections.Generic;
using System.Windows;
using WELNEVEL.NAVIS.NavisDb;

namespace WELNEVEL.NAVIS.Plugins.RoutingPlugin
{
    /// <summary>
    /// Sends POIs or routes to a GPS receiver.
    /// </summary>
    public partial class ExportToGPSWindow : Window
    {
        public ExportToGPSWindow(IEnumerable<Waypoint> waypoints)
        {
            throw new NotImplementedException();
        }

        public ExportToGPSWindow(IEnumerable<Route> routes)
        {
            throw new NotImplementedException();
        }
    }
}
