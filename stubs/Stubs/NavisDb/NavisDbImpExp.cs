// Stand-in for the host's import and export of routes and waypoints (WELNEVEL.NAVIS.NavisDb).
//
// GPX 1.1: waypoints as wpt, routes as rte with rtept, each with name and desc.
//
// Text: UTF-8, one tab-separated line per point: name, latitude, longitude, description, with a
// decimal point. A line "ROUTE<tab>name<tab>description" names the route whose points follow it.
// Export writes WGS84 (EPSG:4326); import reads the coordinates in the SRS it is given.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ThinkGeo.MapSuite.Core;
using WELNEVEL.MapSuiteEx.ProjectionExtensions;
using WELNEVEL.NAVIS.NavisDb.DataAccess;

namespace WELNEVEL.NAVIS.NavisDb
{
    public static class NavisDbImpExp
    {
        static readonly XNamespace gpx = "http://www.topografix.com/GPX/1/1";
        const string RouteLine = "ROUTE";

        public static void ExportWaypointsToGpx(IEnumerable<Waypoint> waypoints, string file)
        {
            Gpx(waypoints.Select(w => GpxPoint("wpt", w))).Save(file);
        }

        /// <summary>With a routeName, a route line with that name comes before the points; append
        /// adds to the end of the file.</summary>
        public static void ExportWaypointsToTxt(IEnumerable<Waypoint> waypoints, string routeName, string file, bool append)
        {
            var lines = waypoints.Select(TxtPoint);
            if (!string.IsNullOrEmpty(routeName))
                lines = new[] { RouteLine + "\t" + routeName + "\t" }.Concat(lines);
            if (append)
                File.AppendAllLines(file, lines);
            else
                File.WriteAllLines(file, lines);
        }

        public static void ExportRoutesToGpx(IEnumerable<Route> routes, string file)
        {
            Gpx(routes.Select(r => new XElement(gpx + "rte", new XElement(gpx + "name", r.Name), new XElement(gpx + "desc", r.Description),
                r.Waypoints.Select(w => GpxPoint("rtept", w))))).Save(file);
        }

        public static void ExportRoutesToTxt(IEnumerable<Route> routes, string file)
        {
            File.WriteAllLines(file, routes.SelectMany(r =>
                new[] { RouteLine + "\t" + r.Name + "\t" + r.Description }.Concat(r.Waypoints.Select(TxtPoint))));
        }

        public static void ImportWaypointsFromGpx(string file, Func<NavisDAO, Waypoint, bool> callback)
        {
            var root = GpxRoot(file);
            ImportWaypoints(root.Elements(root.Name.Namespace + "wpt").Select(e => GpxWaypoint(e)), callback);
        }

        public static void ImportWaypointsFromTxt(string file, int srs, Func<NavisDAO, Waypoint, bool> callback)
        {
            ImportWaypoints(File.ReadAllLines(file).Where(l => l.Length > 0).Select(l => TxtWaypoint(l, srs)), callback);
        }

        public static void ImportRoutesFromGpx(string file, Func<NavisDAO, Route, bool> callback)
        {
            var root = GpxRoot(file);
            var ns = root.Name.Namespace;
            ImportRoutes(root.Elements(ns + "rte").Select(e => NewRoute((string)e.Element(ns + "name"), (string)e.Element(ns + "desc"),
                e.Elements(ns + "rtept").Select(GpxWaypoint))), callback);
        }

        public static void ImportRoutesFromTxt(string file, int srs, Func<NavisDAO, Route, bool> callback)
        {
            var routes = new List<Tuple<string[], List<Waypoint>>>();
            foreach (var line in File.ReadAllLines(file).Where(l => l.Length > 0))
            {
                var fields = line.Split('\t');
                if (fields[0] == RouteLine && fields.Length == 3)
                    routes.Add(Tuple.Create(fields, new List<Waypoint>()));
                else if (routes.Count > 0)
                    routes.Last().Item2.Add(TxtWaypoint(line, srs));
                else
                    throw new InvalidDataException("A point comes before the first route line: " + line);
            }
            ImportRoutes(routes.Select(r => NewRoute(r.Item1[1], r.Item1[2], r.Item2)), callback);
        }

        static XDocument Gpx(IEnumerable<XElement> content)
        {
            return new XDocument(new XElement(gpx + "gpx", new XAttribute("version", "1.1"), new XAttribute("creator", "RoutingPlugin"), content));
        }

        static XElement GpxPoint(string name, Waypoint w)
        {
            var p = new PointShape(w.X, w.Y).Project(w.SRS, 4326);
            return new XElement(gpx + name, new XAttribute("lat", p.Y), new XAttribute("lon", p.X),
                new XElement(gpx + "name", w.Name), new XElement(gpx + "desc", w.Description));
        }

        static XElement GpxRoot(string file)
        {
            var root = XDocument.Load(file).Root;
            if (root.Name.LocalName != "gpx")
                throw new InvalidDataException("Not a GPX file: " + file);
            return root;
        }

        static Waypoint GpxWaypoint(XElement e)
        {
            var ns = e.Name.Namespace;
            return NewWaypoint((string)e.Element(ns + "name"), (double)e.Attribute("lat"), (double)e.Attribute("lon"),
                (string)e.Element(ns + "desc"), 4326);
        }

        static string TxtPoint(Waypoint w)
        {
            var p = new PointShape(w.X, w.Y).Project(w.SRS, 4326);
            return string.Join("\t", w.Name, p.Y.ToString("R", CultureInfo.InvariantCulture), p.X.ToString("R", CultureInfo.InvariantCulture), w.Description);
        }

        static Waypoint TxtWaypoint(string line, int srs)
        {
            var fields = line.Split('\t');
            if (fields.Length != 4)
                throw new InvalidDataException("Not a point line: " + line);
            return NewWaypoint(fields[0], double.Parse(fields[1], CultureInfo.InvariantCulture),
                double.Parse(fields[2], CultureInfo.InvariantCulture), fields[3], srs);
        }

        static Waypoint NewWaypoint(string name, double latitude, double longitude, string description, int srs)
        {
            return new Waypoint { Name = name, Description = description, X = longitude, Y = latitude, SRS = srs, CreateTime = DateTime.Now };
        }

        static Route NewRoute(string name, string description, IEnumerable<Waypoint> points)
        {
            var route = new Route { Name = name, Description = description, CreateTime = DateTime.Now, Visible = true };
            foreach (var w in points)
            {
                var rw = new RouteWaypoint { Route = route, Waypoint = w, IndexInRoute = route.RouteWaypoints.Count };
                route.RouteWaypoints.Add(rw);
                w.RouteWaypoints.Add(rw);
            }
            return route;
        }

        /// <summary>Imported waypoints are POIs; those the callback accepts are stored.</summary>
        static void ImportWaypoints(IEnumerable<Waypoint> waypoints, Func<NavisDAO, Waypoint, bool> callback)
        {
            var items = waypoints.ToList();
            using (var dao = new NavisDAO())
            {
                foreach (var w in items)
                {
                    w.IsPoi = true;
                    w.IsShared = true;
                    if (callback(dao, w))
                        dao.AddWaypoint(w);
                }
                dao.SaveChanges();
            }
        }

        static void ImportRoutes(IEnumerable<Route> routes, Func<NavisDAO, Route, bool> callback)
        {
            var items = routes.ToList();
            using (var dao = new NavisDAO())
            {
                foreach (var r in items.Where(r => callback(dao, r)))
                    dao.AddRoute(r);
                dao.SaveChanges();
            }
        }
    }
}
