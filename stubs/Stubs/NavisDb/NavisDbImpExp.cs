// Stand-in for the host's import and export of routes and waypoints (WELNEVEL.NAVIS.NavisDb).
using System;
using System.Collections.Generic;
using WELNEVEL.NAVIS.NavisDb.DataAccess;

namespace WELNEVEL.NAVIS.NavisDb
{
    public static class NavisDbImpExp
    {
        public static void ExportWaypointsToGpx(IEnumerable<Waypoint> waypoints, string file) { throw new NotImplementedException(); }
        public static void ExportWaypointsToTxt(IEnumerable<Waypoint> waypoints, string routeName, string file, bool append) { throw new NotImplementedException(); }
        public static void ExportRoutesToGpx(IEnumerable<Route> routes, string file) { throw new NotImplementedException(); }
        public static void ExportRoutesToTxt(IEnumerable<Route> routes, string file) { throw new NotImplementedException(); }
        public static void ImportWaypointsFromGpx(string file, Func<NavisDAO, Waypoint, bool> callback) { throw new NotImplementedException(); }
        public static void ImportWaypointsFromTxt(string file, int srs, Func<NavisDAO, Waypoint, bool> callback) { throw new NotImplementedException(); }
        public static void ImportRoutesFromGpx(string file, Func<NavisDAO, Route, bool> callback) { throw new NotImplementedException(); }
        public static void ImportRoutesFromTxt(string file, int srs, Func<NavisDAO, Route, bool> callback) { throw new NotImplementedException(); }
    }
}
