// Stand-in for the host's WELNEVEL.MapSuiteEx library: the map view contract that the host hands
// to plug-ins, the map elements and the projections between EPSG:4326 and EPSG:3857.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using ThinkGeo.MapSuite.Core;
using ThinkGeo.MapSuite.WpfDesktopEdition;
using WELNEVEL.MapSuiteEx.ProjectionExtensions;

namespace WELNEVEL.MapSuiteEx
{
    public enum MapActionType
    {
        Pan,
        Normal,
        CustomShapeFeatureLayerEditing,
        DynamicIO
    }

    public enum PositionOrigin
    {
        Center,
        BottomCenter
    }

    public class EditReleasedEventArgs : EventArgs
    {
        public EditReleasedEventArgs(string releasedEditSessionId)
        {
            ReleasedEditSessionId = releasedEditSessionId;
        }

        public string ReleasedEditSessionId { get; private set; }
    }

    /// <summary>The map view that the host hands to plug-ins.</summary>
    public interface IMapView
    {
        MapViewControl MapControl { get; }
        GraphicsOverlay GraphicsOverlay { get; }
        /// <summary>EPSG code of the map's world coordinates.</summary>
        int MapSRS { get; }
        /// <summary>Screen position where the map's context menu was opened.</summary>
        Point ContextMenuPosition { get; }
        bool IsAutoPan { get; }
        double MouseWgsX { get; }
        double MouseWgsY { get; }
        event EventHandler<EditReleasedEventArgs> EditReleased;
        PointShape ToWorldCoordinate(Point screen);
        void AddContextMenuItem(MenuItem item);
        void RemoveContextMenuItem(MenuItem item);
        void SetMapMode(MapActionType mode);
        void CenterAt(PointShape center);
        void ZoomTo(RectangleShape extent, bool animate);
        /// <summary>Takes the map's single edit session; false when another session holds it.</summary>
        bool AcquireEdit(string editSessionId);
        void ReleaseEdit(string editSessionId);
    }

    /// <summary>The control that holds the map.</summary>
    public class MapViewControl : UserControl
    {
        public MapActionType MapAction { get; set; }
        public WpfMap Map { get; set; }
    }

    public class GraphicsOverlay
    {
        public MapCanvas OverlayCanvas { get; set; }
    }

    /// <summary>A point with the EPSG code of its coordinates.</summary>
    public class TPointShape : PointShape
    {
        public TPointShape(double x, double y, int srs) : base(x, y)
        {
            SRS = srs;
        }

        public TPointShape(PointShape point, int srs) : this(point.X, point.Y, srs)
        {
        }

        public int SRS { get; private set; }

        public TPointShape Project(int toSrs)
        {
            return new TPointShape(this.Project(SRS, toSrs), toSrs);
        }
    }

    /// <summary>The map's overlay panel: places each child at its world Position.</summary>
    public class MapCanvas : Canvas
    {
        public static readonly DependencyProperty PositionProperty = DependencyProperty.RegisterAttached("Position",
            typeof(TPointShape), typeof(MapCanvas), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsParentArrange));

        public static readonly DependencyProperty PositionOriginProperty = DependencyProperty.RegisterAttached("PositionOrigin",
            typeof(PositionOrigin), typeof(MapCanvas), new FrameworkPropertyMetadata(PositionOrigin.Center, FrameworkPropertyMetadataOptions.AffectsParentArrange));

        public MapCanvas(WpfMap map, int mapSrs)
        {
            Map = map;
            MapSRS = mapSrs;
            map.CurrentExtentChanged += (s, e) => InvalidateArrange();
        }

        /// <summary>The map whose transform places the children; it lies under this canvas, same size and origin.</summary>
        public WpfMap Map { get; private set; }

        /// <summary>EPSG code of the map's world coordinates.</summary>
        public int MapSRS { get; private set; }

        /// <summary>Spreads each MapLine over the whole canvas and puts every other child with its
        /// PositionOrigin at its Position.</summary>
        protected override Size ArrangeOverride(Size arrangeSize)
        {
            foreach (UIElement child in InternalChildren)
            {
                var line = child as MapLine;
                if (line != null)
                {
                    var srs = line.SRS == 0 ? MapSRS : line.SRS;
                    line.SetScreenEnds(ToScreen(new TPointShape(line.X1, line.Y1, srs)), ToScreen(new TPointShape(line.X2, line.Y2, srs)));
                    line.Arrange(new Rect(arrangeSize));
                    continue;
                }
                var p = ToScreen((TPointShape)child.GetValue(PositionProperty));
                var size = child.DesiredSize;
                var top = (PositionOrigin)child.GetValue(PositionOriginProperty) == PositionOrigin.Center ? p.Y - size.Height / 2 : p.Y - size.Height;
                child.Arrange(new Rect(new Point(p.X - size.Width / 2, top), size));
            }
            return arrangeSize;
        }

