// Stand-in for the host program's services: the control manager that shows the plug-in windows and
// the messaging service between plug-ins.
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Windows.Controls;
using WELNEVEL.Framework.Rawe.Core;
using WELNEVEL.MapSuiteEx;

namespace Host
{
    [Export(typeof(IControlManager))]
    public class ControlManager : IControlManager
    {
        public void ChangeWindowVisibility(IPluginWindow window, bool show)
        {
            window.IsWindowVisible = show || !window.IsWindowVisible;
        }
    }

    /// <summary>Writes the events to the trace. There is no GPS device: the map's context menu item
    /// "Vessel position here" reports the clicked point as a position with a fix.</summary>
    [Export(typeof(IMessagingService))]
    public class MessagingService : IMessagingService
    {
        [ImportingConstructor]
        public MessagingService(IMapView mapView)
        {
            var item = new MenuItem { Header = "Vessel position here" };
            item.Click += (s, e) =>
            {
                var wgs = new TPointShape(mapView.ToWorldCoordinate(mapView.ContextMenuPosition), mapView.MapSRS).Project(4326);
                PositionReceived?.Invoke(this, new PositionEventArgs(true, wgs.Y, wgs.X));
            };
            mapView.AddContextMenuItem(item);
        }

        public event EventHandler<PositionEventArgs> PositionReceived;

        public void SendEvent(string eventName, params object[] args)
        {
            Trace.WriteLine(eventName + ": " + string.Join(", ", args));
        }
    }
}
