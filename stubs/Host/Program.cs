// Stand-in for the host program's start: composes the plug-in with the host's parts, builds the
// ribbon and the panes, starts the plug-ins and shows the main window.
using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Windows;
using WELNEVEL.Framework.Rawe.Core;
using WELNEVEL.NAVIS.Commons;
using WELNEVEL.NAVIS.NavisDb.DataAccess;
using WELNEVEL.NAVIS.Plugins.RoutingPlugin;

namespace Host
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RoutingPluginHost");
            Directory.CreateDirectory(folder);
            NavisDAO.StorePath = Path.Combine(folder, "store.xml");
            GeneralProperties.Instance.MainWindowTitle = "Navigation host (stand-in)";

            // The plug-in's windows are made during composition: they need the application (for
            // pack URIs and resources) and this STA thread.
            var app = new Application();
            var catalog = new AggregateCatalog(new AssemblyCatalog(typeof(RoutingModel).Assembly), new AssemblyCatalog(typeof(Program).Assembly));
            using (var container = new CompositionContainer(catalog))
            {
                var mainWindow = (MainWindow)container.GetExportedValue<Window>(MainWindow.Contract);
                mainWindow.BuildRibbon(container.GetExportedValues<MenuControl>());
                foreach (var window in container.GetExportedValues<IPluginWindow>())
                    mainWindow.AddPane(window);
                foreach (var plugin in container.GetExportedValues<IPlugin>())
                    plugin.Start();
                app.Run(mainWindow);
            }
        }
    }
}
