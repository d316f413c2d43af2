// Stand-in for the host program's map view: a plain map in EPSG:3857 with the overlay canvas on
// top, panning, wheel zoom, the map's context menu and its single edit session.
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ThinkGeo.MapSuite.Core;
using ThinkGeo.MapSuite.WpfDesktopEdition;
using WELNEVEL.MapSuiteEx;
using WELNEVEL.MapSuiteEx.ProjectionExtensions;

namespace Host
{
    [Export(typeof(IMapView))]
    public class MapView : IMapView
    {
        /// <summary>The least width and height, in metres, that ZoomTo shows, so that an extent of no
        /// width or height gets a small size around its centre.</summary>
        const double MinExtentSize = 1000;

        string editSession;
        Point panStart;

        public MapView()
        {
            var map = new WpfMap { Background = Brushes.LightSteelBlue, CurrentExtent = new RectangleShape(0, 60, 30, 40).Project(4326, MapSRS) };
            // The overlay has no background: a click off its elements falls through to the map.
            GraphicsOverlay = new GraphicsOverlay { OverlayCanvas = new MapCanvas(map, MapSRS) };
            // Map and overlay fill the same cell, so they share the control's size and origin.
            MapControl = new MapViewControl
            {
                Map = map,
                Content = new Grid { ClipToBounds = true, Children = { map, GraphicsOverlay.OverlayCanvas } },
                ContextMenu = new ContextMenu(),
                Focusable = true
            };

            map.MouseLeftButtonDown += (s, e) =>
            {
                if (MapControl.MapAction != MapActionType.Pan && MapControl.MapAction != MapActionType.Normal)
                    return;
                panStart = e.GetPosition(map);
                map.CaptureMouse();
            };
            // The new centre is the point that lies as far from the old centre as the mouse moved,
            // the other way.
            map.MouseMove += (s, e) =>
            {
                if (!map.IsMouseCaptured)
                    return;
                var p = e.GetPosition(map);
                CenterAt(map.ToWorldCoordinate(new Point(map.ActualWidth / 2 + panStart.X - p.X, map.ActualHeight / 2 + panStart.Y - p.Y)));
                panStart = p;
            };
            map.MouseLeftButtonUp += (s, e) => map.ReleaseMouseCapture();
            MapControl.MouseWheel += (s, e) => Zoom(map.ToWorldCoordinate(e.GetPosition(map)), e.Delta > 0 ? 0.8 : 1.25);
            // Preview: runs before the plug-in's handlers, which may mark the events handled.
            MapControl.PreviewMouseMove += (s, e) =>
            {
                var wgs = new TPointShape(map.ToWorldCoordinate(e.GetPosition(map)), MapSRS).Project(4326);
                MouseWgsX = wgs.X;
                MouseWgsY = wgs.Y;
            };
            MapControl.PreviewMouseDown += (s, e) => MapControl.Focus();
            MapControl.KeyDown += (s, e) =>
            {
                if (e.Key != Key.Escape || editSession == null)
                    return;
                var id = editSession;
                editSession = null;
                EditReleased?.Invoke(this, new EditReleasedEventArgs(id));
            };
            // The host's map toolbar switches between panning and selecting (Normal); here an item
            // of the map's menu does, ticked while the map selects. A drag on the bare map pans in both.
            var select = new MenuItem { Header = "Select on the map" };
            select.Click += (s, e) => SetMapMode(MapControl.MapAction == MapActionType.Normal ? MapActionType.Pan : MapActionType.Normal);
            MapControl.ContextMenu.Items.Add(select);
            MapControl.ContextMenuOpening += (s, e) =>
            {
                ContextMenuPosition = Mouse.GetPosition(map);
                select.IsChecked = MapControl.MapAction == MapActionType.Normal;
            };
        }

        public MapViewControl MapControl { get; private set; }
        public GraphicsOverlay GraphicsOverlay { get; private set; }
        public int MapSRS { get { return 3857; } }
        public Point ContextMenuPosition { get; private set; }
        /// <summary>The stand-in never follows the vessel.</summary>
        public bool IsAutoPan { get { return false; } }
        public double MouseWgsX { get; private set; }
        public double MouseWgsY { get; private set; }

        /// <summary>Raised only when the host ends the session (Escape on the map), not by ReleaseEdit.</summary>
        public event EventHandler<EditReleasedEventArgs> EditReleased;

        public PointShape ToWorldCoordinate(Point screen)
        {
            return MapControl.Map.ToWorldCoordinate(screen);
        }

        public void AddContextMenuItem(MenuItem item)
        {
            MapControl.ContextMenu.Items.Add(item);
        }

        public void RemoveContextMenuItem(MenuItem item)
        {
            MapControl.ContextMenu.Items.Remove(item);
        }

        public void SetMapMode(MapActionType mode)
        {
            MapControl.MapAction = mode;
        }

        /// <summary>Moves the extent, keeping its size; a TPointShape may come in its own SRS.</summary>
        public void CenterAt(PointShape center)
        {
            var c = center is TPointShape t ? t.Project(MapSRS) : center;
            var extent = MapControl.Map.CurrentExtent;
            var halfWidth = (extent.LowerRightPoint.X - extent.UpperLeftPoint.X) / 2;
            var halfHeight = (extent.UpperLeftPoint.Y - extent.LowerRightPoint.Y) / 2;
            MapControl.Map.CurrentExtent = new RectangleShape(c.X - halfWidth, c.Y + halfHeight, c.X + halfWidth, c.Y - halfHeight);
        }

        /// <summary>Shows the whole extent, widened about its centre to the map's width-to-height
        /// ratio so that it is not distorted; the stand-in does not animate.</summary>
        public void ZoomTo(RectangleShape extent, bool animate)
        {
            var ul = extent.UpperLeftPoint;
            var lr = extent.LowerRightPoint;
            var width = Math.Max(lr.X - ul.X, MinExtentSize);
            var height = Math.Max(ul.Y - lr.Y, MinExtentSize);
            var ratio = MapControl.Map.ActualWidth / MapControl.Map.ActualHeight;
            if (width / height < ratio)
                width = height * ratio;
            else
                height = width / ratio;
            double x = (ul.X + lr.X) / 2, y = (ul.Y + lr.Y) / 2;
            MapControl.Map.CurrentExtent = new RectangleShape(x - width / 2, y + height / 2, x + width / 2, y - height / 2);
        }

        public bool AcquireEdit(string editSessionId)
        {
            if (editSession != null && editSession != editSessionId)
                return false;
            editSession = editSessionId;
            return true;
        }

        public void ReleaseEdit(string editSessionId)
        {
            if (editSession == editSessionId)
                editSession = null;
        }

        /// <summary>Scales the extent by factor about the world point p, which stays where it is on screen.</summary>
        void Zoom(PointShape p, double factor)
        {
            var ul = MapControl.Map.CurrentExtent.UpperLeftPoint;
            var lr = MapControl.Map.CurrentExtent.LowerRightPoint;
            MapControl.Map.CurrentExtent = new RectangleShape(p.X + (ul.X - p.X) * factor, p.Y + (ul.Y - p.Y) * factor,
                p.X + (lr.X - p.X) * factor, p.Y + (lr.Y - p.Y) * factor);
        }
    }
}
