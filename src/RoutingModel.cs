using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using WELNEVEL.MapSuiteEx;
using WELNEVEL.MapSuiteEx.ProjectionExtensions;
using WELNEVEL.NAVIS.NavisDb;
using WELNEVEL.NAVIS.NavisDb.DataAccess;
using WELNEVEL.SystemEx;

namespace WELNEVEL.NAVIS.Plugins.RoutingPlugin
{
    /// <summary>
    /// The model shared by PoiWindow and RoutesManagerWindow: the handled routes and POIs, the
    /// selection, and every change to the store.
    /// </summary>
    [Export]
    public class RoutingModel : INotifyPropertyChanged
    {
        Route currentRoute;
        RouteWaypoint currentRouteWaypoint;
        Waypoint currentPoi, currentWpt;

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<Route> HandledRoutes { get; private set; } = new ObservableCollection<Route>();
        public ObservableCollection<Waypoint> HandledPois { get; private set; } = new ObservableCollection<Waypoint>();

        public Route CurrentRoute
        {
            get { return currentRoute; }
            set { currentRoute = value; PropertyChanged.Raise(() => CurrentRoute); }
        }

        public RouteWaypoint CurrentRouteWaypoint
        {
            get { return currentRouteWaypoint; }
            set { currentRouteWaypoint = value; PropertyChanged.Raise(() => CurrentRouteWaypoint); }
        }

        public Waypoint CurrentPoi
        {
            get { return currentPoi; }
            set { currentPoi = value; PropertyChanged.Raise(() => CurrentPoi); }
        }

        /// <summary>The waypoint released on mouse up; a move of it counts as an unsaved edit.</summary>
        public Waypoint CurrentWpt
        {
            get { return currentWpt; }
            set
            {
                currentWpt = value;
                if (CanUndoWptMove)
                    CanReloadDb = true;
            }
        }

        /// <summary>Snapshot (position and id) of the waypoint taken on mouse down.</summary>
        public Waypoint DraggingWaypoint { get; set; }

        /// <summary>The unit of work over the store; it reads the store on first use.</summary>
        public NavisDAO Dao { get; private set; } = new NavisDAO();

        /// <summary>True until a position has come from the host.</summary>
        public bool IsGpsError { get; set; } = true;
        public double CurrentLatitude { get; set; }
        public double CurrentLongitude { get; set; }

        /// <summary>The released waypoint is the dragged one and stands elsewhere than the snapshot.</summary>
        public bool CanUndoWptMove
        {
            get
            {
                return DraggingWaypoint != null && CurrentWpt != null
                    && DraggingWaypoint.WaypointId == CurrentWpt.WaypointId
                    && (DraggingWaypoint.X != CurrentWpt.X || DraggingWaypoint.Y != CurrentWpt.Y);
            }
        }

        /// <summary>True while there are edits that SaveChanges has not stored.</summary>
        public bool CanReloadDb { get; set; }

        /// <summary>
        /// With fullRefresh, everything is read afresh through a new Dao and unsaved edits are
        /// dropped; otherwise the stored routes and POIs not handled yet are added.
        /// </summary>
        public void Init(bool fullRefresh)
        {
            if (fullRefresh)
            {
                Dao.Dispose();
                Dao = new NavisDAO();
                HandledRoutes = new ObservableCollection<Route>(Dao.Routes);
                PropertyChanged.Raise(() => HandledRoutes);
                HandledPois = new ObservableCollection<Waypoint>(Dao.Pois);
                PropertyChanged.Raise(() => HandledPois);
                CanReloadDb = false;
            }
            else
            {
                Dao.Routes.Where(r => !HandledRoutes.Contains(r)).ToList().ForEach(HandledRoutes.Add);
                Dao.Pois.Where(p => !HandledPois.Contains(p)).ToList().ForEach(HandledPois.Add);
            }
        }

        public void SaveChanges()
        {
            Dao.SaveChanges();
            CanReloadDb = false;
        }

        /// <summary>Puts the released waypoint back where the snapshot stands.</summary>
        public void UndoWptMove()
        {
            CurrentWpt.X = DraggingWaypoint.X;
            CurrentWpt.Y = DraggingWaypoint.Y;
            CurrentWpt.RouteWaypoints.ForEach(rw => rw.UpdateRouteLength());
            DraggingWaypoint = null;
        }

        /// <summary>Stores the route, handles it and makes it the current one.</summary>
        public void AddRoute(Route route)
        {
            Dao.AddRoute(route);
            HandledRoutes.Add(route);
            CurrentRoute = route;
            CanReloadDb = true;
        }

        /// <summary>
        /// Stores and saves a copy under a unique name; shared waypoints are reused, the others
        /// copied. Init(false) then handles it.
        /// </summary>
        public void DuplicateRoute(Route route)
        {
            var copy = new Route
            {
                Name = Dao.GetRouteUniqueName(route.Name),
                Description = route.Description,
                CreateTime = DateTime.Now
            };
            Dao.AddRoute(copy);
            foreach (var wpt in route.Waypoints)
                AddWaypoint(copy, wpt.IsShared ? wpt : wpt.ShallowCopy(true));
            SaveChanges();
        }

        /// <summary>Removes the route with its route waypoints, and its waypoints nothing else uses.</summary>
        public void RemoveRoute(Route route)
        {
            HandledRoutes.Remove(route);
            Dao.DeleteRoute(route);
            foreach (var rw in route.RouteWaypoints.ToList())
            {
                route.RouteWaypoints.Remove(rw);
                Unlink(rw);
            }
            if (CurrentRoute == route)
                CurrentRoute = null;
            CanReloadDb = true;
        }

