/*
 * Starts the plug-in for the host and connects it to the host's messaging. Start hands the plug-in
 * to the routes window, subscribes to positions and loads the window. Received positions update
 * the shared model. The send methods forward named events with route or waypoint payloads to other
 * plug-ins.
 */
using System.ComponentModel.Composition;
using WELNEVEL.Framework.Rawe.Core;
using WELNEVEL.NAVIS.NavisDb;

namespace WELNEVEL.NAVIS.Plugins.RoutingPlugin
{
    /// <summary>
    /// The plug-in's start class, which the host calls; it also sends the plug-in's events to
    /// other plug-ins and takes the vessel's position from the host.
    /// </summary>
    [Export(typeof(IPlugin))]
    public class RoutingPlugin : IPlugin
    {
        [Import]
        RoutesManagerWindow _routesManagerWindow;
        [Import]
        RoutingModel _routingModel;
        [Import]
        IMessagingService _messagingService;

        public void Start()
        {
            // The plug-in is handed over before Load, so the window already holds it when loading
            // runs.
            _routesManagerWindow.RoutingPlugin = this;
            // The subscription is made before Load, so positions that arrive during loading
            // already reach the model.
            _messagingService.PositionReceived += messagingService_PositionReceived;
            _routesManagerWindow.Load(false);
        }

        void messagingService_PositionReceived(object sender, PositionEventArgs e)
        {
            // Without a fix, the last fixed coordinates stay in the model.
            if (e.HasFix)
            {
                _routingModel.CurrentLatitude = e.Latitude;
                _routingModel.CurrentLongitude = e.Longitude;
            }
            // The error flag is set on every message, so one message with a fix clears it.
            _routingModel.IsGpsError = !e.HasFix;
        }

        public void SendRenameRouteEvent(Route route)
        {
            _messagingService.SendEvent("RenameRoute", route);
        }

        public void SendChangeRouteEvent(Route route)
        {
            _messagingService.SendEvent("ChangeRoute", route);
        }

        public void SentActivateRouteEvent(Route route, Waypoint waypoint)
        {
            _messagingService.SendEvent("ActivateRoute", route, waypoint);
        }

        public void SentActivatePoiEvent(Waypoint waypoint)
        {
            _messagingService.SendEvent("ActivatePoi", waypoint);
        }

        public void SentAutoPanModeTurnOff()
        {
            _messagingService.SendEvent("AutoPanModeTurnOff");
        }
    }
}
