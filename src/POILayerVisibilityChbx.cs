/*
 * Adds a ribbon check box that shows and switches whether the POI layer is visible on the map,
 * with localized caption and tooltip and with its state and command both taken from the imported
 * PoiWindow.
 */
using Microsoft.Windows.Controls.Ribbon;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using WELNEVEL.Framework.Rawe.Core;
using TranslationData = WELNEVEL.SystemEx.Localization.XamlMarkupExtension.TranslationData;
using TH = WELNEVEL.NAVIS.Plugins.RoutingPlugin.Localization;

namespace WELNEVEL.NAVIS.Plugins.RoutingPlugin
{
    public class POILayerVisibilityChbx : MenuControl
    {
        /// <summary>
        /// Set by composition import; it must be filled before GetRegistrationControl runs, since
        /// that method reads SetVisibilityCommand from it directly.
        /// </summary>
        [System.ComponentModel.Composition.Import]
        PoiWindow PoiWindow { get; set; }

        protected override MenuControlRegistration GetRegistration()
        {
            return new MenuControlRegistration
            {
                Path = "SailingTab/MapLayersVisibilityGroup",
                Index = 3,
                MenuType = MenuControlType.Button
            };
        }

        protected override FrameworkElement GetRegistrationControl()
        {
            var chbx = new RibbonCheckBox() { Margin = new Thickness(6, 0, 0, 0) };
            chbx.SetBinding(RibbonCheckBox.LabelProperty, new Binding("Value")
            {
                Source = new TranslationData("c_poi_visibility_in_map", typeof(TH))
            });
            chbx.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Value")
            {
                Source = new TranslationData("t_poi_visibility_in_map", typeof(TH))
            });
            // Two-way, so a click writes the new checked state into IsPoiLayerVisible, and a
            // change made elsewhere updates the box.
            chbx.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsPoiLayerVisible") { Source = PoiWindow, Mode = BindingMode.TwoWay });
            // No CommandParameter is set, so this command gets null on each click, alongside the
            // binding update.
            chbx.Command = PoiWindow.SetVisibilityCommand;
            return chbx;
        }
    }

}
