// Stand-in for the host's data access (WELNEVEL.NAVIS.NavisDb.DataAccess): one store for the
// whole program, kept in one XML file; each NavisDAO is a unit of work over it.
using System;
using System.Collections.Generic;

namespace WELNEVEL.NAVIS.NavisDb.DataAccess
{
    public class NavisDAO : IDisposable
    {
        /// <summary>Path of the store file.</summary>
        public static string StorePath { get; set; }

        /// <summary>The saved routes, linked with their route waypoints and waypoints.</summary>
        public IEnumerable<Route> Routes { get { throw new NotImplementedException(); } }

        /// <summary>The saved waypoints that are POIs.</summary>
        public IEnumerable<Waypoint> Pois { get { throw new NotImplementedException(); } }

        public void AddRoute(Route route) { throw new NotImplementedException(); }
        public void AddWaypoint(Waypoint waypoint) { throw new NotImplementedException(); }
        public void DeleteRoute(Route route) { throw new NotImplementedException(); }
        public void DeleteWaypoint(Waypoint waypoint) { throw new NotImplementedException(); }
        public void SaveChanges() { throw new NotImplementedException(); }
        public Route FindRouteById(int id) { throw new NotImplementedException(); }
        public bool RouteNameExists(string name) { throw new NotImplementedException(); }
        public string GetRouteUniqueName(string name) { throw new NotImplementedException(); }
        public bool WaypointNameExists(string name) { throw new NotImplementedException(); }
        public string GetWaypointUniqueName(string name) { throw new NotImplementedException(); }
        public bool CheckWaypointNameExists(string name, int id, out string newName) { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
