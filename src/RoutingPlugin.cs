using System;
using WELNEVEL.NAVIS.NavisDb;

namespace WELNEVEL.NAVIS.Plugins.RoutingPlugin
{
    /// <summary>
    /// The plug-in's start class, which the host calls; it also sends the plug-in's events to
    /// other plug-ins.
    /// </summary>
    public class RoutingPlugin
    {
        public void SendRenameRouteEvent(Route route) { throw new NotImplementedException(); }
        public void SendChangeRouteEvent(Route route) { throw new NotImplementedException(); }
        public void SentActivateRouteEvent(Route route, Waypoint waypoint) { throw new NotImplementedException(); }
        public void SentActivatePoiEvent(Waypoint waypoint) { throw new NotImplementedException(); }
        public void SentAutoPanModeTurnOff() { throw new NotImplementedException(); }
    }
}
