// Stand-in for the host's WELNEVEL.NAVIS.Commons library: general settings and the converters
// that the plug-in's bindings use.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using WELNEVEL.Framework.Rawe.Core;
using WELNEVEL.NAVIS.NavisDb;

namespace WELNEVEL.NAVIS.Commons
{
    public class GeneralProperties : APluginProperties<GeneralProperties>
    {
        public string MainWindowTitle { get; set; }
    }

    /// <summary>A bearing in degrees as text, e.g. "045°".</summary>
    public class CourseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return string.Format(culture, "{0:000}°", value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>A distance in nautical miles as text, e.g. "1.25 NM".</summary>
    public class DistanceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return string.Format(culture, "{0:0.00} NM", value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>Negated: false shows, true collapses.</summary>
    public class NBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (bool)value ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (Visibility)value != Visibility.Visible;
        }
    }

    /// <summary>The marker image of a waypoint type (plain grey placeholder icons of this stand-in, so that markers can be seen and clicked).</summary>
    public class WaypointImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new BitmapImage(new Uri("pack://application:,,,/Stubs;component/icons/wpt-" + value.ToString().ToLowerInvariant() + ".png"));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

namespace WELNEVEL.NAVIS.DbCommons
{
    /// <summary>The plug-in imports this namespace and uses none of its types.</summary>
    static class NamespaceMarker
    {
    }
}
