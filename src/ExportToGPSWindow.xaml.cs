/*
 * Sends items to a GPS receiver through the gpsbabel tool. A public constructor fixes whether
 * waypoints or routes are sent and how they become GPX. On Send, the click handler writes a
 * temporary GPX file and builds the output option from the visible panel's fields. It then runs
 * gpsbabel with its error output captured. The temporary file is always deleted afterwards. The
 * dialog closes only when gpsbabel exits with code 0; otherwise it shows the error and stays open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WELNEVEL.NAVIS.NavisDb;

namespace WELNEVEL.NAVIS.Plugins.RoutingPlugin
{
    /// <summary>
    /// Sends POIs or routes to a GPS receiver: the items are written to a temporary GPX file
    /// and handed to gpsbabel's garmin or magellan output on the chosen port.
    /// </summary>
    public partial class ExportToGPSWindow : Window
    {
        // gpsbabel's -w (waypoints) or -r (routes).
        private readonly string dataOption;
        // Writes the items to the given GPX file.
        private readonly Action<string> exportToGpx;

        /// <summary>
        /// The sequence is captured and handed to the exporter only when Send runs.
        /// </summary>
        public ExportToGPSWindow(IEnumerable<Waypoint> waypoints)
            : this("-w", file => NavisDbImpExp.ExportWaypointsToGpx(waypoints, file))
        {
        }

        public ExportToGPSWindow(IEnumerable<Route> routes)
            : this("-r", file => NavisDbImpExp.ExportRoutesToGpx(routes, file))
        {
        }

        private ExportToGPSWindow(string dataOption, Action<string> exportToGpx)
        {
            this.dataOption = dataOption;
            this.exportToGpx = exportToGpx;
            // This must come before the Caption calls, because it creates the named controls they
            // fill.
            InitializeComponent();

            Title = Localization.Localise("export_to_gps_title");
            Caption(modelLabel, modelBox, "export_to_gps_model");
            Caption(portLabel, portBox, "export_to_gps_port");
            Caption(garminSnlenLabel, garminSnlen, "garmin_export_short_names_length");
            // A check box is its own caption, so it is passed as both caption and input.
            Caption(garminSnwhite, garminSnwhite, "garmin_export_allow_whitespaces");
            Caption(garminDeficonLabel, garminDeficon, "garmin_export_default_icon_name");
            Caption(garminCategoryLabel, garminCategory, "garmin_export_set_wpt_cat_num");
            Caption(garminEraseT, garminEraseT, "garmin_export_erase_existing_curses");
            Caption(magellanDeficonLabel, magellanDeficon, "magellan_export_default_icon_name");
            Caption(magellanNukewpt, magellanNukewpt, "magellan_export_del_waypoints");
            Caption(magellanNoack, magellanNoack, "magellan_export_suppress_handshaking");
            sendButton.Content = Localization.Localise("c_export_to_gps_ok");
            cancelButton.Content = Localization.Localise("c_export_to_gps_cancel");

            // With no serial ports the box is empty and nothing is selected, so the port text sent
            // to gpsbabel is empty.
            portBox.ItemsSource = SerialPort.GetPortNames();
            portBox.SelectedIndex = portBox.Items.Count > 0 ? 0 : -1;
            // Index 0 makes IsGarmin true. The panels follow through modelBox_SelectionChanged
            // whenever the selection changes.
            modelBox.SelectedIndex = 0;
        }

        private bool IsGarmin
        {
            // Only index 1 gives the second format. Index 0, -1 (no selection) and any index above
            // 1 all count as the first.
            get { return modelBox.SelectedIndex != 1; }
        }

        // Caption from c_<key>, tooltip from t_<key> on both the caption and its input.
        private static void Caption(ContentControl caption, FrameworkElement input, string key)
        {
            // For example, the key "export_to_gps_port" reads "c_export_to_gps_port" for the
            // caption and "t_export_to_gps_port" for the tooltip.
            caption.Content = Localization.Localise("c_" + key);
            caption.ToolTip = input.ToolTip = Localization.Localise("t_" + key);
        }

        private void modelBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The two panels are always set opposite each other, so exactly one is visible.
            garminPanel.Visibility = IsGarmin ? Visibility.Visible : Visibility.Collapsed;
            magellanPanel.Visibility = IsGarmin ? Visibility.Collapsed : Visibility.Visible;
        }

        // The -o value: the format followed by the options the user set, e.g. "garmin,snlen=8,erase_t=1".
        private string OutputFormat()
        {
            var options = new List<string>();
            if (IsGarmin)
            {
                options.Add("garmin");
                AddText(options, "snlen", garminSnlen);
                AddFlag(options, "snwhite", garminSnwhite);
                AddText(options, "deficon", garminDeficon);
                AddText(options, "category", garminCategory);
                AddFlag(options, "erase_t", garminEraseT);
            }
            else
            {
                options.Add("magellan");
                AddText(options, "deficon", magellanDeficon);
                AddFlag(options, "nukewpt", magellanNukewpt);
                AddFlag(options, "noack", magellanNoack);
            }
            return string.Join(",", options);
        }

        private static void AddText(List<string> options, string name, TextBox box)
        {
            // Trimming means a box holding only spaces adds no option, and "snlen" with " 8 " is
            // sent as "snlen=8".
            string value = box.Text.Trim();
            if (value.Length > 0)
                options.Add(name + "=" + value);
        }

        private static void AddFlag(List<string> options, string name, CheckBox box)
        {
            // IsChecked is nullable, so an indeterminate check box counts as unchecked.
            if (box.IsChecked == true)
                options.Add(name + "=1");
        }

        private void sendButton_Click(object sender, RoutedEventArgs e)
        {
            string error = null;
            // This creates an empty file on disk. It lies outside the try, so when it throws there
            // is nothing to delete.
            string file = Path.GetTempFileName();
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The exporter overwrites the temporary file with the GPX content.
                exportToGpx(file);

                // gpsbabel -w|-r -i gpx -f <file> -o garmin|magellan[,options] -F <port>
                string arguments = dataOption + " -i gpx -f \"" + file + "\" -o \"" + OutputFormat() + "\" -F \"" + portBox.Text.Trim() + "\"";
                // UseShellExecute must be false for error output to be redirected. "gpsbabel" is
                // found by the usual executable search.
                var startInfo = new ProcessStartInfo("gpsbabel", arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using (Process process = Process.Start(startInfo))
                {
                    // The error output is read to the end before WaitForExit, so a full pipe
                    // buffer cannot stall both processes.
                    string stderr = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    // A zero exit code counts as success even if gpsbabel wrote to its error
                    // output.
                    if (process.ExitCode != 0)
                        error = stderr;
                }
            }
            catch (Exception ex)
            {
                // Win32Exception when gpsbabel is not found; also a failed GPX export.
                error = ex.Message;
            }
            finally
            {
                Mouse.OverrideCursor = null;
                // The temporary file is removed on every path, including failed exports and a
                // missing gpsbabel.
                File.Delete(file);
            }

            // The error can be an empty string, for example a nonzero exit with no error output,
            // and the message then shows only the prefix and ": ".
            if (error != null)
            {
                // The dialog stays open so the user can change the port or options and retry.
                MessageBox.Show(Localization.Localise("GPS_Upload_Error") + ": " + error.Trim());
                return;
            }
            // Closes the dialog.
            DialogResult = true;
        }
    }
}
