using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows.Controls;

namespace WELNEVEL.NAVIS.Plugins.RoutingPlugin
{
    /// <summary>
    /// The plug-in's settings: the layout of the route-detail grid (column widths, order and
    /// sort), stored by SaveGridSettings and put back on a grid by ApplyGridSettings.
    /// </summary>
    [Export]
    public class RoutingPluginProperties
    {
        List<DataGridLength> _columnWidths;
        List<int> _columnOrder;
        List<SortDescription> _sort;

        public void ApplyGridSettings(ref DataGrid grid)
        {
            if (_columnWidths == null)
                return;

            for (int i = 0; i < grid.Columns.Count; i++)
                grid.Columns[i].Width = _columnWidths[i];
            // Placing the columns in the order of their stored positions leaves each one there.
            foreach (int i in Enumerable.Range(0, grid.Columns.Count).OrderBy(i => _columnOrder[i]))
                grid.Columns[i].DisplayIndex = _columnOrder[i];

            grid.Items.SortDescriptions.Clear();
            _sort.ForEach(grid.Items.SortDescriptions.Add);
        }

        public void SaveGridSettings(DataGrid grid)
        {
            _columnWidths = grid.Columns.Select(c => c.Width).ToList();
            _columnOrder = grid.Columns.Select(c => c.DisplayIndex).ToList();
            _sort = grid.Items.SortDescriptions.ToList();
        }
    }
}
