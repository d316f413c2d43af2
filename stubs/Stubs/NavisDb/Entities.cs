// Stand-in for the host's data layer (WELNEVEL.NAVIS.NavisDb): the entities of the route and POI
// store. Plain classes; no constructor touches a WPF type.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using ThinkGeo.MapSuite.Core;
using WELNEVEL.MapSuiteEx.ProjectionExtensions;
using WELNEVEL.SystemEx;

namespace WELNEVEL.NAVIS.NavisDb
{
    public enum WaypointTypeEnum
    {
        Normal,
        Poi,
        Attached
    }

    public class Waypoint : INotifyPropertyChanged
    {
        string name, description;
        double x = double.NaN, y = double.NaN, bearing, distance;
        int srs;
        bool isShared, isPoi, isSelected;
        WaypointTypeEnum waypointType;
        FrameworkElement element;

        public event PropertyChangedEventHandler PropertyChanged;

        public int WaypointId { get; set; }
        public DateTime CreateTime { get; set; }
        public List<RouteWaypoint> RouteWaypoints { get; private set; } = new List<RouteWaypoint>();

        public string Name { get { return name; } set { name = value; PropertyChanged.Raise(() => Name); } }
        public string Description { get { return description; } set { description = value; PropertyChanged.Raise(() => Description); } }
        public double X { get { return x; } set { x = value; PropertyChanged.Raise(() => X); } }
        public double Y { get { return y; } set { y = value; PropertyChanged.Raise(() => Y); } }
        /// <summary>EPSG code of X and Y.</summary>
        public int SRS { get { return srs; } set { srs = value; PropertyChanged.Raise(() => SRS); } }
        public bool IsShared { get { return isShared; } set { isShared = value; PropertyChanged.Raise(() => IsShared); } }
        public bool IsPoi { get { return isPoi; } set { isPoi = value; PropertyChanged.Raise(() => IsPoi); } }
        public bool IsSelected { get { return isSelected; } set { isSelected = value; PropertyChanged.Raise(() => IsSelected); } }
        public WaypointTypeEnum WaypointType { get { return waypointType; } set { waypointType = value; PropertyChanged.Raise(() => WaypointType); } }
        /// <summary>Degrees from the waypoint before it in its route.</summary>
        public double Bearing { get { return bearing; } set { bearing = value; PropertyChanged.Raise(() => Bearing); } }
        /// <summary>Nautical miles from the waypoint before it in its route.</summary>
        public double Distance { get { return distance; } set { distance = value; PropertyChanged.Raise(() => Distance); } }
        /// <summary>The waypoint's map marker, while it has one.</summary>
        public FrameworkElement Element { get { return element; } set { element = value; } }

        /// <summary>A copy of the values; with asNew the copy has no id and is neither shared nor a POI.</summary>
        public Waypoint ShallowCopy(bool asNew)
        {
            var copy = new Waypoint
            {
                WaypointId = WaypointId, Name = Name, Description = Description, X = X, Y = Y, SRS = SRS,
                CreateTime = CreateTime, IsShared = IsShared, IsPoi = IsPoi, WaypointType = WaypointType
            };
            if (asNew)
            {
                copy.WaypointId = 0;
                copy.IsShared = false;
                copy.IsPoi = false;
                copy.WaypointType = WaypointTypeEnum.Normal;
            }
            return copy;
        }
    }

    public class RouteWaypoint : INotifyPropertyChanged
    {
        int indexInRoute;

        public event PropertyChangedEventHandler PropertyChanged;

        public int Id { get; set; }
        public Route Route { get; set; }
        public Waypoint Waypoint { get; set; }

        public int IndexInRoute
        {
            get { return indexInRoute; }
            set
            {
                indexInRoute = value;
                PropertyChanged.Raise(() => IndexInRoute);
                if (Route != null)
                    Route.RaiseRouteEnds();
            }
        }

        public bool IsRouteFirst { get { return Route != null && Route.GetFirstRouteWpt() == this; } }
        public bool IsRouteLast { get { return Route != null && Route.GetLastRouteWpt() == this; } }
        public bool IsRouteEnd { get { return IsRouteFirst || IsRouteLast; } }

        public void UpdateRouteLength()
        {
            Route.UpdateRouteLength();
        }

