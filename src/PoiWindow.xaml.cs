/*
 * Shows the points of interest held by an imported routing model in a dockable WPF grid, keeps a
 * map marker for each one, and lets the user add, remove, detach, center on, import and export
 * them. MEF supplies the model, the routes manager, the map view and the control manager. The
 * model setter subscribes to the model's change events, and OnImportsSatisfied adds an add-POI
 * item to the map's context menu. New waypoints go through the model into its HandledPois
 * collection, whose Add and Remove events create or delete the markers on the map's graphics
 * overlay. Grid selection is copied onto each waypoint's IsSelected flag, and Dispose takes the
 * handlers and the menu item off again.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using WELNEVEL.Framework.Rawe.Core;
using WELNEVEL.MapSuiteEx;
using WELNEVEL.MapSuiteEx.ProjectionExtensions;
using WELNEVEL.NAVIS.Commons;
using WELNEVEL.NAVIS.DbCommons;
using WELNEVEL.NAVIS.NavisDb;
using WELNEVEL.NAVIS.NavisDb.DataAccess;
using WELNEVEL.SystemEx;
using WELNEVEL.SystemEx.Localization;
using WELNEVEL.SystemEx.WPF;
using NLog;
using ThinkGeo.MapSuite.Core;
using ThinkGeo.MapSuite.WpfDesktopEdition;
using System.Windows.Media.Imaging;
using TH = WELNEVEL.NAVIS.Plugins.RoutingPlugin.Localization;
using XamlMarkupExtension = WELNEVEL.SystemEx.Localization.XamlMarkupExtension;

namespace WELNEVEL.NAVIS.Plugins.RoutingPlugin
{
    /// <summary>
    /// Interaction logic for PoiWindow.xaml
    /// </summary>
    [Export]
    public partial class PoiWindow : UserControl, IPluginWindow, IPartImportsSatisfiedNotification, IDisposable, INotifyPropertyChanged
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Raised through the Raise extension with a property expression; XAML bindings listen to
        /// it because the constructor sets DataContext to this instance.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #region routing modules

        /// <summary>
        /// Supplies the waypoint markers, the route redrawing and the IsEditing flag that several
        /// commands check before they can run.
        /// </summary>
        [Import]
        public RoutesManagerWindow RoutesViewModel { get; set; }

        private RoutingModel _routingModel;
        /// <summary>
        /// The setter reads value at once, so the import must supply a model. It removes each
        /// handler before adding it, so assigning the same model twice still leaves only one
        /// subscription per event.
        /// </summary>
        [Import]
        public RoutingModel RoutingModel
        {
            get { return _routingModel; }
            private set
            {
                _routingModel = value;

                // add event listeners
                _routingModel.PropertyChanged -= routingModel_PropertyChanged;
                _routingModel.PropertyChanged += routingModel_PropertyChanged;

                _routingModel.HandledPois.CollectionChanged -= routingModel_HandledPois_CollectionChanged;
                _routingModel.HandledPois.CollectionChanged += routingModel_HandledPois_CollectionChanged;

                PropertyChanged.Raise(() => RoutingModel);
            }
        }

        #endregion

        #region private members

        /// <summary>
        /// The map whose graphics overlay canvas holds the POI markers and whose context menu gets
        /// the add-POI item; Dispose sets it back to null.
        /// </summary>
        [Import] private IMapView _mapView;

        [Import] private IControlManager _controlManager;

        [Import("cz.welnevel.navis.MainWindowContract")] private Window _mainWin;

        /// <summary>
        /// Setting this only stores the flag and notifies. The markers change only when
        /// SetVisibilityCommand runs SetVisibility.
        /// </summary>
        private bool _isPoiLayerVisible = true;
        public bool IsPoiLayerVisible
        {
            get { return _isPoiLayerVisible; }
            set
            {
                _isPoiLayerVisible = value;
                PropertyChanged.Raise(() => IsPoiLayerVisible);
            }
        }

        private bool _isPoiEnabled = false;
        public bool IsPoiEnabled
        {
            get { return _isPoiEnabled; }
            set
            {
                _isPoiEnabled = value;
                PropertyChanged.Raise(() => IsPoiEnabled);
            }
        }

        /// <summary>
        /// Has no backing field: it reads and writes the grid's own setting, so it always matches
        /// what the grid shows.
        /// </summary>
        public DataGridRowDetailsVisibilityMode RowDetailsVisMode
        {
            get { return poiDataGrid.RowDetailsVisibilityMode; }
            set
            {
                poiDataGrid.RowDetailsVisibilityMode = value;
                PropertyChanged.Raise(() => RowDetailsVisMode);
            }
        }

        /// <summary>
        /// Shared by Dispose(bool) and DisposeImpl; once true, further DisposeImpl calls skip the
        /// cleanup.
        /// </summary>
        protected bool disposed = false;

        bool isWindowVisible;  //window visibility flag

        #endregion

        #region class construction and initialization

        /// <summary>
        /// Binds Title to the Value of a translation object for the poi_title key in the plugin's
        /// resources, then makes this control its own DataContext so the XAML can bind to the
        /// commands and properties below.
        /// </summary>
        public PoiWindow()
        {
            InitializeComponent();

            //set window title
            this.SetBinding(TitleProperty, new Binding("Value") { Source = new XamlMarkupExtension.TranslationData("poi_title", typeof(TH)) });

            // set binding for property changing
            this.DataContext = this;
        }


        #region Deconstruction

        /// <summary>
        /// Passes false, so a finalizer run only sets the flag and does not touch the model, the
        /// map or other managed objects.
        /// </summary>
        ~PoiWindow()
        {
            DisposeImpl(false);
        }

        /// <summary>
        /// Releases all resources used by this window.
        /// </summary>
        public void Dispose()
        {
            // The finalizer is suppressed because the handlers and the menu item have already been
            // taken off.
            DisposeImpl(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the resources used by this window.
        /// </summary>
        /// <param name="disposing">true to release the managed resources as well.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Managed cleanup runs only on an explicit Dispose. It detaches both model handlers
            // and removes the context menu item from the map.
            if (disposing)
            {
                if (RoutesViewModel != null)
                    RoutesViewModel = null;

                // The model outlives the window, so its handlers are taken off here.
                if (_routingModel != null)
                {
                    _routingModel.PropertyChanged -= routingModel_PropertyChanged;
                    _routingModel.HandledPois.CollectionChanged -= routingModel_HandledPois_CollectionChanged;
                }

                if (_mapView != null)
                {
                    // The menu item exists only if OnImportsSatisfied ran with a map view, so the
                    // check covers the case where it was never created.
                    if (_addPoiMapViewMenuItem != null)
                    {
                        _mapView.RemoveContextMenuItem(_addPoiMapViewMenuItem);
                        _addPoiMapViewMenuItem = null;
                    }

                    _mapView = null;
                }
            }

            disposed = true;
        }

        /// <summary>
        /// Implementation for disposing of the resources.
        /// </summary>
        /// <param name="disposing">Indicates whether disposing should occur.</param>
        private void DisposeImpl(bool disposing)
        {
            // Runs Dispose(bool) at most once however often Dispose or the finalizer is called.
            if (!disposed)
            {
                Dispose(disposing);
            }
            disposed = true;
        }

        #endregion

        #endregion

        #region IPluginWindow

        public string Description { get { return "POI management window"; } }

        #endregion

        #region IPluginWindow Members

        //this defines, how plugin is treated in ui pane docking system (IPluginWindow interface)
        bool m_CanUserClose = true;
        /// <summary>
        /// Fixed flags read by the docking system; both fields start true and are never changed
        /// here.
        /// </summary>
        public bool CanUserClose { get { return m_CanUserClose; } }
        bool m_CanFloat = true;
        public bool CanFloat { get { return m_CanFloat; } }

        #endregion

        #region IPluginWindow.IsWindowVisible

        public bool IsWindowVisible
        {
            get { return isWindowVisible; }
            set
            {
                isWindowVisible = value;
                PropertyChanged.Raise(() => IsWindowVisible);
            }
        }

        #endregion

        #region Title Icon properties

        /// <summary>
        /// Registered with the Inherits option, so elements below this control in the tree also see
        /// its title value.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title",
            typeof(string), typeof(PoiWindow),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            private set
            {
                SetValue(TitleProperty, value);
                PropertyChanged.Raise(() => Title);
            }
        }

        /// <summary>
        /// Registered like TitleProperty; nothing in this control sets it.
        /// </summary>
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon",
            typeof(BitmapSource), typeof(PoiWindow),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public BitmapSource Icon
        {
            get { return (BitmapSource)GetValue(IconProperty); }
            private set
            {
                SetValue(IconProperty, value);
                PropertyChanged.Raise(() => Icon);
            }
        }

        #endregion

        #region DisplayDetailsCommand

        private ICommand _showDetailsCommand;

        /// <summary>
        /// Like the other command properties, it builds its RelayCommand on first read and caches
        /// it, so every binding gets the same instance.
        /// </summary>
        public ICommand ShowDetailsCommand
        {
            get
            {
                if (_showDetailsCommand == null)
                    _showDetailsCommand = new RelayCommand(param => ShowDetails());
                return _showDetailsCommand;
            }
        }

        /// <summary>
        /// Switches row details between VisibleWhenSelected and Collapsed. When details are shown
        /// the grid allows a single selection, because details belong to one row; when they are
        /// hidden it allows extended multi-selection for removing and exporting. Example: Collapsed
        /// becomes VisibleWhenSelected with Single mode, and the next call returns to Collapsed
        /// with Extended mode.
        /// </summary>
        private void ShowDetails()
        {
            RowDetailsVisMode = RowDetailsVisMode == DataGridRowDetailsVisibilityMode.VisibleWhenSelected
                ? DataGridRowDetailsVisibilityMode.Collapsed
                : DataGridRowDetailsVisibilityMode.VisibleWhenSelected;
            poiDataGrid.SelectionMode = (RowDetailsVisMode == DataGridRowDetailsVisibilityMode.VisibleWhenSelected)
                ? DataGridSelectionMode.Single
                : DataGridSelectionMode.Extended;
        }

        #endregion

        #region AddNewPoi command

        private ICommand _addNewPoiCommand;

        public ICommand AddNewPoiCommand
        {
            get
            {
                if (_addNewPoiCommand == null)
                    _addNewPoiCommand = new RelayCommand(
                        param => AddNewPoi()
                        );
                return _addNewPoiCommand;
            }
        }

        #endregion

        #region AddPoiMap

        private ICommand _addPoiMapCommand;

        /// <summary>
        /// Used by the map context menu item built in OnImportsSatisfied; it is enabled only once a
        /// routing model is present.
        /// </summary>
        public ICommand AddPoiMapCommand
        {
            get
            {
                if (_addPoiMapCommand == null)
                    _addPoiMapCommand = new RelayCommand(
                        param => AddPoiOnCtxMenuPosition(),
                        param => RoutingModel != null
                        );
                return _addPoiMapCommand;
            }
        }

        #endregion

        #region

        private ICommand _removePoiCommand;

        /// <summary>
        /// The parameter is the waypoint itself; RemovePoi is called with silent set to false, so
        /// the user is asked to confirm.
        /// </summary>
        public ICommand RemovePoiCommand
        {
            get
            {
                if (_removePoiCommand == null)
                    _removePoiCommand = new RelayCommand(
                        param => RemovePoi((Waypoint)param, false),
                        param => (param != null)
                        );
                return _removePoiCommand;
            }
        }

        #endregion
        
        ICommand _removeSelectedPoiCommand = null;
        /// <summary>
        /// Enabled only while the routes manager is editing and the model has a current POI.
        /// RemoveSelPoi then decides between removing one POI and removing many.
        /// </summary>
        public ICommand RemoveSelectedPoiCommand
        {
            get
            {
                if (_removeSelectedPoiCommand == null)
                    _removeSelectedPoiCommand = new RelayCommand(
                        param => RemoveSelPoi(_routingModel.CurrentPoi),
                        param => (RoutesViewModel.IsEditing && (_routingModel.CurrentPoi != null))
                        );
                return _removeSelectedPoiCommand;
            }
        }

        #region

        private ICommand _centerAtPoiCommand;

        /// <summary>
        /// The parameter must be a Waypoint, because CenterAtPoi casts it directly.
        /// </summary>
        public ICommand CenterAtPoiCommand
        {
            get
            {
                if (_centerAtPoiCommand == null)
                    _centerAtPoiCommand = new RelayCommand(
                        param => CenterAtPoi(param),
                        param => param != null
                        );
                return _centerAtPoiCommand;
            }
        }

        #endregion

        private ICommand _centerAtSelectedPoiCommand;

        public ICommand CenterAtSelectedPoiCommand
        {
            get
            {
                if (_centerAtSelectedPoiCommand == null)
                    _centerAtSelectedPoiCommand = new RelayCommand(
                        param => CenterAtPoi(_routingModel.CurrentPoi),
                        param => _routingModel.CurrentPoi != null
                        );
                return _centerAtSelectedPoiCommand;
            }
        }

        #region

        private ICommand _addNewPoiByCurrentPositionCommand;

        /// <summary>
        /// Disabled while the model reports a GPS error, because the new position is taken from the
        /// model's current latitude and longitude.
        /// </summary>
        public ICommand AddNewPoiByCurrentPositionCommand
        {
            get
            {
                if (_addNewPoiByCurrentPositionCommand == null)
                    _addNewPoiByCurrentPositionCommand = new RelayCommand(
                        param => AddNewPoiByCurrentPosition(),
                        param => RoutesViewModel != null && RoutingModel != null && !RoutingModel.IsGpsError
                        );
                return _addNewPoiByCurrentPositionCommand;
            }
        }

        #endregion

        #region

        private ICommand _detachPoiCommand;

        /// <summary>
        /// Enabled only while editing and when the waypoint is used by at least one route, so there
        /// is a link to detach.
        /// </summary>
        public ICommand DetachPoiCommand
        {
            get
            {
                if (_detachPoiCommand == null)
                    _detachPoiCommand = new RelayCommand(
                        param => DetachPoi((Waypoint)param),
                        param => RoutesViewModel.IsEditing && param != null && ((Waypoint)param).RouteWaypoints != null && ((Waypoint)param).RouteWaypoints.Count > 0
                        );
                return _detachPoiCommand;
            }
        }

        #endregion

        #region

        private ICommand _exportSelPoiCommand;

        /// <summary>
        /// Exports the grid's selected items; the cast assumes every selected row is a Waypoint.
        /// </summary>
        public ICommand ExportSelectedPoiCommand
        {
            get
            {
                if (_exportSelPoiCommand == null)
                    _exportSelPoiCommand = new RelayCommand(
                        param => ExportWaypoints(poiDataGrid.SelectedItems.Cast<Waypoint>()),
                        param => poiDataGrid.SelectedItems.Count > 0
                        );
                return _exportSelPoiCommand;
            }
        }

        #endregion

        #region

        private ICommand _exportCurrentPoiCommand;

        /// <summary>
        /// With no parameter it exports the model's current POI. A parameter that is not a Waypoint
        /// becomes null through as, and then nothing is exported.
        /// </summary>
        public ICommand ExportPoiCommand
        {
            get
            {
                if (_exportCurrentPoiCommand == null)
                    _exportCurrentPoiCommand = new RelayCommand(
                        param =>
                        {
                            Waypoint wpt = param == null ? RoutingModel.CurrentPoi : param as Waypoint;
                            if (wpt != null)
                                ExportWaypoints(new List<Waypoint> { wpt });
                        },
                        param => RoutingModel != null && (param != null || RoutingModel.CurrentPoi != null)
                        );
                return _exportCurrentPoiCommand;
            }
        }

        #endregion

        #region

        private ICommand _exportAllPoiCommand;

        /// <summary>
        /// Enabled only when the model holds at least one POI, so the save dialog never opens for
        /// an empty list.
        /// </summary>
        public ICommand ExportAllPoiCommand
        {
            get
            {
                if (_exportAllPoiCommand == null)
                    _exportAllPoiCommand = new RelayCommand(
                        param =>
                        {
                            ExportWaypoints(RoutingModel.HandledPois);
                        },
                        param => RoutingModel != null && RoutingModel.HandledPois.Count > 0
                        );
                return _exportAllPoiCommand;
            }
        }

        #endregion

        #region

        private ICommand _importPoiCommand;

        /// <summary>
        /// The import itself is delegated to the routes manager; any waypoints it adds reach this
        /// control through the HandledPois collection events.
        /// </summary>
        public ICommand ImportPoiCommand
        {
            get
            {
                if (_importPoiCommand == null)
                    _importPoiCommand = new RelayCommand(
                        param =>
                        {
                            RoutesViewModel.ImportWaypoints();
                        },
                        param => RoutingModel != null
                        );
                return _importPoiCommand;
            }
        }

        #endregion

        #region

        private ICommand _setVisibilityCommand;

        public ICommand SetVisibilityCommand
        {
            get
            {
                if (_setVisibilityCommand == null)
                    _setVisibilityCommand = new RelayCommand(
                        param =>
                        {
                            SetVisibility();
                        },
                        param => RoutingModel != null
                        );
                return _setVisibilityCommand;
            }
        }

        #endregion

        #region

        /// <summary>
        /// Applies IsPoiLayerVisible to the markers, using Hidden rather than Collapsed when off.
        /// Waypoints of type Attached and waypoints without a marker are skipped. Example: with the
        /// flag false, a Normal waypoint's marker becomes Hidden and an Attached one keeps its
        /// state.
        /// </summary>
        private void SetVisibility()
        {
            var vis = (IsPoiLayerVisible ? Visibility.Visible : Visibility.Hidden);
            _routingModel.HandledPois.Where(n => n.Element != null && n.WaypointType != WaypointTypeEnum.Attached)
                .ForEach(m => m.Element.Visibility = vis);
        }

        #endregion

        #region ToggleWindowVisibleCommand

        private ICommand _toggleWindowVisibleCommand;

        /// <summary>
        /// Always passes false, so running it hides this window through the control manager.
        /// </summary>
        public ICommand ToggleWindowVisibleCommand
        {
            get
            {
                if (_toggleWindowVisibleCommand == null)
                    _toggleWindowVisibleCommand = new RelayCommand(param =>
                    {
                        _controlManager.ChangeWindowVisibility(this, false);
                    });

                return _toggleWindowVisibleCommand;
            }
        }

        #endregion

        #region ShowWindowCommand

        private ICommand _showWindowCommand;

        /// <summary>
        /// Works only while the routes manager is editing. It shows the window and, if a waypoint
        /// is given, makes it the model's current POI.
        /// </summary>
        public ICommand ShowWindowCommand
        {
            get
            {
                if (_showWindowCommand == null)
                    _showWindowCommand = new RelayCommand(param =>
                    {
                        if (RoutesViewModel.IsEditing)
                        {
                            _controlManager.ChangeWindowVisibility(this, true);
                            if (param != null)
                            {
                                RoutingModel.CurrentPoi = (Waypoint)param;
                            }
                        }
                    });

                return _showWindowCommand;
            }
        }

        #endregion

        #region ExportPoiToGPSCommand

        private ICommand _exportPoiToGPSCommand;

        /// <summary>
        /// With no parameter it sends the model's current POI; either way the dialog gets a
        /// one-element array.
        /// </summary>
        public ICommand ExportPoiToGPSCommand
        {
            get
            {
                if (_exportPoiToGPSCommand == null)
                    _exportPoiToGPSCommand = new RelayCommand(
                        param =>
                        {
                            Waypoint wpt = (param == null ? RoutingModel.CurrentPoi : (Waypoint)param);
                            ExportPoiToGPS(new Waypoint[] { wpt });
                        },
                        param => (RoutingModel != null && (param != null || RoutingModel.CurrentPoi != null))
                        );
                return _exportPoiToGPSCommand;
            }
        }

        #endregion

        #region ExportSelectedPoiToGPSCommand

        private ICommand _exportSelectedPoiToGPSCommand;

        /// <summary>
        /// Hands the whole grid selection to the GPS export dialog in one call.
        /// </summary>
        public ICommand ExportSelectedPoiToGPSCommand
        {
            get
            {
                if (_exportSelectedPoiToGPSCommand == null)
                    _exportSelectedPoiToGPSCommand = new RelayCommand(
                        param =>
                        {
                            ExportPoiToGPS(poiDataGrid.SelectedItems.Cast<Waypoint>());
                        },
                        param => poiDataGrid.SelectedItems.Count > 0
                        );
                return _exportSelectedPoiToGPSCommand;
            }
        }

        #endregion
        
        #region

        /// <summary>
        /// One delegate instance, created in OnImportsSatisfied, used for every marker subscription
        /// and removal, so += and -= always pair with the same handler.
        /// </summary>
        private MouseButtonEventHandler poiElementPreviewMouseLeftButtonDownHandler;

        MenuItem _addPoiMapViewMenuItem;
        /// <summary>
        /// MEF calls this after all imports are set. The marker handler is created first so that
        /// AddPoiElement has something to attach. When a map view is present, a localized menu item
        /// with an icon, bound to AddPoiMapCommand, is added to the map's context menu. Failures
        /// are logged and rethrown, so composition still sees the error.
        /// </summary>
        public void OnImportsSatisfied()
        {
            poiElementPreviewMouseLeftButtonDownHandler = poiElement_PreviewMouseLeftButtonDown;

            try
            {
                if (_mapView != null)
                {
                    // add context menu
                    _addPoiMapViewMenuItem =
                        new MenuItem()
                        {
                            Header = ATranslator<TH>.Localise("c_add_new_poi"),
                            ToolTip = ATranslator<TH>.Localise("c_add_new_poi"),
                            Command = AddPoiMapCommand,
                            Icon = new Image()
                            {
                                Source = new BitmapImage(
                                    new Uri("/RoutingPlugin;component/icons/add-poi_16px.png", UriKind.Relative)),
                                Stretch = System.Windows.Media.Stretch.None
                            }
                        };

                    _mapView.AddContextMenuItem(_addPoiMapViewMenuItem);
                }
            }
            catch (Exception ex)
            {
                logger.ErrorException(null, ex);
                throw;
            }
        }

        #endregion

        #region POI functions

        /// <summary>
        /// Creates a shared Normal waypoint in SRS 4326 (WGS 84 longitude and latitude), places it
        /// at the map center and hands it to the model. The marker appears later, when HandledPois
        /// raises Add.
        /// </summary>
        private void AddNewPoi()
        {
            Waypoint wpt = new Waypoint
            {
                IsShared = true,
                WaypointType = WaypointTypeEnum.Normal,
                SRS = 4326,
                CreateTime = DateTime.Now
            };

            // set coordinate to map center
            MovePoiToMapCenter(ref wpt);

            // add poi instance to the model
            AddPoi(wpt);
        }

        /// <summary>
        /// The context menu's screen point is turned into a world coordinate in the map's SRS and
        /// then projected to 4326. The waypoint copies both the coordinates and the SRS from the
        /// projected point.
        /// </summary>
        private void AddPoiOnCtxMenuPosition()
        {
            Waypoint wpt = new Waypoint
            {
                IsShared = true,
                WaypointType = WaypointTypeEnum.Normal,
                SRS = 4326,
                CreateTime = DateTime.Now
            };

            // set coordinate to map ctx menu pos
            Point p1 = _mapView.ContextMenuPosition;
            // Projects from the map's own SRS, so this works whatever projection the map shows.
            TPointShape p = new TPointShape(_mapView.ToWorldCoordinate(p1), _mapView.MapSRS).Project(4326);
            wpt.X = p.X;
            wpt.Y = p.Y;
            wpt.SRS = p.SRS;

            // add poi instance to the model
            AddPoi(wpt);
        }

        /// <summary>
        /// Same as AddNewPoi, except the position comes from the model's current GPS fix rather
        /// than the map center.
        /// </summary>
        private void AddNewPoiByCurrentPosition()
        {
            Waypoint wpt = new Waypoint
            {
                IsShared = true,
                WaypointType = WaypointTypeEnum.Normal,
                SRS = 4326,
                CreateTime = DateTime.Now
            };

            // set coordinate to current position
            MovePoiToCurrentPosition(ref wpt);

            // add poi instance to the model
            AddPoi(wpt);
        }

        /// <summary>
        /// The parameter must be a Waypoint that already has a marker, because its Element is cast
        /// and flashed after the map is centered. Auto-pan mode is switched to normal mode before
        /// centering.
        /// </summary>
        private void CenterAtPoi(object poiobj)
        {
            Waypoint wpt = (Waypoint)poiobj;
            TPointShape cp = new TPointShape(wpt.X, wpt.Y, wpt.SRS);
            if (_mapView.IsAutoPan)
                _mapView.SetMapMode(MapActionType.Normal);

            _mapView.CenterAt(cp);
            (wpt.Element as WaypointElement).Flash();
        }

        /// <summary>
        /// Picks a default file name: one waypoint uses its name, or a localized prefix plus its id
        /// when the name is blank; several waypoints use a generic localized name. Example: one
        /// waypoint with an empty name and id 42 gives the prefix followed by 42. The sequence is
        /// copied to a list only after the user confirms, and export errors are logged and shown in
        /// a message box.
        /// </summary>
        private void ExportWaypoints(IEnumerable<Waypoint> waypoints)
        {
            Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog();
            sfd.AddExtension = true;
            sfd.OverwritePrompt = true;

            if (waypoints.Count() == 1)
            {
                var wpt = waypoints.First();
                sfd.FileName = String.IsNullOrWhiteSpace(wpt.Name) ? ATranslator<TH>.Localise("c_wpt_export_filename_empty") + wpt.WaypointId : wpt.Name;
            }
            else
            {
                sfd.FileName = ATranslator<TH>.Localise("c_wpt_export_filename");
            }
            sfd.Filter = ATranslator<TH>.Localise("c_wpt_export_filtere");

            if (sfd.ShowDialog().GetValueOrDefault())
            {
                List<Waypoint> wptlist = new List<Waypoint>(waypoints);
                try
                {
                    // FilterIndex is 1-based and follows the order of entries in the localized
                    // filter string: 1 writes GPX, 2 writes TXT, and any other index shows a
                    // not-supported message.
                    switch (sfd.FilterIndex)
                    {
                        case 1: // GPX
                            NavisDbImpExp.ExportWaypointsToGpx(wptlist, sfd.FileName);
                            break;
                        case 2: // TXT
                            NavisDbImpExp.ExportWaypointsToTxt(wptlist, "", sfd.FileName, false);
                            break;
                        default:
                            MessageBox.Show(ATranslator<TH>.Localise("c_wpt_export_file_not_supported"));
                            break;
                    }
                }
                catch (Exception e)
                {
                    logger.ErrorException(e.Message, e);
                    MessageBox.Show(ATranslator<TH>.Localise("c_wpt_export_failed") + " " + e.Message);
                }
            }
        }

        /// <summary>
        /// Shows the GPS export dialog modally over the application's main window. The finally
        /// block closes the window even if ShowDialog throws, and any exception is logged and shown
        /// together with its stack trace.
        /// </summary>
        private void ExportPoiToGPS(IEnumerable<Waypoint> waypoints)
        {
            try
            {
                ExportToGPSWindow win = new ExportToGPSWindow(waypoints);
                try
                {
                    win.Owner = Application.Current.MainWindow;
                    win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    win.ShowInTaskbar = false;
                    win.ShowDialog();
                }
                finally
                {
                    win.Close();
                    win = null;
                }
            }
            catch (Exception ex)
            {
                logger.ErrorException(ex.Message, ex);
                MessageBox.Show(ATranslator<TH>.Localise("c_wpt_export_failed") + ex.Message + "\n\nStack trace:\n" + ex.StackTrace, "Exception");
            }
        }

        /// <summary>
        /// When the model replaces its HandledPois collection, the handler is attached to the new
        /// collection. Removing it first keeps it from being registered twice on the same
        /// collection.
        /// </summary>
        private void routingModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "HandledPois")
            {
                _routingModel.HandledPois.CollectionChanged -= routingModel_HandledPois_CollectionChanged; // ensure nothing became registered twice
                _routingModel.HandledPois.CollectionChanged += routingModel_HandledPois_CollectionChanged;
            }
        }

        /// <summary>
        /// On Add, each waypoint with a NaN coordinate is moved to the map center, and each one
        /// without a marker gets one. On Remove, each waypoint that still has a marker loses it.
        /// Move, Replace and Reset are ignored, so a Reset leaves the existing markers on the map.
        /// </summary>
        public void routingModel_HandledPois_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var item in e.NewItems)
                    {
                        var poi = item as Waypoint;

                        if (double.IsNaN(poi.X) || double.IsNaN(poi.Y))
                            // set coordinates to map center
                            MovePoiToMapCenter(ref poi);

                        if (poi.Element == null) // we add new Poi
                        {
                            // create new element and add to the graphics overlay
                            AddPoiElement(ref poi);
                        }
                    }
                    break;

                case NotifyCollectionChangedAction.Move:
                    break;

                case NotifyCollectionChangedAction.Remove:
                    foreach (var item in e.OldItems)
                    {
                        var poi = item as Waypoint;

                        if (poi.Element != null) // we remove Poi
                        {
                            // remove element and remove it from the graphics overlay
                            RemovePoiElement(ref poi);
                        }
                    }
                    break;

                case NotifyCollectionChangedAction.Replace:
                    break;

                case NotifyCollectionChangedAction.Reset:
                    break;
            }
        }

        /// <summary>
        /// Only updates the model; the marker is created by the collection handler when the model
        /// adds the waypoint to HandledPois.
        /// </summary>
        public void AddPoi(Waypoint waypoint)
        {
            _routingModel.AddPoi(waypoint);
        }

        /// <summary>
        /// Creates markers for every handled waypoint that has none yet, whichever layer it came
        /// from; waypoints that already have one are left alone.
        /// </summary>
        public void UpdateMap()
        {
            // draw all Pois (also from the other layers!)
            _routingModel.HandledPois.Where(n => n.Element == null).ForEach(m => AddPoiElement(ref m));
        }
        
        /// <summary>
        /// Adds the waypoint straight to HandledPois and selects it. The handler line then expects
        /// wpt.Element to be set, either beforehand or by the Add handling.
        /// </summary>
        public void AddConvertedPoi(Waypoint wpt)
        {
            _routingModel.HandledPois.Add(wpt);
            _routingModel.CurrentPoi = wpt; // select converted POI

            // add poi preview mouse down for edit routes mode
            wpt.Element.PreviewMouseLeftButtonDown += poiElementPreviewMouseLeftButtonDownHandler;
        }

        public void ShowWindow()
        {
            _controlManager.ChangeWindowVisibility(this, true);
        }

        #endregion

        #region Remove POI methods

        /// <summary>
        /// In Extended mode with more than one row selected, the user confirms once and every
        /// selected POI is removed silently. The selection is copied to a list first because each
        /// removal changes SelectedItems. Example: three selected rows give one prompt and three
        /// silent removals. Any other case removes wpt with its own prompt.
        /// </summary>
        void RemoveSelPoi(Waypoint wpt)
        {
            if (poiDataGrid.SelectionMode == DataGridSelectionMode.Extended)
            {
                int count = poiDataGrid.SelectedItems.Count;

                // ask user if removing multiple POIs
                if (count > 1)
                {
                    bool res = MessageBox.Show(ATranslator<TH>.Localise("c_remove_sel_poi_message"), APluginProperties<GeneralProperties>.Instance.MainWindowTitle, MessageBoxButton.YesNo) == MessageBoxResult.Yes;
                    if (res)
                    {
                        List<Waypoint> wptlist = new List<Waypoint>();

                        foreach (Waypoint p in poiDataGrid.SelectedItems)
                        {
                            wptlist.Add(p);
                        }

                        foreach (var w in wptlist)
                        {
                            RemovePoi(w, true);
                        }

                        wptlist.Clear();
                    }
                }
                else
                {
                    RemovePoi(wpt, false);
                }
            }
            else
            {
                RemovePoi(wpt, false);
            }
        }

        /// <summary>
        /// Unless silent, the user must answer Yes. The model's RemovePoi returns the affected
        /// route waypoints. For a waypoint that is not a POI, the elements of its first route are
        /// removed next; this must follow the model removal. Markers are then added for each
        /// returned waypoint, and only routes that are visible are redrawn.
        /// </summary>
        void RemovePoi(Waypoint wpt, bool silent)
        {
            // ask user if really remove POI
            if (silent || MessageBox.Show(ATranslator<TH>.Localise("c_remove_poi_message"), APluginProperties<GeneralProperties>.Instance.MainWindowTitle, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // remove POI (in a model)
                var routes = _routingModel.RemovePoi(wpt);

                if (!wpt.IsPoi)
                {
                    // remove its route elements (for this POI/!only after real removing, otherwise crash)
                    RoutesViewModel.RemoveRouteElements(wpt.RouteWaypoints.First().Route);
                }

                // and re-draw affected recalculated routes
                routes.ForEach(rw =>
                {
                    var w = rw.Waypoint;
                    AddPoiElement(ref w);
                });

                routes.Where(rw => rw.Route.Visible)
                    .ForEach(rw => RoutesViewModel.RefreshRouteElements(rw.Route));
            }
        }

        /// <summary>
        /// The route ids are copied to a list before detaching, because detaching changes
        /// wpt.RouteWaypoints. Afterwards each route is looked up again by id through the model's
        /// Dao and its elements are refreshed.
        /// </summary>
        void DetachPoi(Waypoint wpt)
        {
            // make copy of affected route ids (to temp list) in order to avoid problems with enumerators
            List<int> routeIDs = (from r in wpt.RouteWaypoints select r.Route.RouteId).ToList();

            // IMPORTANT - only detach (and delete from RouteWaypoint) Pois!
            _routingModel.DetachWaypoint(wpt);

            // DO NOT redraw routes, because it will remain on position of detached POI!!!
            routeIDs.ForEach(id => RoutesViewModel.RefreshRouteElements(_routingModel.Dao.FindRouteById(id)));
        }

        #region AddPoiElement (add and remove to/from map)

        /// <summary>
        /// The routes manager builds the marker on the map's overlay canvas. The returned element
        /// gets the shared mouse handler, so clicking it selects the POI in the grid.
        /// </summary>
        private void AddPoiElement(ref Waypoint poi)
        {
            var el = RoutesViewModel.AddWaypointElement(poi, null, _mapView.GraphicsOverlay.OverlayCanvas,
                    this, RoutesViewModel, true);

            #region poi element events

            // add poi preview mouse down for edit routes mode
            el.PreviewMouseLeftButtonDown += poiElementPreviewMouseLeftButtonDownHandler;

            #endregion
        }

        /// <summary>
        /// The mouse handler is taken off before the routes manager removes the marker, using the
        /// same delegate that AddPoiElement attached.
        /// </summary>
        void RemovePoiElement(ref Waypoint poi)
        {
            // remove preview mouse down event
            poi.Element.PreviewMouseLeftButtonDown -= poiElementPreviewMouseLeftButtonDownHandler;

            // remove element and remove it from the graphics overlay
            RoutesViewModel.RemoveWaypointElement(poi, _mapView.GraphicsOverlay.OverlayCanvas);
        }

        #endregion

        #region Move Poi methods

        /// <summary>
        /// Takes the pixel at the middle of the map control, converts it to a world coordinate and
        /// projects it to 4326. Example: an 800 by 600 control uses pixel (400, 300). Without a map
        /// view nothing changes, so NaN coordinates stay NaN.
        /// </summary>
        private void MovePoiToMapCenter(ref Waypoint poi)
        {
            if (_mapView != null)
            {
                var poiPos = _mapView.ToWorldCoordinate(new Point(_mapView.MapControl.ActualWidth / 2, _mapView.MapControl.ActualHeight / 2));
                var p = poiPos.Project(_mapView.MapSRS, 4326);

                poi.X = p.X;
                poi.Y = p.Y;
                poi.SRS = 4326;
            }
        }

        /// <summary>
        /// Longitude goes into X and latitude into Y, matching the X/Y order used for SRS 4326
        /// elsewhere in this control.
        /// </summary>
        private void MovePoiToCurrentPosition(ref Waypoint poi)
        {
            poi.X = _routingModel.CurrentLongitude;
            poi.Y = _routingModel.CurrentLatitude;
            poi.SRS = 4326;
        }

        #endregion


        /// <summary>
        /// Removed rows are cleared before added rows are set, so an item that is both deselected
        /// and reselected in one change ends up selected.
        /// </summary>
        private void poiDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // first de-select removed items, then select added (in order to keep 
            // common selected elements yellow - not white)
            foreach (Waypoint r in e.RemovedItems)
                r.IsSelected = false;

            foreach (Waypoint r in e.AddedItems)
                r.IsSelected = true;

            if (poiDataGrid.SelectedItem != null)
            {
                // The layout is updated first so that ScrollIntoView works with the grid's current
                // rows.
                poiDataGrid.UpdateLayout();
                poiDataGrid.ScrollIntoView(poiDataGrid.SelectedItem);
            }
        }

        /// <summary>
        /// Ignored while the map is panning. Otherwise a left press on a marker selects its
        /// waypoint: in Extended mode the selection is cleared and only this POI added, and in
        /// Single mode SelectedItem is set. The event is marked handled only outside editing mode,
        /// so while editing it keeps going to other handlers.
        /// </summary>
        private void poiElement_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_mapView.MapControl.MapAction == MapActionType.Pan)
                // we are panning..
                return; // ..so do not select POI

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // select waypoint preview mouse down event
                var el = sender as WaypointElement;
                if (el == null) return;

                var poi = el.DataContext as Waypoint;

                if (poiDataGrid.SelectionMode == DataGridSelectionMode.Extended)
                {
                    poiDataGrid.SelectedItems.Clear();
                    poiDataGrid.SelectedItems.Add(poi);
                }
                else
                {
                    poiDataGrid.SelectedItem = poi;
                }
                // handle selecting only in normal (non-editing) mode
                if (!RoutesViewModel.IsEditing)
                    e.Handled = true;
            }
        }

        #endregion
    }
}
