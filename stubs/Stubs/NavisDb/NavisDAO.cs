// Stand-in for the host's data access (WELNEVEL.NAVIS.NavisDb.DataAccess): one store for the
// whole program, kept in one XML file; each NavisDAO is a unit of work over it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace WELNEVEL.NAVIS.NavisDb.DataAccess
{
    public class NavisDAO : IDisposable
    {
        static readonly object fileLock = new object();

        readonly Dictionary<int, Waypoint> waypoints = new Dictionary<int, Waypoint>();
        readonly Dictionary<int, Route> routes = new Dictionary<int, Route>();
        readonly List<Route> addedRoutes = new List<Route>();
        readonly List<Waypoint> addedWaypoints = new List<Waypoint>();
        readonly List<Route> deletedRoutes = new List<Route>();
        readonly List<Waypoint> deletedWaypoints = new List<Waypoint>();

        /// <summary>Path of the store file.</summary>
        public static string StorePath { get; set; }

        /// <summary>The saved routes, linked with their route waypoints and waypoints.</summary>
        public IEnumerable<Route> Routes
        {
            get
            {
                Load();
                return routes.Values.Except(deletedRoutes).ToList();
            }
        }

        /// <summary>The saved waypoints that are POIs.</summary>
        public IEnumerable<Waypoint> Pois
        {
            get
            {
                Load();
                return waypoints.Values.Where(w => w.IsPoi).Except(deletedWaypoints).ToList();
            }
        }

        public void AddRoute(Route route)
        {
            addedRoutes.Add(route);
        }

        public void AddWaypoint(Waypoint waypoint)
        {
            addedWaypoints.Add(waypoint);
        }

        /// <summary>At SaveChanges the route's row goes, with its route waypoints' rows.</summary>
        public void DeleteRoute(Route route)
        {
            if (!addedRoutes.Remove(route))
                deletedRoutes.Add(route);
        }

        /// <summary>At SaveChanges the waypoint's row goes, with the route waypoints' rows that point at it.</summary>
        public void DeleteWaypoint(Waypoint waypoint)
        {
            if (!addedWaypoints.Remove(waypoint))
                deletedWaypoints.Add(waypoint);
        }

        /// <summary>Writes the held and added routes with their route waypoints and waypoints, and
        /// the held and added waypoints; new rows get their ids. Rows that this DAO never loaded stay.</summary>
        public void SaveChanges()
        {
            lock (fileLock)
            {
                var store = ReadStore();
                var root = store.Root;
                foreach (var route in deletedRoutes)
                {
                    Rows(root, "route").Where(r => Id(r) == route.RouteId).Remove();
                    Rows(root, "routeWaypoint").Where(r => Int(r, "route") == route.RouteId).Remove();
                    routes.Remove(route.RouteId);
                }
                foreach (var waypoint in deletedWaypoints)
                {
                    Rows(root, "waypoint").Where(r => Id(r) == waypoint.WaypointId).Remove();
                    Rows(root, "routeWaypoint").Where(r => Int(r, "waypoint") == waypoint.WaypointId).Remove();
                    waypoints.Remove(waypoint.WaypointId);
                }
                deletedRoutes.Clear();
                deletedWaypoints.Clear();

                foreach (var route in addedRoutes.Where(r => r.RouteId == 0))
                    route.RouteId = NextId(root, "route");
                addedRoutes.ForEach(r => routes[r.RouteId] = r);
                addedRoutes.Clear();
                var heldRouteWaypoints = routes.Values.SelectMany(r => r.RouteWaypoints).ToList();
                foreach (var waypoint in addedWaypoints.Concat(heldRouteWaypoints.Select(rw => rw.Waypoint)).Distinct())
                {
                    if (waypoint.WaypointId == 0)
                        waypoint.WaypointId = NextId(root, "waypoint");
                    waypoints[waypoint.WaypointId] = waypoint;
                }
                addedWaypoints.Clear();
                foreach (var rw in heldRouteWaypoints.Where(rw => rw.Id == 0))
                    rw.Id = NextId(root, "routeWaypoint");
                var heldRouteIds = new HashSet<int>(routes.Keys);
                Rows(root, "routeWaypoint").Where(r => heldRouteIds.Contains(Int(r, "route"))).Remove();

                foreach (var w in waypoints.Values)
                    Upsert(root, "waypoint", w.WaypointId, new XAttribute("name", w.Name ?? ""), new XAttribute("description", w.Description ?? ""),
                        new XAttribute("x", w.X), new XAttribute("y", w.Y), new XAttribute("srs", w.SRS), new XAttribute("created", w.CreateTime),
                        new XAttribute("shared", w.IsShared), new XAttribute("poi", w.IsPoi), new XAttribute("type", w.WaypointType));
                foreach (var r in routes.Values)
                    Upsert(root, "route", r.RouteId, new XAttribute("name", r.Name ?? ""), new XAttribute("description", r.Description ?? ""),
                        new XAttribute("visible", r.Visible), new XAttribute("created", r.CreateTime));
                foreach (var rw in heldRouteWaypoints)
                    Upsert(root, "routeWaypoint", rw.Id, new XAttribute("route", rw.Route.RouteId), new XAttribute("waypoint", rw.Waypoint.WaypointId),
                        new XAttribute("index", rw.IndexInRoute));
                store.Save(StorePath);
            }
        }

        public Route FindRouteById(int id)
        {
            Load();
            Route route;
            return routes.TryGetValue(id, out route) ? route : null;
        }

        public bool RouteNameExists(string name)
        {
            return SavedNames("route", r => true).Contains(name);
        }

        public string GetRouteUniqueName(string name)
        {
            return UniqueName(name, SavedNames("route", r => true));
        }

        public bool WaypointNameExists(string name)
        {
            return SavedNames("waypoint", IsPoiRow).Contains(name);
        }

        public string GetWaypointUniqueName(string name)
        {
            return UniqueName(name, SavedNames("waypoint", IsPoiRow));
        }

        /// <summary>True when a POI other than id has the name; newName is then a free name.</summary>
        public bool CheckWaypointNameExists(string name, int id, out string newName)
        {
            var names = SavedNames("waypoint", r => IsPoiRow(r) && Id(r) != id);
            newName = UniqueName(name, names);
            return names.Contains(name);
        }

        public void Dispose()
        {
        }

        /// <summary>Reads the store and makes objects of the rows that this DAO doesn't hold yet.</summary>
        void Load()
        {
            XElement root;
            lock (fileLock)
                root = ReadStore().Root;
            foreach (var row in Rows(root, "waypoint").Where(r => !waypoints.ContainsKey(Id(r))))
                waypoints[Id(row)] = new Waypoint
                {
                    WaypointId = Id(row), Name = (string)row.Attribute("name"), Description = (string)row.Attribute("description"),
                    X = (double)row.Attribute("x"), Y = (double)row.Attribute("y"), SRS = Int(row, "srs"), CreateTime = (DateTime)row.Attribute("created"),
                    IsShared = (bool)row.Attribute("shared"), IsPoi = IsPoiRow(row),
                    WaypointType = (WaypointTypeEnum)Enum.Parse(typeof(WaypointTypeEnum), (string)row.Attribute("type"))
                };
            var loadedRoutes = new HashSet<int>();
            foreach (var row in Rows(root, "route").Where(r => !routes.ContainsKey(Id(r))))
            {
                routes[Id(row)] = new Route
                {
                    RouteId = Id(row), Name = (string)row.Attribute("name"), Description = (string)row.Attribute("description"),
                    Visible = (bool)row.Attribute("visible"), CreateTime = (DateTime)row.Attribute("created")
                };
                loadedRoutes.Add(Id(row));
            }
            // A route that this DAO held already keeps its own route waypoints, saved or not.
            foreach (var row in Rows(root, "routeWaypoint").Where(r => loadedRoutes.Contains(Int(r, "route"))))
            {
                var route = routes[Int(row, "route")];
                var waypoint = waypoints[Int(row, "waypoint")];
                var routeWaypoint = new RouteWaypoint { Id = Id(row), Route = route, Waypoint = waypoint, IndexInRoute = Int(row, "index") };
                route.RouteWaypoints.Add(routeWaypoint);
                waypoint.RouteWaypoints.Add(routeWaypoint);
            }
        }

        static XDocument ReadStore()
        {
            return File.Exists(StorePath) ? XDocument.Load(StorePath) : new XDocument(new XElement("store"));
        }

        static IEnumerable<XElement> Rows(XElement root, string table)
        {
            return root.Elements(table);
        }

        static int Id(XElement row)
        {
            return Int(row, "id");
        }

        static int Int(XElement row, string attribute)
        {
            return (int)row.Attribute(attribute);
        }

        static bool IsPoiRow(XElement row)
        {
            return (bool)row.Attribute("poi");
        }

        /// <summary>The next id of a table, kept on the root so that ids of deleted rows are not given again.</summary>
        static int NextId(XElement root, string table)
        {
            int id = ((int?)root.Attribute("next-" + table) ?? 1);
            root.SetAttributeValue("next-" + table, id + 1);
            return id;
        }

        static void Upsert(XElement root, string table, int id, params XAttribute[] values)
        {
            Rows(root, table).Where(r => Id(r) == id).Remove();
            root.Add(new XElement(table, new XAttribute("id", id), values));
        }

        /// <summary>The saved names; a missing or empty name is no name, so it clashes with none.</summary>
        static HashSet<string> SavedNames(string table, Func<XElement, bool> filter)
        {
            lock (fileLock)
                return new HashSet<string>(Rows(ReadStore().Root, table).Where(filter).Select(r => (string)r.Attribute("name")).Where(n => !string.IsNullOrEmpty(n)));
        }

        static string UniqueName(string name, HashSet<string> names)
        {
            if (!names.Contains(name))
                return name;
            int n = 1;
            while (names.Contains(string.Format(CultureInfo.InvariantCulture, "{0} {1}", name, n)))
                n++;
            return string.Format(CultureInfo.InvariantCulture, "{0} {1}", name, n);
        }
    }
}
