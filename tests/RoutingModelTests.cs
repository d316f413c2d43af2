/*
 * Drives RoutingModel through its public calls against a fresh XML store in a temporary directory
 * per test. It checks route waypoint numbering, the links between routes, waypoints and POIs, and
 * what survives a reload. The constructor must set the static NavisDAO.StorePath before
 * Init(false), and Dispose deletes the directory with the store. Reloaded builds a second model
 * with Init(true) to see what reached the store, and StoredWaypoints counts waypoint rows in the
 * file directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using WELNEVEL.NAVIS.NavisDb;
using WELNEVEL.NAVIS.NavisDb.DataAccess;
using WELNEVEL.NAVIS.Plugins.RoutingPlugin;
using Xunit;

/// <summary>
/// The model as the windows call it, on a fresh store per test. One class, so its tests (which set
/// the static StorePath) run one after another.
/// </summary>
public class RoutingModelTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    readonly RoutingModel m = new RoutingModel();
    /// <summary>
    /// Counts the waypoints made by Wpt, so each one gets its own X.
    /// </summary>
    int n;

    public RoutingModelTests()
    {
        Directory.CreateDirectory(dir);
        NavisDAO.StorePath = Path.Combine(dir, "store.xml");
        m.Init(false);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    /// <summary>A new waypoint, each at its own position.</summary>
    Waypoint Wpt(string name)
    {
        // n is incremented before use, so the first call gives X 14.01 and the second 14.02.
        return new Waypoint { Name = name, X = 14 + ++n * 0.01, Y = 50, SRS = 4326 };
    }

    Route NewRoute(string name, params Waypoint[] wpts)
    {
        var route = new Route { Name = name };
        m.AddRoute(route);
        foreach (var w in wpts)
            m.AddWaypoint(route, w);
        return route;
    }

    /// <summary>Index and name of each route waypoint, in route order: "0A,1B".</summary>
    static string Names(Route route)
    {
        // Sorting by IndexInRoute shows the stored numbering rather than list order: A, B, C
        // numbered 0 to 2 give "0A,1B,2C".
        return string.Join(",", route.RouteWaypoints.OrderBy(rw => rw.IndexInRoute).Select(rw => rw.IndexInRoute + rw.Waypoint.Name));
    }

    static RouteWaypoint At(Route route, int index)
    {
        // Single throws when no route waypoint, or more than one, carries the index, so a gap or
        // duplicate in the numbering fails the test.
        return route.RouteWaypoints.Single(rw => rw.IndexInRoute == index);
    }

    static RoutingModel Reloaded()
    {
        var model = new RoutingModel();
        model.Init(true);
        return model;
    }

    /// <summary>Waypoint rows in the store file, routes' and POIs' alike.</summary>
    static int StoredWaypoints()
    {
        return XDocument.Load(NavisDAO.StorePath).Root.Elements("waypoint").Count();
    }

    [Fact]
    public void AddAndInsertNumberFromZeroLinkAndStore()
    {
        var a = Wpt("A");
        var route = NewRoute("R", a, Wpt("B"));
        // A and B start as 0A,1B. Inserting C at 0 gives 0C,1A,2B, and D at 2 gives 0C,1A,2D,3B.
        m.InsertWaypoint(route, Wpt("C"), 0);
        var d = m.InsertWaypoint(route, Wpt("D"), 2);
        // Adding A a second time appends 4A, and A, now in the route twice, is expected to be
        // shared.
        m.AddWaypoint(route, a);
        m.SaveChanges();

        Assert.Same(route, m.CurrentRoute);
        Assert.Equal("0C,1A,2D,3B,4A", Names(route));
        Assert.Same(route, d.Route);
        Assert.Contains(d, route.RouteWaypoints);
        Assert.Contains(d, d.Waypoint.RouteWaypoints);
        Assert.True(a.IsShared);
        Assert.Equal("0C,1A,2D,3B,4A", Names(Reloaded().HandledRoutes.Single()));
    }

    [Fact]
    public void ReverseNumbersBackwards()
    {
        var route = NewRoute("R", Wpt("A"), Wpt("B"), Wpt("C"));
        m.ReverseRoute(route);
        Assert.Equal("0C,1B,2A", Names(route));
    }

    [Fact]
    public void CloseAppendsACopyOfTheFirstAndOpenRemovesIt()
    {
        var route = NewRoute("R", Wpt("A"), Wpt("B"), Wpt("C"));
        m.MakeRouteClosed(route);
        Assert.True(route.IsClosed);
        Assert.Equal("0A,1B,2C,3A", Names(route));
        // Closing the route appends a copy of the first waypoint, not the same object.
        Assert.NotSame(At(route, 0).Waypoint, At(route, 3).Waypoint);

        m.MakeClosedRouteOpen(route);
        m.SaveChanges();
        Assert.Equal("0A,1B,2C", Names(route));
        // Once the route is opened and saved, the copy is gone from the store and only A, B and C
        // remain.
        Assert.Equal(3, StoredWaypoints());
    }

    [Fact]
    public void RemoveRouteWaypointClosesTheGapDropsAPlainWaypointAndFreesAPoi()
    {
        var poi = Wpt("P");
        m.AddPoi(poi);
        var route = NewRoute("R", Wpt("A"), Wpt("B"), poi, Wpt("C"));
        m.SaveChanges();
        Assert.Equal(WaypointTypeEnum.Attached, poi.WaypointType);

        // The first call removes B at index 1. The gap closes, so the POI moves to index 1 and the
        // second call removes it.
        m.RemoveRouteWaypoint(route, At(route, 1));
        m.RemoveRouteWaypoint(route, At(route, 1));
        m.SaveChanges();

        Assert.Equal("0A,1C", Names(route));
        Assert.Empty(poi.RouteWaypoints);
        Assert.Equal(WaypointTypeEnum.Normal, poi.WaypointType);
        // A and C remain, and P stays as a POI. B is dropped from the store.
        Assert.Equal(3, StoredWaypoints());
    }

    [Fact]
    public void RemoveRouteKeepsWaypointsThatOthersUse()
    {
        var poi = Wpt("P");
        m.AddPoi(poi);
        var shared = Wpt("S");
        var other = NewRoute("R2", shared, Wpt("B"));
        var route = NewRoute("R1", Wpt("A"), shared, poi);
        m.SaveChanges();

        m.RemoveRoute(route);
        m.SaveChanges();

        Assert.Null(m.CurrentRoute);
        Assert.Equal(new[] { other }, m.HandledRoutes);
        Assert.Single(shared.RouteWaypoints);
        Assert.Equal(WaypointTypeEnum.Normal, poi.WaypointType);
        Assert.Equal("R2", Reloaded().HandledRoutes.Single().Name);
        // S and B remain for R2, and P remains as a POI. A, used only by R1, is dropped.
        Assert.Equal(3, StoredWaypoints());
    }

    [Fact]
    public void DuplicateReusesSharedWaypointsAndCopiesTheOthers()
    {
        var shared = Wpt("S");
        var route = NewRoute("R", Wpt("A"), shared);
        route.Description = "d";
        NewRoute("R2", shared);
        m.SaveChanges();

        m.DuplicateRoute(route);
        // The handled lists are refreshed before the copy is read from them.
        m.Init(false);

        var copy = m.HandledRoutes.Last();
        Assert.NotEqual(route.Name, copy.Name);
        Assert.Equal("d", copy.Description);
        Assert.Equal("0A,1S", Names(copy));
        // A belongs to one route only, so it is copied. S is also used by R2, so it is reused.
        Assert.NotSame(route.Waypoints[0], copy.Waypoints[0]);
        Assert.Same(shared, copy.Waypoints[1]);
    }

    [Fact]
    public void AddPoiStoresAndHandlesIt()
    {
        var poi = Wpt("P");
        m.AddPoi(poi);
        Assert.True(poi.IsPoi);
        Assert.Contains(poi, m.HandledPois);
        Assert.Equal("P", Reloaded().HandledPois.Single().Name);
    }

    [Fact]
    public void ConvertMakesAnAttachedPoiWithoutHandlingIt()
    {
        var a = Wpt("A");
        NewRoute("R", a, Wpt("B"));
        m.ConvertWaypointToPoi(a);

        Assert.True(a.IsPoi && a.IsShared);
        Assert.Equal(WaypointTypeEnum.Attached, a.WaypointType);
        // The converted POI is not added to this model's handled list, but a reload lists it.
        Assert.Empty(m.HandledPois);
        Assert.Equal("A", Reloaded().HandledPois.Single().Name);
    }

    [Fact]
    public void DetachTakesAPoiOutOfEveryRoute()
    {
        var poi = Wpt("P");
        m.AddPoi(poi);
        var r1 = NewRoute("R1", Wpt("A"), poi, Wpt("B"));
        var r2 = NewRoute("R2", poi, Wpt("C"));

        m.DetachWaypoint(poi);

        Assert.Equal("0A,1B", Names(r1));
        Assert.Equal("0C", Names(r2));
        Assert.Empty(poi.RouteWaypoints);
        Assert.True(poi.IsPoi);
        Assert.Equal(WaypointTypeEnum.Normal, poi.WaypointType);
    }

    [Fact]
    public void RemovePoiDropsALoneOneAndLeavesEachRouteAPlainWaypoint()
    {
        var lone = Wpt("L");
        m.AddPoi(lone);
        var poi = Wpt("P");
        m.AddPoi(poi);
        var r1 = NewRoute("R1", Wpt("A"), poi);
        var r2 = NewRoute("R2", poi, Wpt("B"));
        m.SaveChanges();

        // A POI in no route gives an empty list.
        Assert.Empty(m.RemovePoi(lone));
        Assert.True(lone.IsPoi);
        List<RouteWaypoint> held = m.RemovePoi(poi);
        m.SaveChanges();

        Assert.Empty(m.HandledPois);
        // The returned route waypoints come in route order. R1 keeps the original P as a plain
        // waypoint, and R2 gets a new waypoint of its own.
        Assert.Equal(new[] { r1, r2 }, held.Select(rw => rw.Route));
        Assert.Same(held[0], poi.RouteWaypoints.Single());
        Assert.False(poi.IsPoi || poi.IsShared);
        Assert.Equal(WaypointTypeEnum.Normal, poi.WaypointType);
        Assert.NotSame(poi, held[1].Waypoint);
        Assert.Same(held[1], held[1].Waypoint.RouteWaypoints.Single());
        Assert.Empty(Reloaded().HandledPois);
        // The four waypoints are A, B, the former POI P and R2's new copy. The lone POI is gone.
        Assert.Equal(4, StoredWaypoints());
    }

    [Fact]
    public void UndoPutsAMovedWaypointBack()
    {
        var a = Wpt("A");
        var route = NewRoute("R", Wpt("O"), a);
        m.SaveChanges();
        route.UpdateRouteLength();
        double x = a.X, length = route.Length;

        // DraggingWaypoint holds the position before the drag, with the same WaypointId as a. Undo
        // is expected to restore X and the route length from it.
        m.DraggingWaypoint = new Waypoint { X = a.X, Y = a.Y, SRS = a.SRS, WaypointId = a.WaypointId };
        a.X += 1;
        route.UpdateRouteLength();
        m.CurrentWpt = a;
        Assert.True(m.CanUndoWptMove);
        Assert.True(m.CanReloadDb);

        m.UndoWptMove();
        Assert.Equal(x, a.X);
        Assert.Equal(length, route.Length);
        Assert.False(m.CanUndoWptMove);
    }

    [Fact]
    public void FullInitDropsAnUnsavedEdit()
    {
        var route = NewRoute("R", Wpt("A"));
        m.SaveChanges();
        route.Name = "changed";
        m.RemoveRouteWaypoint(route, At(route, 0));
        var raised = new List<string>();
        m.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

        m.Init(true);

        var fresh = m.HandledRoutes.Single();
        Assert.Equal("R", fresh.Name);
        Assert.Equal("0A", Names(fresh));
        Assert.False(m.CanReloadDb);
        // A full Init raises exactly these two notifications, in this order.
        Assert.Equal(new[] { "HandledRoutes", "HandledPois" }, raised);
    }

    [Fact]
    public void InitAddsRoutesAndPoisImportedFromGpx()
    {
        var route = NewRoute("R", Wpt("A"), Wpt("B"));
        var poi = Wpt("P");
        m.AddPoi(poi);
        string routesFile = Path.Combine(dir, "routes.gpx"), poisFile = Path.Combine(dir, "pois.gpx");
        NavisDbImpExp.ExportRoutesToGpx(new[] { route }, routesFile);
        NavisDbImpExp.ExportWaypointsToGpx(new[] { poi }, poisFile);
        // Each callback gives the imported item a name that is unique in the store and returns
        // true to accept it.
        NavisDbImpExp.ImportRoutesFromGpx(routesFile, (dao, r) => { r.Name = dao.GetRouteUniqueName(r.Name); return true; });
        NavisDbImpExp.ImportWaypointsFromGpx(poisFile, (dao, w) => { w.Name = dao.GetWaypointUniqueName(w.Name); return true; });

        // Init(false) keeps the model's existing instances first and appends the imported route
        // and POI after them.
        m.Init(false);

        Assert.Equal(2, m.HandledRoutes.Count);
        Assert.Same(route, m.HandledRoutes[0]);
        Assert.Equal("0A,1B", Names(m.HandledRoutes[1]));
        Assert.Equal(2, m.HandledPois.Count);
        Assert.Same(poi, m.HandledPois[0]);
    }
}