        internal void RaiseEnds()
        {
            PropertyChanged.Raise(() => IsRouteFirst);
            PropertyChanged.Raise(() => IsRouteLast);
            PropertyChanged.Raise(() => IsRouteEnd);
        }
    }

    public class Route : INotifyPropertyChanged
    {
        const double EarthRadiusNm = 3440.065;

        string name, description;
        bool visible;
        double length;
        List<FrameworkElement> elements;

        public event PropertyChangedEventHandler PropertyChanged;

        public Route()
        {
            RouteWaypoints = new ObservableCollection<RouteWaypoint>();
            RouteWaypoints.CollectionChanged += (s, e) => RaiseRouteEnds();
        }

        public int RouteId { get; set; }
        public DateTime CreateTime { get; set; }
        public ObservableCollection<RouteWaypoint> RouteWaypoints { get; private set; }
        /// <summary>Set while the window rebuilds the route's map elements.</summary>
        public bool IsWorkingState { get; set; }

        public string Name { get { return name; } set { name = value; PropertyChanged.Raise(() => Name); } }
        public string Description { get { return description; } set { description = value; PropertyChanged.Raise(() => Description); } }
        public bool Visible { get { return visible; } set { visible = value; PropertyChanged.Raise(() => Visible); } }
        /// <summary>Nautical miles.</summary>
        public double Length { get { return length; } private set { length = value; PropertyChanged.Raise(() => Length); } }

        /// <summary>The route's map elements (connect lines), made on first use.</summary>
        public List<FrameworkElement> Elements { get { return elements ?? (elements = new List<FrameworkElement>()); } }

        /// <summary>The waypoints in IndexInRoute order.</summary>
        public List<Waypoint> Waypoints
        {
            get { return RouteWaypoints.OrderBy(rw => rw.IndexInRoute).Select(rw => rw.Waypoint).ToList(); }
        }

        /// <summary>More than two route waypoints, and the last stands where the first stands.</summary>
        public bool IsClosed
        {
            get
            {
                if (RouteWaypoints.Count <= 2)
                    return false;
                var first = GetFirstRouteWpt().Waypoint;
                var last = GetLastRouteWpt().Waypoint;
                return first.X == last.X && first.Y == last.Y && first.SRS == last.SRS;
            }
        }

        public RouteWaypoint GetFirstRouteWpt()
        {
            return RouteWaypoints.OrderBy(rw => rw.IndexInRoute).FirstOrDefault();
        }

        public RouteWaypoint GetLastRouteWpt()
        {
            return RouteWaypoints.OrderBy(rw => rw.IndexInRoute).LastOrDefault();
        }

        /// <summary>Bearing and distance of each waypoint from the one before it, on the great
        /// circle, and the route's length.</summary>
        public void UpdateRouteLength()
        {
            double total = 0;
            PointShape previous = null;
            foreach (var wpt in Waypoints)
            {
                var p = new PointShape(wpt.X, wpt.Y).Project(wpt.SRS, 4326);
                if (previous == null)
                {
                    wpt.Bearing = 0;
                    wpt.Distance = 0;
                }
                else
                {
                    double lat1 = previous.Y * Math.PI / 180, lat2 = p.Y * Math.PI / 180;
                    double dLon = (p.X - previous.X) * Math.PI / 180;
                    double h = Math.Pow(Math.Sin((lat2 - lat1) / 2), 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin(dLon / 2), 2);
                    wpt.Distance = 2 * EarthRadiusNm * Math.Asin(Math.Min(1, Math.Sqrt(h)));
                    double bearing = Math.Atan2(Math.Sin(dLon) * Math.Cos(lat2),
                        Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon)) * 180 / Math.PI;
                    wpt.Bearing = (bearing + 360) % 360;
                    total += wpt.Distance;
                }
                previous = p;
            }
            Length = total;
        }

        /// <summary>Raises PropertyChanged for what shows the route: its waypoints and length.</summary>
        public void RaiseRouteChanged()
        {
            PropertyChanged.Raise(() => RouteWaypoints);
            PropertyChanged.Raise(() => Waypoints);
            PropertyChanged.Raise(() => Length);
        }

        internal void RaiseRouteEnds()
        {
            foreach (var rw in RouteWaypoints)
                rw.RaiseEnds();
        }
    }
}
