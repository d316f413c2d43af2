using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Composition;
using WELNEVEL.MapSuiteEx;
using WELNEVEL.NAVIS.NavisDb;
using WELNEVEL.NAVIS.NavisDb.DataAccess;

namespace WELNEVEL.NAVIS.Plugins.RoutingPlugin
{
    /// <summary>
    /// The model shared by PoiWindow and RoutesManagerWindow: the handled routes and POIs, the
    /// selection, and every change to the store.
    /// </summary>
    [Export]
    public class RoutingModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<Route> HandledRoutes { get { throw new NotImplementedException(); } }
        public ObservableCollection<Waypoint> HandledPois { get { throw new NotImplementedException(); } }
        public Route CurrentRoute { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public RouteWaypoint CurrentRouteWaypoint { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public Waypoint CurrentPoi { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public Waypoint CurrentWpt { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public Waypoint DraggingWaypoint { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public NavisDAO Dao { get { throw new NotImplementedException(); } }
        public bool IsGpsError { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public double CurrentLatitude { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public double CurrentLongitude { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public bool CanUndoWptMove { get { throw new NotImplementedException(); } }
        public bool CanReloadDb { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

        public void Init(bool fullRefresh) { throw new NotImplementedException(); }
        public void SaveChanges() { throw new NotImplementedException(); }
        public void UndoWptMove() { throw new NotImplementedException(); }
        public void AddRoute(Route route) { throw new NotImplementedException(); }
        public void DuplicateRoute(Route route) { throw new NotImplementedException(); }
        public void RemoveRoute(Route route) { throw new NotImplementedException(); }
        public RouteWaypoint AddWaypoint(Route route, Waypoint waypoint) { throw new NotImplementedException(); }
        public RouteWaypoint InsertWaypoint(Route route, Waypoint waypoint, int index) { throw new NotImplementedException(); }
        public void RemoveRouteWaypoint(Route route, RouteWaypoint routeWaypoint) { throw new NotImplementedException(); }
        public void MakeRouteClosed(Route route) { throw new NotImplementedException(); }
        public void MakeClosedRouteOpen(Route route) { throw new NotImplementedException(); }
        public void ReverseRoute(Route route) { throw new NotImplementedException(); }
        public void AddPoi(Waypoint waypoint) { throw new NotImplementedException(); }
        public List<RouteWaypoint> RemovePoi(Waypoint waypoint) { throw new NotImplementedException(); }
        public void DetachWaypoint(Waypoint waypoint) { throw new NotImplementedException(); }
        public void ConvertWaypointToPoi(Waypoint waypoint) { throw new NotImplementedException(); }
        public void MoveWaypointToMapCenter(ref Waypoint waypoint, IMapView mapView) { throw new NotImplementedException(); }
    }
}
