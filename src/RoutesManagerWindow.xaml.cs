/*
 * Hosts the routes panel: it lists routes in a data grid, draws each visible route on the map
 * overlay as waypoint markers joined by green connect lines, and runs the commands that edit,
 * import, export, navigate and print routes. After MEF fills the imports, OnImportsSatisfied hooks
 * model and map events, and from then on changes to routes and waypoints flow back into map
 * elements. StartTrackRoute and StopTrackRoute bracket a tracking mode in which clicks on the map
 * or on markers add waypoints while a rubber-band line follows the mouse. Each Waypoint keeps its
 * marker in Element and each Route keeps its lines in Elements; the add and remove methods keep
 * these and the canvas in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WELNEVEL.SystemEx.Localization;
using WELNEVEL.SystemEx.Localization.XamlMarkupExtension;
using Microsoft.Win32;
using NLog;
using TH = WELNEVEL.NAVIS.Plugins.RoutingPlugin.Localization;
using Telerik.Windows.Controls;
using WELNEVEL.Framework.Rawe.Core;
using WELNEVEL.MapSuiteEx;
using WELNEVEL.MapSuiteEx.ProjectionExtensions;
using WELNEVEL.NAVIS.Commons;
using WELNEVEL.NAVIS.NavisDb;
using WELNEVEL.NAVIS.NavisDb.DataAccess;
using WELNEVEL.SystemEx;
using ThinkGeo.MapSuite.Core;
using ThinkGeo.MapSuite.WpfDesktopEdition;
using WELNEVEL.SystemEx.WPF;

namespace WELNEVEL.NAVIS.Plugins.RoutingPlugin
{
	/// <summary>
	/// Interaction logic for RoutesManagerWindow.xaml
	/// </summary>
	[Export]
	public partial class RoutesManagerWindow : UserControl, IPluginWindow, INotifyPropertyChanged, IPartImportsSatisfiedNotification, IDisposable
	{
		static readonly Logger logger = LogManager.GetCurrentClassLogger();

		#region Commands
		/// <summary>
		/// Backing fields for the command properties below; each command is created the first time
		/// its property is read and is reused after that.
		/// </summary>
		ICommand _addRouteCommand;
		ICommand _removeSelRouteCommand;
		ICommand _removeRouteCommand;
		ICommand _removeOneRouteCommand;
		ICommand _navigateToSelectedRouteCommand;
		ICommand _navigateToRouteCommand;
		ICommand _navigateToRouteWPTCommand;
		ICommand _navigateToPOICommand;
		ICommand _zoomToSelectedRouteCommand;
		ICommand _centerToWptCommand;
		ICommand _exportRouteCommand;
		ICommand _duplicRouteCommand;
		ICommand _exportRoutesCommand;
		ICommand _exportSelectedRoutesCommand;
		ICommand _importRouteCommand;
		ICommand _removeRouteWaypointCommand;
		ICommand _insertWaypointCommand;
		ICommand _attachSelectedPoiToEndCommand;
		ICommand _attachPoiToEndCommand;
		ICommand _closeRouteCommand;
		ICommand _reverseRouteCommand;
		ICommand _openClosedRouteCommand;
		ICommand _addWaypointOnMapCenterCommand;
		ICommand _addWaypointMapCommand;
		ICommand _selRouteVisibleCommand;
		ICommand _routeVisibleCommand;
		ICommand _showDetailsCommand;
		ICommand _convertWaypointToPoiCommand;
		ICommand _attachSelectedPoiCommand;
		ICommand _extendRouteCommand;
		ICommand _extendRouteBackwardCommand;
		ICommand _toggleWindowVisibleCommand;
		ICommand _exportRouteToGPSCommand;
		ICommand _exportSelectedRoutesToGPSCommand;
		ICommand _undoEditCommand;
		ICommand _saveEditCommand;
		ICommand _endEditCommand;
		#endregion

		#region Mapview integration
		/// <summary>
		/// Rubber-band line shown while tracking a route. X1/Y1 sit on the last added waypoint and
		/// X2/Y2 follow the mouse, both in map coordinates.
		/// </summary>
		MapLine _redLine;
		/// <summary>
		/// True while this panel holds the map's edit session for route tracking. Clearing it
		/// through IsEditAcquired also hides _redLine.
		/// </summary>
		bool _isEditAcquired;
		/// <summary>
		/// Map context menu items created in OnImportsSatisfied and kept here so Dispose can take
		/// them off the map again.
		/// </summary>
		MenuItem _addRouteMapViewMenuItem;
		MenuItem _addWaypointMapViewMenuItem;
		#endregion

		#region MEF imports
		/// <summary>
		/// OnImportsSatisfied hooks map events and creates _redLine only when this import is set.
		/// </summary>
		[Import]
		IMapView _mapView;
		[Import]
		IControlManager _controlManager;
		[Import]
		RoutingPluginProperties _props;
		/// <summary>
		/// Cast to IMainWindow to raise and clear the busy indicator; its Dispatcher carries the
		/// import prompts onto the UI thread.
		/// </summary>
		[Import("cz.welnevel.navis.MainWindowContract")]
		Window _mainWin;

		#endregion

		#region Public properties
		/// <summary>
		/// Supplies the POI collection handler, the POI commands placed on marker context menus,
		/// and the UpdateMap call that follows a load.
		/// </summary>
		[Import]
		PoiWindow PoiViewModel
		{ get; set; }

		/// <summary>
		/// Setting the property raises a change but does not move event subscriptions; those are
		/// made on the field in OnImportsSatisfied and routingModel_PropertyChanged.
		/// </summary>
		[Import]
		public RoutingModel RoutingModel
		{ 
			get { return _routingModel; }
			set
			{
				_routingModel = value;
				PropertyChanged.Raise(() => RoutingModel);
			} 
		}

		/// <summary>
		/// model of routes - collection of Routes objects.
		/// </summary>
		RoutingModel _routingModel;

		/// <summary>
		/// Handler for HandledRoutes CollectionChanged event. It is used for managing add/remove/change of lines in map.
		/// </summary>
		NotifyCollectionChangedEventHandler handledRoutesCollectionChangedHandler;

		/// <summary>
		/// Handler for HandledPois CollectionChanged event. It is used for managing add/remove/change in map.
		/// </summary>
		NotifyCollectionChangedEventHandler handledPoisCollectionChangedHandler;

		/// <summary>
		/// Each handler delegate is created once in the constructor and kept, so every += and -= on
		/// routes, the model, waypoints and markers uses the same delegate instance.
		/// </summary>
		readonly PropertyChangedEventHandler routePropertyChangedHandler;
		readonly PropertyChangedEventHandler routingModelPropertyChangedHandler;
		readonly PropertyChangedEventHandler wptPropertyChangedHandler;
		readonly MouseButtonEventHandler wptElementMouseButtonDownHandler;
		readonly MouseButtonEventHandler wptElementMouseButtonUpHandler;


		#endregion

		/// <summary>
		/// Timer used for full route length updates. Full updates are too many resource expensive.
		/// </summary>
		Timer _wptPositionChangeTimer;
		/// <summary>
		/// Holds the HTML export of the route detail grid while PrintRouteFromGrid builds the
		/// output file.
		/// </summary>
		MemoryStream streamToPrint;

		/// <summary>
		/// Becomes true on the first Load and stays true afterwards.
		/// </summary>
		bool _isRouteManagerEnabled = false;

		/// <summary>
		/// Direction of the current tracking session. Forward appends map clicks to the route end;
		/// Backward inserts them before the current route waypoint.
		/// </summary>
		TrackRouteDirection _trackRouteDirection = TrackRouteDirection.Forward;
		/// <summary>
		/// Route whose edit session is held. StopTrackRoute releases the session by this route's
		/// RouteId and then clears the field.
		/// </summary>
		Route _editedRoute = null;
		/// <summary>
		/// Set once a row detail grid has had its stored settings applied, so that hiding the
		/// details saves settings only after they were loaded.
		/// </summary>
		bool _rowDetailInitialized = false;
		/// <summary>
		/// Markers bind their dragging to IsEditing, and most editing commands require it to be
		/// true.
		/// </summary>
		bool _isEditing = false;
	   

		/// <summary>
		/// Both properties are registered with value inheritance, so elements inside the panel can
		/// read Title and Icon from the visual tree.
		/// </summary>
		public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(RoutesManagerWindow), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
		public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(BitmapSource), typeof(RoutesManagerWindow), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

		public RoutesManagerWindow()
		{
			InitializeComponent();
			// Binding Title to a TranslationData value keeps the heading in the current UI
			// language.
			SetBinding(TitleProperty, new Binding("Value") { Source = new TranslationData("routes_title", typeof(TH)) });

			// The panel is its own data context, so the XAML reaches the commands and properties
			// declared in this class.
			DataContext = this;
			Theme.ThemeChanged += Theme_ThemeChanged;

			routePropertyChangedHandler = route_PropertyChanged;
			routingModelPropertyChangedHandler = routingModel_PropertyChanged;
			wptPropertyChangedHandler = waypoint_PropertyChanged;
			wptElementMouseButtonDownHandler = wptElement_PreviewMouseLeftButtonDown;
			wptElementMouseButtonUpHandler = wptElement_PreviewMouseLeftButtonUp;

			// One-shot 200 ms timer with AutoReset off. A waypoint X/Y change arms it, and when it
			// fires the current route waypoint's length figures are recalculated once, instead of
			// on every position change during a drag.
			_wptPositionChangeTimer = new Timer();
			_wptPositionChangeTimer.Elapsed += _wptPositionChangeTimer_Elapsed;
			_wptPositionChangeTimer.Interval = 200;
			_wptPositionChangeTimer.AutoReset = false;
		}

		/// <summary>
		/// Replaces the grid's resources with the data grid styles of the newly selected theme.
		/// </summary>
		void Theme_ThemeChanged(object sender, ThemeChangedEventArgs e)
		{
			dataGrid.Resources.Clear();
			dataGrid.Resources.MergedDictionaries.Add(Theme.GetThemeResourceDictionary("/RoutesDataGrigStyles.xaml", null));
		}

		/// <summary>
		/// Finalizer path. It runs the dispose logic with disposing false, so the event
		/// unsubscription and map cleanup are skipped.
		/// </summary>
		~RoutesManagerWindow()
		{
			this.DisposeImpl(false);
		}

		/// <summary>
		/// DisposeImpl turns every call after the first into a no-op; SuppressFinalize then stops
		/// the finalizer from running the logic again.
		/// </summary>
		public void Dispose()
		{
			this.DisposeImpl(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// With disposing true, this undoes the subscriptions made in OnImportsSatisfied and
		/// routingModel_PropertyChanged, including the per-route handlers, and takes _redLine and
		/// both context menu items off the map.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				Theme.ThemeChanged -= Theme_ThemeChanged;
				if (_routingModel != null)
					_routingModel.PropertyChanged -= routingModelPropertyChangedHandler;

				if (_routingModel != null && _routingModel.HandledRoutes != null)
				{
					_routingModel.HandledRoutes.CollectionChanged -= handledRoutesCollectionChangedHandler;
					foreach (Route route in _routingModel.HandledRoutes)
					{
						route.PropertyChanged -= routePropertyChangedHandler;
					}
				}

				if(_routingModel != null && _routingModel.HandledPois != null)
					_routingModel.HandledPois.CollectionChanged -= handledPoisCollectionChangedHandler;

				if (_mapView != null)
				{
					
					_mapView.GraphicsOverlay.OverlayCanvas.Children.Remove(_redLine);
					_mapView.RemoveContextMenuItem(_addRouteMapViewMenuItem);
					_mapView.RemoveContextMenuItem(_addWaypointMapViewMenuItem);
					_mapView.MapControl.MouseLeftButtonDown -= mapControl_MouseLeftButtonDown;
					_mapView.MapControl.MouseMove -= mapControl_MouseMove;
					_mapView.MapControl.MouseDoubleClick -= mapControl_MouseDoubleClick;
					_mapView.EditReleased -= _mapView_EditReleased;
				}
			}
			if(RoutingModel != null)
				RoutingModel.Dao.Dispose();
			disposed = true;
		}

		protected bool disposed = false;

		/// <summary>
		/// Guard around Dispose(bool): the flag is checked before the body runs and set afterwards,
		/// so a second call returns without doing anything.
		/// </summary>
		void DisposeImpl(bool disposing)
		{
			if (!disposed)
			{
				this.Dispose(disposing);
			}
			disposed = true;
		}

		#region IPluginWindow Members

		public string Description
		{
			get { return "Routes management window"; }
		}
		#endregion

		#region Public methods

		/// <summary>
		/// Passes straight through to the data grid and raises a change so bindings refresh;
		/// ShowDetailsCommand toggles it.
		/// </summary>
		public DataGridRowDetailsVisibilityMode RowDetailsVisMode
		{
			get
			{
				return dataGrid.RowDetailsVisibilityMode;
			}
			set
			{
				dataGrid.RowDetailsVisibilityMode = value;
				PropertyChanged.Raise(() => RowDetailsVisMode);
			}
		}

		public RoutingPlugin RoutingPlugin { get; set; }

		public bool IsEditAcquired
		{
			get { return _isEditAcquired; }
			set
			{
				_isEditAcquired = value;
				// Leaving tracking collapses the rubber band to the origin and hides it, so no
				// stale segment stays on the map. _redLine must already exist for this to run.
				if (!_isEditAcquired)
				{
					_redLine.X1 = 0;
					_redLine.Y1 = 0;
					_redLine.X2 = 0;
					_redLine.Y2 = 0;
					_redLine.Visibility = Visibility.Hidden;
				}
			}
		}

		/// <summary>
		/// Sets IsDraggingEnabled on each existing marker of the route's waypoints. Waypoints that
		/// have no marker are skipped.
		/// </summary>
		private void EnableWaypointDragging(Route route)
		{
			route.Waypoints.ForEach(wpt => 
			{
				if (wpt.Element != null)
				{
					((DraggableContainer)wpt.Element).IsDraggingEnabled = true;
				}
			});
		}

		/// <summary>
		/// Set to true by Load, so route management counts as enabled once a model has been loaded.
		/// </summary>
		public bool IsRouteManagerEnabled
		{
			get { return _isRouteManagerEnabled; }
			set
			{
				_isRouteManagerEnabled = value;
				PropertyChanged.Raise(() => IsRouteManagerEnabled);
			}
		}

		/// <summary>
		/// Gets or sets window title
		/// </summary>
		public string Title
		{
			get
			{
				return (string)this.GetValue(TitleProperty);
			}
			private set
			{
				this.SetValue(TitleProperty, value);
				PropertyChanged.Raise(() => Title);
			}
		}

		public BitmapSource Icon
		{
			get
			{
				return (BitmapSource)this.GetValue(IconProperty);
			}
			private set
			{
				this.SetValue(IconProperty, value);
				PropertyChanged.Raise(() => Icon);
			}
		}

		/// <summary>
		/// Raises a change on every set, which also refreshes the IsChecked bindings of the edit
		/// menu items built for map elements.
		/// </summary>
		public bool IsEditing
		{
			get
			{
				return _isEditing;
			}
			set
			{
				_isEditing = value;
				PropertyChanged.Raise(() => IsEditing);
			}
		}

		#endregion

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;
		#endregion

		#region IPluginWindow Members

		public bool CanUserClose
		{
			get { return true; }
		}

		public bool CanFloat
		{
			get { return true; }
		}

		/// <summary>
		/// Set by a press on a row's visibility image and consumed by VisibilityImage_MouseUp, so
		/// one press toggles the current route exactly once.
		/// </summary>
		bool _makeVisibleFlag;

		bool isWindowVisible = false;

		public bool IsWindowVisible
		{
			get
			{
				return isWindowVisible;
			}
			set
			{
				isWindowVisible = value;
				PropertyChanged.Raise(() => IsWindowVisible);
			}
		}

		#endregion

		/// <summary>
		/// Subscribed to a waypoint only between the press and the release on its marker, so these
		/// changes come from dragging. Each X or Y change arms the length-update timer.
		/// </summary>
		void waypoint_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "X" || e.PropertyName == "Y")
			{
				_wptPositionChangeTimer.Enabled = true;
			}
		}

		/// <summary>
		/// Reacts when the model swaps its collections or its current route. New HandledRoutes and
		/// HandledPois collections get the handlers, and a change of current route ends any
		/// tracking session.
		/// </summary>
		void routingModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// The -= before += keeps a re-raised notification for the same collection, or for a
			// new one that holds the same routes, from subscribing twice.
			if (e.PropertyName == "HandledRoutes")
			{
				if (_routingModel.HandledRoutes == null)
					return;

				_routingModel.HandledRoutes.CollectionChanged -= handledRoutesCollectionChangedHandler;
				_routingModel.HandledRoutes.CollectionChanged += handledRoutesCollectionChangedHandler;
				foreach (Route route in _routingModel.HandledRoutes)
				{
					route.PropertyChanged -= routePropertyChangedHandler;
					route.PropertyChanged += routePropertyChangedHandler;
				}
			}
			else if (e.PropertyName == "HandledPois")
			{
				if(_routingModel.HandledPois == null)
					return;

				_routingModel.HandledPois.CollectionChanged -= handledPoisCollectionChangedHandler;
				_routingModel.HandledPois.CollectionChanged += handledPoisCollectionChangedHandler;
			}

			else if (e.PropertyName == "CurrentRoute")
			{
				// Tracking is tied to the route being edited, so selecting another current route
				// stops tracking, which also saves the changes.
				if (_isEditAcquired)
					StopTrackRoute();
			}
		}

		/// <summary>
		/// Keeps map drawing and per-route subscriptions in line with additions and removals. Move,
		/// Replace and Reset change nothing on the map here.
		/// </summary>
		void routingModel_HandledRoutes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					foreach (var item in e.NewItems)
					{
						var route = (Route)item;
						// A hidden route gets no map elements, but its length is still computed.
						if (route.Visible)
						{
							AddRouteElements(route);
						}
						else
						{
							route.UpdateRouteLength();
						}
						route.PropertyChanged += routePropertyChangedHandler;
					}
					break;

				case NotifyCollectionChangedAction.Move:
					break;

				case NotifyCollectionChangedAction.Remove:
					foreach (var item in e.OldItems)
					{
						var route = (Route)item;
						// Clears the route's lines and its non-POI markers from the canvas before
						// the handler is detached.
						RemoveRouteElements(route);
						route.PropertyChanged -= routePropertyChangedHandler;
					}
					break;

				case NotifyCollectionChangedAction.Replace:
					break;

				case NotifyCollectionChangedAction.Reset:
					break;
			}
		}

		void route_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Visible")
			{
				var route = (Route)sender;
				if (route.Visible)
				{
					AddRouteElements(route);
				}
				else
				{
					RemoveRouteElements(route);
				}
			}
			else if (e.PropertyName == "Name" || e.PropertyName == "Description")
			{
				// Renames are forwarded through the plugin's rename event; other property changes
				// are ignored here.
				RoutingPlugin.SendRenameRouteEvent((Route)sender);
			}
		}

		/// <summary>
		/// A double click ends tracking. All three map mouse handlers act only while this panel
		/// holds the edit and the map is in CustomShapeFeatureLayerEditing mode.
		/// </summary>
		void mapControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (!IsEditAcquired) return;

			if (_mapView.MapControl.MapAction == MapActionType.CustomShapeFeatureLayerEditing)
			{
				StopTrackRoute();
			}
		}

		/// <summary>
		/// Moves the free end of the rubber band to the pointer. The position is converted from the
		/// map control's screen coordinates to world coordinates, and the event is marked handled.
		/// </summary>
		void mapControl_MouseMove(object sender, MouseEventArgs e)
		{
			if (!IsEditAcquired) return;

			if (_mapView.MapControl.MapAction == MapActionType.CustomShapeFeatureLayerEditing)
			{
				var p = e.GetPosition(_mapView.MapControl.Map);
				var wp = _mapView.MapControl.Map.ToWorldCoordinate(p);

				_redLine.X2 = wp.X;
				_redLine.Y2 = wp.Y;

				e.Handled = true;
			}
		}

		void mapControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (!IsEditAcquired) return;

			if (_mapView.MapControl.MapAction == MapActionType.CustomShapeFeatureLayerEditing)
			{
				var p = e.GetPosition(_mapView.MapControl.Map);
				var wp = _mapView.MapControl.Map.ToWorldCoordinate(p);

				// Both ends start at the click point; AddWaypoint then moves X1/Y1 to the new
				// waypoint's projected position.
				_redLine.X1 = wp.X;
				_redLine.Y1 = wp.Y;
				_redLine.X2 = wp.X;
				_redLine.Y2 = wp.Y;
				_redLine.Visibility = Visibility.Visible;

				switch (_trackRouteDirection)
				{
					// Backward: InsertWaypointBefore takes its position from the map's mouse WGS
					// coordinates and inserts before the current route waypoint. The new waypoint
					// becomes current, so repeated clicks keep prepending. Example: for route
					// A-B-C with A current, one click gives N1-A-B-C and the next gives
					// N2-N1-A-B-C.
					case TrackRouteDirection.Backward:
						InsertWaypointBefore(_routingModel.CurrentRoute, _routingModel.CurrentRouteWaypoint);
						break;

					case TrackRouteDirection.Forward:
					default:
						// Forward: the click point is projected from the map SRS to EPSG 4326 and
						// appended to the current route.
						AddEndWaypoint(new TPointShape(wp, _mapView.MapSRS).Project(4326), false);
						break;
				}

				e.Handled = true;
			}
		}

		/// <summary>
		/// The session id compared here is the RouteId string that StartTrackRoute passed to
		/// AcquireEdit.
		/// </summary>
		void _mapView_EditReleased(object sender, EditReleasedEventArgs e)
		{
			// Stop tracking route when 'endtracking' in the MainWindow ButtonBar is pressed.
			if (RoutingModel.CurrentRoute != null && e.ReleasedEditSessionId == RoutingModel.CurrentRoute.RouteId.ToString())
			{
				StopTrackRoute();
			}
		}

		#region IPartImportsSatisfiedNotification Members

		/// <summary>
		/// MEF calls this once all imports are set. That is why the handlers that need PoiViewModel
		/// and the map are bound here rather than in the constructor.
		/// </summary>
		public void OnImportsSatisfied()
		{
			try
			{
				handledRoutesCollectionChangedHandler = routingModel_HandledRoutes_CollectionChanged;
				handledPoisCollectionChangedHandler = PoiViewModel.routingModel_HandledPois_CollectionChanged;

				// Unsubscribing first keeps a repeated call from registering the same handler
				// twice.
				_routingModel.PropertyChanged -= routingModelPropertyChangedHandler;
				_routingModel.PropertyChanged += routingModelPropertyChangedHandler;

				_routingModel.HandledRoutes.CollectionChanged -= handledRoutesCollectionChangedHandler;
				_routingModel.HandledRoutes.CollectionChanged += handledRoutesCollectionChangedHandler;

				if (_mapView != null)
				{
					_mapView.MapControl.MouseLeftButtonDown += mapControl_MouseLeftButtonDown;
					_mapView.MapControl.MouseMove += mapControl_MouseMove;
					_mapView.MapControl.MouseDoubleClick += mapControl_MouseDoubleClick;
					_mapView.EditReleased += _mapView_EditReleased;

					// Adds "add route" and "add waypoint" entries to the map's own context menu,
					// bound to this panel's commands.
					_addRouteMapViewMenuItem = new MenuItem
					{
						Header = Localization.Localise("c_add_new_route"),
						ToolTip = Localization.Localise("t_add_new_route"),
						Command = AddRouteCommand,
						Icon = new Image() { 
							Source = new BitmapImage(new Uri("/RoutingPlugin;component/icons/add-route_16px.png", UriKind.Relative)),
							Stretch = Stretch.None
						}
					};

					_mapView.AddContextMenuItem(_addRouteMapViewMenuItem);
					_addWaypointMapViewMenuItem = new MenuItem
					{
						Header = Localization.Localise("c_def_addwpt"),
						Command = AddWaypointMapCommand
					};
					_mapView.AddContextMenuItem(_addWaypointMapViewMenuItem);
					// Rubber-band line: a ZIndex of -2 keeps it below the connect lines (-1). It
					// stays hidden until tracking places it.
					_redLine = new MapLine();
					_redLine.Visibility = Visibility.Hidden;
					_redLine.Stroke = Brushes.Plum;
					_redLine.StrokeThickness = 2;
					_redLine.Cursor = Cursors.Pen;
					_redLine.SetValue(Panel.ZIndexProperty, -2);
					_mapView.GraphicsOverlay.OverlayCanvas.Children.Add(_redLine);
				}
			}
			catch (Exception ex)
			{
				// Failures are logged and then rethrown, so composition still sees them.
				logger.ErrorException(null, ex);
				throw;
			}
		}

		#endregion

		#region Commands

		/// <summary>
		/// Adds new route and put it in editing mode
		/// </summary>
		public ICommand AddRouteCommand
		{
			// Has no CanExecute condition, so a new route can always be started.
			get
			{
				if (_addRouteCommand == null)
				{
					_addRouteCommand = new RelayCommand(param => AddNewRoute());
				}
				return _addRouteCommand;
			}
		}

		/// <summary>
		/// Adds new waypoint on map center position
		/// </summary>
		public ICommand AddWaypointOnMapCenterCommand
		{
			get
			{
				if (_addWaypointOnMapCenterCommand == null)
				{
					// Enabled only when there is a current route, because that route receives the
					// waypoint.
					_addWaypointOnMapCenterCommand = new RelayCommand(
						param => AddEndWaypointOnMapCenter(),
						param => this.RoutingModel != null && this.RoutingModel.CurrentRoute != null);
				}
				return _addWaypointOnMapCenterCommand;
			}
		}

		/// <summary>
		/// Attaches POI before Waypoint in current route
		/// </summary>
		public ICommand AttachSelectedPoiCommand
		{
			get
			{
				if (_attachSelectedPoiCommand == null)
				{
					// The parameter is an object[] holding {Route, RouteWaypoint}, as set by the
					// connect line menu. The POI selected in the POI window is inserted before
					// that waypoint.
					_attachSelectedPoiCommand = new RelayCommand(
						param => AttachPoiBefore(RoutingModel.CurrentPoi, (Route)((object[])param)[0], (RouteWaypoint)((object[])param)[1]),
						param => IsEditing && RoutingModel != null && RoutingModel.CurrentPoi != null );
				}
				return _attachSelectedPoiCommand;
			}
		}

		/// <summary>
		/// Attaches current selected POI to the end of current route
		/// </summary>
		public ICommand AttachPoiToCurrentRouteEndCommand
		{
			get
			{
				if (_attachPoiToEndCommand == null)
				{
					// Enabled only in edit mode while the map is in tracking (custom editing)
					// mode. The marker's waypoint is appended to the current route.
					_attachPoiToEndCommand = new RelayCommand(
						param => AttachPoiToEnd((Waypoint)param, null, RoutingModel.CurrentRoute),
						param => IsEditing && param != null && RoutingModel != null && RoutingModel.CurrentRoute != null && _mapView.MapControl.MapAction == MapActionType.CustomShapeFeatureLayerEditing);
				}
				return _attachPoiToEndCommand;
			}
		}

		/// <summary>
		/// Attaches selected POI to specified Waypoint in current track
		/// </summary>
		public ICommand AttachSelectedPoiToEndCommand
		{
			get
			{
				if (_attachSelectedPoiToEndCommand == null)
				{
					// The target is the parameter's own route. AttachPoiToRoute then chooses
					// between the route's start and end from the waypoint's position.
					_attachSelectedPoiToEndCommand = new RelayCommand(
						param => AttachPoiToRoute(RoutingModel.CurrentPoi, (RouteWaypoint)param, ((RouteWaypoint)param).Route),
						param => IsEditing && param != null && RoutingModel != null && RoutingModel.CurrentPoi != null && ((RouteWaypoint)param).Route != null);
				}
				return _attachSelectedPoiToEndCommand;
			}
		}

		/// <summary>
		/// Close current route by inserting copy of first waypoint at the end on current route
		/// </summary>
		public ICommand CloseRouteCommand
		{
			get
			{
				if (_closeRouteCommand == null)
				{
					// Close and open mirror each other through IsClosed, so at most one of them is
					// enabled for a given route.
					_closeRouteCommand = new RelayCommand(param => CloseRoute((Route)param),
					  param => IsEditing && param != null && !((Route)param).IsClosed);
				}
				return _closeRouteCommand;
			}
		}

		/// <summary>
		/// Reverse route from end to start
		/// </summary>
		public ICommand ReverseRouteCommand
		{
			get
			{
				if (_reverseRouteCommand == null)
				{
					// Reversal redraws the route through ReverseRoute, since its connect lines
					// follow waypoint order.
					_reverseRouteCommand = new RelayCommand(param => ReverseRoute((Route)param),
					  param => IsEditing && param != null);
				}
				return _reverseRouteCommand;
			}
		}

		/// <summary>
		/// Make closed route open by deleting last waypoint if it is copy of first waypoint
		/// </summary>
		public ICommand OpenClosedRouteCommand
		{
			get
			{
				if (_openClosedRouteCommand == null)
				{
					_openClosedRouteCommand = new RelayCommand(param => OpenClosedRoute((Route)param),
					  param => IsEditing && param != null && ((Route)param).IsClosed);
				}
				return _openClosedRouteCommand;
			}
		}

		/// <summary>
		/// Direct map edit mode to add waypoints to the end of current route. Waypoints are created on click on map.
		/// </summary>
		public ICommand ExtendRouteCommand
		{
			get
			{
				if (_extendRouteCommand == null)
				{
					// Both extend commands start tracking on the given route, differing only in
					// direction.
					_extendRouteCommand = new RelayCommand(param => ExtendRoute((Route)param, TrackRouteDirection.Forward),
					  param => IsEditing && param != null);
				}
				return _extendRouteCommand;
			}
		}

		/// <summary>
		/// Direct map edit mode to add waypoints to the start of current route. Waypoints are created on click on map.
		/// </summary>
		public ICommand ExtendRouteBackwardCommand
		{
			get
			{
				if (_extendRouteBackwardCommand == null)
				{
					_extendRouteBackwardCommand = new RelayCommand(param => ExtendRoute((Route)param, TrackRouteDirection.Backward),
					  param => IsEditing && param != null);
				}
				return _extendRouteBackwardCommand;
			}
		}

		/// <summary>
		/// Adds new waypoint in place where context menu was called.
		/// </summary>
		public ICommand AddWaypointMapCommand
		{
			get
			{
				if (_addWaypointMapCommand == null)
				{
					// Uses the point where the map context menu was opened, not the current mouse
					// position.
					_addWaypointMapCommand = new RelayCommand(
						param => AddEndWaypointOnCtxMenuPosition(),
						param => this.RoutingModel != null && this.RoutingModel.CurrentRoute != null);
				}
				return _addWaypointMapCommand;
			}
		}

		/// <summary>
		/// Removes waypoint from a route. The waypoint will not be deleted, 
		/// if belongs to other route or if it is POI
		/// </summary>
		public ICommand RemoveRouteWaypointCommand
		{
			get
			{
				if (_removeRouteWaypointCommand == null)
				{
					// Removes the waypoint from its own route, so the command works from any
					// marker without using the current route.
					_removeRouteWaypointCommand = new RelayCommand(param => 
					{
						RouteWaypoint routeWpt = (RouteWaypoint)param;
						Route route = routeWpt.Route;
						RemoveRouteWaypoint(route, routeWpt);
					},
					param => IsEditing && param != null && ((RouteWaypoint)param).Route != null);
				}
				return _removeRouteWaypointCommand;
			}
		}

		/// <summary>
		/// Command to insert waypoint into a route
		/// </summary>
		public ICommand InsertWaypointCommand
		{
			get
			{
				if (_insertWaypointCommand == null)
				{
					// The parameter has the same {Route, RouteWaypoint} array shape as
					// AttachSelectedPoiCommand.
					_insertWaypointCommand = new RelayCommand(
						param => InsertWaypointBefore((Route)((object[])param)[0], (RouteWaypoint)((object[])param)[1]),
						param => IsEditing);
				}
				return _insertWaypointCommand;
			}
		}

		/// <summary>
		/// Removes current selected routes
		/// </summary>
		public ICommand RemoveSelectedRouteCommand
		{
			get
			{
				if (_removeSelRouteCommand == null)
				{
					// Disabled while tracking, so the route under an edit session cannot be
					// removed from the toolbar.
					_removeSelRouteCommand = new RelayCommand(
					  param => RemoveSelectedRoutes(RoutingModel.CurrentRoute),
					  param => IsEditing && RoutingModel != null && RoutingModel.CurrentRoute != null && !IsEditAcquired);
				}
				return _removeSelRouteCommand;
			}
		}

		/// <summary>
		/// Removes route in context menu of map element
		/// </summary>
		public ICommand RemoveOneRouteCommand
		{
			get
			{
				if (_removeOneRouteCommand == null)
				{
					// Used from a connect line's menu; it confirms with a dialog (not silent) and
					// is disabled while tracking.
					_removeOneRouteCommand = new RelayCommand(
						param => RemoveRoute(param as Route, false),
						param => param != null && param is Route && !IsEditAcquired);
				}
				return _removeOneRouteCommand;
			}
		}

		/// <summary>
		/// Starts navigation along the route
		/// </summary>
		public ICommand NavigateToRouteCommand
		{
			get
			{
				if (_navigateToRouteCommand == null)
				{
					_navigateToRouteCommand = new RelayCommand(
						param => NavigateToRoute((Route)param),
						param => param != null);
				}
				return _navigateToRouteCommand;
			}
		}

		/// <summary>
		/// Starts navigation along the route from the waypoint
		/// </summary>
		public ICommand NavigateToRouteWPTCommand
		{
			get
			{
				if (_navigateToRouteWPTCommand == null)
				{
					_navigateToRouteWPTCommand = new RelayCommand(
						param => NavigateToRouteWpt((RouteWaypoint)param),
						param => param != null);
				}
				return _navigateToRouteWPTCommand;
			}
		}

		/// <summary>
		/// Starts navigation to the POI
		/// </summary>
		public ICommand NavigateToPOICommand
		{
			get
			{
				if (_navigateToPOICommand == null)
				{
					_navigateToPOICommand = new RelayCommand(
						param => NavigateToPOI((Waypoint)param),
						param => param != null);
				}
				return _navigateToPOICommand;
			}
		}

		/// <summary>
		/// Navigate to current selected route command for toolbar button
		/// </summary>
		public ICommand NavigateToSelectedRouteCommand
		{
			get
			{
				if (_navigateToSelectedRouteCommand == null)
				{
					// Needs a current route with at least one waypoint to navigate along.
					_navigateToSelectedRouteCommand = new RelayCommand(
						param => NavigateToRoute(RoutingModel.CurrentRoute),
						param => RoutingModel != null && RoutingModel.CurrentRoute != null && RoutingModel.CurrentRoute.Waypoints.Count > 0);
				}
				return _navigateToSelectedRouteCommand;
			}
		}

		/// <summary>
		/// Exports current route to file
		/// </summary>
		public ICommand ExportRouteCommand
		{
			get
			{
				if (_exportRouteCommand == null)
				{
					// With no parameter (toolbar) the current route is exported; with a Route
					// parameter (map menu) that route is.
					_exportRouteCommand = new RelayCommand(
						param => {
							Route r;
							if (param == null)
							{
								r = RoutingModel.CurrentRoute;
							}
							else
							{
								r = (param as Route);
							}
							ExportRoute(r);
						},
					  param => RoutingModel != null && (param != null || RoutingModel.CurrentRoute != null));
				}
				return _exportRouteCommand;
			}
		}

		/// <summary>
		/// Duplicates current route - name and description as well
		/// </summary>
		public ICommand DuplicateRouteCommand
		{
			get
			{
				if (_duplicRouteCommand == null)
				{
					// The duplicate is created in the model, and Load(false) then redraws visible
					// routes without clearing the map first.
					_duplicRouteCommand = new RelayCommand(
						param => {
							RoutingModel.DuplicateRoute(RoutingModel.CurrentRoute);
							Load(false);
						},
					  param => IsEditing && RoutingModel != null && RoutingModel.CurrentRoute != null);
				}
				return _duplicRouteCommand;
			}
		}

		/// <summary>
		/// Exports all loaded visible routes to file
		/// </summary>
		public ICommand ExportAllRoutesCommand
		{
			get
			{
				if (_exportRoutesCommand == null)
				{
					// Passes every route in HandledRoutes, whether visible or not.
					_exportRoutesCommand = new RelayCommand(
						param => ExportRoutes(RoutingModel.HandledRoutes),
					  param => RoutingModel != null && RoutingModel.HandledRoutes.Count > 0);
				}
				return _exportRoutesCommand;
			}
		}

		/// <summary>
		/// Exports selected routes to file
		/// </summary>
		public ICommand ExportSelectedRoutesCommand
		{
			get
			{
				if (_exportSelectedRoutesCommand == null)
				{
					// The selected items are cast lazily here; ExportRoutes copies them into a
					// list before its worker starts.
					_exportSelectedRoutesCommand = new RelayCommand(
					  param => ExportRoutes(dataGrid.SelectedItems.Cast<Route>()),
					  param => dataGrid.SelectedItems.Count > 0);
				}
				return _exportSelectedRoutesCommand;
			}
		}

		/// <summary>
		/// Imports routes from file
		/// </summary>
		public ICommand ImportRouteCommand
		{
			get
			{
				if (_importRouteCommand == null)
				{
					_importRouteCommand = new RelayCommand(param => ImportRoute());
				}
				return _importRouteCommand;
			}
		}

		/// <summary>
		/// Zooms map to selected route
		/// </summary>
		public ICommand ZoomToSelectedRouteCommand
		{
			get
			{
				if (_zoomToSelectedRouteCommand == null)
				{
					// Needs at least two waypoints for the bounding box to span. A hidden route is
					// made visible after zooming.
					_zoomToSelectedRouteCommand = new RelayCommand(
						param => { ZoomToRoute(RoutingModel.CurrentRoute); if (!RoutingModel.CurrentRoute.Visible) { RoutingModel.CurrentRoute.Visible = true; } },
					  param => RoutingModel.CurrentRoute != null && RoutingModel.CurrentRoute.Waypoints.Count > 1);
				}
				return _zoomToSelectedRouteCommand;
			}
		}

		/// <summary>
		/// Centers map to selected waypoint
		/// </summary>
		public ICommand CenterToWptCommand
		{
			get
			{
				if (_centerToWptCommand == null)
				{
					// Enabled only for a waypoint of a visible route, whose marker CenterToWpt
					// then flashes.
					_centerToWptCommand = new RelayCommand(
						param => CenterToWpt(((RouteWaypoint)param).Waypoint),
						param => param != null && ((RouteWaypoint)param).Waypoint != null && ((RouteWaypoint)param).Route != null && ((RouteWaypoint)param).Route.Visible);
				}
				return _centerToWptCommand;
			}
		}

		/// <summary>
		/// Toggles to show the route waypoint selected in following details
		/// </summary>
		public ICommand ShowDetailsCommand
		{
			get
			{
				if (_showDetailsCommand == null)
				{
					// Toggles row details between shown-when-selected and collapsed, and sets the
					// selection mode to match: Extended with details, Single without.
					// VisibleSelRoute and RemoveSelectedRoutes act on the whole selection only in
					// Extended mode.
					_showDetailsCommand = new RelayCommand(
						param =>
						{
							RowDetailsVisMode = (RowDetailsVisMode == DataGridRowDetailsVisibilityMode.VisibleWhenSelected) 
								? DataGridRowDetailsVisibilityMode.Collapsed : DataGridRowDetailsVisibilityMode.VisibleWhenSelected;
							dataGrid.SelectionMode = dataGrid.RowDetailsVisibilityMode == DataGridRowDetailsVisibilityMode.VisibleWhenSelected 
								? DataGridSelectionMode.Extended : DataGridSelectionMode.Single;
						});
				}
				return _showDetailsCommand;
			}
		}

		/// <summary>
		/// Toggles visibility of the selected routes
		/// </summary>
		public ICommand SelRouteVisibleCommand
		{
			get
			{
				if (_selRouteVisibleCommand == null)
				{
					// Passes only the current route; in Extended mode VisibleSelRoute applies its
					// flipped state to the whole selection.
					_selRouteVisibleCommand = new RelayCommand(
						param => VisibleSelRoute(RoutingModel.CurrentRoute),
						param => RoutingModel != null && RoutingModel.CurrentRoute != null && RoutingModel.CurrentRoute.Waypoints.Count > 0);
				}
				return _selRouteVisibleCommand;
			}
		}

		/// <summary>
		/// Toggles visibility of the route
		/// </summary>
		public ICommand RouteVisibleCommand
		{
			get
			{
				if (_routeVisibleCommand == null)
				{
					_routeVisibleCommand = new RelayCommand(
						param => VisibleRoute(param as Route),
						param => param != null && param is Route);
				}
				return _routeVisibleCommand;
			}
		}

		/// <summary>
		/// Converts not shared waypoint to POI
		/// </summary>
		public ICommand ConvertWaypointToPoiCommand
		{
			get
			{
				if (_convertWaypointToPoiCommand == null)
				{
					// Offered only for a route waypoint that is not a POI yet.
					_convertWaypointToPoiCommand = new RelayCommand(
						param => ConvertWaypointToPoi((RouteWaypoint)param),
						param => param != null && ((RouteWaypoint)param).Waypoint != null && !((RouteWaypoint)param).Waypoint.IsPoi && ((RouteWaypoint)param).Route != null);
				}
				return _convertWaypointToPoiCommand;
			}
		}

		/// <summary>
		/// Hides/shows window
		/// </summary>
		public ICommand ToggleWindowVisibleCommand
		{
			get
			{
				if (_toggleWindowVisibleCommand == null)
				{
					_toggleWindowVisibleCommand = new RelayCommand(
						param =>
						{
							// Always passes false, so this command only hides the panel through
							// the control manager.
							_controlManager.ChangeWindowVisibility(this, false);
						});
				}
				return _toggleWindowVisibleCommand;
			}
		}

		/// <summary>
		/// Exports route to GPS receiver
		/// </summary>
		public ICommand ExportRouteToGPSCommand
		{
			get
			{
				if (_exportRouteToGPSCommand == null)
				{
					// Wraps the single route in an array, because ExportRouteToGPS takes a
					// sequence.
					_exportRouteToGPSCommand = new RelayCommand(
						param => {
							Route r;
							if (param == null)
							{
								r = RoutingModel.CurrentRoute;
							}
							else
							{
								r = (param as Route);
							}
							ExportRouteToGPS(new Route[] { r });
						},
					  param => RoutingModel != null && (param != null || RoutingModel.CurrentRoute != null));
				}
				return _exportRouteToGPSCommand;
			}
		}

		/// <summary>
		/// Exports selected routes to GPS receiver
		/// </summary>
		public ICommand ExportSelectedRoutesToGPSCommand
		{
			get
			{
				if (_exportSelectedRoutesToGPSCommand == null)
				{
					// The grid selection is handed to the GPS dialog as a lazily cast sequence.
					_exportSelectedRoutesToGPSCommand = new RelayCommand(
					  param => ExportRouteToGPS(dataGrid.SelectedItems.Cast<Route>()),
					  param => dataGrid.SelectedItems.Count > 0);
				}
				return _exportSelectedRoutesToGPSCommand;
			}
		}

		public ICommand UndoEditCommand
		{
			get
			{
				if (_undoEditCommand == null)
				{
					// Enabled in edit mode when the model can undo a waypoint move or can reload
					// from the database.
					_undoEditCommand = new RelayCommand(
						param => UndoEdit(),
						param => IsEditing && (RoutingModel.CanUndoWptMove || RoutingModel.CanReloadDb));
				}
				return _undoEditCommand;
			}
		}

		public ICommand EndEditCommand
		{
			get
			{
				if (_endEditCommand == null)
				{
					// Saves with no CanExecute condition, so unlike SaveEditCommand it is enabled
					// outside edit mode too.
					_endEditCommand = new RelayCommand(
						param => RoutingModel.SaveChanges());
				}
				return _endEditCommand;
			}
		}

		public ICommand SaveEditCommand
		{
			get
			{
				if (_saveEditCommand == null)
				{
					_saveEditCommand = new RelayCommand(
						param => RoutingModel.SaveChanges(),
						param => IsEditing);
				}
				return _saveEditCommand;
			}
		}
		#endregion

		#region command event handling
		/// <summary>
		/// Undoes one step per call. A waypoint move undo takes precedence; otherwise the whole
		/// model reloads from the database with markers cleared first, and CanReloadDb drops to
		/// false.
		/// </summary>
		void UndoEdit()
		{
			if (_routingModel.CanUndoWptMove)
			{
				_routingModel.UndoWptMove();
			}
			else
			{
				Load(true);
				_routingModel.CanReloadDb = false;
			}
		}

		/// <summary>
		/// The route is created visible, then added and saved before tracking starts. Tracking uses
		/// its RouteId as the edit session id.
		/// </summary>
		void AddNewRoute()
		{
			var newRoute = new Route
			{
				CreateTime = DateTime.Now,
				Visible = true
			};

			_routingModel.AddRoute(newRoute);
			_routingModel.SaveChanges();

			StartTrackRoute(newRoute);
		}

		/// <summary>
		/// Activates map edit mode for auto-add of waypoints to end of route when mouse click on map.
		/// </summary>
		/// <param name="route"></param>
		public void StartTrackRoute(Route route, TrackRouteDirection direction = TrackRouteDirection.Forward)
		{
			if (_mapView == null)
				return;

			// If AcquireEdit returns false, the edited route, the direction and the map mode stay
			// as they were.
			IsEditAcquired = _mapView.AcquireEdit(route.RouteId.ToString());

			if (IsEditAcquired)
			{
				_editedRoute = route;
				_trackRouteDirection = direction;
				// This map mode is what activates the map mouse handlers and the attach-on-click
				// behaviour of markers.
				_mapView.SetMapMode(MapActionType.CustomShapeFeatureLayerEditing);
				_mapView.MapControl.Map.Cursor = Cursors.Pen;
			}
		}

		/// <summary>
		/// Interrupts auto-add waypoints mode
		/// </summary>
		void StopTrackRoute()
		{
			// Requires _editedRoute to be set by StartTrackRoute. The order is: release the
			// session, return the map to panning, hide the rubber band, recompute length, save,
			// then notify the current route before forgetting the edited route.
			_mapView.ReleaseEdit(_editedRoute.RouteId.ToString());
			_mapView.MapControl.MapAction = MapActionType.Pan;
			IsEditAcquired = false;
			_editedRoute.UpdateRouteLength();
			RoutingModel.SaveChanges();

			if (RoutingModel.CurrentRoute != null)
				RoutingModel.CurrentRoute.RaiseRouteChanged();

			_editedRoute = null;
		}

		/// <summary>
		/// Inserts new waypoint into current selected route, just before selected waypoint in route
		/// </summary>
		/// <param name="route">where to insert waypoint</param>
		/// <param name="referenceRouteWaypoint">waypoint in route where it should be inserted before</param>
		void InsertWaypointBefore(Route route, RouteWaypoint referenceRouteWaypoint)
		{
			// The new waypoint takes the map's last mouse position in WGS 84 and is inserted at
			// the reference waypoint's index, which pushes that waypoint one place on. The change
			// is saved at once.
			var newWpt = new Waypoint 
			{ 
				SRS = 4326,
				X = _mapView.MouseWgsX, 
				Y = _mapView.MouseWgsY 
			};
			AddWaypoint(newWpt, route, referenceRouteWaypoint, true, true, true);
			RoutingModel.SaveChanges();
		}

		/// <summary>
		/// Inserts poi into selected route, just before selected waypoint in route
		/// </summary>
		/// <param name="wpt">POI to add into route</param>
		/// <param name="route">where to insert</param>
		/// <param name="referenceRouteWaypoint">waypoint in route where it should be inserted before</param>
		void AttachPoiBefore(Waypoint wpt, Route route, RouteWaypoint referenceRouteWaypoint)
		{
			// Failures are logged and swallowed, so a failed attach shows no message to the user.
			try 
			{
				AddWaypoint(wpt, route, referenceRouteWaypoint, true, true, true);
			}
			catch (Exception ex) 
			{
				logger.ErrorException("Attach POI failed", ex);
			}
		}

		/// <summary>
		/// Appends selected POI to last waypoint of current selected route
		/// </summary>
		void AttachPoiToEnd(Waypoint wpt, RouteWaypoint referenceRouteWpt, Route route)
		{
			// Always appends. Errors such as the ArgumentNullException that AddWaypoint throws for
			// a null route are logged, not thrown.
			try
			{
				AddWaypoint(wpt, route, null, false, true, true);
			}
			catch (Exception ex)
			{
				logger.ErrorException("Attach POI failed", ex);
			}
		}

		/// <summary>
		/// Attaches POI to the specified route end, origin/end depends on which route end belongs
		/// </summary>
		/// <param name="wpt">wpt to attach</param>
		/// <param name="referenceRouteWpt">reference route waypoint, if null, route end is used</param>
		/// <param name="route">route where to attach</param>
		void AttachPoiToRoute(Waypoint wpt, RouteWaypoint referenceRouteWpt, Route route)
		{
			try
			{
				// insert is true when the reference is the route's first waypoint or when tracking
				// runs backward. With a null reference, AddWaypoint then puts the POI at index 0;
				// otherwise it goes at the end. Example: a reference at IndexInRoute 0 makes the
				// POI the new start.
				bool insert = (referenceRouteWpt != null && referenceRouteWpt.IndexInRoute == 0) || (_isEditAcquired && _trackRouteDirection == TrackRouteDirection.Backward);
				AddWaypoint(wpt, route, null, insert, true, true);
			}
			catch (Exception ex)
			{
				logger.ErrorException("Attach POI failed", ex);
			}
		}

		/// <summary>
		/// Close selected route
		/// </summary>
		/// <param name="route"></param>
		void CloseRoute(Route route)
		{
			try
			{
				// The redraw adds the connect line for the closing segment that MakeRouteClosed
				// created.
				RoutingModel.MakeRouteClosed(route);
				RefreshRouteElements(route);
			}
			catch (Exception ex)
			{
				logger.ErrorException(null, ex);
			}
		}

		/// <summary>
		/// Reverse route from end to start
		/// </summary>
		/// <param name="route"></param>
		void ReverseRoute(Route route)
		{
			try
			{
				// Lines are rebuilt because each one is bound to a particular pair of neighbouring
				// waypoints.
				RoutingModel.ReverseRoute(route);
				RefreshRouteElements(route);
			}
			catch (Exception ex)
			{
				logger.ErrorException(null, ex);
			}
		}

		/// <summary>
		/// Open selected route if it is closed
		/// </summary>
		/// <param name="route"></param>
		void OpenClosedRoute(Route route)
		{
			try
			{
				// The refresh clears only the markers of the waypoints that remain, so the dropped
				// copy's marker is taken off here. A POI keeps its marker, as in RemoveRouteElements.
				var copy = route.GetLastRouteWpt().Waypoint;
				RoutingModel.MakeClosedRouteOpen(route);
				if (!copy.IsPoi)
					RemoveWaypointElement(copy, _mapView.GraphicsOverlay.OverlayCanvas);
				RefreshRouteElements(route);
			}
			catch (Exception ex)
			{
				logger.ErrorException(null, ex);
			}
		}

		/// <summary>
		/// Put route in mode for track and add waypoints to end.
		/// </summary>
		/// <param name="route"></param>
		void ExtendRoute(Route route, TrackRouteDirection direction = TrackRouteDirection.Forward)
		{
			// Anchors tracking on the end being extended: the first route waypoint for Backward,
			// the last for Forward. That waypoint becomes current, which is where backward
			// insertions go.
			RouteWaypoint rWpt;
			switch (direction)
			{
				case TrackRouteDirection.Backward:
					rWpt = route.GetFirstRouteWpt();
					break;

				case TrackRouteDirection.Forward:
				default:
					rWpt = route.GetLastRouteWpt();
					break;
			}
			RoutingModel.CurrentRoute = route;

			if (rWpt != null)
				_routingModel.CurrentRouteWaypoint = rWpt;
			else
				direction = TrackRouteDirection.Forward; // This is hardcoded behavior when extending empty route

			StartTrackRoute(route, direction);
			if (rWpt == null)
				return; // the first click on the map places the red line
			// The rubber band starts on the anchor waypoint, projected from its own SRS to the
			// map's.
			TPointShape wpt = new TPointShape(rWpt.Waypoint.X, rWpt.Waypoint.Y, rWpt.Waypoint.SRS).Project(_mapView.MapSRS);
			_redLine.X1 = wpt.X;
			_redLine.Y1 = wpt.Y;
			_redLine.X2 = wpt.X;
			_redLine.Y2 = wpt.Y;
			_redLine.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Adds new waypoint to the end of selected route
		/// </summary>
		void AddEndWaypointOnMapCenter()
		{
			// The model positions the new WGS 84 waypoint at the map centre through the ref
			// argument, and it is then appended to the current route.
			Waypoint newWpt = new Waypoint { SRS = 4326 };
			RoutingModel.MoveWaypointToMapCenter(ref newWpt, _mapView);
			AddWaypoint(newWpt, RoutingModel.CurrentRoute, null, false, true, true);
		}

		/// <summary>
		/// Adds new waypoint to the end of selected route
		/// </summary>
		void AddEndWaypointOnCtxMenuPosition()
		{
			if (_mapView == null)
				return;

			// The right-click point is turned into world coordinates in the map SRS, then
			// projected to WGS 84 before it is appended.
			var pos = _mapView.ContextMenuPosition;
			TPointShape wgs = new TPointShape(_mapView.ToWorldCoordinate(pos), _mapView.MapSRS).Project(4326);
			AddEndWaypoint(wgs, true, true);
			RefreshRouteElements(RoutingModel.CurrentRoute);
		}

		/// <summary>
		/// Adds new waypoint to the end of selected route
		/// </summary>
		/// <param name="position"></param>
		void AddEndWaypoint(TPointShape position, bool isWaypointDraggingEnabled = true, bool refreshConnectLines = false)
		{
			// Builds a WGS 84 waypoint stamped with the current time and hands it to AddWaypoint
			// with a null reference, so it goes to the end.
			Waypoint newWpt = new Waypoint 
			{ 
				SRS = 4326,
				X = position.X,
				Y = position.Y,
				CreateTime = DateTime.Now
			};
			AddWaypoint(newWpt, RoutingModel.CurrentRoute, null, false, isWaypointDraggingEnabled, refreshConnectLines);
		}

		/// <summary>
		/// Adds waypoint to a route. Waypoints is added to the end of the route if referenceRouteWaypoint is null.
		/// Is inserted after referenceRouteWaypoint if not null.
		/// </summary>
		/// <param name="waypoint"></param>
		/// <param name="route"></param>
		/// <param name="referenceRouteWaypoint"></param>
		/// <param name="insert">if true waypoint will be inserted into the route on place of reference wpt</param>
		void AddWaypoint(Waypoint waypoint, Route route, RouteWaypoint referenceRouteWaypoint, bool insert = false, 
			bool isWaypointDraggingEnabled = true, bool refreshConnectLines = false)
		{
			// Four placement cases, by insert and referenceRouteWaypoint: insert without a
			// reference goes to index 0; insert with a reference goes to the reference's index,
			// before it; a reference without insert goes to that index + 1, after it; neither goes
			// to the end. Example: with a reference at IndexInRoute 3, insert places the new one
			// at 3, and no insert places it at 4.
			if (waypoint == null)
				throw new ArgumentNullException("waypoint");
			if (route == null)
				throw new ArgumentNullException("route");

			RouteWaypoint prevRWpt;
			int refWptIx;
			RouteWaypoint newRWpt;

			if (insert && referenceRouteWaypoint == null)
			{
				// prevRWpt is the route's first waypoint before the insert; it is the other end of
				// the single connect line drawn below.
				prevRWpt = route.RouteWaypoints.OrderBy(rw => rw.IndexInRoute).FirstOrDefault();
				refWptIx = 0;
				newRWpt = _routingModel.InsertWaypoint(route, waypoint, refWptIx);
			}
			else if (insert && referenceRouteWaypoint != null)
			{
				prevRWpt = referenceRouteWaypoint;
				refWptIx = referenceRouteWaypoint.IndexInRoute;
				newRWpt = _routingModel.InsertWaypoint(route, waypoint, refWptIx);
			}
			else if (referenceRouteWaypoint != null)
			{
				prevRWpt = referenceRouteWaypoint;
				refWptIx = referenceRouteWaypoint.IndexInRoute + 1;
				newRWpt = _routingModel.InsertWaypoint(route, waypoint, refWptIx);
			}
			else // add to the end of the route
			{
				prevRWpt = route.RouteWaypoints.OrderBy(rw => rw.IndexInRoute).LastOrDefault();
				newRWpt = _routingModel.AddWaypoint(route, waypoint);
			}

			// A waypoint that already has a marker keeps it, so a waypoint shown for several
			// routes has one marker. Hidden routes get no new marker.
			if (route != null && route.Visible && waypoint != null && waypoint.Element == null)
			{
				AddRouteWaypointElement(newRWpt, _mapView.GraphicsOverlay.OverlayCanvas, isWaypointDraggingEnabled);
			}

			// Connect line between previous and newly added waypoint
			if (refreshConnectLines)
			{
				// Redraws all of the route's lines and markers, including any lines that have to
				// change because of the insert.
				RefreshRouteElements(route);
			}
			else
			{
				// Adds one line between prevRWpt and the new waypoint and records it in
				// route.Elements so RemoveRouteElements can find it later. No line is made when
				// the route had no waypoint before, because prevRWpt is then null.
				var connectLine = AddConnectLineElement(route, prevRWpt, newRWpt);
				if (connectLine != null)
					route.Elements.Add(connectLine);
			}
			// The new waypoint becomes current, so backward tracking inserts before it next time
			// and forward tracking continues from it.
			RoutingModel.CurrentRouteWaypoint = newRWpt;
			newRWpt.UpdateRouteLength();

			// Set red line to proper possition just after add waypoint
			TPointShape position = new TPointShape(waypoint.X, waypoint.Y, waypoint.SRS).Project(_mapView.MapSRS);
			_redLine.X1 = position.X;
			_redLine.Y1 = position.Y;
			// Other plugins are told about every added waypoint, whatever its placement.
			RoutingPlugin.SendChangeRouteEvent(route);

			// Shared waypoints are saved immediately; other changes wait for a later SaveChanges.
			if (waypoint.IsShared)
				RoutingModel.SaveChanges();
		}

		/// <summary>
		/// On a name clash reported by CheckWaypointNameExists, the user is warned and nothing is
		/// converted. Otherwise the model converts the waypoint, the POI window takes it, and the
		/// route is redrawn.
		/// </summary>
		void ConvertWaypointToPoi(RouteWaypoint wpt)
		{
			string newName;
			if (RoutingModel.Dao.CheckWaypointNameExists(wpt.Waypoint.Name, wpt.Waypoint.WaypointId, out newName))
			{
				MessageBox.Show(Localization.Localise("c_wpt_convert_to_poi_name_colision"),
					Localization.Localise("m_warning"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
			else
			{
				RoutingModel.ConvertWaypointToPoi(wpt.Waypoint);
				PoiViewModel.AddConvertedPoi(wpt.Waypoint);
				RefreshRouteElements(wpt.Route);
			}
		}

		/// <summary>
		/// Saves, hides the route on this map (route_PropertyChanged then removes its elements) and
		/// sends the activation event with no waypoint. NavigateToRouteWpt sends the chosen
		/// waypoint instead.
		/// </summary>
		void NavigateToRoute(Route route)
		{
			RoutingModel.SaveChanges();
			route.Visible = false;
			RoutingPlugin.SentActivateRouteEvent(route, null);
		}

		void NavigateToRouteWpt(RouteWaypoint rWpt)
		{
			RoutingModel.SaveChanges();
			rWpt.Route.Visible = false;
			RoutingPlugin.SentActivateRouteEvent(rWpt.Route, rWpt.Waypoint);
		}

		void NavigateToPOI(Waypoint waypoint)
		{
			RoutingModel.SaveChanges();
			RoutingPlugin.SentActivatePoiEvent(waypoint);
		}

		/// <summary>
		/// Centers/Zooms map to selected route bounding box
		/// </summary>
		/// <param name="route"></param>
		void ZoomToRoute(Route route)
		{
			// The bounding box is computed in WGS 84 and projected to the map SRS; auto pan is
			// turned off after zooming.
			if (_mapView != null)
			{
				_mapView.ZoomTo(GetRouteBoundingBox(route).Project(4326, _mapView.MapSRS), true);
				RoutingPlugin.SentAutoPanModeTurnOff();
			}
		}

		/// <summary>
		/// Centers map to waypoint
		/// </summary>
		/// <param name="wpt"></param>
		void CenterToWpt(Waypoint wpt)
		{
			// Auto pan is left for Pan mode before centring. The waypoint's marker is then
			// flashed, so a marker must exist.
			if (_mapView != null)
			{
				var pos = new PointShape(wpt.X, wpt.Y);
				if (_mapView.IsAutoPan)
					_mapView.SetMapMode(MapActionType.Pan);
				_mapView.CenterAt(pos.Project<PointShape>(4326, _mapView.MapSRS));
				((WaypointElement)wpt.Element).Flash();
			}
		}

		/// <summary>
		/// Setting for displaying the selected route on the map.
		/// </summary>
		void VisibleSelRoute(Route route)
		{
			// In Extended mode every selected route gets the opposite of the given route's
			// visibility, so a mixed selection ends up uniform. Example: if the current route is
			// visible, all selected routes become hidden. In Single mode only the given route
			// flips.
			if (dataGrid.SelectionMode == DataGridSelectionMode.Extended)
			{
				bool visible = route.Visible;
				foreach (Route selRoute in dataGrid.SelectedItems)
				{
					selRoute.Visible = !visible;
				}
			}
			else
			{
				route.Visible = !route.Visible;
			}
		}

		void VisibleRoute(Route route)
		{
			route.Visible = !route.Visible;
		}

		/// <summary>
		/// Removes current selected routes
		/// </summary>
		/// <param name="route"></param>
		void RemoveSelectedRoutes(Route route)
		{
			// Several selected routes need one confirmation and are then removed silently. A
			// single selected route, or Single mode, goes through RemoveRoute with its own prompt.
			if (dataGrid.SelectionMode == DataGridSelectionMode.Extended)
			{
				int count = dataGrid.SelectedItems.Count;

				if (count > 1)
				{
					if (MessageBox.Show(Localization.Localise("c_remove_sel_route_message"), GeneralProperties.Instance.MainWindowTitle,
						MessageBoxButton.YesNo) == MessageBoxResult.Yes)
					{
						// The selection is copied first because removing routes can change
						// dataGrid.SelectedItems while the loop runs.
						List<Route> selectedRoutes = new List<Route>();
						foreach (Route selRoute in dataGrid.SelectedItems)
						{
							selectedRoutes.Add(selRoute);
						}
						foreach (Route selRoute in selectedRoutes)
						{
							RemoveRoute(selRoute, true);
						}
						selectedRoutes.Clear();
					}
				}
				else
				{
					RemoveRoute(route, false);
				}
			}
			else
			{
				RemoveRoute(route, false);
			}
		}

		/// <summary>
		/// silent skips the confirmation dialog; the removal itself is logged with the route id.
		/// </summary>
		void RemoveRoute(Route route, bool silent)
		{
			if (silent || MessageBox.Show(Localization.Localise("c_remove_route_message"), GeneralProperties.Instance.MainWindowTitle, 
				MessageBoxButton.YesNo) == MessageBoxResult.Yes)
			{
				logger.Info("Remove route id={0}", route.RouteId);
				RoutingModel.RemoveRoute(route);
			}

		}

		/// <summary>
		/// The marker is taken off only when the waypoint is not shared. A visible route is then
		/// redrawn so its lines skip the removed waypoint.
		/// </summary>
		public void RemoveRouteWaypoint(Route route, RouteWaypoint rWaypoint)
		{
			logger.Info("route id={0} rw id={1} ix={2}", route.RouteId, rWaypoint.Id, rWaypoint.IndexInRoute);

			if (!rWaypoint.Waypoint.IsShared && rWaypoint.Waypoint.Element != null)
			{
				RemoveWaypointElement(rWaypoint.Waypoint, _mapView.GraphicsOverlay.OverlayCanvas);
			}

			RoutingModel.RemoveRouteWaypoint(route, rWaypoint);
			if (route.Visible)
			{
				RefreshRouteElements(route);
			}
		}

		/// <summary>
		/// Rebuilds the elements of every visible route from the current model; hidden routes are
		/// left as they are.
		/// </summary>
		void UpdateMap()
		{
			// Reset map - delete all elements to free memory and reload
			_routingModel.HandledRoutes
				.Where(n => n.Visible)
				.ForEach(m => RefreshRouteElements(m));
		}

		#endregion

		#region Model notification methods
		/// <summary>
		/// A full refresh first takes the markers and lines of the visible routes, and all POI
		/// markers, off the canvas while the objects holding them are still reachable. Init then
		/// reloads the model, and both route and POI layers are redrawn.
		/// </summary>
		public void Load(bool fullRefresh)
		{
			IsRouteManagerEnabled = true;

			if (fullRefresh)
			{
				_routingModel.HandledRoutes.Where(n => n.Visible).ForEach(m => RemoveRouteElements(m));
				_routingModel.HandledPois.ForEach(p => RemoveWaypointElement(p, _mapView.GraphicsOverlay.OverlayCanvas));
			}

			RoutingModel.Init(fullRefresh);
			UpdateMap();
			PoiViewModel.UpdateMap();
		}

		/// <summary>
		/// Adds new wpt to model
		/// </summary>
		/// <param name="waypoint"></param>
		public void AddPoi(Waypoint waypoint)
		{
			_routingModel.AddPoi(waypoint);
		}

		/// <summary>
		/// Saves pending edits, then imports on a BackgroundWorker while the main window shows
		/// busy; on completion it saves and reloads without clearing the map. FilterIndex is
		/// 1-based: 1 is GPX and 2 is text read as WGS 84.
		/// </summary>
		void ImportRoute()
		{
			// Configure open file dialog box
			var dialog = new Microsoft.Win32.OpenFileDialog();
			dialog.Filter = Localization.Localise("c_route_import_filtere");

			// Show open file dialog box
			if (dialog.ShowDialog() == true)
			{
				RoutingModel.SaveChanges();
				var bw = new System.ComponentModel.BackgroundWorker();
				bw.DoWork += (o, ea) =>
				{
					try
					{
						switch (dialog.FilterIndex)
						{
							case 1:
								NavisDbImpExp.ImportRoutesFromGpx(dialog.FileName, RouteImportCallBack);
								break;

							case 2:
								NavisDbImpExp.ImportRoutesFromTxt(dialog.FileName, 4326, RouteImportCallBack);
								break;

							default:
								MessageBox.Show(Localization.Localise("c_route_import_file_not_supported") );
								break;
						}
					}
					catch (Exception ex)
					{
						// Failures in the worker are logged and shown, and the import stops at
						// that point.
						logger.ErrorException(ex.Message, ex);
						MessageBox.Show(Localization.Localise("c_route_import_failed") +
							" " + ex.Message);
					}
				};
				// Runs after the worker finishes, whether it succeeded or not, so the busy state
				// is always cleared.
				bw.RunWorkerCompleted += (o, ea) =>
				{
					((IMainWindow)_mainWin).IsBusy = false;
					RoutingModel.SaveChanges();
					Load(false);
				};
				((IMainWindow)_mainWin).IsBusy = true;
				bw.RunWorkerAsync();
			}
		}

		/// <summary>
		/// Called by the importer for each route on the worker thread. A name clash is asked about
		/// on the UI thread through Dispatcher.Invoke, which waits for the answer. Yes renames the
		/// route to a unique name and returns true, No returns false, and no clash returns true.
		/// </summary>
		public bool RouteImportCallBack(NavisDAO dao, Route route)
		{
			if (dao.RouteNameExists(route.Name))
			{
				bool res = false;
				_mainWin.Dispatcher.Invoke(new Action(() => {
					res = MessageBox.Show(_mainWin, string.Format(Localization.Localise("c_route_import_callback_message"), route.Name),
							Localization.Localise("c_route_import_callback_caption"), MessageBoxButton.YesNo) == MessageBoxResult.Yes; }));
				if (res)
					route.Name = dao.GetRouteUniqueName(route.Name);
				return res;
			}
			else
				return true;
		}

		/// <summary>
		/// Filter index 1 writes GPX and index 2 writes text, each holding just this route. Export
		/// runs on the calling thread, and failures are shown together with the stack trace.
		/// </summary>
		public void ExportRoute(Route route)
		{
			SaveFileDialog dialog = new SaveFileDialog();
			dialog.AddExtension = true;
			dialog.OverwritePrompt = true;
			dialog.FileName = route.Name;
			dialog.Filter = Localization.Localise("c_route_export_filtere");

			// Show save file dialog box
			if (dialog.ShowDialog() == true)
			{
				try
				{
					switch (dialog.FilterIndex)
					{
						case 1:
							if (route != null) NavisDbImpExp.ExportRoutesToGpx(new Route[] { route }, dialog.FileName);
							break;

						case 2:
							if (route != null) NavisDbImpExp.ExportRoutesToTxt(new Route[] { route }, dialog.FileName);
							break;

						default:
							MessageBox.Show(Localization.Localise("c_route_export_file_not_supported"));
							break;
					}
				}
				catch (Exception ex)
				{
					logger.ErrorException(ex.Message, ex);
					MessageBox.Show(Localization.Localise("c_route_export_failed") +
						ex.Message + "\n\nStack trace:\n" + ex.StackTrace, "Exception");
				}
			}
		}

		/// <summary>
		/// Opens the GPS export dialog modally over the application's main window. Close in the
		/// finally block runs after ShowDialog returns or throws.
		/// </summary>
		public void ExportRouteToGPS(IEnumerable<Route> routes)
		{
			try
			{
				ExportToGPSWindow exportWindow = new ExportToGPSWindow(routes);
				try
				{
					exportWindow.Owner = Application.Current.MainWindow;
					exportWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
					exportWindow.ShowInTaskbar = false;
					exportWindow.ShowDialog();
				}
				finally
				{
					exportWindow.Close();
				}
			}
			catch (Exception ex)
			{
				logger.ErrorException(ex.Message, ex);
				MessageBox.Show(Localization.Localise("c_route_export_failed") +
					ex.Message + "\n\nStack trace:\n" + ex.StackTrace, "Exception");
			}
		}

		/// <summary>
		/// Save user selected routes into GPX file
		/// </summary>
		/// <param name="routes"></param>
		public void ExportRoutes(IEnumerable<Route> routes)
		{
			SaveFileDialog dialog = new SaveFileDialog();
			dialog.AddExtension = true;
			dialog.OverwritePrompt = true;
			// A single route suggests its own name as the file name; several routes use a
			// localised default name.
			if (routes.Count() == 1)
				dialog.FileName = routes.First().Name;
			else
				dialog.FileName = Localization.Localise("c_route_export_filename");

			dialog.Filter = Localization.Localise("c_route_export_filtere");

			// Show save file dialog box
			if (dialog.ShowDialog() == true)
			{
				var bw = new System.ComponentModel.BackgroundWorker();
				// Copied on the UI thread before the worker runs, so a lazy sequence over the
				// grid's selection is never enumerated from the worker thread.
				var exportRoutes = new List<Route>(routes);
				bw.DoWork += (o, ea) =>
				{
					try
					{
						switch (dialog.FilterIndex)
						{
							case 1:
								NavisDbImpExp.ExportRoutesToGpx(exportRoutes, dialog.FileName);
								break;

							case 2:
								NavisDbImpExp.ExportRoutesToTxt(exportRoutes, dialog.FileName);
								break;

							default:
								MessageBox.Show(Localization.Localise("c_route_export_file_not_supported"));
								break;
						}
					}
					catch (Exception ex)
					{
						logger.ErrorException(ex.Message, ex);
						MessageBox.Show(Localization.Localise("c_route_export_failed") +
							" " + ex.Message);
					}
				};
				// Only the busy flag is cleared here, because an export leaves the model
				// unchanged.
				bw.RunWorkerCompleted += (o, ea) =>
				{
					((IMainWindow)_mainWin).IsBusy = false;
				};
				((IMainWindow)_mainWin).IsBusy = true;
				bw.RunWorkerAsync();
			}
		}

		/// <summary>
		/// Same flow as ImportRoute but for waypoints, with WaypointImportCallBack resolving name
		/// clashes.
		/// </summary>
		public void ImportWaypoints()
		{
			// Configure open file dialog box
			var dialog = new Microsoft.Win32.OpenFileDialog();
			dialog.Filter = Localization.Localise("c_wpt_import_filtere");

			// Show open file dialog box
			if (dialog.ShowDialog() == true)
			{
				RoutingModel.SaveChanges();
				var bw = new System.ComponentModel.BackgroundWorker();
				bw.DoWork += (o, ea) =>
				{
					try
					{
						switch (dialog.FilterIndex)
						{
							case 1:
								NavisDbImpExp.ImportWaypointsFromGpx(dialog.FileName, WaypointImportCallBack);
								break;

							case 2:
								NavisDbImpExp.ImportWaypointsFromTxt(dialog.FileName, 4326, WaypointImportCallBack);
								break;

							default:
								MessageBox.Show(Localization.Localise("c_wpt_import_file_not_supported"));
								break;
						}
					}
					catch (Exception ex)
					{
						logger.ErrorException(ex.Message, ex);
						MessageBox.Show(Localization.Localise("c_wpt_import_failed") +
							" " + ex.Message);
					}
				};
				bw.RunWorkerCompleted += (o, ea) =>
				{
					((IMainWindow)_mainWin).IsBusy = false;
					RoutingModel.SaveChanges();
					Load(false);
				};
				((IMainWindow)_mainWin).IsBusy = true;
				bw.RunWorkerAsync();
			}
		}

		/// <summary>
		/// Same contract as RouteImportCallBack, applied to waypoint names.
		/// </summary>
		private bool WaypointImportCallBack(NavisDAO dao, Waypoint wpt)
		{
			if (dao.WaypointNameExists(wpt.Name))
			{
				bool res = false;
				_mainWin.Dispatcher.Invoke(new Action(() => {
					res = MessageBox.Show(_mainWin, string.Format(Localization.Localise("c_wpt_import_callback_message"), wpt.Name),
							Localization.Localise("c_wpt_import_callback_caption"), MessageBoxButton.YesNo) == MessageBoxResult.Yes;
				}));
				if (res)
					wpt.Name = dao.GetWaypointUniqueName(wpt.Name);
				return res;
			}
			else
				return true;
		}
		#endregion

		#region UI elements handling and misc

		/// <summary>
		/// Add elements of route (waypoint and connect lines) to mapCanvas.
		/// </summary>
		/// <param name="route"></param>
		public void AddRouteElements(Route route)
		{
			// IsWorkingState stays true while the elements are built and is reset in finally, even
			// if building fails.
			route.IsWorkingState = true;
			try
			{
				// Markers are created only for non-POI waypoints that lack one; POIs are skipped
				// here.
				route.RouteWaypoints
					.Where(rw => !rw.Waypoint.IsPoi)
					.OrderBy(rw => rw.IndexInRoute)
					.ForEach(rw =>
					{
						if (rw.Waypoint.Element == null)
						{
							AddRouteWaypointElement(rw, _mapView.GraphicsOverlay.OverlayCanvas);
						}
					});

				// Lines then join each consecutive pair in route order, POIs included, so n
				// waypoints give n-1 lines. Example: 4 waypoints give 3 lines.
				RouteWaypoint prevWpt = null;
				foreach (RouteWaypoint rWaypoint in route.RouteWaypoints.OrderBy(rw => rw.IndexInRoute))
				{
					if (prevWpt != null)
					{
						var connectLine = AddConnectLineElement(route, prevWpt, rWaypoint);
						route.Elements.Add(connectLine);
					}
					prevWpt = rWaypoint;
				}
			}
			finally 
			{
				route.IsWorkingState = false;
			}

			// Runs after the finally block, so the length is recalculated only once the working
			// state has been cleared.
			route.UpdateRouteLength();
		}

		/// <summary>
		/// Removes map elements representing route in map
		/// </summary>
		/// <param name="route"></param>
		public void RemoveRouteElements(Route route)
		{
			// Walking backwards lets RemoveAt run without shifting the entries not yet visited.
			for (int i = route.Elements.Count - 1; i >= 0; i--)
			{
				var element = route.Elements[i];
				_mapView.GraphicsOverlay.OverlayCanvas.Children.Remove(element);
				route.Elements.RemoveAt(i);
			}

			// remove waypoint elements, not POIs
			route.RouteWaypoints
				.Where(rw => !rw.Waypoint.IsPoi && rw.Waypoint.Element != null)
				.ForEach(rw => 
				{
					RemoveWaypointElement(rw.Waypoint, _mapView.GraphicsOverlay.OverlayCanvas);					
				});
		}

		/// <summary>
		/// Remove map elements of route and add new ones. Used after waypoint insert, removal or move.
		/// </summary>
		/// <param name="route"></param>
		public void RefreshRouteElements(Route route)
		{
			// Always clears first; the elements are re-added and the change event is sent only for
			// a visible route.
			RemoveRouteElements(route);
			if (route.Visible)
			{
				AddRouteElements(route);
				RoutingPlugin.SendChangeRouteEvent(route);
			}
		}

		/// <summary>
		/// Returns null if either end is missing, for example when the route had no waypoint before
		/// the one just added.
		/// </summary>
		FrameworkElement AddConnectLineElement(Route route, RouteWaypoint rWaypoint1, RouteWaypoint rWaypoint2)
		{
			if (rWaypoint1 == null || rWaypoint2 == null)
				return null;

			var mapCanvas = _mapView.GraphicsOverlay.OverlayCanvas;
			// Each end is bound two-way to its waypoint's X and Y, so dragging a waypoint moves
			// every line that touches it. ZIndex -1 keeps the line above the rubber band (-2).
			var line = new MapLine(0, 0, 0, 0);
			line.Stroke = Brushes.Green;
			line.StrokeThickness = 3.0;
			line.SetValue(Panel.ZIndexProperty, -1);
			line.SRS = 4326;
			line.SetBinding(MapLine.X1Property, new Binding
			{
				Source = rWaypoint1.Waypoint,
				Path = new PropertyPath("X"),
				Mode = BindingMode.TwoWay,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
			});
			line.SetBinding(MapLine.Y1Property, new Binding
			{
				Source = rWaypoint1.Waypoint,
				Path = new PropertyPath("Y"),
				Mode = BindingMode.TwoWay,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
			});
			line.SetBinding(MapLine.X2Property, new Binding
			{
				Source = rWaypoint2.Waypoint,
				Path = new PropertyPath("X"),
				Mode = BindingMode.TwoWay,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
			});
			line.SetBinding(MapLine.Y2Property, new Binding
			{
				Source = rWaypoint2.Waypoint,
				Path = new PropertyPath("Y"),
				Mode = BindingMode.TwoWay,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
			});
			line.Visibility = Visibility.Visible;
			TextBlock textBlock = new TextBlock();
			// The tooltip has three lines: the route name, the names as "from -> to", then the
			// second waypoint's Bearing and Distance through their converters.
			var multiBinding = new MultiBinding { Mode = BindingMode.OneWay, StringFormat = "{0}" + "\n" + "{1} -> {2}" + "\n" + "{3} {4}" };
			
			multiBinding.Bindings.Add(new Binding { Source = route, Path = new PropertyPath("Name"), Mode = BindingMode.OneWay });
			multiBinding.Bindings.Add(new Binding { Source = rWaypoint1.Waypoint, Path = new PropertyPath("Name"), Mode = BindingMode.OneWay });
			multiBinding.Bindings.Add(new Binding { Source = rWaypoint2.Waypoint, Path = new PropertyPath("Name"), Mode = BindingMode.OneWay });
			multiBinding.Bindings.Add(new Binding { Source = rWaypoint2.Waypoint,
				Path = new PropertyPath("Bearing"), Mode = BindingMode.OneWay, Converter = new CourseConverter()
			});
			multiBinding.Bindings.Add(new Binding { Source = rWaypoint2.Waypoint,
				Path = new PropertyPath("Distance"), Mode = BindingMode.OneWay, Converter = new DistanceConverter()
			});
			textBlock.SetBinding(TextBlock.TextProperty, multiBinding);

			line.ToolTip = textBlock;
			line.Cursor = Cursors.Hand;
			line.ContextMenu = new ContextMenu();

			var editMenuItem = new MenuItem()
			{
				Header = Localization.Localise("L_EDIT_MODE"),
				ToolTip = Localization.Localise("T_EDIT_MODE"),
				IsCheckable = true
			};
			// The check mark mirrors IsEditing on this panel, while clicking runs the POI window's
			// ShowWindowCommand.
			editMenuItem.SetBinding(MenuItem.IsCheckedProperty, new Binding("IsEditing")
			{
				Source = this,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
			});
			editMenuItem.Command = PoiViewModel.ShowWindowCommand;
			line.ContextMenu.Items.Add(editMenuItem);
	
			
			
			line.ContextMenu.Items.Add(new Separator());
			
			// Insert and attach receive {route, rWaypoint2}, so they act before this line's far
			// end, which places the new waypoint on this segment.
			var insertWptMenu = new MenuItem()
			{
				Header = Localization.Localise("c_insert_wpt"),
				ToolTip = Localization.Localise("t_insert_wpt"),
				Command = InsertWaypointCommand,
				CommandParameter = new object[] { route, rWaypoint2 }
			};
			line.ContextMenu.Items.Add(insertWptMenu);

			var attPoiToWptMenu = new MenuItem()
			{
				Header = Localization.Localise("c_attach_selected_poi"),
				ToolTip = Localization.Localise("t_attach_selected_poi"),
				Command = AttachSelectedPoiCommand,
				CommandParameter = new object[] { route, rWaypoint2 }
			};
			line.ContextMenu.Items.Add(attPoiToWptMenu);

			line.ContextMenu.Items.Add(new Separator());

			var extendRouteMenu = new MenuItem()
			{
				Header = Localization.Localise("c_extend_route"),
				ToolTip = Localization.Localise("t_extend_route"),
				Command = ExtendRouteCommand,
				CommandParameter = route
			};
			line.ContextMenu.Items.Add(extendRouteMenu);

			var extendRouteBackMenu = new MenuItem()
			{
				Header = Localization.Localise("c_extend_route_back"),
				ToolTip = Localization.Localise("t_extend_route_back"),
				Command = ExtendRouteBackwardCommand,
				CommandParameter = route
			};
			line.ContextMenu.Items.Add(extendRouteBackMenu);

			var closeRouteMenu = new MenuItem()
			{
				Header = Localization.Localise("c_close_route"),
				ToolTip = Localization.Localise("t_close_route"),
				Command = CloseRouteCommand,
				CommandParameter = route
			};
			line.ContextMenu.Items.Add(closeRouteMenu);

			var openRouteMenu = new MenuItem()
			{
				Header = Localization.Localise("c_open_route"),
				ToolTip = Localization.Localise("t_open_route"),
				Command = OpenClosedRouteCommand,
				CommandParameter = route
			};
			line.ContextMenu.Items.Add(openRouteMenu);

			var reverseRouteMenu = new MenuItem()
			{
				Header = Localization.Localise("c_reverse_route"),
				ToolTip = Localization.Localise("t_reverse_route"),
				Command = ReverseRouteCommand,
				CommandParameter = route
			};
			line.ContextMenu.Items.Add(reverseRouteMenu);

			line.ContextMenu.Items.Add(new Separator());

			var hideRouteMenu = new MenuItem()
			{
				Header = Localization.Localise("c_hide_route"),
				ToolTip = Localization.Localise("t_hide_route"),
				Command = RouteVisibleCommand,
				CommandParameter = route
			};
			line.ContextMenu.Items.Add(hideRouteMenu);

			var removeRouteMenu = new MenuItem()
			{
				Header = Localization.Localise("c_remove_route"),
				Icon = new Image
				{
					Source = new BitmapImage(new Uri("/RoutingPlugin;component/icons/remove-route_16px.png", UriKind.Relative))
				},
				Command = RemoveOneRouteCommand,
				CommandParameter = route
			};
			line.ContextMenu.Items.Add(removeRouteMenu);

			line.ContextMenu.Items.Add(new Separator());

			var exportRouteMenu = new MenuItem()
			{
				Header = Localization.Localise("c_export_route"),
				ToolTip = Localization.Localise("t_export_route"),
				Icon = new Image
				{
					Source = new BitmapImage(new Uri("/RoutingPlugin;component/icons/export-route_16px.png", UriKind.Relative))
				},
				Command = ExportRouteCommand,
				CommandParameter = route
			};
			line.ContextMenu.Items.Add(exportRouteMenu);
			var exportRouteToGPSMenu = new MenuItem()
			{
				Header = Localization.Localise("c_export_route_to_gps"),
				ToolTip = Localization.Localise("t_export_route_to_gps"),
				Icon = new Image
				{
					Source = new BitmapImage(new Uri("/RoutingPlugin;component/icons/export-routeGps16.png", UriKind.Relative))
				},
				Command = ExportRouteToGPSCommand,
				CommandParameter = route
			};
			line.ContextMenu.Items.Add(exportRouteToGPSMenu);

			line.ContextMenu.Items.Add(new Separator());

			var navigateMenu = new MenuItem()
			{
				Header = Localization.Localise("c_navigate_route"),
				ToolTip = Localization.Localise("t_navigate_route"),
				Icon = new Image
				{
					Source = new BitmapImage(new Uri("/NavigationPlugin;component/icons/start-route_16px.png", UriKind.Relative))
				},
				Command = NavigateToRouteCommand,
				CommandParameter = route
			};
			line.ContextMenu.Items.Add(navigateMenu);

			// The line is put on the canvas here; the caller stores it in route.Elements.
			mapCanvas.Children.Add(line);
			return line;
		}

		/// <summary>
		/// Adds waypoint visual element to map
		/// </summary>
		public FrameworkElement AddRouteWaypointElement(RouteWaypoint rWaypoint, Panel mapCanvas, bool isDragEnabled = true)
		{
			// Uses this panel and its imported PoiViewModel as the command sources for the
			// marker's menu.
			return AddWaypointElement(rWaypoint.Waypoint, rWaypoint, mapCanvas, PoiViewModel, this, isDragEnabled);
		}

		/// <summary>
		/// Creates the map marker for a waypoint, or returns the existing one, so each waypoint has
		/// at most one marker. routeWaypoint is null for a standalone POI, which changes the
		/// context menu and the Delete key action.
		/// </summary>
		public FrameworkElement AddWaypointElement(Waypoint waypoint, RouteWaypoint routeWaypoint,
					Panel mapCanvas, PoiWindow poiViewModel, RoutesManagerWindow routesViewModel, bool isDragEnabled = true)
		{
			System.ObjectExtensions.ThrowIfNull(mapCanvas, () => waypoint);
			System.ObjectExtensions.ThrowIfNull(mapCanvas, () => mapCanvas);

			if (waypoint.Element != null)
				return waypoint.Element;

			var wptElem = new WaypointElement();
			// Dragging follows IsEditing, so markers can be moved only in edit mode.
			wptElem.SetBinding(DraggableContainer.IsDraggingEnabledProperty, new Binding
			{
				Source = this,
				Path = new PropertyPath("IsEditing"),
				Mode = BindingMode.OneWay
			});

			wptElem.Cursor = Cursors.Hand;

			// Position is a two-way multi-binding of X, Y and SRS through XYToPointShapeConverter.
			// Dragging therefore writes new coordinates back to the waypoint, which moves the
			// connect lines and triggers waypoint_PropertyChanged.
			var multiBinding = new MultiBinding();
			multiBinding.Converter = new XYToPointShapeConverter();
			multiBinding.Mode = BindingMode.TwoWay;
			multiBinding.Bindings.Add(new Binding()
			{
				Source = waypoint,
				Path = new PropertyPath("X"),
				Mode = BindingMode.TwoWay
			});
			multiBinding.Bindings.Add(new Binding()
			{
				Source = waypoint,
				Path = new PropertyPath("Y"),
				Mode = BindingMode.TwoWay
			});
			multiBinding.Bindings.Add(new Binding()
			{
				Source = waypoint,
				Path = new PropertyPath("SRS"),
			});
			// POIs are anchored at their centre; other waypoints are anchored at the bottom centre
			// of the marker.
			if (waypoint.WaypointType == WaypointTypeEnum.Poi)
			{
				wptElem.SetValue(MapCanvas.PositionOriginProperty, PositionOrigin.Center);
			}
			else
			{
				wptElem.SetValue(MapCanvas.PositionOriginProperty, PositionOrigin.BottomCenter);
			}
			wptElem.SetBinding(MapCanvas.PositionProperty, multiBinding);
			// Waypoint.IsSelected is shared with the route detail grid through
			// TelerikRouteDetail_SelectionChanged, so selecting in either place highlights in
			// both.
			wptElem.SetBinding(WaypointElement.IsSelectedProperty, new Binding()
			{
				Source = waypoint,
				Mode = BindingMode.TwoWay,
				Path = new PropertyPath("IsSelected"),
			});

			wptElem.Image.SetBinding(Image.SourceProperty, new Binding()
			{
				Source = waypoint,
				Mode = BindingMode.OneWay,
				Path = new PropertyPath("WaypointType"),
				Converter = new WaypointImageConverter()
			});
			// These handlers are removed again in RemoveWaypointElement.
			wptElem.PreviewMouseLeftButtonDown += wptElementMouseButtonDownHandler;
			wptElem.PreviewMouseLeftButtonUp += wptElementMouseButtonUpHandler;

			var textBlock = new TextBlock();
			multiBinding = new MultiBinding() { Mode = BindingMode.OneWay, StringFormat = "{0}" + "\n" + "{1}" };
			multiBinding.Bindings.Add(new Binding { Source = waypoint, Path = new PropertyPath("Name"), Mode = BindingMode.OneWay });
			multiBinding.Bindings.Add(new Binding { Source = waypoint, Path = new PropertyPath("Description"), Mode = BindingMode.OneWay });
			textBlock.SetBinding(TextBlock.TextProperty, multiBinding);
			wptElem.ToolTip = textBlock;

			wptElem.ContextMenu = new ContextMenu();

			MenuItem subMenu;

			// Edit mode (could be drawing route or dragging waypoints - ussualy drawing route is exclusive)
			if (routeWaypoint == null)
			{
				subMenu = new MenuItem()
				{
					Header = Localization.Localise("L_EDIT_MODE"),
					ToolTip = Localization.Localise("T_EDIT_MODE"),
					IsCheckable = true,
					Command = PoiViewModel.ShowWindowCommand,
					CommandParameter = waypoint
				};
				subMenu.SetBinding(MenuItem.IsCheckedProperty, new Binding("IsEditing")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
				});
				wptElem.ContextMenu.Items.Add(subMenu);
				wptElem.ContextMenu.Items.Add(new Separator());
			}

			// Attach wpt to route
			subMenu = new MenuItem()
			{
				Header = Localization.Localise("c_attach_poi_to_route"),
				ToolTip = Localization.Localise("t_attach_poi_to_route"),
				Command = routesViewModel.AttachPoiToCurrentRouteEndCommand,
				CommandParameter = waypoint
			};
			// The attach item is shown only for POIs, through the IsPoi binding.
			subMenu.SetBinding(MenuItem.VisibilityProperty, new Binding("IsPoi")
			{
				Source = waypoint,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
				Converter = new Telerik.Windows.Controls.BooleanToVisibilityConverter()
			});
			wptElem.ContextMenu.Items.Add(subMenu);

			// Detach wpt from route
			subMenu = new MenuItem()
			{
				Header = Localization.Localise("c_detach_poi_from_route"),
				ToolTip = Localization.Localise("t_detach_poi_from_route"),
				Command = poiViewModel.DetachPoiCommand,
				CommandParameter = waypoint
			};
			subMenu.SetBinding(MenuItem.VisibilityProperty, new Binding("IsPoi")
			{
				Source = waypoint,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
				Converter = new Telerik.Windows.Controls.BooleanToVisibilityConverter()
			});
			wptElem.ContextMenu.Items.Add(subMenu);

			// Convert waypoint not shared to POI
			subMenu = new MenuItem()
			{
				Header = Localization.Localise("c_wpt_to_poi"),
				ToolTip = Localization.Localise("t_wpt_to_poi"),
				Icon = new Image
				{
					Source = new BitmapImage(new Uri("/RoutingPlugin;component/icons/remove-poi_16px.png", UriKind.Relative))
				},
				Command = routesViewModel.ConvertWaypointToPoiCommand,
				CommandParameter = routeWaypoint
			};
			// Shown according to IsShared through NBooleanToVisibilityConverter; the parameter is
			// the route waypoint, which is null for a standalone POI.
			subMenu.SetBinding(MenuItem.VisibilityProperty, new Binding("IsShared")
			{
				Source = waypoint,
				Converter = new WELNEVEL.NAVIS.Commons.NBooleanToVisibilityConverter()
			});
			wptElem.ContextMenu.Items.Add(subMenu);

			if (routeWaypoint != null)
			{
				// Extend route
				subMenu = new MenuItem()
				{
					Header = Localization.Localise("c_extend_route"),
					ToolTip = Localization.Localise("t_extend_route"),
					Command = ExtendRouteCommand,
					CommandParameter = routeWaypoint.Route
				};
				// Forward extension is offered on the route's last waypoint and backward extension
				// on its first, through IsRouteLast and IsRouteFirst.
				subMenu.SetBinding(MenuItem.VisibilityProperty, new Binding("IsRouteLast")
				{
					Source = routeWaypoint,
					UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
					Converter = new Telerik.Windows.Controls.BooleanToVisibilityConverter()
				});
				wptElem.ContextMenu.Items.Add(subMenu);

				subMenu = new MenuItem()
				{
					Header = Localization.Localise("c_extend_route_back"),
					ToolTip = Localization.Localise("t_extend_route_back"),
					Command = ExtendRouteBackwardCommand,
					CommandParameter = routeWaypoint.Route
				};
				subMenu.SetBinding(MenuItem.VisibilityProperty, new Binding("IsRouteFirst")
				{
					Source = routeWaypoint,
					UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
					Converter = new Telerik.Windows.Controls.BooleanToVisibilityConverter()
				});
				wptElem.ContextMenu.Items.Add(subMenu);
			}
			
			// Extend route with existing POI selected in PoiWindow
			// Must be here!! PoiViewModel is not the same as poiViewModel in particular RouteWaypoint!!!
			if (routeWaypoint != null)
			{
				subMenu = new MenuItem()
				{
					Header = Localization.Localise("c_extend_selected_poi"),
					ToolTip = Localization.Localise("t_extend_selected_poi"),
					Command = routesViewModel.AttachSelectedPoiToEndCommand,
					CommandParameter = routeWaypoint
				};
				subMenu.SetBinding(MenuItem.VisibilityProperty, new Binding("IsRouteEnd")
				{
					Source = routeWaypoint,
					UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
					Converter = new Telerik.Windows.Controls.BooleanToVisibilityConverter()
				});
				wptElem.ContextMenu.Items.Add(subMenu);
			}

			wptElem.ContextMenu.Items.Add(new Separator());

			// Remove waypoint from route only - do not remove not shared waypoint!
			if (routeWaypoint != null)
			{
				subMenu = new MenuItem()
				{
					Header = Localization.Localise("c_remove_wpt"),
					ToolTip = Localization.Localise("t_remove_wpt"),
					Command = routesViewModel.RemoveRouteWaypointCommand,
					CommandParameter = routeWaypoint
				};
				subMenu.SetBinding(MenuItem.VisibilityProperty, new Binding("IsShared")
				{
					Source = waypoint,
					UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
					Converter = new WELNEVEL.NAVIS.Commons.NBooleanToVisibilityConverter()
				});
				wptElem.ContextMenu.Items.Add(subMenu);
			}

			// Remove POI from route only - do not remove not shared waypoint!
			subMenu = new MenuItem()
			{
				Header = Localization.Localise("c_remove_poi_shared_wpt"),
				ToolTip = Localization.Localise("t_remove_poi_shared_wpt"),
				Icon = new Image
				{
					Source = new BitmapImage(new Uri("/RoutingPlugin;component/icons/remove-poi_16px.png", UriKind.Relative))
				},
				Command = poiViewModel.RemovePoiCommand,
				CommandParameter = waypoint
			};
			subMenu.SetBinding(MenuItem.VisibilityProperty, new Binding("IsShared")
			{
				Source = waypoint,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
				Converter = new Telerik.Windows.Controls.BooleanToVisibilityConverter()
			});
			wptElem.ContextMenu.Items.Add(subMenu);

			wptElem.ContextMenu.Items.Add(new Separator());

			subMenu = new MenuItem()
			{
				Header = Localization.Localise("c_export_poi"),
				ToolTip = Localization.Localise("t_export_poi"),
				Icon = new Image
				{
					Source = new BitmapImage(new Uri("/RoutingPlugin;component/icons/export-poi_16px.png", UriKind.Relative))
				},
				Command = poiViewModel.ExportPoiCommand,
				CommandParameter = waypoint
			};
			subMenu.SetBinding(MenuItem.VisibilityProperty, new Binding("IsPoi")
			{
				Source = waypoint,
				Converter = new Telerik.Windows.Controls.BooleanToVisibilityConverter()
			});
			wptElem.ContextMenu.Items.Add(subMenu);

			subMenu = new MenuItem()
			{
				Header = Localization.Localise("c_export_poi_to_gps"),
				ToolTip = Localization.Localise("t_export_poi_to_gps"),
				Icon = new Image
				{
					Source = new BitmapImage(new Uri("/RoutingPlugin;component/icons/export-poiGps16.png", UriKind.Relative))
				},
				Command = poiViewModel.ExportPoiToGPSCommand,
				CommandParameter = waypoint
			};
			subMenu.SetBinding(MenuItem.VisibilityProperty, new Binding("IsPoi")
			{
				Source = waypoint,
				Converter = new Telerik.Windows.Controls.BooleanToVisibilityConverter()
			});
			wptElem.ContextMenu.Items.Add(subMenu);

			var separator = new Separator();
			separator.SetBinding(MenuItem.VisibilityProperty, new Binding("IsPoi")
			{
				Source = waypoint,
				Converter = new Telerik.Windows.Controls.BooleanToVisibilityConverter()
			});
			wptElem.ContextMenu.Items.Add(separator);


			subMenu = new MenuItem()
			{
				Header = Localization.Localise("c_navigate_to_poi"),
				ToolTip = Localization.Localise("t_navigate_to_poi"),
				Icon = new Image
				{
					Source = new BitmapImage(new Uri("/NavigationPlugin;component/icons/start-poi_16px.png", UriKind.Relative))
				},
				Command = NavigateToPOICommand,
				CommandParameter = waypoint
			};
			subMenu.SetBinding(MenuItem.VisibilityProperty, new Binding("IsPoi") { 
				Source = waypoint,
				Converter = new Telerik.Windows.Controls.BooleanToVisibilityConverter() 
			});
			wptElem.ContextMenu.Items.Add(subMenu);

			subMenu = new MenuItem()
			{
				Header = Localization.Localise("c_navigate_to_wpt"),
				ToolTip = Localization.Localise("t_navigate_to_wpt"),
				Icon = new Image
				{
					Source = new BitmapImage(new Uri("/NavigationPlugin;component/icons/start-route-M_16.png", UriKind.Relative))
				},
				Command = NavigateToRouteWPTCommand,
				CommandParameter = routeWaypoint
			};
			subMenu.SetBinding(MenuItem.VisibilityProperty, new Binding("IsPoi")
			{
				Source = waypoint,
				Converter = new WELNEVEL.NAVIS.Commons.NBooleanToVisibilityConverter()
			});
			wptElem.ContextMenu.Items.Add(subMenu);

			// Del key removes wpt when selected and keyboard focus is in map
			wptElem.Focusable = true;

			// Delete removes a standalone POI through the POI window, or removes a route waypoint
			// from its route.
			if (routeWaypoint == null)
			{
				var removePoiBinding = new KeyBinding() 
				{ 
					Key = Key.Delete, 
					Command = poiViewModel.RemovePoiCommand, 
					CommandParameter = waypoint
				};
				wptElem.InputBindings.Add(removePoiBinding);
			}
			else
			{
				var removeWptBinding = new KeyBinding()
				{
					Key = Key.Delete,
					Command = routesViewModel.RemoveRouteWaypointCommand, 
					CommandParameter = routeWaypoint
				};
				wptElem.InputBindings.Add(removeWptBinding);
			}
			
			// The mouse handlers read the waypoint back from DataContext. Element links the
			// waypoint to its marker for later reuse and removal.
			wptElem.DataContext = waypoint;
			mapCanvas.Children.Add(wptElem);
			waypoint.Element = wptElem;
			return wptElem;
		}

		/// <summary>
		/// Removes waypoint element from mapCanvas
		/// </summary>
		/// <param name="waypoint"></param>
		public void RemoveWaypointElement(Waypoint waypoint, Panel mapCanvas)
		{
			// Does nothing for a waypoint with no marker; otherwise it undoes what
			// AddWaypointElement set up: the mouse handlers, the canvas entry and the Element
			// link.
			System.ObjectExtensions.ThrowIfNull(mapCanvas, () => waypoint);
			System.ObjectExtensions.ThrowIfNull(mapCanvas, () => mapCanvas);

			if (waypoint.Element == null)
				return;
			waypoint.Element.PreviewMouseLeftButtonDown -= wptElementMouseButtonDownHandler;
			waypoint.Element.PreviewMouseLeftButtonUp -= wptElementMouseButtonUpHandler;
			mapCanvas.Children.Remove(waypoint.Element);
			waypoint.Element = null;
		}

		/// <summary>
		/// Ignored while the zoom toolbar's DynamicIO action is active.
		/// </summary>
		void wptElement_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (_mapView.MapControl.MapAction == MapActionType.DynamicIO) // ZoomToolbar
				return;

			WaypointElement wptElement = sender as WaypointElement;
			wptElement.Focus();
			
			if (wptElement == null)
				return;

			Waypoint waypoint = wptElement.DataContext as Waypoint;

			// In tracking mode, a single click on a marker attaches that waypoint to the route
			// instead of creating a new one at the click point.
			if (IsEditAcquired && _mapView.MapControl.MapAction == MapActionType.CustomShapeFeatureLayerEditing && e.ClickCount == 1)
			{
				// With no current route waypoint (for example an empty route), a POI joins as
				// itself and any other waypoint joins as a ShallowCopy(true). The rubber band is
				// then anchored on it.
				if (RoutingModel.CurrentRouteWaypoint == null)
				{
					if (waypoint.IsPoi)
					{
						AttachPoiToEnd(waypoint, _routingModel.CurrentRouteWaypoint, _routingModel.CurrentRoute);
					}
					else
					{
						AttachPoiToEnd(waypoint.ShallowCopy(true), _routingModel.CurrentRouteWaypoint, _routingModel.CurrentRoute);
					}

					TPointShape position = new TPointShape(waypoint.X, waypoint.Y, waypoint.SRS).Project(_mapView.MapSRS);
					_redLine.X1 = position.X;
					_redLine.Y1 = position.Y;
					_redLine.Visibility = Visibility.Visible;
				}
				else if (waypoint != this.RoutingModel.CurrentRouteWaypoint.Waypoint)
				{
					// A POI, or a waypoint already in this route, would be attached as the same
					// object, so the user confirms first. A waypoint from elsewhere is attached as
					// a copy without asking.
					if (waypoint.IsPoi || _routingModel.CurrentRoute.Waypoints.Contains(waypoint))
					{
						if (MessageBox.Show(
							 waypoint.IsPoi
							   ? Localization.Localise("c_attach_poi_to_route")
							   : Localization.Localise("c_attach_wpt_to_route"),
							   GeneralProperties.Instance.MainWindowTitle,
							   MessageBoxButton.YesNo) == MessageBoxResult.Yes)
						{
							// Backward inserts before the current route waypoint; Forward appends
							// to the route end.
							switch (_trackRouteDirection)
							{
								case TrackRouteDirection.Backward:
									AttachPoiBefore(waypoint, _routingModel.CurrentRoute, _routingModel.CurrentRouteWaypoint);
									break;
								case TrackRouteDirection.Forward:
								default:
									AttachPoiToEnd(waypoint, null, _routingModel.CurrentRoute);
									break;
							}
						}
					}
					else 
					{
						switch (_trackRouteDirection)
						{
							case TrackRouteDirection.Backward:
								AttachPoiBefore(waypoint.ShallowCopy(true), _routingModel.CurrentRoute, _routingModel.CurrentRouteWaypoint);
								break;
							case TrackRouteDirection.Forward:
							default:
								AttachPoiToEnd(waypoint.ShallowCopy(true), _routingModel.CurrentRouteWaypoint, _routingModel.CurrentRoute);
								break;
						}
					}
				}
				// Handling the preview keeps mapControl_MouseLeftButtonDown from adding a second
				// waypoint at the same click.
				e.Handled = true;
			}
			else
			{
				// Outside tracking, the press selects: the waypoint's first route becomes current,
				// and its position changes are watched until release to drive the drag length
				// updates.
				RouteWaypoint firstRouteWpt = waypoint.RouteWaypoints.FirstOrDefault();
				if (firstRouteWpt != null && firstRouteWpt.Route != null)
				{
					_routingModel.CurrentRoute = firstRouteWpt.Route;
				}
				_routingModel.CurrentRouteWaypoint = firstRouteWpt;
				waypoint.PropertyChanged += wptPropertyChangedHandler;
			}

			// A detached copy of the position and id from before any drag, stored on the model as
			// DraggingWaypoint.
			_routingModel.DraggingWaypoint = new Waypoint()
			{
				X = waypoint.X,
				Y = waypoint.Y,
				SRS = waypoint.SRS,
				WaypointId = waypoint.WaypointId
			};
		}

		/// <summary>
		/// Elapsed runs on a timer thread, so the length update is queued on the dispatcher at
		/// Background priority.
		/// </summary>
		void _wptPositionChangeTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)delegate
			{
				if (_routingModel.CurrentRouteWaypoint != null)
				{
					_routingModel.CurrentRouteWaypoint.UpdateRouteLength();
				}
			});
		}

		/// <summary>
		/// Cancels a pending timed update and the drag subscription. After an undoable move in edit
		/// mode, every route that uses the waypoint recalculates its length, and a change event
		/// goes out for the current route.
		/// </summary>
		void wptElement_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (_mapView.MapControl.MapAction == MapActionType.DynamicIO) // ZoomToolbar
				return;

			_wptPositionChangeTimer.Enabled = false;

			WaypointElement wptElement = sender as WaypointElement;
			if (wptElement == null)
				return;

			this.RoutingModel.CurrentWpt = wptElement.DataContext as Waypoint;
			_routingModel.CurrentWpt.PropertyChanged -= wptPropertyChangedHandler;
			if (IsEditing && RoutingModel.CanUndoWptMove)
			{
				_routingModel.CurrentWpt.RouteWaypoints.ForEach(rw => rw.UpdateRouteLength());
				RoutingPlugin.SendChangeRouteEvent(RoutingModel.CurrentRoute);
			}
		}

		/// <summary>
		/// Mirrors the detail grid selection into Waypoint.IsSelected, which the markers bind to
		/// two-way.
		/// </summary>
		private void TelerikRouteDetail_SelectionChanged(object sender, SelectionChangeEventArgs e)
		{
			foreach (RouteWaypoint rw in e.RemovedItems)
			{
				if (rw.Waypoint != null)
					rw.Waypoint.IsSelected = false;
			}
			foreach (RouteWaypoint rw in e.AddedItems)
			{
				if (rw.Waypoint != null)
					rw.Waypoint.IsSelected = true;
			}
		}

		/// <summary>
		/// Computes the rectangle that bounds the route's waypoints
		/// </summary>
		/// <param name="route"></param>
		/// <returns></returns>
		private static RectangleShape GetRouteBoundingBox(Route route)
		{
			// NaN marks "no point yet": the first waypoint seeds all four bounds and later ones
			// widen them. Example: (14, 50) and (15, 49) give minX 14, maxX 15, minY 49, maxY 50,
			// returned as upper-left (14, 50) and lower-right (15, 49). A route with no waypoints
			// yields NaN bounds.
			double minX = double.NaN;
			double minY = double.NaN;
			double maxX = double.NaN;
			double maxY = double.NaN;
			foreach (Waypoint wpt in route.Waypoints)
			{
				if (double.IsNaN(maxY))
				{
					minX = wpt.X;
					minY = wpt.Y;
					maxX = wpt.X;
					maxY = wpt.Y;
				}
				minX = (wpt.X < minX) ? wpt.X : minX;
				minY = (wpt.Y < minY) ? wpt.Y : minY;
				maxX = (wpt.X > maxX) ? wpt.X : maxX;
				maxY = (wpt.Y > maxY) ? wpt.Y : maxY;
			}

			return new RectangleShape(minX, maxY, maxX, minY);
		}

		/// <summary>
		/// Forwarded to VisibilityImage_MouseUp, which toggles the current route only when a press
		/// on the visibility image set _makeVisibleFlag; a plain selection change toggles nothing.
		/// </summary>
		private void dataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			VisibilityImage_MouseUp(sender, null);
		}

		/// <summary>
		/// Applies the stored grid settings to the detail grid, marks details as initialised and
		/// recalculates the current route's length. Errors are logged only.
		/// </summary>
		private void dataGrid_LoadingRowDetails(object sender, DataGridRowDetailsEventArgs e)
		{
			try
			{
				DataGrid dg = (DataGrid)e.DetailsElement.FindName("routeDetail");
				if (_props != null)
					_props.ApplyGridSettings(ref dg);

				_rowDetailInitialized = true;

				this.RoutingModel.CurrentRoute.UpdateRouteLength();
			}
			catch (System.Exception ex)
			{
				logger.ErrorException(null, ex);
			}
		}

		void dataGrid_UnloadingRowDetails(object sender, DataGridRowDetailsEventArgs e)
		{

		}

		/// <summary>
		/// When details are shown, the stored settings are applied. When details are hidden after
		/// having been initialised, the current settings are saved.
		/// </summary>
		private void dataGrid_RowDetailsVisibilityChanged(object sender, DataGridRowDetailsEventArgs e)
		{
			try
			{
				DataGrid rgv = (DataGrid)e.DetailsElement.FindName("routeDetail");
				if (e.Row.DetailsVisibility == Visibility.Visible)
				{
					if (_props != null)
						_props.ApplyGridSettings(ref rgv);
					_rowDetailInitialized = true;
				}
				else if (_rowDetailInitialized)
				{
					if (_props != null)
						_props.SaveGridSettings(rgv);
				}

				// Waypoints are listed by IndexInRoute unless a sort is already set.
				if (rgv.Items.SortDescriptions.Count == 0)
				{
					rgv.Items.SortDescriptions.Add(new SortDescription("IndexInRoute", ListSortDirection.Ascending));
				}
			}
			catch (System.Exception ex)
			{
				logger.ErrorException(null, ex);
			}
		}

		private void VisibilityImage_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			_makeVisibleFlag = true;
		}

		/// <summary>
		/// The flag is cleared before toggling, so a press toggles once even when both the
		/// selection change and the mouse up reach this method.
		/// </summary>
		private void VisibilityImage_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (_makeVisibleFlag)
			{
				_makeVisibleFlag = false;
				if (this.RoutingModel.CurrentRoute != null)
				{
					this.RoutingModel.CurrentRoute.Visible = !this.RoutingModel.CurrentRoute.Visible;
				}
			}
		}

		private void PrintButton_Click(object sender, RoutedEventArgs e)
		{
			// The print button's DataContext is the RadGridView whose rows are printed.
			RadGridView radGridView = (sender as Button).DataContext as RadGridView;
			PrintRouteFromGrid(radGridView);
		}

		/// <summary>
		/// A cancelled dialog leaves FileName empty, and nothing is written.
		/// </summary>
		private void PrintRouteFromGrid(RadGridView radGridView)
		{
			try
			{
				SaveFileDialog sfd = new SaveFileDialog()
				{
					Filter = "HTML file|*.html"
				};

				sfd.ShowDialog();

				if (!string.IsNullOrEmpty(sfd.FileName))
				{
					// Column 1 is hidden and column 2 shown for the export. The line after the
					// catch swaps them back whether or not the export succeeded.
					radGridView.Columns[1].IsVisible = false;
					radGridView.Columns[2].IsVisible = true;
					var htmlStr = new StringBuilder();
					using (streamToPrint = new MemoryStream())
					{
						// we are using an export function to create the HTML Table content
						radGridView.Export(streamToPrint, new GridViewExportOptions() { Format = ExportFormat.Html, ShowColumnHeaders = true, Encoding = System.Text.Encoding.UTF8 });

						// The file holds a bold heading with the current route's name followed by
						// the grid's HTML export. It is written as UTF-8 and then opened with the
						// shell's default handler.
						htmlStr.AppendLine("<p style=\"font-size:22px;font-weight:bold\">" + _routingModel.CurrentRoute.Name + "</p>");

						// Rewinds the stream so the whole export is read back into the string.
						streamToPrint.Seek(0, SeekOrigin.Begin);
						htmlStr.Append(System.Text.Encoding.UTF8.GetString(StreamExtensions.ReadAllBytes(streamToPrint)));

						using (StreamWriter sw = new StreamWriter(sfd.FileName, false, System.Text.Encoding.UTF8))
						{
							sw.Write(htmlStr);
						}
						Process browser = new Process() { StartInfo = { UseShellExecute = true, FileName = sfd.FileName, CreateNoWindow = true } };
						browser.Start(); 
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
				logger.Error(ex.Message);
			}
			radGridView.Columns[2].IsVisible = false; radGridView.Columns[1].IsVisible = true;
		}
		#endregion

		/// <summary>
		/// Direction of a tracking session. Forward is the default and is always used when
		/// extending an empty route.
		/// </summary>
		public enum TrackRouteDirection
		{
			Forward = 0,
			Backward = 1
		}
	}
}
