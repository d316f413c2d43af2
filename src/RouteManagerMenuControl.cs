/*
 * Builds the routing plugin's ribbon entries: empty, localized groups for routes, POI and
 * import/export on the planning tab, a POI group on the sailing tab, and a split button for
 * exporting POI. Each class answers two calls, one describing where its control goes by path and
 * index, one building the WPF control. The export button's path points at the import/export group,
 * and its commands all come from the imported PoiWindow.
 */
using Microsoft.Windows.Controls.Ribbon;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WELNEVEL.Framework.Rawe.Core;
using TH = WELNEVEL.NAVIS.Plugins.RoutingPlugin.Localization;

namespace WELNEVEL.NAVIS.Plugins.RoutingPlugin
{
    /// <summary>
    /// The main part of the split button and its three items each run one of PoiWindow's export
    /// commands.
    /// </summary>
    public class ExportPoiMenuBtn : MenuControl
    {
        /// <summary>
        /// These three properties stay null until GetRegistrationControl runs, and each later call
        /// replaces them with new items.
        /// </summary>
        public RibbonMenuItem ExportAll { get; private set; }
        public RibbonMenuItem ExportSelected { get; private set; }
        public RibbonMenuItem ExportToGPS { get; private set; }

        /// <summary>
        /// Must be composed before GetRegistrationControl, because the export commands are read
        /// from it there.
        /// </summary>
        [System.ComponentModel.Composition.Import]
        PoiWindow PoiWindow { get; set; }

        protected override MenuControlRegistration GetRegistration()
        {
            // The second path segment equals the Name that ImportExportGroup gives its
            // RibbonGroup, its class name, so the two match.
            return new MenuControlRegistration()
            {
                Path = "PlanningTab/ImportExportGroup",
                Index = -1, //by default add in end
                MenuType = MenuControlType.Button
            };
        }

