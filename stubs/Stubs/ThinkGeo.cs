// Stand-in for the third-party map library (ThinkGeo Map Suite, WPF desktop edition): the shapes
// and the map control that the host's map view is built on. Called members only.
using System;
using System.Windows;
using System.Windows.Controls;

namespace ThinkGeo.MapSuite.Core
{
    public class PointShape
    {
        public PointShape()
        {
        }

        public PointShape(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public class RectangleShape
    {
        public RectangleShape(double upperLeftX, double upperLeftY, double lowerRightX, double lowerRightY)
        {
            UpperLeftPoint = new PointShape(upperLeftX, upperLeftY);
            LowerRightPoint = new PointShape(lowerRightX, lowerRightY);
        }

        public PointShape UpperLeftPoint { get; private set; }
        public PointShape LowerRightPoint { get; private set; }
    }
}

namespace ThinkGeo.MapSuite.WpfDesktopEdition
{
    using ThinkGeo.MapSuite.Core;

    /// <summary>The map control: a linear transform between screen pixels and world
    /// coordinates over CurrentExtent.</summary>
    public class WpfMap : Canvas
    {
        RectangleShape currentExtent;

        public event EventHandler CurrentExtentChanged;

        public RectangleShape CurrentExtent
        {
            get { return currentExtent; }
            set
            {
                currentExtent = value;
                CurrentExtentChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public PointShape ToWorldCoordinate(Point screen)
        {
            var ul = CurrentExtent.UpperLeftPoint;
            var lr = CurrentExtent.LowerRightPoint;
            return new PointShape(ul.X + screen.X / ActualWidth * (lr.X - ul.X),
                ul.Y + screen.Y / ActualHeight * (lr.Y - ul.Y));
        }

        public Point ToScreenCoordinate(PointShape world)
        {
            var ul = CurrentExtent.UpperLeftPoint;
            var lr = CurrentExtent.LowerRightPoint;
            return new Point((world.X - ul.X) / (lr.X - ul.X) * ActualWidth,
                (world.Y - ul.Y) / (lr.Y - ul.Y) * ActualHeight);
        }
    }
}
