/*
 * Workspace is a single shared object that builds a DynamicDataDisplay ChartPlotter inside the
 * main window and keeps the overlay markers, lines, angles and polygons in observable collections
 * that the window's data grids display. Mouse handlers convert screen points to data coordinates
 * and act on the window's current mode: they place markers, draw shapes between two double-clicks,
 * or drag a selection rectangle. The zoom methods size the visible rectangle from the media that
 * count toward the workspace and write the resulting percentage back into the zoom control. The
 * calibration methods multiply media positions and every overlay point by the calibration ratio,
 * and ResetToPixels divides them back. MWnd must be assigned before InitPlotter runs, and
 * InitZoomControl must run before any zoom update, because those updates write into ZoomCtrl.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.Charts.Navigation;
using Microsoft.Research.DynamicDataDisplay.Charts.Shapes;
using Microsoft.Research.DynamicDataDisplay.DynamicObjects;
using Microsoft.Research.DynamicDataDisplay.ViewportRestrictions;
using Bralator.Filters;

namespace Bralator
{
    public partial class Workspace
    {
        #region Singleton
        /// <summary>
        /// Created once when the class is first used; the constructor is private, so this is the
        /// only instance, and its plotter and controls stay null until InitPlotter and
        /// InitZoomControl fill them in.
        /// </summary>
        private static readonly Workspace _instance = new Workspace();
        public static Workspace Instance
        {
            get { return _instance; }
        }

        private Workspace()
        {
        }
        #endregion

        #region Properties
        /// <summary>
        /// Data coordinates of the last left press or double-click, taken by subtracting the
        /// vertical axis width from the mouse position and then calling ScreenToData.
        /// </summary>
        private Point _start;
        /// <summary>
        /// Data coordinates of the latest mouse move, converted the same way as _start; drawing
        /// shapes follow this point.
        /// </summary>
        private Point _end;

        public ObservableCollection<DraggableMarker> Markers { get; set; }
        public ObservableCollection<DynamicLine> Lines { get; set; }
        public ObservableCollection<DynamicAngle> Angles { get; set; }
        public ObservableCollection<DynamicPolygon> Polygons { get; set; }

        /// <summary>
        /// True while a mouse button is held anywhere on the zoom control. OnZoomSldValueChanged
        /// only zooms while this is true, and UpdateZoomControl skips writing the slider while it
        /// is true, so a user drag and a programmatic update do not drive each other.
        /// </summary>
        public Boolean Zooming { get; set; }
        /// <summary>
        /// Set on a left press in any mode but Zoom and cleared on every release; a Select-mode
        /// mouse move grows the selection only while this is set.
        /// </summary>
        private Boolean _pressed = false;
        /// <summary>
        /// Flipped by each double-click in Line, Angle or Polygon mode and cleared by Escape; true
        /// means a shape is in progress and mouse moves reshape it.
        /// </summary>
        private Boolean _drawing = false;

        public ChartPlotter MainPlotter { get; set; }
        public ZoomControl ZoomCtrl { get; set; }
        public MainWindow MWnd { get; set; }

        /// <summary>
        /// Last state passed to SetPlotterActive; ShowZC does nothing while this is False.
        /// </summary>
        private PlotterActive _pActive = PlotterActive.False;

        /// <summary>
        /// Selection rectangle that stays after the mouse is released; the next Select-mode press
        /// disposes it and starts a new one, and MatchSelection rescales it.
        /// </summary>
        private Selection _currSel = null;
        /// <summary>
        /// Shapes still being drawn; they are non-null only between the starting and finishing
        /// double-click, and have no ID and no place in their collection until they are finished.
        /// </summary>
        private DynamicLine _currLine = null;
        private DynamicPolygon _currPolygon = null;
        private DynamicAngle _currAngle = null;
        public event EventHandler SelectionChanged;
        /// <summary>
        /// Per-type counters that start at 1 and only grow: each added or finished object takes the
        /// current value and increments it, so a deleted ID is never reused, and Delete* methods
        /// look objects up by these values.
        /// </summary>
        private int _markerID = 1;
        private int _lineID = 1;
        private int _angleID = 1;
        private int _polyID = 1;

        //Raises the selection changed event
        protected virtual void OnSelectionChanged(EventArgs e)
        {
            // Raised from MainPlotter_MouseLeftButtonUp on every Select-mode release, and on a
            // Move-mode release only when the selection has positive width and height; with no
            // subscribers nothing happens.
            if (SelectionChanged != null)
                SelectionChanged(this, e);
        }

        /// <summary>
        /// Returns an empty DoubleRect before any selection exists; after that it returns the kept
        /// selection's rectangle, even once the button is released.
        /// </summary>
        public DoubleRect RectSelection
        {
            get
            {
                if (_currSel == null)
                    return new DoubleRect();
                else
                    return _currSel.Rect;
            }
        }

        /// <summary>
        /// Only valid after InitPlotter has created MainPlotter.
        /// </summary>
        public Dispatcher PlotterDispatcher { get { return MainPlotter.Dispatcher; } }

        public Image VideoScreen { get; set; }
        public Image ImageScreen { get; set; }

        private double _width;
        public double ImageWidth
        {
            get
            {
                return _width;
            }
            set
            {
                // Assigns only when the value differs; no change notice is raised either way.
                if (_width != value)
                    _width = value;
            }
        }
        private double _height;
        public double ImageHeight
        {
            get
            {
                return _height;
            }
            set
            {
                if (_height != value)
                    _height = value;
            }
        }

        private double _zoomFactor;
        public double ZoomFactor
        {
            get
            {
                return _zoomFactor;
            }
            set
            {
                // Every assignment, even of an equal value, runs OnZoomFactorChanged, which
                // rewrites both zoom text boxes and may zoom.
                _zoomFactor = value;
                OnZoomFactorChanged();
            }
        }

        /// <summary>
        /// Plotter children created in InitPlotter and shown or hidden through ShowACG, ShowCCG and
        /// ShowMGlass.
        /// </summary>
        private AxisCursorGraph _acg;
        private CursorCoordinateGraph _ccg;
        private MagnifyingGlass _mg;
        #endregion

        #region Init methods
        //This function initises the chartplotter component and its related controls like
        //zoomcontrol, magnifyingglass, axiscursor...
        public void InitPlotter()
        {
            //Creating chart plotter
            this.MainPlotter = new ChartPlotter();
            this.MainPlotter.MouseDoubleClick += new MouseButtonEventHandler(MainPlotter_MouseDoubleClick);
            // The tunnelling Preview event reaches this handler before the plotter's child
            // elements see the press.
            this.MainPlotter.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(MainPlotter_MouseLeftButtonDown);
            this.MainPlotter.MouseMove += new MouseEventHandler(MainPlotter_MouseMove);
            this.MainPlotter.MouseLeftButtonUp += new MouseButtonEventHandler(MainPlotter_MouseLeftButtonUp);
            this.MainPlotter.SizeChanged += new SizeChangedEventHandler(MainPlotter_SizeChanged);
            // Lets Escape cancel a shape that is being drawn.
            this.MainPlotter.KeyDown += new KeyEventHandler(MainPlotter_KeyDown);
            this.MainPlotter.MinWidth = 100.0;
            this.MainPlotter.MinHeight = 100.0;
            // Needs MWnd to be set already, because the plotter is added to the window's wspGrd
            // grid here.
            MWnd.wspGrd.Children.Add(this.MainPlotter);

            //Setting Plotter Parameters
            this.MainPlotter.MouseNavigation.AllowPanning = true;
            // Panning and zooming start enabled; PanLock and ZoomLock change them later.
            this.MainPlotter.MouseNavigation.AllowZooming = true;
            //This ensures images can resize
            var physRestriction = new PhysicalProportionsRestriction();
            this.MainPlotter.Restrictions.Add(physRestriction);

            // Mouse and keyboard navigation share one handler, which reacts only to the "Zoom" and
            // "FitToView" property names.
            this.MainPlotter.MouseNavigation.PropertyChanged
                        += new PropertyChangedEventHandler(MouseNavigationPropertyChanged);
            this.MainPlotter.KeyboardNavigation.PropertyChanged
                        += new PropertyChangedEventHandler(MouseNavigationPropertyChanged);

            //Visual effects in plotter
            this._ccg = new CursorCoordinateGraph() { Foreground = Brushes.Black };
            this.MainPlotter.Children.Add(this._ccg);

            this._acg = new AxisCursorGraph();
            this.MainPlotter.Children.Add(this._acg);

            this.MainPlotter.AxisGrid.Opacity = 0.3;//Grid opacity must be less than 1
            // Sets the grid's stacking order to 3 among the plotter's panel children.
            Panel.SetZIndex(this.MainPlotter.AxisGrid, 3);

            //Creating magnifying glass
            this._mg = new MagnifyingGlass();
            this.MainPlotter.Children.Add(this._mg);
            // Silver background and black axis text are the defaults until SetPlotterBrush is
            // called again.
            SetPlotterBrush(Brushes.Silver, Brushes.Black);
            // The plotter starts inactive, with grid, axes, magnifying glass and cursor graphs
            // hidden until SetPlotterActive(PlotterActive.True).
            SetPlotterActive(PlotterActive.False);

            //Creating collections
            InitCollections();
        }

        void MainPlotter_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape only acts while a shape is in progress. The pending shape was never added to
            // a collection or given an ID, so discarding it leaves the counters untouched. The
            // line and angle are disposed, the polygon is unloaded, and clearing _drawing makes
            // the next double-click start a new shape.
            if (e.Key == Key.Escape && _drawing)
            {
                if (_currLine != null)
                {
                    _currLine.Dispose();
                    _currLine = null;
                }
                if (_currAngle != null)
                {
                    _currAngle.Dispose();
                    _currAngle = null;
                }
                if (_currPolygon != null)
                {
                    _currPolygon.Unload();
                    _currPolygon = null;
                }
                _drawing = false;
            }
        }

        /// <summary>
        /// The control is built with this workspace and owned by the main window. Its preview mouse
        /// events cover the whole control, so a press anywhere on it, not only on the slider, sets
        /// Zooming.
        /// </summary>
        public void InitZoomControl()
        {
            //Creating Zoom Control
            this.ZoomCtrl = new ZoomControl(this)
            {
                Owner = this.MWnd
            };
            this.ZoomCtrl.realBtn.Click += new RoutedEventHandler(ZoomToRealClick);
            this.ZoomCtrl.fillBtn.Click += new RoutedEventHandler(ZoomToFillClick);
            this.ZoomCtrl.PreviewMouseDown += new MouseButtonEventHandler(ZoomSldPreviewMouseDown);
            this.ZoomCtrl.PreviewMouseUp += new MouseButtonEventHandler(ZoomSldPreviewMouseUp);
        }
        #endregion

        //This function initiates the collections
        private void InitCollections()
        {
            this.Markers = new ObservableCollection<DraggableMarker>();
            // The marker grid is bound first, so that its Items view exists for the next step.
            this.MWnd.markersDg.ItemsSource = this.Markers;
            System.ComponentModel.IEditableCollectionView items = this.MWnd.markersDg.Items;
            if (items != null)
            {
                // A placeholder position of None removes the blank new-item row, so markers can
                // only be added through the plotter.
                items.NewItemPlaceholderPosition = System.ComponentModel.NewItemPlaceholderPosition.None;
            }

            // Each collection is created fresh and bound to its grid; the Add*, Delete* and Match*
            // methods all work on these instances.
            this.Lines = new ObservableCollection<DynamicLine>();
            this.MWnd.linesDg.ItemsSource = this.Lines;

            this.Angles = new ObservableCollection<DynamicAngle>();
            this.MWnd.anglesDg.ItemsSource = this.Angles;

            this.Polygons = new ObservableCollection<DynamicPolygon>();
            this.MWnd.polygonsDg.ItemsSource = this.Polygons;
        }

        private void MainPlotter_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Every plotter resize refits the view; ZoomToFill returns without change when there
            // is no current media.
            ZoomToFill();
        }

        #region ZoomControl, PlotterActive, Navigation
        //This method locks the zoom function
        public void ZoomLock(bool allowed)
        {
            // Passing true enables mouse-wheel zooming, and false disables it.
            MainPlotter.MouseNavigation.AllowZooming = allowed;
        }

        //This method locks the pan function
        public void PanLock(bool allowed)
        {
            MainPlotter.MouseNavigation.AllowPanning = allowed;
        }
        #endregion

        #region Zooming
        //This event when the user is going to zoom with the slider
        private void ZoomSldPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Enables OnZoomSldValueChanged until the button is released.
            Zooming = true;
        }

        //This event occurs when the user is zooming with the slider
        private void ZoomSldPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            Zooming = false;
        }

        //Zooming to real size
        void ZoomToRealClick(object sender, RoutedEventArgs e)
        {
            ZoomToReal();
        }

        //This event occurs when the user clicks on fill button
        void ZoomToFillClick(object sender, RoutedEventArgs e)
        {
            ZoomToFill();
        }

        // This event occurs when the user clicks the zoom to filk button
        private void ZoomToFillBtnClick(object sender, RoutedEventArgs e)
        {
            ZoomToFill();
        }

        //This function zooms to fill all workspace
        public void ZoomToFill()
        {
            // With no current media, or no media that count toward the workspace, there is nothing
            // to fit and the view is left alone.
            if (MWnd.MediaCtrl.CurrentMedia == null) return;
            var dr = GetWorkspaceRect();
            if (dr == DataRect.Empty) return;
            MainPlotter.Visible = dr.ZoomInToCenter(1.0f);
            MainPlotter.Visible = dr.ZoomInToCenter(1.0f);//done two times for a bug in Research.DDD
            // The data height is divided by Ratio to get media pixels. For example, with Ratio 0.5
            // and a data height of 200, that is 400 pixels; on an 800-pixel-high plotter the
            // control shows 200%.
            UpdateZoomControl(dr.Height / MWnd.CalWnd.Ratio);
        }

        //This function zooms to media real size
        public void ZoomToReal()
        {
            // 100 means one media pixel per screen pixel.
            ZoomToFactor(100.0);
        }

        //This function zooms to slider value
        public void OnZoomSldValueChanged(Double val)
        {
            // Only a value that arrives while the user holds the zoom control zooms the view;
            // assignments made by code are ignored here.
            if (!Zooming) return;
            ZoomToFactor(val);
        }
        //This function zooms to a specific factor
        public void ZoomToFactor(Double val)
        {
            DataRect dr = GetWorkspaceRect();
            Double width = dr.Width;
            Double height = dr.Height;

            // Zero or negative size stops here, before any value is derived from it.
            if (width <= 0 || height <= 0)
                return;

            // Data units per screen pixel when the whole workspace is fitted to the plotter
            // height.
            Double model2Screen = height / MainPlotter.ActualHeight;
            MainPlotter.Visible = DataRect.Empty;

            // Example: with a workspace height of 400, a plotter 800 pixels high, Ratio 0.5 and
            // val 100, model2Screen is 0.5 and factor = 0.5*100/0.5/100 = 1. The visible rect then
            // equals the workspace rect, and UpdateZoomControl gets 400/0.5 = 800 and shows 100%.
            // With val 200 the factor is 2. The result is rounded to 4 decimals.
            Double factor = Math.Round((model2Screen * val / MWnd.CalWnd.Ratio / 100.0), 4);
            DataRect newRect = dr.ZoomInToCenter(factor);
            MainPlotter.Visible = newRect;
            MainPlotter.Visible = newRect;//done two times for a bug in Research.DDD

            UpdateZoomControl(newRect.Height / MWnd.CalWnd.Ratio);
        }
        //This function zooms to media media
        public void ZoomToMedia()
        {
            // Fits the view to the current media alone. First only that media keeps focus and its
            // panel is brought in front of the plotter content, then the overlay is cleared and
            // added back after it.
            if (MWnd.MediaCtrl.CurrentMedia == null) return;

            foreach (var med in MWnd.MediaCtrl.MediaCollection)
            {
                med.SetFocus(false, false);
            }

            MWnd.MediaCtrl.CurrentMedia.SetFocus(true, true);
            MWnd.MediaCtrl.CurrentMedia.VPanel.BringToFront(MainPlotter);

            ClearOverlay();
            AddOverlay();

            // The target is the current media's own viewport bounds, unlike ZoomToFill, which
            // spans every counted media.
            DataRect vpRect = ViewportPanel.GetViewportBounds(MWnd.MediaCtrl.CurrentMedia.VPanel.VBox);
            var dr = vpRect.ZoomInToCenter(1.0f);
            MainPlotter.Visible = dr;
            UpdateZoomControl(dr.Height / MWnd.CalWnd.Ratio);
        }

        //This function updates the zoom control value
        private void UpdateZoomControl(Double height)
        {
            // Skipped during a user drag so the slider is not moved under the mouse, and for
            // height 0, which would divide by zero.
            if (Zooming || height == 0)
                return;
            // height is in media pixels. For example, a 600-pixel-high plotter showing 300 media
            // pixels gives 200.
            Double val = Math.Round((MainPlotter.ActualHeight / height) * 100);
            ZoomCtrl.zoomSld.Value = val;
            ZoomCtrl.zoomTb.Text = ((Int32)val).ToString() + "%";
        }

        //This function is executed when user fires the zoom factor property change event
        private void OnZoomFactorChanged()
        {
            // Returns while the text box does not exist yet; ZoomCtrl itself must already be
            // created.
            if (ZoomCtrl.zoomTb == null)
                return;
            ZoomCtrl.zoomTb.Text = ((Int32)_zoomFactor).ToString() + "%";
            MWnd.zoomTb.Text = ((Int32)_zoomFactor).ToString() + "%";
            // The zoom itself only happens if the user is currently holding the zoom control.
            OnZoomSldValueChanged(_zoomFactor);
        }

        //This function is executed when zoom property change
        void MouseNavigationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (MWnd.MediaCtrl.CurrentMedia == null) return;
            if (e.PropertyName == "Zoom")
            {
                // This equals UpdateZoomControl's formula, ActualHeight / (Visible.Height / Ratio)
                // * 100, written with Ratio as a multiplier. Only the slider is updated here, not
                // the percentage text.
                ZoomCtrl.zoomSld.Value = (MainPlotter.ActualHeight / MainPlotter.Visible.Height) * 100 * MWnd.CalWnd.Ratio;
            }
            if (e.PropertyName == "FitToView")
            {
                // A fit-to-view request from navigation is replaced by the workspace fit, which
                // only covers the counted media.
                ZoomToFill();
            }
        }

        //This function returns the currently visible rect including all elements inside
        private DataRect GetWorkspaceRect()
        {
            // Builds the bounding box of every media whose thumbnail workspace box is checked, or
            // that has focus. Positions are already in data units, while sizes are in pixels and
            // get scaled by Ratio.
            DataRect rect = new DataRect();
            Double minX = Double.MaxValue;
            Double maxX = Double.MinValue;
            Double maxY = Double.MinValue;
            Double minY = Double.MaxValue;

            foreach (Bralator.Media.Mediacon med in MWnd.MediaCtrl.MediaCollection)
            {
                // Example: with Ratio 1, media at (0,0) of 100x50 pixels and media at (200,0) of
                // 100x100 pixels give XMin 0, YMin 0, width 300 and height 100.
                if (med.Thumbnail.MediaConTB.ibWspChB.IsChecked == true || med.IsFocused)
                {
                    minX = med.VPanel.Position.X < minX ? med.VPanel.Position.X : minX;
                    maxY = med.VPanel.Position.Y + med.PixelHeight * MWnd.CalWnd.Ratio > maxY ? med.VPanel.Position.Y + med.PixelHeight * MWnd.CalWnd.Ratio : maxY;
                    maxX = med.VPanel.Position.X + med.PixelWidth * MWnd.CalWnd.Ratio > maxX ? med.VPanel.Position.X + med.PixelWidth * MWnd.CalWnd.Ratio : maxX;
                    minY = med.VPanel.Position.Y < minY ? med.VPanel.Position.Y : minY;
                }
            }

            // When no media qualifies, the sentinels remain: Double.MinValue - Double.MaxValue
            // overflows to negative infinity, its absolute value is infinite, and the check below
            // returns DataRect.Empty.
            Double width = Math.Abs(maxX - minX);
            Double height = Math.Abs(maxY - minY);

            if (Double.IsInfinity(width) || Double.IsInfinity(height) || Double.IsNaN(width) || Double.IsNaN(height))
                return DataRect.Empty;

            rect.XMin = minX;
            rect.YMin = minY;
            rect.Width = width;
            rect.Height = height;
            return rect;
        }

        #endregion

        #region Plotter Control
        //This method sets plotter active or inactive
        public void SetPlotterActive(PlotterActive pa)
        {
            // False collapses the grid and axes and hides the glass and both cursor graphs. True
            // shows each part according to the window's view flags, and uses Hidden rather than
            // Collapsed for any part whose flag is off.
            _pActive = pa;
            switch (pa)
            {
                case PlotterActive.False:
                    this.MainPlotter.AxisGrid.Visibility = Visibility.Collapsed;
                    this.MainPlotter.MainHorizontalAxisVisibility = Visibility.Collapsed;
                    this.MainPlotter.MainVerticalAxisVisibility = Visibility.Collapsed;
                    ShowMGlass(false);
                    ShowCCG(false);
                    ShowACG(false);
                    break;

                case PlotterActive.True:
                    this.MainPlotter.AxisGridVisibility = MWnd.ViewGrid ? Visibility.Visible : Visibility.Hidden;
                    this.MainPlotter.MainHorizontalAxisVisibility = MWnd.ViewAxes ? Visibility.Visible : Visibility.Hidden;
                    this.MainPlotter.MainVerticalAxisVisibility = MWnd.ViewAxes ? Visibility.Visible : Visibility.Hidden;
                    ShowMGlass(MWnd.ViewMGlass);
                    ShowCCG(MWnd.ViewCCG);
                    ShowACG(MWnd.ViewACG);
                    break;
            }
        }

        //This function enables or disables the cursor coordinate graph
        public void ShowCCG(bool show)
        {
            // Hidden keeps the element's layout space while it is not drawn.
            this._ccg.Visibility = show ? Visibility.Visible : Visibility.Hidden;
        }

        //This function enables or disables the axis cursor graph
        public void ShowACG(bool show)
        {
            // The vertical and horizontal cursor lines are always switched together.
            this._acg.ShowVerticalLine = show;
            this._acg.ShowHorizontalLine = show;
        }

        //This function enables or disables the magnifying glass
        public void ShowMGlass(bool show)
        {
            this._mg.Visibility = show ? Visibility.Visible : Visibility.Hidden;
        }

        //This function hides all controls
        private void HideControls()
        {
            // Collapses the zoom control, axes and grid, and hides both cursor graphs; the
            // magnifying glass is left as it is.
            ZoomCtrl.Visibility = Visibility.Collapsed;
            this._acg.ShowHorizontalLine = false;
            this._acg.ShowVerticalLine = false;
            this._ccg.Visibility = Visibility.Hidden;
            MainPlotter.MainHorizontalAxisVisibility = Visibility.Collapsed;
            MainPlotter.MainVerticalAxisVisibility = Visibility.Collapsed;
            ZoomCtrl.Visibility = Visibility.Collapsed;
            MainPlotter.AxisGrid.Visibility = Visibility.Collapsed;
        }

        //Resetting plotter settings
        public void ResetPlotter()
        {
            // Refits to all counted media like ZoomToFill, but assigns Visible once and does not
            // check for a current media.
            DataRect dr = GetWorkspaceRect();
            if (dr == DataRect.Empty) return;
            MainPlotter.Visible = dr.ZoomInToCenter(1.0f);
            UpdateZoomControl(dr.Height / MWnd.CalWnd.Ratio);
        }
        #endregion

        #region Overlay management
        //This function sets all objects and media to pixels scale
        public void ResetToPixels()
        {
            // Converts every media back to pixel units by dividing its position by Ratio and
            // giving its viewport its pixel size. For example, with Ratio 0.5, a panel at (50,20)
            // moves to (100,40).
            foreach (var med in MWnd.MediaCtrl.MediaCollection)
            {
                ViewportPanel.SetViewportBounds(med.VPanel.VBox, new DataRect(
                    med.VPanel.Position.X / MWnd.CalWnd.Ratio, med.VPanel.Position.Y / MWnd.CalWnd.Ratio,
                    med.PixelWidth, med.PixelHeight));
                med.VPanel.SetPosition(new Point(med.VPanel.Position.X / MWnd.CalWnd.Ratio, med.VPanel.Position.Y / MWnd.CalWnd.Ratio), 1.0);
            }
            // The Match calls read Ratio, so they must run before CalWnd.Reset; for example, a
            // marker at (10,10) with Ratio 0.5 becomes (20,20).
            MatchFilters();
            MatchLines(1.0 / MWnd.CalWnd.Ratio, "pixels");
            MatchMarkers(1.0 / MWnd.CalWnd.Ratio, "pixels");
            MatchAngles(1.0 / MWnd.CalWnd.Ratio, "pixels");
            MatchPolygons(1.0 / MWnd.CalWnd.Ratio, "pixels");
            MatchSelection(1.0 / MWnd.CalWnd.Ratio);
            MWnd.CalWnd.Reset();
            MWnd.calSbi.Content = "Calibration: None, Units: Pixels";
            // After the reset the view is refitted to the counted media without updating the zoom
            // control.
            DataRect dr = GetWorkspaceRect();
            if (dr == DataRect.Empty) return;
            MainPlotter.Visible = dr.ZoomInToCenter(1.0f);
        }
        #endregion

        #region Add items
        //This function adds a label to plotter
        public void AddLabel(Point pos)
        {
            // The label is attached to the plotter but not stored in any collection, so the Match,
            // Clear and Delete methods do not reach it.
            DynamicLabel label = new DynamicLabel(MainPlotter, pos);
            label.NormalColor = Brushes.Red;
        }

        //This function adds a marker to plotter
        public void AddMarker(Point pos)
        {
            // The marker goes into both the plotter and Markers, takes the next ID (the first
            // marker gets ID 1 and the name "Marker 1"), and uses the overlay colour picker's
            // current colour.
            DraggableMarker dynamicObject = new DraggableMarker { Position = pos, Units = MWnd.CalWnd.Units };
            MainPlotter.Children.Add(dynamicObject);
            Markers.Add(dynamicObject);
            dynamicObject.ID = _markerID;
            dynamicObject.ObjName = "Marker " + _markerID;
            dynamicObject.NormalColor = new SolidColorBrush(MWnd.OvlColorPicker.ovlColorPicker.SelectedColor);
            _markerID++;
        }
        /// <summary>
        /// Takes a caller-given name and brush, but still draws from the shared counter, so IDs
        /// stay unique across both overloads.
        /// </summary>
        public void AddMarker(Point pos,String name,Brush color)
        {
            DraggableMarker dynamicObject = new DraggableMarker { Position = pos, Units = MWnd.CalWnd.Units };
            MainPlotter.Children.Add(dynamicObject);
            Markers.Add(dynamicObject);
            dynamicObject.ID = _markerID;
            dynamicObject.ObjName = name;
            dynamicObject.NormalColor = color;
            _markerID++;
        }

        //This function adds a line to plotter
        public void AddLine(PointCollection pCol,String name, Brush color)
        {
            // Rebuilds a finished line from stored points: pCol must hold at least two points, and
            // units are set to "pixels" whatever the current calibration is.
            DynamicLine line = new DynamicLine(MainPlotter);
            line.SetUnits("pixels");
            line.StartPoint = pCol[0];
            line.EndPoint = pCol[1];
            line.ObjName = name;
            line.FinalizeLine(pCol[0]);
            line.ID = _lineID;
            Lines.Add(line);
            line.NormalColor = color;
            _lineID++;
        }

        //This function adds an angle to plotter
        public void AddAngle(PointCollection pCol,String name, Brush color)
        {
            // pCol must hold four points: the first two set the first arm, and the next two set
            // the second arm.
            DynamicAngle angle = new DynamicAngle(MainPlotter, pCol[0]);
            angle.StartX1 = pCol[0].X;
            angle.StartY1 = pCol[0].Y;
            angle.EndX1 = pCol[1].X;
            angle.EndY1 = pCol[1].Y;

            angle.StartX2 = pCol[2].X;
            angle.StartY2 = pCol[2].Y;
            angle.EndX2 = pCol[3].X;
            angle.EndY2 = pCol[3].Y;

            angle.FinalizeAngle();
            angle.ID = _angleID;
            angle.ObjName = name;
            Angles.Add(angle);
            angle.NormalColor = color;
            _angleID++;
        }

        //This function adds a polygon to the plotter
        public void AddPolygon(PointCollection pCol,String name, Brush color)
        {
            DynamicPolygon polygon = new DynamicPolygon(MainPlotter);
            polygon.SetUnits("pixels");
            polygon.NormalColor = color;
            // Vertices are added in collection order; the edges are built only after all of them
            // exist, and then the polygon is finalized and its vertex points hidden.
            foreach (Point p in pCol)
            {
                polygon.AddPoint(p);
            }
            polygon.CreateLines();
            polygon.FinalizePolygon();
            polygon.ShowPoints(false);
            polygon.ID = _polyID;
            polygon.ObjName = name;
            Polygons.Add(polygon);
            _polyID++;
        }
        #endregion

        #region Mouse events
        //This event fires when the mouse is double clicked
        private void MainPlotter_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // In Zoom mode double-clicks are left alone, so _drawing does not flip.
            if (MWnd.ModeCtrl.Mode == PlotterMode.Zoom)
            {
                return;
            }
            // In Line, Angle and Polygon mode each double-click flips the drawing state: the first
            // starts a shape and the next one finishes it. Shapes get an ID and join their
            // collection only when finished, and are then let go so they are not drawn on again.
            if (MWnd.ModeCtrl.Mode == PlotterMode.Line || MWnd.ModeCtrl.Mode == PlotterMode.Angle || MWnd.ModeCtrl.Mode == PlotterMode.Polygon)
            {
                _drawing = !_drawing;
            }
            Point pos = e.GetPosition(this.MainPlotter);
            // The mouse position is shifted left by the vertical axis width before it is converted
            // to data coordinates.
            pos.X -= this.MainPlotter.MainVerticalAxis.ActualWidth;
            _start = MainPlotter.Transform.ScreenToData(pos);
            switch (MWnd.ModeCtrl.Mode)
            {
                case PlotterMode.Marker:
                    AddMarker(_start);
                    break;

                case PlotterMode.Line:
                    if (_drawing)
                    {
                        _currLine = new DynamicLine(MainPlotter);
                        _currLine.SetUnits(MWnd.CalWnd.Units);
                        _currLine.StartPoint = _start;
                        _currLine.EndPoint = _start;
                        _currLine.NormalColor = new SolidColorBrush(MWnd.OvlColorPicker.ovlColorPicker.SelectedColor);
                    }
                    else if (_currLine != null)
                    {
                        _currLine.FinalizeLine(_start);
                        Lines.Add(_currLine);
                        _currLine.ID = _lineID;
                        _currLine.ObjName = "Line " + _lineID;
                        _lineID++;
                        _currLine = null;
                       
                    }
                    break;

                case PlotterMode.Angle:
                    
                    // The angle starts at _start and follows the mouse through
                    // OnCurrPointPositionChanged. Finishing it adds it to Angles, names it, and
                    // turns off its highlight.
                    if (_drawing)
                    {
                        
                        _currAngle = new DynamicAngle(MainPlotter, _start);
                        _currAngle.NormalColor = new SolidColorBrush(MWnd.OvlColorPicker.ovlColorPicker.SelectedColor);
                        _currAngle.Position = _start;
                    }
                    else if (_currAngle != null)
                    {
                        _currAngle.FinalizeAngle();
                        Angles.Add(_currAngle);
                        _currAngle.ID = _angleID;
                        _currAngle.ObjName = "Angle " + _angleID;
                        _currAngle.HighLight(false);
                        _angleID++;
                        _currAngle = null;
                    }
                   
                    break;

                case PlotterMode.Polygon:
                    // The starting double-click places the first vertex; later single presses add
                    // more in MainPlotter_MouseLeftButtonDown.
                    if (_drawing)
                    {
                        _currPolygon = new DynamicPolygon(MainPlotter);
                        _currPolygon.SetUnits(MWnd.CalWnd.Units);
                        _currPolygon.AddPoint(_start);
                        _currPolygon.NormalColor = new SolidColorBrush(MWnd.OvlColorPicker.ovlColorPicker.SelectedColor);
                    }
                    else if (_currPolygon != null)
                    {
                        _currPolygon.FinalizePolygon();
                        Polygons.Add(_currPolygon);
                        _currPolygon.ID = _polyID;
                        _currPolygon.ObjName = "Polygon " + _polyID;
                        _polyID++;
                        _currPolygon = null;
                    }
                    break;
            }
        }

        //this event fires when mouse left button is pressed on the plotter
        private void MainPlotter_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // In Zoom mode a press neither sets _pressed nor changes _start.
            if (MWnd.ModeCtrl.Mode == PlotterMode.Zoom)
            {
                return;
            }
            _pressed = true;
            Point pos = e.GetPosition(this.MainPlotter);
            pos.X -= this.MainPlotter.MainVerticalAxis.ActualWidth;
            _start = MainPlotter.Transform.ScreenToData(pos);
            switch (MWnd.ModeCtrl.Mode)
            {
                case PlotterMode.Select:
                    // Capturing the mouse keeps moves and the release coming to the plotter even
                    // outside it; the capture is released on left button up in Select mode. Only
                    // one selection exists at a time, so any previous one is disposed first.
                    MainPlotter.CaptureMouse();
                    if (_currSel != null)
                    {
                        this._currSel.Dispose();
                        _currSel = new Selection(MainPlotter, _start, true);
                    }
                    else
                    {
                        _currSel = new Selection(MainPlotter, _start, true);
                    }
                    break;

                // While a polygon is being drawn, every left press adds a vertex. The mouse move
                // only updates the pending point. The second press of the finishing double-click
                // (ClickCount 2) adds none, as its first press has added the last vertex.
                case PlotterMode.Polygon:
                    if (_currPolygon != null && _drawing && e.ClickCount == 1)
                    {
                        _currPolygon.AddPoint(_start);
                    }

                    break;
            }
        }

        //This event fires when moving mouse
        private void MainPlotter_MouseMove(object sender, MouseEventArgs e)
        {
            if (MWnd.ModeCtrl == null) return;

            Point pos = e.GetPosition(this.MainPlotter);
            pos.X -= this.MainPlotter.MainVerticalAxis.ActualWidth;
            // _end is recomputed on every move, in every mode, before the mode switch uses it.
            _end = MainPlotter.Transform.ScreenToData(pos);
            switch (MWnd.ModeCtrl.Mode)
            {
                case PlotterMode.Line:
                    if (_currLine != null && _drawing)
                    {
                        _currLine.OnEndPointPositionChanged(_end);
                        // While the calibration window is open, the live line length is written
                        // into its source box, rounded to a whole number with invariant culture;
                        // for example, 123.6 becomes "124".
                        if (MWnd.CalWnd.Visibility == Visibility.Visible)
                        {
                            MWnd.CalWnd.calSourceTb.Text = Math.Round(_currLine.Length).ToString(CultureInfo.InvariantCulture);
                        }
                    }
                    break;
                case PlotterMode.Select:
                    // The selection grows only while the button that started it is still held.
                    if (_pressed && _currSel != null)
                    {
                        _currSel.OnMouseMove(_end);
                    }
                    break;

                case PlotterMode.Polygon:
                    if (_currPolygon != null && _drawing)
                    {
                        _currPolygon.OnCurrPointPositionChanged(_end);
                    }
                    break;

                case PlotterMode.Angle:
                    if (_currAngle != null && _drawing)
                    {
                        _currAngle.OnCurrPointPositionChanged(_end);
                    }
                    break;
            }
        }

        //this event fires when left mouse button is released
        private void MainPlotter_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Cleared in every mode, including Zoom mode, where the press never set it.
            _pressed = false;
            switch (MWnd.ModeCtrl.Mode)
            {
                case PlotterMode.Move:
                    // In Move mode listeners hear about a selection only when it has positive
                    // width and height.
                    if (_currSel != null && _currSel.Rect.Width > 0 && _currSel.Rect.Height > 0)
                    {
                        OnSelectionChanged(new EventArgs());
                    }
                    break;

                case PlotterMode.Select:
                    MainPlotter.ReleaseMouseCapture();
                    // In Select mode the event is raised even for a zero-size selection, and
                    // Handled stops the release from routing further.
                    OnSelectionChanged(new EventArgs());
                    e.Handled = true;
                    break;
            }
        }
        #endregion

        #region Delete items
        // This method deletes markers from plotter
        public void DeleteMarkers(int[] delArray)
        {
            // For each requested ID the marker with that ID is taken out of both Markers and the
            // plotter; IDs that match nothing are ignored.
            foreach (int t in delArray)
            {
                for (int i = 0; i < Markers.Count; i++)
                {
                    DraggableMarker marker = Markers[i];
                    if (marker.ID == t)
                    {
                        Markers.Remove(marker);
                        MainPlotter.Children.Remove(marker);
                        marker = null;
                    }
                }
            }
        }        
        // This method deletes lines from plotter
        public void DeleteLines(int[] delArray)
        {
            foreach (int t in delArray)
            {
                for (int i = 0; i < Lines.Count; i++)
                {
                    DynamicLine line = Lines[i];
                    if (line.ID == t)
                    {
                        // A deleted line leaves the collection, is unloaded from the plotter, and
                        // is disposed; DeleteAngles does the same for angles.
                        Lines.Remove(line);
                        line.Unload();
                        line.Dispose();
                        line = null;
                    }
                }
            }
        }        
        // This method deletes angles from plotter
        public void DeleteAngles(int[] delArray)
        {
            foreach (int t in delArray)
            {
                for (int i = 0; i < Angles.Count; i++)
                {
                    DynamicAngle angle = Angles[i];
                    if (angle.ID == t)
                    {
                        Angles.Remove(angle);
                        angle.Unload();
                        angle.Dispose();
                        angle = null;
                    }
                }
            }
        }        
        // This method deletes polygons from plotter
        public void DeletePolygons(int[] delArray)
        {
            foreach (int t in delArray)
            {
                for (int i = 0; i < Polygons.Count; i++)
                {
                    DynamicPolygon polygon = Polygons[i];
                    if (polygon.ID == t)
                    {
                        // Polygons are removed from the collection and unloaded, without a Dispose
                        // call.
                        Polygons.Remove(polygon);
                        polygon.Unload();
                        polygon = null;
                    }
                }
            }
        }
        #endregion

        #region Overlay matching
        //This function applies the current calibration to media and overlay
        public void SetCalibration()
        {
            // Both a unit name and a calibration name are needed; if either is missing, nothing
            // changes.
            if (String.IsNullOrEmpty(MWnd.CalWnd.Units) || String.IsNullOrEmpty(MWnd.CalWnd.Name))
                return;
            MWnd.calSbi.Content = "Calibration: " + MWnd.CalWnd.Name + ", Units: " + MWnd.CalWnd.Units;
            
            foreach (var med in MWnd.MediaCtrl.MediaCollection)
            {
                // Converts pixel positions and sizes to data units by multiplying by Ratio. For
                // example, with Ratio 0.5, a 640x480 media at (100,40) gets viewport
                // (50,20,320,240). ResetToPixels undoes this by dividing.
                ViewportPanel.SetViewportBounds(med.VPanel.VBox, new DataRect(
                    med.VPanel.Position.X * MWnd.CalWnd.Ratio, med.VPanel.Position.Y * MWnd.CalWnd.Ratio,
                    med.PixelWidth * MWnd.CalWnd.Ratio, med.PixelHeight * MWnd.CalWnd.Ratio));
                med.VPanel.SetPosition(new Point(med.VPanel.Position.X * MWnd.CalWnd.Ratio, med.VPanel.Position.Y * MWnd.CalWnd.Ratio), MWnd.CalWnd.Ratio);
            }
            // The view is refitted to the scaled media before the overlay is scaled to match.
            ZoomToFill();
            MatchLines(MWnd.CalWnd.Ratio, MWnd.CalWnd.Units);
            MatchMarkers(MWnd.CalWnd.Ratio, MWnd.CalWnd.Units);
            MatchAngles(MWnd.CalWnd.Ratio, MWnd.CalWnd.Units);
            MatchPolygons(MWnd.CalWnd.Ratio, MWnd.CalWnd.Units);
            MatchSelection(MWnd.CalWnd.Ratio);
            MatchFilters();
        }

        //This function adds the overlay to the plotter
        public void AddOverlay()
        {
            // Re-adds markers as plotter children and reloads every shape; lines and polygons also
            // take the current units. This expects the markers to have been removed first, as
            // ZoomToMedia does through ClearOverlay.
            foreach (DraggableMarker m in Markers)
            {
                MainPlotter.Children.Add(m);
            }
            foreach (DynamicLine l in Lines)
            {
                l.Load();
                l.SetUnits(MWnd.CalWnd.Units);
            }
            foreach (DynamicAngle a in Angles)
            {
                a.Load();
            }
            foreach (DynamicPolygon p in Polygons)
            {
                p.Load();
                p.SetUnits(MWnd.CalWnd.Units);
            }
        }
        //This function musts not be used just before selecting a new media, because markers position became wrong
        public void ClearOverlay()
        {
            // Does nothing without a current media. Markers are removed from the plotter only and
            // shapes are unloaded, while all four collections are kept so AddOverlay can restore
            // them.
            if (MWnd.MediaCtrl.CurrentMedia == null) return;

            RemoveMarkers();

            foreach (DynamicLine l in Lines)
            {
                l.Unload();
            }
            foreach (DynamicAngle a in Angles)
            {
                a.Unload();
            }
            foreach (DynamicPolygon p in Polygons)
            {
                p.Unload();
            }
        }

        //When change mode call this function to match filters
        public void MatchFilters()
        {
            foreach (var med in MWnd.MediaCtrl.MediaCollection)
            {
                FilterRack fr = med.FltRack;
                // Media without a filter rack are skipped; each rack is re-run through
                // OnParamChanged(null).
                if (fr != null)
                {
                    fr.OnParamChanged(null);
                }
            }
        }

        //This function matches all lines with the new calibration
        public void MatchLines(double ratio, string units)
        {
            foreach (var line in Lines)
            {
                line.MatchPoints(ratio);
                line.SetUnits(units);
            }
        }

        //This function matches all markers with the new calibration
        public void MatchMarkers(double ratio, string units)
        {
            foreach (var marker in Markers)
            {
                // Point is a struct, so the scaled copy must be assigned back; X and Y are set as
                // well. For example, ratio 0.5 moves (10,8) to (5,4).
                Point newPos = marker.Position;
                newPos.X *= ratio;
                newPos.Y *= ratio;
                marker.Position = newPos;
                marker.X = newPos.X;
                marker.Y = newPos.Y;
                marker.Units = units;
            }
        }

        //This function matches all angles with the new calibration
        public void MatchAngles(double ratio, string units)
        {
            foreach (var angle in Angles)
            {
                // Angles have only their points rescaled; no units are set on them here.
                angle.MatchPoints(ratio);
            }
        }

        //This function matches all polygons with the new calibration
        public void MatchPolygons(double ratio, string units)
        {
            foreach (var poly in Polygons)
            {
                poly.MatchPoints(ratio);
                poly.SetUnits(units);
            }
        }

        //This function matches selection with the new calibration
        public void MatchSelection(double ratio)
        {
            if (_currSel != null)
            {
                _currSel.MatchPoints(ratio);
            }
        }

        //Removes all markers from plotter
        private void RemoveMarkers()
        {
            // Markers are gathered first and removed in a second pass, because removing from
            // Children while enumerating it would change the collection in the middle of the loop.
            List<DraggableMarker> remList = new List<DraggableMarker>();
            foreach (IPlotterElement ele in MainPlotter.Children)
            {
                if (ele is DraggableMarker)
                {
                    remList.Add((DraggableMarker)ele);
                }
            }
            foreach (DraggableMarker m in remList)
            {
                MainPlotter.Children.Remove(m);
            }
            remList.Clear();
        }

        //Brings selection to front (needed if user changes media)
        public void BringSelToFront()
        {
            if (_currSel == null) return;

            // Unloading and reloading adds the selection back after any newly shown media.
            _currSel.Unload();
            _currSel.Load();
        }
        #endregion

        #region Options management
        //This function sets the grid RGBA
        public void SetGridBrush(Color c)
        {
            MainPlotter.AxisGrid.SetColor(new SolidColorBrush(c));
            // Opacity follows the colour's alpha; for example, A = 128 gives about 0.502.
            MainPlotter.AxisGrid.Opacity = (double)c.A / 255;
        }

        //This function sets the plotter background and foreground (axes text and ticks)
        public void SetPlotterBrush(Brush background, Brush foreground)
        {
            MainPlotter.Background = background;
            MainPlotter.Foreground = foreground;
        }

        //This function sets the ZC opacity
        public void SetZCOpacity(double opacity)
        {
            ZoomCtrl.backGrid.Opacity = opacity;
        }

        //This function sets the mg properties
        public void SetMGlassOptions(double dim, double mag)
        {
            // The glass is kept square, with dim used as both width and height.
            _mg.Width = _mg.Height = dim;
            _mg.Magnification = mag;
        }

        //This function shows or hides the zoom control window
        public void ShowZC(bool show)
        {
            // While the plotter is inactive, the zoom control keeps its current visibility.
            if (_pActive == PlotterActive.False)
                return;
            ZoomCtrl.Visibility = show ? Visibility.Visible : Visibility.Hidden;
        }
        #endregion

        //This function clears all the workspace
        public void ClearWorkspace()
        {
             // Removes only the ViewPanel children (the media previews), collected first and
             // removed afterwards for the same reason as RemoveMarkers; overlay collections and
             // markers are left untouched.
             List<ViewPanel> remList = new List<ViewPanel>();

            //Delete all previews from plotter component
            foreach (IPlotterElement ele in MainPlotter.Children)
            {
                ViewPanel vp = ele as ViewPanel;
                if (vp != null)
                {
                    remList.Add(vp);
                }
            }
            foreach (ViewPanel vp in remList)
            {
                MainPlotter.Children.Remove(vp);
            }            
        }
    }
}
