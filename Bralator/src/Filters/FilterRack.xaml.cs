/* DESCRIPTION
 * 
 * 1. Filter list box is holder for Filter items.
 * 2. Filter items get sequential ID. Each item can be moved down/up
 *    inside the filter list box.
 * 3. Membership of the filter items inside the Filter list box is
 *    designated with StackPanel collection (Filter list box lookup)
 *    in "filterSp" object.
 * 4. Every item is a separate filter object of the FilterBase class.
 *    FilterBase gets filter params and provides "Apply" procedures.
 * 5. FilterRack is what you see, FilterBase is how it works.
 * 6. On closing the rack Window, Window is not really closing, 
 *    instead only hides.
 * 
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bralator.Media;

namespace Bralator.Filters
{
    public delegate void ParamChangedEventHandler(object sender, ParamChangedEventArgs e);

    public class ParamChangedEventArgs : EventArgs
    {
        public FilterBase FBase;
    }

    public partial class FilterRack : Window, IDisposable
    {
        /// <summary>
        /// MatchHeight adds HeaderHeight to the summed filter heights, then caps the result at
        /// RackMaxHeight; SetState switches between MinimizedHeight and the last saved height.
        /// </summary>
        private const double HeaderHeight = 180;   // WPF window dims
        private const double RackMaxHeight = 750;   // maximum rack height
        private const double MinimizedHeight = 170;   // minimized state height

        /// <summary>
        /// Set to 1 in WindowLoaded and increased by one for each added filter; removing a filter
        /// does not lower it, so IDs are not reused while the window lives.
        /// </summary>
        private int ID;       // present window object ID's
        private List<FilterBase> _filterList;  // filter class items
        /// <summary>
        /// Each entry is { display name, group label } and is passed in that order to
        /// addFilterCb.ItemAdd when the window loads.
        /// </summary>
        private List<string[]> _filterNames;  // names to ui

        /// <summary>
        /// Last height seen while not minimized; SetState restores it when the rack is
        /// un-minimized.
        /// </summary>
        private double _currentHeight;   // for minimizing window
        private string _rackName;
        /// <summary>
        /// Toggled by a double click on the window and applied through SetState.
        /// </summary>
        public bool Minimized { get; set; }
        
        public FilterMode FltMode { get; set; }
        public Bitmap Bmp { get; set; }
        public MainWindow MWnd { get; private set; }
        public ColorSegmento ColSeg { get; private set; }
        public string RackName
        {
            get { return _rackName; }
            set
            {
                _rackName = value;
                // The full name is kept in _rackName; only the text box gets the shortened form,
                // cut to 50 characters by GetShortFileName.
                filterRackNameTb.Text = HelperClass.GetShortFileName(_rackName, 50);
            }
        }
        private Mediacon _mcOwner;
        /// <summary>
        /// Stays false until WindowLoaded has filled the combo, so selection events raised while it
        /// is being filled add no filter.
        /// </summary>
        private bool _filtersLoaded;
        /// <summary>
        /// While false, WindowClosing cancels the close and only hides the window.
        /// </summary>
        public bool ReadyToClose { get; set; }
        
        /// <summary>
        /// Raised through OnParamChanged, and only while FltMode has its default value.
        /// </summary>
        public event ParamChangedEventHandler ParamChanged;

        /// <summary>
        /// This constructor leaves FltMode at its default, so OnParamChanged raises ParamChanged
        /// and workspace selection changes are handled.
        /// </summary>
        public FilterRack(MainWindow mw, Mediacon mo)
        {
            MWnd = mw;
            _mcOwner = mo;
            // InitializeComponent must run before InitCollections, because InitCollections
            // subscribes to addFilterCb, which InitializeComponent creates.
            InitializeComponent();
            InitCollections();
        }

        /// <summary>
        /// Creator mode has no media owner, so ApplyInPlace filters the whole bitmap, selection
        /// changes are ignored and the snapshot button is hidden.
        /// </summary>
        public FilterRack(MainWindow mw)
        {
            MWnd = mw;
            _mcOwner = null;
            FltMode = FilterMode.Creator;
            InitializeComponent();
            InitCollections();
            snapBtn.Visibility = Visibility.Collapsed;
        }

        public void SetMcOwner(Mediacon mc)
        {
            _mcOwner = mc;
        }

        private void InitCollections()
        {
            _filterList = new List<FilterBase>();
            _filterNames = new List<string[]>();
            // The workspace selection sets the area ApplyInPlace filters, so the rack listens for
            // changes to it; Dispose removes this handler.
            MWnd.WSpace.SelectionChanged += SelectionChanged;
            addFilterCb.Combo.SelectionChanged += AddFilterCbSelectionChanged;
        }

        private void SelectionChanged(object sender, EventArgs e)
        {
            // Returns early once Dispose has set _filterList to null, and does nothing in Creator
            // mode.
            if (_filterList == null || FltMode == FilterMode.Creator)
            {
                return;
            }

            // A null FBase tells listeners that the change concerns the whole rack rather than one
            // filter.
            OnParamChanged(null);

            foreach (var flt in _filterList)
            {
                // Each motion detector in the rack is reset when the selected area changes.
                MotionDetect mdFilter = flt as MotionDetect;
                if (mdFilter != null)
                {
                    mdFilter.Reset();
                }
            }
        }

        #region Methods

        /// <summary>
        /// Fills the add-filter combo in the order of _filterNames, after a "Select Filter" entry
        /// placed first, then sets _filtersLoaded.
        /// </summary>
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            ID = 1;
            _filterNames.Add(new []{ "Grayscale", "RGB Color Space" });
            _filterNames.Add(new[] { "Sepia", "RGB Color Space" });
            _filterNames.Add(new[] { "Gray Level Pseudocolor", "RGB Color Space" });
            _filterNames.Add(new[] { "RGB Color Adjust", "RGB Color Space" });
            _filterNames.Add(new[] { "Thresholding", "Binarization" });
            _filterNames.Add(new[] { "RGB Color Filtering", "RGB Color Space" });
            _filterNames.Add(new[] { "Brightness and Contrast", "RGB Color Space" });
            _filterNames.Add(new[] { "Adaptive Thresholding", "Binarization" });
            _filterNames.Add(new[] { "Morphology", "Mathematical Morphology" });
            _filterNames.Add(new[] { "Rotate Channels", "RGB Color Space" });
            _filterNames.Add(new[] { "Blur", "Smoothing" });
            _filterNames.Add(new[] { "Blob Counter", "Miscellaneous" });
            _filterNames.Add(new[] { "Median", "Smoothing" });
            _filterNames.Add(new[] { "Gamma Correction", "Miscellaneous" });
            _filterNames.Add(new[] { "Histogram Equalization", "Miscellaneous" });
            _filterNames.Add(new[] { "HSL Linear Correction", "HSL Color Space" });
            _filterNames.Add(new[] { "Hue Modifier", "HSL Color Space" });
            _filterNames.Add(new[] { "HSL Filtering", "HSL Color Space" });
            _filterNames.Add(new[] { "Saturation", "HSL Color Space" });
            _filterNames.Add(new[] { "YCbCr Linear Correction", "YCbCr Color Space" });
            _filterNames.Add(new[] { "Motion Detector", "Miscellaneous" });
            _filterNames.Add(new[] { "Eyepiece Reticle", "Miscellaneous" });
            _filterNames.Add(new[] { "Gaussian Sharpen", "Sharpening" });
            _filterNames.Add(new[] { "Sharpen", "Sharpening"});
            _filterNames.Add(new[] { "Conservative Smoothing", "Smoothing" });
            _filterNames.Add(new[] { "Bilateral Smoothing", "Smoothing" });
            
            // The placeholder goes in first, ahead of every filter name.
            addFilterCb.ItemAdd("Select Filter", "Select Filter");
            foreach (var flt in _filterNames)
            {
                addFilterCb.ItemAdd(flt[0], flt[1]);
            }

            _filtersLoaded = true;
        }

        private void AddFilterBtnClick(object sender, RoutedEventArgs e)
        {

        }

        private FilterBase OnFilterAdd(string flt)
        {
            FilterBase fBase = null;
            try
            {
                // An empty name means the caller wants the filter chosen in the combo.
                if (flt == string.Empty)
                {
                    // If the selected item is not a string the cast throws, and the catch returns
                    // null so no filter is added.
                    flt = (string)addFilterCb.Combo.SelectedItem;
                }
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // The finally block resets the combo whether or not a name was read. This runs
                // before the switch, so the combo is back at its default even when the name is
                // unknown.
                addFilterCb.SetDefault();
            }
            // The combo offers only the names listed in WindowLoaded. "Watershed", "Fourier" and
            // "Contrast Stretch" are reached only when a caller passes the name, such as LoadRack
            // with a saved FilterName.
            switch (flt)
            {
                case "Grayscale":
                    fBase = new Grayscale(this);
                    break;
                case "Sepia":
                    fBase = new Sepia(this);
                    break;
                case "Gray Level Pseudocolor":
                    // This filter and the other two built with a parameterless constructor get
                    // FltRack assigned afterwards instead of receiving the rack in the
                    // constructor.
                    fBase = new PseudoGrayLevel();
                    fBase.FltRack = this;
                    break;
                case "RGB Color Adjust":
                    fBase = new RGBAdjust(this);
                    break;
                case "Thresholding":
                    fBase = new Threshold(this);
                    break;
                case "RGB Color Filtering":
                    fBase = new RGBColorFiltering(this);
                    break;
                case "Motion Detector":
                    fBase = new MotionDetect();
                    fBase.FltRack = this;
                    break;
                case "Brightness and Contrast":
                    fBase = new Brightness(this);
                    break;
                case "Adaptive Thresholding":
                    fBase = new AdaptiveThresholding(this);
                    break;
                case "Morphology":
                    fBase = new Morphology(this);
                    break;
                case "Rotate Channels":
                    fBase = new RotChannels(this);
                    break;
                case "Blur":
                    fBase = new BlurFilter(this);
                    break;
                case "Blob Counter":
                    fBase = new BlobCounterFilter(this);
                    break;
                case "Median":
                    fBase = new MedianFilter(this);
                    break;
                case "Gamma Correction":
                    fBase = new GammaCorrectionFilter(this);
                    break;
                case "Histogram Equalization":
                    fBase = new HistogramEqFilter(this);
                    break;
                case "HSL Linear Correction":
                    fBase = new HSLLevelsLinearFilter(this);
                    break;
                case "Hue Modifier":
                    fBase = new HueModifierFilter(this);
                    break;
                case "HSL Filtering":
                    fBase = new HSLFiltering(this);
                    break;
                case "Saturation":
                    fBase = new Saturation(this);
                    break;
                case "YCbCr Linear Correction":
                    fBase = new YCbCrLevelsLinearFilter(this);
                    break;
                case "Watershed":
                    fBase = new WatershedFilter();
                    fBase.FltRack = this;
                    break;
                case "Conservative Smoothing":
                    fBase = new ConservativeSmoothing(this);
                    break;
                case "Bilateral Smoothing":
                    fBase = new BilateralSmoothing.BilateralSmoothing(this);
                    break;
                case "Fourier":
                    // The as cast gives null when the owner is missing or is not a Cameracon.
                    fBase = new Fourier(this, _mcOwner as Cameracon);
                    break;
                case "Eyepiece Reticle":
                    fBase = new Reticle.ReticleFilter(this);
                    break;
                case "Contrast Stretch":
                    fBase = new ContrastStretch(this);
                    break;
                case "Gaussian Sharpen":
                    fBase = new GaussianSharpen.GaussSharpen(this);
                    break;
                case "Sharpen":
                    fBase = new SharpenFilter(this);
                    break;
                // An unknown name returns null before anything is added to the panel or list;
                // LoadRack skips such entries.
                default:
                    return null;
            }

            // Matching general events handlers
            fBase.removeBtn.Click += RemoveBtnClick;
            // The same filter object is both the visual child in filterSp and the entry in
            // _filterList, and the two are kept in the same order; that order is the order in
            // which ApplyInPlace runs the filters.
            filterSp.Children.Add(fBase);         // stackpanel (filterlist)
            fBase.ID = ID; ID++;                    // basic window ID
            _filterList.Add(fBase);                 // filter class items
            OnParamChanged(null);
            fBase.GotFocus += FilterGotFocus;       // for correct state fetching
            fBase.MouseLeftButtonDown += FilterMouseLeftButtonDown;
            fBase.Loaded += FilterLoaded;
            // The new filter becomes the only focused one, so the up and down buttons act on it
            // until another filter is clicked.
            OnFilterGotFocus(fBase);                // apply to the last item
            MatchHeight();
            return fBase;
        }

        /// <summary>
        /// Height is recomputed once the filter has loaded, because its Height may differ from what
        /// the pass at add time saw.
        /// </summary>
        private void FilterLoaded(object sender, RoutedEventArgs e)
        {
            MatchHeight();
        }

        private void MatchHeight()
        {
            // Example: filters 150 and 200 high give 150+10+200+10 = 370, so Height = 550. Three
            // filters of 250 give 780+180 = 960, which is capped to 750. A filter whose Height is
            // NaN, meaning not set, adds nothing.
            double elemH = 0;
            foreach (var flt in _filterList)
            {
                if (!double.IsNaN(flt.Height))
                {
                    elemH += flt.Height;
                    elemH += 10;
                }
            }

            Height = elemH + HeaderHeight;
            if (Height > RackMaxHeight)
            {
                Height = RackMaxHeight;
            }
            _currentHeight = ActualHeight;
        }

        private void FilterGotFocus(object sender, RoutedEventArgs e)
        {
            OnFilterGotFocus((FilterBase)sender);
        }

        private void FilterMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OnFilterGotFocus((FilterBase)sender);
        }

        /// <summary>
        /// Clears the flag on every filter before setting it on one, so at most one filter is
        /// Focused; OnFilterShift relies on this.
        /// </summary>
        private void OnFilterGotFocus(FilterBase flt)
        {
            foreach (FilterBase filter in _filterList)
            {
                filter.Focused = false;
            }
            flt.Focused = true;
        }
        
        private void RemoveBtnClick(object sender, RoutedEventArgs e)
        {
            // Finds the filter by walking the button's parents (Button, Grid, Border, FilterBase);
            // the casts throw if the filter's layout nests the button differently.
            var btn = (Button)sender;
            var grid = (Grid)btn.Parent;
            var bord = (Border)grid.Parent;
            var win = (FilterBase)bord.Parent;
            UnloadFilter(win);
        }

        /// <summary>
        /// The filter is unloaded first, then taken out of the panel and the list, then the window
        /// is resized, listeners are told, and only then is it disposed.
        /// </summary>
        private void UnloadFilter(FilterBase fb)
        {
            fb.Unload();

            filterSp.Children.Remove(fb);
            _filterList.Remove(fb);
            MatchHeight();
            // With no filters left, the shown rack name is cleared, but _rackName is not.
            if (_filterList.Count == 0)
            {
                filterRackNameTb.Text = string.Empty;
            }
            OnParamChanged(null);
            fb.Dispose();
            fb = null;
        }

        private void GenBypassChBChecked(object sender, RoutedEventArgs e)
        {
            LinearGradientBrush grad = new LinearGradientBrush();
            grad.StartPoint = new System.Windows.Point(0.0, 0.0);
            grad.EndPoint = new System.Windows.Point(0.0, 1.0);

            GradientStop gs = new GradientStop();
            gs.Offset = 0.0;
            GradientStop gs1 = new GradientStop();
            gs1.Offset = 1.0;

            // Green while IsChecked is false, red otherwise, which includes a null IsChecked;
            // ApplyInPlace bypasses the filters only when IsChecked is true.
            gs.Color = genBypassChB.IsChecked == false ? Colors.Green : Colors.Red;
            gs1.Color = genBypassChB.IsChecked == false ? Colors.DarkGreen : Colors.DarkRed;
            grad.GradientStops.Add(gs);
            grad.GradientStops.Add(gs1);
            rect1.Fill = grad;
            OnParamChanged(null);
        }

        private Rectangle _rect;

        public void OnParamChanged(FilterBase fb)
        {
            // Any FilterMode other than its default value, such as Creator when it is not the
            // default, suppresses ParamChanged.
            if (FltMode == default(FilterMode))
            {
                var e = new ParamChangedEventArgs
                {
                    FBase = fb
                };

                if (ParamChanged != null)
                {
                    ParamChanged(this, e);
                }
            }
        }

        public void ApplyInPlace(Bitmap bmp)
        {
            // Bypass or a disposed rack leaves the bitmap unchanged.
            if (genBypassChB.IsChecked == true || _filterList == null)
            {
                return;
            }

            // Lock Source Buffer
            BitmapData bmpDataS = null;
            // Without an owner panel the area is the whole bitmap, which has a non-zero size and
            // so goes to the second lock branch below.
            if (_mcOwner == null || _mcOwner.VPanel == null)
            {
                _rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            }
            else
            {
                _rect = GetTransformedRect();
            }

            try
            {
                // Both the mapped area and the workspace selection empty means nothing is
                // selected, so the whole bitmap is locked. Otherwise an area with zero width or
                // height, such as a selection lying outside the picture, returns without
                // filtering.
                if (_rect.Width == 0 && _rect.Height == 0 &&
                    MWnd.WSpace.RectSelection.Width == 0 && MWnd.WSpace.RectSelection.Height == 0)
                {
                    bmpDataS = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                         ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                }
                else
                {
                    if (_rect.Width == 0 || _rect.Height == 0)
                    {
                        return;
                    }
                    // Locking as Format32bppRgb gives the filters four bytes per pixel whatever
                    // the bitmap's own format is.
                    bmpDataS = bmp.LockBits(_rect, ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                }
            }
            catch (OutOfMemoryException e)
            {
                Message.Error("Application ran out of memory on filter applying.");
                MWnd.ALog.WriteError(e.StackTrace);
                return;
            }
            catch (Exception e)
            {
                Message.Error(e.Message + "  " + e.StackTrace);
                return;
            }

            // Filters run in list order on the same locked buffer, so each one sees the output of
            // the one before it.
            foreach (FilterBase fb in _filterList)
            {
                if (!(fb is Reticle.ReticleFilter))
                {
                    fb.ApplyInPlace(bmpDataS);
                }
            }

            // Reticle filters draw on the Bitmap itself rather than on locked data, so they run
            // after UnlockBits. They always end up on top of every other filter's result, whatever
            // their place in the list.
            bmp.UnlockBits(bmpDataS);

            foreach (FilterBase fb in _filterList)
            {
                if (fb is Reticle.ReticleFilter)
                {
                    fb.ApplyInPlace(bmp);
                }
            }
        }

        /// <summary>
        /// Maps the workspace selection from screen units to bitmap pixels, dividing by the
        /// calibration ratio and offsetting by the video panel position.
        /// </summary>
        private Rectangle GetTransformedRect()
        {
            double appMLeft = _mcOwner.VPanel.Position.X;
            double appMTop = _mcOwner.VPanel.Position.Y;
            int bitH = _mcOwner.PixelHeight;
            int bitW = _mcOwner.PixelWidth;
            double x = MWnd.WSpace.RectSelection.X;
            double y = MWnd.WSpace.RectSelection.Y;
            double w = MWnd.WSpace.RectSelection.Width;
            double h = MWnd.WSpace.RectSelection.Height;
            double ratio = MWnd.CalWnd.Ratio;
            // Example: ratio 2, panel at (100, 200), bitmap 480 high, selection at (300, 600)
            // sized 200 by 100. That gives X = round(200/2) = 100, Y = 480 - 300 + 100 = 280, and
            // a size of 100 by 50. Y is counted from the bitmap bottom and is truncated, not
            // rounded.
            var rect = new Rectangle
            {
                X = (int)Math.Round((x - appMLeft) / ratio),
                Y = (int)(bitH - y / ratio + appMTop / ratio),
                Width = (int)Math.Round(w / ratio),
                Height = (int)Math.Round(h / ratio)
            };

            // The result is intersected with the bitmap bounds through HelperClass.Intersect.
            return HelperClass.Intersect(rect, new Rectangle(0, 0, bitW, bitH));
        }

        private void UpBtnClick(object sender, RoutedEventArgs e)
        {
            OnFilterShift(true);
        }

        private void DownBtnClick(object sender, RoutedEventArgs e)
        {
            OnFilterShift(false);
        }

        private void OnFilterShift(bool up)
        {
            // Only the focused filter can be moved; with none focused, the click does nothing.
            FilterBase fb = _filterList.FirstOrDefault(n => n.Focused);
            if (fb == null)
            {
                return;
            }

            // Example: with [A, B, C] and B focused, moving down gives [A, C, B] and moving up
            // gives [B, A, C]. The last item cannot move down and the first cannot move up.
            if (!up)
            {
                int index = _filterList.IndexOf(fb);
                if (index == _filterList.Count - 1)
                {
                    return;
                }
                _filterList.RemoveAt(index);
                _filterList.Insert(index + 1, fb);
            }
            else
            {
                int index = _filterList.IndexOf(fb);
                if (index == 0)
                {
                    return;
                }
                _filterList.RemoveAt(index);
                _filterList.Insert(index - 1, fb);
            }

            // The panel is rebuilt from the list so the shown order again matches the order in
            // which filters are applied.
            filterSp.Children.Clear();
            foreach (FilterBase flt in _filterList)
            {
                filterSp.Children.Add(flt);
            }
            OnParamChanged(fb);
        }

        private void SnapBtnClick(object sender, RoutedEventArgs e)
        {
            OnParamChanged(null);
            // In Movie mode the owner takes the snapshots; otherwise a copy of Bmp is filtered, so
            // Bmp itself keeps its unfiltered pixels.
            if (FltMode == FilterMode.Movie)
            {
                _mcOwner.TakeSnapshots();
                return;
            }

            using (Bitmap bmp = new Bitmap(Bmp))
            {
                ApplyInPlace(bmp);
                // The filtered copy is disposed when the using block ends, after SetSnap returns.
                MWnd.MediaCtrl.SetSnap(bmp, string.Empty, false, ImageFormat.Bmp);
            }
        }

        private void AddFilterCbSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also ignores the selection events raised while WindowLoaded adds items to the combo.
            if (!_filtersLoaded)
            {
                return;
            }
            Controls.Item item = (Controls.Item)addFilterCb.Combo.SelectedItem;
            // OnFilterAdd resets the combo afterwards, so picking the same filter again is a new
            // selection change.
            OnFilterAdd(item.Name);
        }

        private void WindowMouseEnter(object sender, MouseEventArgs e)
        {
            Opacity = 1.0;
        }

        private void WindowMouseLeave(object sender, MouseEventArgs e)
        {
            Opacity = 0.90;
        }

        private void HideBtnClick(object sender, RoutedEventArgs e)
        {
            Visibility = Visibility.Hidden;
        }

        private void WindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click toggles minimized state; a single press drags the borderless window.
            if (e.ClickCount == 2)
            {
                Minimized = !Minimized;
                SetState();
            }
            else
            {
                DragMove();
            }

            e.Handled = true;
        }

        public void SetState()
        {
            // Restores _currentHeight, which FilterRackOnSizeChanged keeps up to date.
            Height = Minimized ? MinimizedHeight : _currentHeight;
            nameTb.ToolTip = Minimized ? "Double click to maximize" : "Double click to minimize";
        }

        private void FilterRackOnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Sizes that equal MinimizedHeight are skipped, so minimizing does not overwrite the
            // height to return to.
            if (e.NewSize.Height.Equals(MinimizedHeight))
            {
                return;
            }
            _currentHeight = ActualHeight;
        }

        #endregion

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            if (ReadyToClose)
            {
                return;
            }

            // Until ReadyToClose is set, closing only hides the rack, so its filters and settings
            // stay in memory.
            e.Cancel = true;
            Hide();
        }

        private void SaveBtnClick(object sender, RoutedEventArgs e)
        {
            string saveName = string.Empty;
            // Each filter's parameters are collected in rack order; IOExt fills saveName through
            // ref, and RackName then shows it.
            List<FilterParams> recievers = _filterList.Select(fb => fb.GetParams()).ToList();
            MWnd.IOExt.SaveFilterRack(recievers, ref saveName);

            RackName = saveName;
        }

        public List<FilterParams> GetParams()
        {
            return _filterList.Select(fb => fb.GetParams()).ToList();
        }

        private void LoadBtnClick(object sender, RoutedEventArgs e)
        {
            LoadRack(string.Empty);
        }

        public void LoadRack(String rn)
        {
            string loadName = rn;
            // An empty name is passed by ref to IOExt, which returns the name it actually loaded.
            List<FilterParams> recievers = MWnd.IOExt.LoadFilterRack(ref loadName);
            // A failed or empty load returns before the current filters are touched.
            if (recievers == null || recievers.Count == 0)
            {
                return;
            }

            RackName = loadName;

            foreach (FilterBase filter in _filterList)
            {
                filter.Unload();
                filterSp.Children.Remove(filter);
                filter.Dispose();
            }
            // IDs continue from the current counter, because ID is not reset here.
            _filterList.Clear();

            foreach (FilterParams frc in recievers)
            {
                // Each saved filter is rebuilt by name through OnFilterAdd; a name it does not
                // know yields null and is skipped.
                FilterBase f = OnFilterAdd(frc.FilterName);
                if (f != null)
                {
                    SetParamsOnLoad(f, frc);
                }
            }
        }

        public void LoadRack(String rn, List<FilterParams> paramsList)
        {
            if (paramsList == null || paramsList.Count == 0)
            {
                return;
            }

            RackName = rn;

            foreach (FilterBase filter in _filterList)
            {
                filter.Unload();
                filterSp.Children.Remove(filter);
                filter.Dispose();
            }

            _filterList.Clear();
            // Show followed by Hide gives the window its first display, so WPF raises its Loaded
            // event and WindowLoaded runs, while the rack is left hidden.
            Show();
            Hide();

            foreach (FilterParams frc in paramsList)
            {
                FilterBase f = OnFilterAdd(frc.FilterName);
                if (f != null)
                {
                    SetParamsOnLoad(f, frc);
                }
            }
        }

        /// <summary>
        /// A filter builds its controls, its AForge object and its defaults when it loads, so the
        /// saved parameters are applied after that, on the dispatcher behind the filter's own
        /// queued work.
        /// </summary>
        private void SetParamsOnLoad(FilterBase f, FilterParams pms)
        {
            // The handler is declared null first so the lambda can refer to itself and remove
            // itself, which makes it run only on the first Loaded.
            RoutedEventHandler loaded = null;
            loaded = (sender, e) =>
            {
                f.Loaded -= loaded;
                // Background priority runs SetParams after work already queued at higher priority,
                // including the filter's own loading work.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => f.SetParams(pms)));
            };
            f.Loaded += loaded;
        }

        public void Dispose()
        {
            // Bmp belongs to the rack and is disposed together with it.
            if (Bmp != null)
            {
                Bmp.Dispose();
                Bmp = null;
            }
            // Both lists must exist; after disposal they are null, which makes ApplyInPlace and
            // SelectionChanged return at once.
            if (_filterList != null && _filterNames != null)
            {
                for (int i = 0; i < _filterList.Count; i++)
                {
                    _filterList[i].removeBtn.Click -= RemoveBtnClick;
                    _filterList[i].GotFocus -= FilterGotFocus;
                    _filterList[i].MouseLeftButtonDown -= FilterMouseLeftButtonDown;
                    _filterList[i].Loaded -= FilterLoaded;
                    // PseudoGrayLevel items are disposed through their own type and then again
                    // through FilterBase.
                    if (_filterList[i] is PseudoGrayLevel)
                    {
                        ((PseudoGrayLevel)_filterList[i]).Dispose();
                    }
                    _filterList[i].Dispose();
                    _filterList[i] = null;
                }
                _filterList.Clear();
                _filterList = null;
                _filterNames.Clear();
                _filterNames = null;
            }

            // The workspace handler is removed before MWnd is cleared, since MWnd is needed to
            // reach the workspace.
            if (MWnd.WSpace != null)
            {
                MWnd.WSpace.SelectionChanged -= SelectionChanged;
            }

            MWnd = null;
            _mcOwner = null;
        }
    }
}
