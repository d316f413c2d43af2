/*
 * Builds the plug-in's ribbon buttons, each of which runs one command of an imported plug-in
 * window. A subclass fixes only the group path, the translation keys, an optional icon and a
 * selector that picks the command from the window. The host reads GetRegistration to place the
 * control and GetRegistrationControl to build it. Building evaluates Command, and so needs Window
 * to be already set. Translate binds label and tooltip to TranslationData so that texts follow the
 * language. Two subclasses extend the control: one adds a command parameter and one builds a split
 * button.
 */
using Microsoft.Windows.Controls.Ribbon;
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using WELNEVEL.Framework.Rawe.Core;
using TranslationData = WELNEVEL.SystemEx.Localization.XamlMarkupExtension.TranslationData;
using TH = WELNEVEL.NAVIS.Plugins.RoutingPlugin.Localization;

namespace WELNEVEL.NAVIS.Plugins.RoutingPlugin
{
    /// <summary>
    /// A ribbon button, added at the end of the group that Path names, that runs one command of the
    /// plug-in window TWindow. Label and tooltip bind to TranslationData as in ExportPoiMenuBtn; with
    /// no tooltip key there is no tooltip, with no icon the label shows alone. MEF makes one instance
    /// per class, so each button is a subclass; the window comes through this class's [Import].
    /// </summary>
    public abstract class CommandMenuButton<TWindow> : MenuControl
    {
        /// <summary>
        /// The part before the slash names the ribbon tab and the part after it names a group
        /// inside that tab.
        /// </summary>
        protected const string RouteGroupPath = "PlanningTab/RouteManagerGroup";
        protected const string PoiGroupPath = "PlanningTab/PoiManagerGroup";
        protected const string ImportExportGroupPath = "PlanningTab/ImportExportGroup";

        readonly string path;
        /// <summary>
        /// The selector is stored rather than invoked, because the imported Window is not yet set
        /// while the constructor runs.
        /// </summary>
        readonly Func<TWindow, ICommand> command;

        /// <param name="icon">Pack URI of the small icon, or null.</param>
        /// <param name="command">Picks the window's command.</param>
        protected CommandMenuButton(string path, string captionKey, string toolTipKey, string icon, Func<TWindow, ICommand> command)
        {
            this.path = path;
            this.command = command;
            CaptionKey = captionKey;
            ToolTipKey = toolTipKey;
            Icon = icon;
        }

        /// <summary>
        /// MEF fills this property after construction, so no base-class member may read it from the
        /// constructor.
        /// </summary>
        [Import]
        protected TWindow Window { get; set; }

        /// <summary>
        /// These are kept so that subclasses building their own control, such as
        /// ExportRouteMenuBtn, can reuse the same keys and icon.
        /// </summary>
        protected string CaptionKey { get; private set; }
        protected string ToolTipKey { get; private set; }
        protected string Icon { get; private set; }

        /// <summary>Read when the control is built, after MEF has set the window.</summary>
        protected ICommand Command
        {
            // Each read invokes the selector again on the current Window. If Window is still null,
            // the selector's member access throws.
            get { return command(Window); }
        }

        /// <summary>
        /// Every button asks for the end of its group, so the host keeps buttons of one group in
        /// the order in which it receives them, since a stable sort leaves equal indexes in place.
        /// </summary>
        protected override MenuControlRegistration GetRegistration()
        {
            return new MenuControlRegistration()
            {
                Path = path,
                Index = -1, //by default add in end
                MenuType = MenuControlType.Button
            };
        }

        protected override FrameworkElement GetRegistrationControl()
        {
            // SmallImageSource is null when Icon is null, so the button then shows only its label.
            var btn = new RibbonButton() { Command = Command, SmallImageSource = Image(Icon) };
            // For a plain button the caption is the ribbon label; the split-button subclass passes
            // its own label property and items pass their header property.
            return Translate(btn, RibbonButton.LabelProperty, CaptionKey, ToolTipKey);
        }

        protected static BitmapImage Image(string icon)
        {
            // Accepting relative or absolute URIs lets the "/Assembly;component/..." paths used
            // below pass as well as full URIs. A malformed string throws when the control is
            // built, not when the button is constructed.
            return icon == null ? null : new BitmapImage(new Uri(icon, UriKind.RelativeOrAbsolute));
        }

