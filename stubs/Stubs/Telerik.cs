// Stand-in for the third-party grid library (Telerik UI for WPF): RadGridView as a WPF DataGrid
// with the members that the plug-in calls.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]

namespace Telerik.Windows.Controls
{
    public enum ExportFormat
    {
        Html
    }

    public class GridViewExportOptions
    {
        public ExportFormat Format { get; set; }
        public bool ShowColumnHeaders { get; set; }
        public Encoding Encoding { get; set; }
    }

    public class SelectionChangeEventArgs : EventArgs
    {
        public SelectionChangeEventArgs(IList addedItems, IList removedItems)
        {
            AddedItems = addedItems;
            RemovedItems = removedItems;
        }

        public IList AddedItems { get; private set; }
        public IList RemovedItems { get; private set; }
    }

    /// <summary>A text column bound through DataMemberBinding; IsVisible shows or collapses it.</summary>
    public class GridViewDataColumn : DataGridTextColumn
    {
        public Binding DataMemberBinding
        {
            get { return (Binding)Binding; }
            set { Binding = value; }
        }

        public bool IsVisible
        {
            get { return Visibility == Visibility.Visible; }
            set { Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }
    }

    /// <summary>The grid's columns, kept in step with the DataGrid's own.</summary>
    public class GridViewColumnCollection : Collection<GridViewDataColumn>
    {
        readonly ObservableCollection<DataGridColumn> gridColumns;

        public GridViewColumnCollection(ObservableCollection<DataGridColumn> gridColumns)
        {
            this.gridColumns = gridColumns;
        }

        protected override void InsertItem(int index, GridViewDataColumn item)
        {
            base.InsertItem(index, item);
            // Only insertion is copied into the DataGrid's columns, so removing or replacing a
            // column here leaves the DataGrid unchanged, unlike the real grid.
            gridColumns.Insert(index, item);
        }
    }

    public class RadGridView : DataGrid
    {
        readonly GridViewColumnCollection columns;

        /// <summary>No blank new-item row: the grid lists only its items, as the real grid does.</summary>
        public RadGridView()
        {
            columns = new GridViewColumnCollection(base.Columns);
            CanUserAddRows = false;
        }

        public new GridViewColumnCollection Columns
        {
            get { return columns; }
        }

        /// <summary>A DataGrid has no group panel: kept for the XAML that sets it.</summary>
        public bool ShowGroupPanel { get; set; }

        public new event EventHandler<SelectionChangeEventArgs> SelectionChanged;

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            SelectionChanged?.Invoke(this, new SelectionChangeEventArgs(e.AddedItems, e.RemovedItems));
        }

        /// <summary>Writes the visible columns and the rows in view order as an HTML table.</summary>
        public void Export(Stream stream, GridViewExportOptions options)
        {
            // The stub ignores options.Format and always writes an HTML table, while the real grid
            // writes the format it is given.
            var columns = Columns.Where(c => c.IsVisible).ToList();
            var html = new StringBuilder("<table>");
            if (options.ShowColumnHeaders)
                html.Append("<tr>").Append(string.Concat(columns.Select(c => "<th>" + WebUtility.HtmlEncode(Convert.ToString(c.Header, CultureInfo.CurrentCulture)) + "</th>"))).Append("</tr>");
            foreach (var item in Items)
                html.Append("<tr>").Append(string.Concat(columns.Select(c => "<td>" + WebUtility.HtmlEncode(CellText(item, c.DataMemberBinding.Path.Path)) + "</td>"))).Append("</tr>");
            html.Append("</table>");
            var bytes = (options.Encoding ?? Encoding.UTF8).GetBytes(html.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }

        static string CellText(object item, string path)
        {
            foreach (var name in path.Split('.'))
                item = item == null ? null : item.GetType().GetProperty(name).GetValue(item, null);
            return Convert.ToString(item, CultureInfo.CurrentCulture);
        }
    }

    /// <summary>true shows, false collapses.</summary>
    public class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (bool)value ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