        Point ToScreen(TPointShape point)
        {
            return Map.ToScreenCoordinate(point.Project(MapSRS));
        }
    }

    /// <summary>A line between two world points given in SRS.</summary>
    public class MapLine : Shape
    {
        public static readonly DependencyProperty X1Property = DependencyProperty.Register("X1", typeof(double), typeof(MapLine),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsParentArrange));
        public static readonly DependencyProperty Y1Property = DependencyProperty.Register("Y1", typeof(double), typeof(MapLine),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsParentArrange));
        public static readonly DependencyProperty X2Property = DependencyProperty.Register("X2", typeof(double), typeof(MapLine),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsParentArrange));
        public static readonly DependencyProperty Y2Property = DependencyProperty.Register("Y2", typeof(double), typeof(MapLine),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsParentArrange));

        public MapLine()
        {
        }

        public MapLine(double x1, double y1, double x2, double y2)
        {
            X1 = x1;
            Y1 = y1;
            X2 = x2;
            Y2 = y2;
        }

        public double X1 { get { return (double)GetValue(X1Property); } set { SetValue(X1Property, value); } }
        public double Y1 { get { return (double)GetValue(Y1Property); } set { SetValue(Y1Property, value); } }
        public double X2 { get { return (double)GetValue(X2Property); } set { SetValue(X2Property, value); } }
        public double Y2 { get { return (double)GetValue(Y2Property); } set { SetValue(Y2Property, value); } }

        /// <summary>EPSG code of X1..Y2; the map's own SRS when not set.</summary>
        public int SRS { get; set; }

        /// <summary>One geometry, changed in place: the drawing follows it without a new measure.</summary>
        readonly LineGeometry geometry = new LineGeometry();

        /// <summary>Sets the ends on screen; called by the overlay canvas.</summary>
        internal void SetScreenEnds(Point start, Point end)
        {
            geometry.StartPoint = start;
            geometry.EndPoint = end;
        }

        protected override Geometry DefiningGeometry
        {
            get { return geometry; }
        }
    }

    /// <summary>A map element that the user can drag while IsDraggingEnabled.</summary>
    public class DraggableContainer : ContentControl
    {
        public static readonly DependencyProperty IsDraggingEnabledProperty = DependencyProperty.Register("IsDraggingEnabled",
            typeof(bool), typeof(DraggableContainer), new FrameworkPropertyMetadata(false));

        public bool IsDraggingEnabled
        {
            get { return (bool)GetValue(IsDraggingEnabledProperty); }
            set { SetValue(IsDraggingEnabledProperty, value); }
        }

        /// <summary>Starts a drag; handled, so that the map does not take the click.</summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (IsDraggingEnabled)
                e.Handled = CaptureMouse();
        }

        /// <summary>While dragging, puts the Position under the mouse; its binding writes it back.</summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (IsMouseCaptured)
            {
                var canvas = (MapCanvas)Parent;
                var world = canvas.Map.ToWorldCoordinate(e.GetPosition(canvas.Map));
                SetCurrentValue(MapCanvas.PositionProperty, new TPointShape(world, canvas.MapSRS));
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            ReleaseMouseCapture();
        }
    }

    /// <summary>The marker of a waypoint.</summary>
    public class WaypointElement : DraggableContainer
    {
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register("IsSelected",
            typeof(bool), typeof(WaypointElement), new FrameworkPropertyMetadata(false,
                (d, e) => ((WaypointElement)d).Effect = (bool)e.NewValue ? new DropShadowEffect { Color = Colors.Yellow, ShadowDepth = 0, BlurRadius = 12 } : null));

        public WaypointElement()
        {
            Image = new Image { Width = 16, Height = 16 };
            Content = Image;
        }

        public Image Image { get; private set; }

        /// <summary>Blinks the marker to draw the eye to it.</summary>
        public void Flash()
        {
            BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.2)) { AutoReverse = true, RepeatBehavior = new RepeatBehavior(3), FillBehavior = FillBehavior.Stop });
        }
    }

    /// <summary>Joins a waypoint's X, Y and SRS into the TPointShape of MapCanvas.Position and back.</summary>
    public class XYToPointShapeConverter : IMultiValueConverter
    {
        int srs;

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            srs = (int)values[2];
            return new TPointShape((double)values[0], (double)values[1], srs);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            var point = ((TPointShape)value).Project(srs);
            return new object[] { point.X, point.Y, Binding.DoNothing };
        }
    }
}

namespace WELNEVEL.MapSuiteEx.ProjectionExtensions
{
    /// <summary>Projections between EPSG:4326 (WGS84 degrees) and EPSG:3857 (spherical Mercator metres).</summary>
    public static class ProjectionExtensions
    {
        const double EarthRadius = 6378137.0;

        public static PointShape Project(this PointShape point, int fromSrs, int toSrs)
        {
            if (fromSrs == toSrs)
                return new PointShape(point.X, point.Y);
            if (fromSrs == 4326 && toSrs == 3857)
                return new PointShape(EarthRadius * point.X * Math.PI / 180,
                    EarthRadius * Math.Log(Math.Tan(Math.PI / 4 + point.Y * Math.PI / 360)));
            if (fromSrs == 3857 && toSrs == 4326)
                return new PointShape(point.X / EarthRadius * 180 / Math.PI,
                    (2 * Math.Atan(Math.Exp(point.Y / EarthRadius)) - Math.PI / 2) * 180 / Math.PI);
            throw new NotSupportedException(string.Format("Projection from EPSG:{0} to EPSG:{1}", fromSrs, toSrs));
        }

        public static T Project<T>(this PointShape point, int fromSrs, int toSrs) where T : PointShape, new()
        {
            var projected = point.Project(fromSrs, toSrs);
            return new T { X = projected.X, Y = projected.Y };
        }

        public static RectangleShape Project(this RectangleShape rectangle, int fromSrs, int toSrs)
        {
            var ul = rectangle.UpperLeftPoint.Project(fromSrs, toSrs);
            var lr = rectangle.LowerRightPoint.Project(fromSrs, toSrs);
            return new RectangleShape(ul.X, ul.Y, lr.X, lr.Y);
        }
    }
}