        /// <summary>Binds the caption property and the tooltip to the texts of the keys.</summary>
        protected static T Translate<T>(T control, DependencyProperty captionProperty, string captionKey, string toolTipKey) where T : FrameworkElement
        {
            // The binding reads Value from a TranslationData for the key, looked up against the
            // Localization type.
            control.SetBinding(captionProperty, new Binding("Value") { Source = new TranslationData(captionKey, typeof(TH)) });
            if (toolTipKey != null)
                control.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Value") { Source = new TranslationData(toolTipKey, typeof(TH)) });
            // Returning the control lets calls be nested inline, as in ExportRouteMenuBtn.
            return control;
        }
    }

    public class RoutesWindowBtn : CommandMenuButton<RoutesManagerWindow>
    {
        public RoutesWindowBtn() : base(RouteGroupPath, "c_routes_window", "t_routes_window", null, w => w.ToggleWindowVisibleCommand) { }
    }

    public class AddWaypointOnMapCenterBtn : CommandMenuButton<RoutesManagerWindow>
    {
        /// <summary>
        /// The tooltip key is null, so this button gets no tooltip binding.
        /// </summary>
        public AddWaypointOnMapCenterBtn() : base(RouteGroupPath, "c_def_addwpt", null, null, w => w.AddWaypointOnMapCenterCommand) { }
    }

    public class DuplicateRouteBtn : CommandMenuButton<RoutesManagerWindow>
    {
        public DuplicateRouteBtn() : base(RouteGroupPath, "c_duplic_route", "t_duplic_route", null, w => w.DuplicateRouteCommand) { }
    }

    public class RemoveRouteBtn : CommandMenuButton<RoutesManagerWindow>
    {
        /// <summary>
        /// Among the route-group buttons, only the remove and navigate buttons have icons.
        /// </summary>
        public RemoveRouteBtn() : base(RouteGroupPath, "c_remove_route", "t_remove_route", "/RoutingPlugin;component/icons/remove-route_16px.png", w => w.RemoveSelectedRouteCommand) { }
    }

    public class RouteVisibilityBtn : CommandMenuButton<RoutesManagerWindow>
    {
        public RouteVisibilityBtn() : base(RouteGroupPath, "c_route_toggle_visibility", null, null, w => w.SelRouteVisibleCommand) { }
    }

    public class ZoomToRouteBtn : CommandMenuButton<RoutesManagerWindow>
    {
        public ZoomToRouteBtn() : base(RouteGroupPath, "c_zoom_to_route", "t_zoom_to_route", null, w => w.ZoomToSelectedRouteCommand) { }
    }

    /// <summary>Centres the map on the route waypoint that is current in the routes window.</summary>
    public class CenterToWptBtn : CommandMenuButton<RoutesManagerWindow>
    {
        public CenterToWptBtn() : base(RouteGroupPath, "c_zoom_to_wpt", "t_zoom_to_wpt", null, w => w.CenterToWptCommand) { }

        protected override FrameworkElement GetRegistrationControl()
        {
            var btn = base.GetRegistrationControl();
            // Because the binding source is the window, the parameter follows CurrentRouteWaypoint
            // as it changes, since RoutingModel raises PropertyChanged for that property.
            btn.SetBinding(RibbonButton.CommandParameterProperty, new Binding("RoutingModel.CurrentRouteWaypoint") { Source = Window });
            return btn;
        }
    }

    public class NavigateToRouteBtn : CommandMenuButton<RoutesManagerWindow>
    {
        /// <summary>
        /// Unlike the other icons, this one is addressed in a different assembly from the others.
        /// </summary>
        public NavigateToRouteBtn() : base(RouteGroupPath, "c_activate_route", "t_activate_route", "/NavigationPlugin;component/icons/start-route_16px.png", w => w.NavigateToSelectedRouteCommand) { }
    }

    public class UndoEditBtn : CommandMenuButton<RoutesManagerWindow>
    {
        public UndoEditBtn() : base(RouteGroupPath, "H_UNDO_POINT_MOVE", "TT_UNDO_POINT_MOVE", null, w => w.UndoEditCommand) { }
    }

