// Stand-in for the host program's main window: the ribbon with its tabs, the map and a pane for
// each plug-in window.
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Controls.Ribbon;
using System.Windows.Data;
using System.Windows.Input;
using WELNEVEL.Framework.Rawe.Core;
using WELNEVEL.MapSuiteEx;
using WELNEVEL.NAVIS.Commons;

namespace Host
{
    [Export(Contract, typeof(Window))]
    public class MainWindow : Window, IMainWindow
    {
        public const string Contract = "cz.welnevel.navis.MainWindowContract";

        readonly RibbonTab[] tabs =
        {
            new RibbonTab { Name = "PlanningTab", Header = "Planning" },
            new RibbonTab { Name = "SailingTab", Header = "Sailing" }
        };
        /// <summary>The side area: one row for each visible pane.</summary>
        readonly UniformGrid panes = new UniformGrid { Columns = 1 };
        readonly DockPanel content;

        [ImportingConstructor]
        public MainWindow(IMapView mapView)
        {
            Title = GeneralProperties.Instance.MainWindowTitle;
            Width = 1280;
            Height = 800;
            tabs[1].Items.Add(new RibbonGroup { Name = "MapLayersVisibilityGroup", Header = "Map layers" });
            var ribbon = new Ribbon { Items = { tabs[0], tabs[1] } };
            DockPanel.SetDock(ribbon, Dock.Top);
            DockPanel.SetDock(panes, Dock.Right);
            Content = content = new DockPanel { Children = { ribbon, panes, mapView.MapControl } };
        }

        /// <summary>While busy, the wait cursor shows and the window takes no input.</summary>
        public bool IsBusy
        {
            get { return !content.IsEnabled; }
            set
            {
                content.IsEnabled = !value;
                Mouse.OverrideCursor = value ? Cursors.Wait : null;
            }
        }

        /// <summary>Puts each control into the tab or group that its Path names, at its Index (-1 or an
        /// index past the end: the end). Tab-level controls go first, so that the groups named by the
        /// others exist, and each place fills in the order of the indexes.</summary>
        public void BuildRibbon(IEnumerable<MenuControl> menuControls)
        {
            foreach (var menuControl in menuControls.OrderBy(m => m.Registration.Path.Contains("/"))
                .ThenBy(m => m.Registration.Index < 0 ? int.MaxValue : m.Registration.Index))
            {
                var registration = menuControl.Registration;
                var path = registration.Path.Split('/');
                ItemsControl place = tabs.First(t => t.Name == path[0]);
                if (path.Length > 1)
                    place = place.Items.OfType<RibbonGroup>().First(g => g.Name == path[1]);
                var index = registration.Index < 0 || registration.Index > place.Items.Count ? place.Items.Count : registration.Index;
                place.Items.Insert(index, menuControl.Control);
            }
        }

        /// <summary>Adds a pane that shows the window while IsWindowVisible; the plug-in's ribbon buttons toggle it.</summary>
        public void AddPane(IPluginWindow window)
        {
            var title = new Binding("Title") { Source = window };
            var pane = new GroupBox { Content = window, Width = 450 };
            pane.SetBinding(HeaderedContentControl.HeaderProperty, title);
            pane.SetBinding(VisibilityProperty, new Binding("IsWindowVisible") { Source = window, Converter = new BooleanToVisibilityConverter() });
            panes.Children.Add(pane);
        }
    }
}