        protected override FrameworkElement GetRegistrationControl()
        {
            // The image URIs are WPF resource paths inside the RoutingPlugin assembly.
            var btn = new RibbonSplitButton()
            {
                SmallImageSource = new BitmapImage(new Uri(@"/RoutingPlugin;component/icons/export-poi_16px.png", UriKind.RelativeOrAbsolute))
            };
            ExportAll = new RibbonMenuItem()
            {
                ImageSource = new BitmapImage(new Uri(@"/RoutingPlugin;component/icons/export-poi_all_16px.png", UriKind.RelativeOrAbsolute))
            };
            // As everywhere here, c_ keys feed the visible caption and t_ keys the tooltip;
            // binding to Value lets the text follow the translation object.
            ExportAll.SetBinding(HeaderedItemsControl.HeaderProperty, new Binding("Value")
            {
                Source = new SystemEx.Localization.XamlMarkupExtension.TranslationData("c_export_all_poi", typeof(TH))
            });
            ExportAll.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Value")
            {
                Source = new SystemEx.Localization.XamlMarkupExtension.TranslationData("t_export_all_poi", typeof(TH))
            });
            ExportSelected = new RibbonMenuItem()
            {
                ImageSource = new BitmapImage(new Uri(@"/RoutingPlugin;component/icons/export-poi_16px.png", UriKind.RelativeOrAbsolute))
            };
            ExportSelected.SetBinding(HeaderedItemsControl.HeaderProperty, new Binding("Value")
            {
                Source = new SystemEx.Localization.XamlMarkupExtension.TranslationData("c_export_sel_poi", typeof(TH))
            });
            ExportSelected.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Value")
            {
                Source = new SystemEx.Localization.XamlMarkupExtension.TranslationData("t_export_sel_poi", typeof(TH))
            });
            // This item shows a different icon from the other two.
            ExportToGPS = new RibbonMenuItem()
            {
                ImageSource = new BitmapImage(new Uri(@"/RoutingPlugin;component/icons/export-poiGps16.png", UriKind.RelativeOrAbsolute))
            };
            ExportToGPS.SetBinding(HeaderedItemsControl.HeaderProperty, new Binding("Value")
            {
                Source = new SystemEx.Localization.XamlMarkupExtension.TranslationData("c_export_poi_to_gps", typeof(TH))
            });
            ExportToGPS.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Value")
            {
                Source = new SystemEx.Localization.XamlMarkupExtension.TranslationData("t_export_poi_to_gps", typeof(TH))
            });
            ExportAll.Command = PoiWindow.ExportAllPoiCommand;
            ExportSelected.Command = PoiWindow.ExportSelectedPoiCommand;
            ExportToGPS.Command = PoiWindow.ExportSelectedPoiToGPSCommand;
            // Clicking the main part of the button does the same as choosing the ExportSelected
            // item, not ExportAll.
            btn.Command = PoiWindow.ExportSelectedPoiCommand;
            // Items are added in this order, so the menu lists all, selected, then to GPS.
            btn.Items.Add(ExportAll);
            btn.Items.Add(ExportSelected);
            btn.Items.Add(ExportToGPS);
            btn.SetBinding(RibbonButton.LabelProperty, new Binding("Value")
            {
                Source = new SystemEx.Localization.XamlMarkupExtension.TranslationData("c_export_poi", typeof(TH))
            });
            btn.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Value")
            {
                Source = new SystemEx.Localization.XamlMarkupExtension.TranslationData("t_export_poi", typeof(TH))
            });
            return btn;
        }
    }

    /// <summary>
    /// Creates an empty, titled group on the planning tab; its position comes from Index 1, before
    /// PoiManagerGroup (2) and ImportExportGroup (3).
    /// </summary>
    public class RouteManagerGroup : MenuControl
    {

        protected override MenuControlRegistration GetRegistration()
        {
            return new MenuControlRegistration()
            {
                Path = "PlanningTab",
                Index = 1,
                MenuType = MenuControlType.Button
            };
        }

        protected override FrameworkElement GetRegistrationControl()
        {

            // Name comes from GetType(), so here it is RouteManagerGroup, and a subclass would get
            // its own class name instead.
            var routeManagerMenu = new RibbonGroup()
            {
                LargeImageSource = new BitmapImage(new Uri(@"/RoutingPlugin;component/icons/route_large.png",UriKind.RelativeOrAbsolute)),
                Name = GetType().Name
            };


            routeManagerMenu.SetBinding(HeaderedItemsControl.HeaderProperty, new Binding("Value")
            {
                Source = new SystemEx.Localization.XamlMarkupExtension.TranslationData("routes_title", typeof(TH))
            });

            return routeManagerMenu;
        }
    }

    /// <summary>
    /// Shares its icon and title key with PoiManagerGroup but registers on the sailing tab, and its
    /// Name, PoiSailingGroup, sets it apart.
    /// </summary>
    public class PoiSailingGroup : MenuControl
    {

        protected override MenuControlRegistration GetRegistration()
        {
            return new MenuControlRegistration()
            {
                Path = "SailingTab",
                Index = -1, //by default add in end
                MenuType = MenuControlType.Button
            };
        }

        protected override FrameworkElement GetRegistrationControl()
        {

            // The group has no items of its own when built here.
            var poiManagerMenu = new RibbonGroup()
            {
                Name = GetType().Name,
                LargeImageSource = new BitmapImage(new Uri(@"/RoutingPlugin;component/icons/poi_large.png", UriKind.RelativeOrAbsolute))
            };


            poiManagerMenu.SetBinding(HeaderedItemsControl.HeaderProperty, new Binding("Value")
            {
                Source = new SystemEx.Localization.XamlMarkupExtension.TranslationData("poi_title", typeof(TH))
            });

            return poiManagerMenu;
        }


    }

    /// <summary>
    /// Same icon and title as PoiSailingGroup, placed second on the planning tab.
    /// </summary>
    public class PoiManagerGroup : MenuControl
    {

        protected override MenuControlRegistration GetRegistration()
        {
            return new MenuControlRegistration()
            {
                Path = "PlanningTab",
                Index = 2,
                MenuType = MenuControlType.Button
            };
        }

        protected override FrameworkElement GetRegistrationControl()
        {
            var poiManagerMenu = new RibbonGroup()
            {
                Name = GetType().Name,
                LargeImageSource = new BitmapImage(new Uri(@"/RoutingPlugin;component/icons/poi_large.png", UriKind.RelativeOrAbsolute))
            };
            poiManagerMenu.SetBinding(HeaderedItemsControl.HeaderProperty, new Binding("Value")
            {
                Source = new SystemEx.Localization.XamlMarkupExtension.TranslationData("poi_title", typeof(TH))
            });

            return poiManagerMenu;
        }
    }
    /// <summary>
    /// Builds the group whose Name, ImportExportGroup, matches the path used by ExportPoiMenuBtn.
    /// </summary>
    public class ImportExportGroup : MenuControl
    {

        protected override MenuControlRegistration GetRegistration()
        {
            return new MenuControlRegistration()
            {
                Path = "PlanningTab",
                Index = 3,
                MenuType = MenuControlType.Button
            };
        }

        protected override FrameworkElement GetRegistrationControl()
        {
            
            // The variable name is shared with the POI groups, but this group gets its own icon
            // and the import_export_title text.
            var poiManagerMenu = new RibbonGroup()
            {
                Name = GetType().Name,
                LargeImageSource = new BitmapImage(new Uri(@"/RoutingPlugin;component/icons/export_import_large.png", UriKind.RelativeOrAbsolute))
            };
            poiManagerMenu.SetBinding(HeaderedItemsControl.HeaderProperty, new Binding("Value")
            {
                Source = new SystemEx.Localization.XamlMarkupExtension.TranslationData("import_export_title", typeof(TH))
            });

            return poiManagerMenu;
        }


    }
}