    public class SaveEditBtn : CommandMenuButton<RoutesManagerWindow>
    {
        public SaveEditBtn() : base(RouteGroupPath, "H_SAVE_CHANGES", "TT_SAVE_CHANGES", null, w => w.SaveEditCommand) { }
    }

    public class PoiWindowBtn : CommandMenuButton<PoiWindow>
    {
        public PoiWindowBtn() : base(PoiGroupPath, "c_poi_window", "t_poi_window", null, w => w.ToggleWindowVisibleCommand) { }
    }

    public class AddPoiBtn : CommandMenuButton<PoiWindow>
    {
        public AddPoiBtn() : base(PoiGroupPath, "c_add_new_poi", "t_add_new_poi", "/RoutingPlugin;component/icons/add-poi_16px.png", w => w.AddNewPoiCommand) { }
    }

    public class AddPoiByCurrentPositionBtn : CommandMenuButton<PoiWindow>
    {
        public AddPoiByCurrentPositionBtn() : base(PoiGroupPath, "c_add_new_poi_by_current_position", "t_add_new_poi_by_current_position", null, w => w.AddNewPoiByCurrentPositionCommand) { }
    }

    public class RemovePoiBtn : CommandMenuButton<PoiWindow>
    {
        public RemovePoiBtn() : base(PoiGroupPath, "c_remove_poi", "t_remove_poi", "/RoutingPlugin;component/icons/remove-poi_16px.png", w => w.RemoveSelectedPoiCommand) { }
    }

    public class CenterAtPoiBtn : CommandMenuButton<PoiWindow>
    {
        public CenterAtPoiBtn() : base(PoiGroupPath, "c_zoom_to_poi", "t_zoom_to_poi", null, w => w.CenterAtSelectedPoiCommand) { }
    }

    /// <summary>
    /// The import buttons share one group, although each takes its command from a different window
    /// type.
    /// </summary>
    public class ImportRouteBtn : CommandMenuButton<RoutesManagerWindow>
    {
        public ImportRouteBtn() : base(ImportExportGroupPath, "c_import_route", "t_import_route", null, w => w.ImportRouteCommand) { }
    }

    public class ImportPoiBtn : CommandMenuButton<PoiWindow>
    {
        public ImportPoiBtn() : base(ImportExportGroupPath, "c_import_poi", "t_import_poi", null, w => w.ImportPoiCommand) { }
    }

    /// <summary>
    /// The twin of ExportPoiMenuBtn for routes: the face exports the selected routes, and its items
    /// export all routes, the selected ones, or the selected ones to a GPS receiver.
    /// </summary>
    public class ExportRouteMenuBtn : CommandMenuButton<RoutesManagerWindow>
    {
        public ExportRouteMenuBtn() : base(ImportExportGroupPath, "c_export_route", "t_export_route", "/RoutingPlugin;component/icons/export-route_16px.png", w => w.ExportSelectedRoutesCommand) { }

        protected override FrameworkElement GetRegistrationControl()
        {
            // The face of the split button runs the same command and shows the same icon as a
            // plain button of this class would.
            var btn = Translate(new RibbonSplitButton() { Command = Command, SmallImageSource = Image(Icon) },
                RibbonSplitButton.LabelProperty, CaptionKey, ToolTipKey);
            // The first item has no icon and takes its command straight from Window.
            btn.Items.Add(Translate(new RibbonMenuItem() { Command = Window.ExportAllRoutesCommand },
                HeaderedItemsControl.HeaderProperty, "c_export_all_routes", "t_export_all_routes"));
            // This item repeats the face's command and icon, so clicking the face or this item
            // does the same thing.
            btn.Items.Add(Translate(new RibbonMenuItem() { Command = Command, ImageSource = Image(Icon) },
                HeaderedItemsControl.HeaderProperty, "c_export_sel_routes", "t_export_sel_routes"));
            // The GPS item uses its own icon path rather than the Icon property.
            btn.Items.Add(Translate(new RibbonMenuItem() { Command = Window.ExportSelectedRoutesToGPSCommand, ImageSource = Image("/RoutingPlugin;component/icons/export-routeGps16.png") },
                HeaderedItemsControl.HeaderProperty, "c_export_route_to_gps", "t_export_route_to_gps"));
            return btn;
        }
    }
}