        public RouteWaypoint AddWaypoint(Route route, Waypoint waypoint)
        {
            return InsertWaypoint(route, waypoint, route.RouteWaypoints.Count);
        }

        /// <summary>
        /// Puts the waypoint at index (0-based); those at or after it move one on. A POI that
        /// joins becomes Attached, a waypoint in more than one route waypoint shared.
        /// A new waypoint is stored with its route: Dao saves the routes' waypoints.
        /// </summary>
        public RouteWaypoint InsertWaypoint(Route route, Waypoint waypoint, int index)
        {
            foreach (var other in route.RouteWaypoints.Where(rw => rw.IndexInRoute >= index))
                other.IndexInRoute++;

            var routeWaypoint = new RouteWaypoint { Route = route, Waypoint = waypoint, IndexInRoute = index };
            route.RouteWaypoints.Add(routeWaypoint);
            waypoint.RouteWaypoints.Add(routeWaypoint);
            if (waypoint.IsPoi)
                waypoint.WaypointType = WaypointTypeEnum.Attached;
            if (waypoint.RouteWaypoints.Count > 1)
                waypoint.IsShared = true;
            CanReloadDb = true;
            return routeWaypoint;
        }

        /// <summary>Takes the route waypoint out and closes the gap in the numbering.</summary>
        public void RemoveRouteWaypoint(Route route, RouteWaypoint routeWaypoint)
        {
            route.RouteWaypoints.Remove(routeWaypoint);
            foreach (var other in route.RouteWaypoints.Where(rw => rw.IndexInRoute > routeWaypoint.IndexInRoute))
                other.IndexInRoute--;
            Unlink(routeWaypoint);
            CanReloadDb = true;
        }

        /// <summary>Appends a copy of the first waypoint.</summary>
        public void MakeRouteClosed(Route route)
        {
            AddWaypoint(route, route.GetFirstRouteWpt().Waypoint.ShallowCopy(true));
        }

        /// <summary>Removes the last waypoint, the copy of the first, of a closed route.</summary>
        public void MakeClosedRouteOpen(Route route)
        {
            if (route.IsClosed)
                RemoveRouteWaypoint(route, route.GetLastRouteWpt());
        }

        public void ReverseRoute(Route route)
        {
            int last = route.RouteWaypoints.Count - 1;
            foreach (var rw in route.RouteWaypoints)
                rw.IndexInRoute = last - rw.IndexInRoute;
            CanReloadDb = true;
        }

        /// <summary>Makes the waypoint a POI, stores and saves it, and handles it.</summary>
        public void AddPoi(Waypoint waypoint)
        {
            waypoint.IsPoi = true;
            Dao.AddWaypoint(waypoint);
            HandledPois.Add(waypoint);
            SaveChanges();
        }

        /// <summary>
        /// The POI is no longer handled. In no route it leaves the store; in routes it becomes a
        /// plain waypoint kept by the first route waypoint, and each other one gets its own copy.
        /// Returns the route waypoints that held it.
        /// </summary>
        public List<RouteWaypoint> RemovePoi(Waypoint waypoint)
        {
            HandledPois.Remove(waypoint);
            var held = waypoint.RouteWaypoints.ToList();
            if (held.Count == 0)
            {
                Dao.DeleteWaypoint(waypoint);
            }
            else
            {
                waypoint.IsPoi = false;
                waypoint.IsShared = false;
                waypoint.WaypointType = WaypointTypeEnum.Normal;
                foreach (var rw in held.Skip(1))
                {
                    var copy = waypoint.ShallowCopy(true);
                    waypoint.RouteWaypoints.Remove(rw);
                    rw.Waypoint = copy;
                    copy.RouteWaypoints.Add(rw);
                }
            }
            CanReloadDb = true;
            return held;
        }

        /// <summary>Takes the POI out of every route it stands in; it stays a POI of type Normal.</summary>
        public void DetachWaypoint(Waypoint waypoint)
        {
            foreach (var rw in waypoint.RouteWaypoints.ToList())
                RemoveRouteWaypoint(rw.Route, rw);
        }

        /// <summary>Makes a route waypoint a POI (shared, Attached) and saves.</summary>
        public void ConvertWaypointToPoi(Waypoint waypoint)
        {
            waypoint.IsPoi = true;
            waypoint.IsShared = true;
            waypoint.WaypointType = WaypointTypeEnum.Attached;
            SaveChanges();
        }

        /// <summary>Places the waypoint at the map centre, in EPSG:4326.</summary>
        public void MoveWaypointToMapCenter(ref Waypoint waypoint, IMapView mapView)
        {
            if (mapView != null)
            {
                var pos = mapView.ToWorldCoordinate(new Point(mapView.MapControl.ActualWidth / 2, mapView.MapControl.ActualHeight / 2));
                var p = pos.Project(mapView.MapSRS, 4326);

                waypoint.X = p.X;
                waypoint.Y = p.Y;
                waypoint.SRS = 4326;
            }
        }

        /// <summary>
        /// Takes the route waypoint out of its waypoint; a waypoint then in no route leaves the
        /// store, or, if a POI, goes back to Normal.
        /// </summary>
        void Unlink(RouteWaypoint routeWaypoint)
        {
            var wpt = routeWaypoint.Waypoint;
            wpt.RouteWaypoints.Remove(routeWaypoint);
            if (wpt.RouteWaypoints.Count > 0)
                return;
            if (wpt.IsPoi)
                wpt.WaypointType = WaypointTypeEnum.Normal;
            else
                Dao.DeleteWaypoint(wpt);
        }
    }
}
