/*
 * Turns each pixel into one gray value by a chosen method and replaces its color with entries from
 * three 256-entry tables (red, green, blue) indexed by that gray value. Tables come from files the
 * user adds: ImageJ-style .lut files (text or binary) or images. Each file becomes a container in
 * a scrollable list. Selecting a container copies its picture's pixels into the byte tables and
 * the point sources, then redraws a preview strip from the points. Parameters store the bypass
 * state, the current table and every loaded file name, and SetParams reloads and reselects them.
 * InitGUI creates the tables, so it must run before ApplyInPlace.
 */
#region Using directives

using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Point = System.Windows.Point;
using Brushes = System.Windows.Media.Brushes;
using Rectangle = System.Windows.Shapes.Rectangle;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

#endregion

namespace Bralator.Filters
{
    /// <summary>
    /// Description of PseudoGrayLevel filter.
    /// </summary>
    public class PseudoGrayLevel : FilterBase, IDisposable
    {
        /// <summary>
        /// Read by GetGray for every pixel and set only by GrayTypeCbSelectionChanged.
        /// </summary>
        private GrayscaleType _grayscaleType;
        public TextBlock lutNameTb { get; set; }
        private Button lutAddBtn;
        private Button lutRemoveBtn;
        private ImageBrush _lutImage;
        private ScrollViewer _scrollViewer;
        private ComboBox grayTypeCb;
        private StackPanel _lutSp = new StackPanel();

        /// <summary>
        /// Full file name of the last selected table, or empty when only the identity tables are in
        /// use. It is saved as the second parameter.
        /// </summary>
        private string _currentLUT = string.Empty;
        /// <summary>
        /// Gives each added container the next ID. It is never decreased, so IDs stay distinct
        /// after removals.
        /// </summary>
        private int _lutID = 0;
        /// <summary>
        /// Kept in the same order as the children of _lutSp, so an index means the same table in
        /// both. Keyboard navigation and removal rely on this.
        /// </summary>
        private List<Bralator.LUTContainer> _lutList = new List<Bralator.LUTContainer>();

        /// <summary>
        /// Each source holds 256 points (i, value), one per table entry. CreateLUT reads the Y
        /// values to draw the preview strip.
        /// </summary>
        ObservableDataSource<Point> _redDataSource;
        ObservableDataSource<Point> _greenDataSource;
        ObservableDataSource<Point> _blueDataSource;

        /// <summary>
        /// Output channel values indexed by the gray value 0–255. InitColorArrays sets them to
        /// identity, and OnLutSelection overwrites them.
        /// </summary>
        byte[] _redArray;
        byte[] _greenArray;
        byte[] _blueArray;
        
        #region Overrides

        /// <summary>
        /// Layout: Params[0] is the bypass flag as "True" or "False", Params[1] is the current
        /// table file, and each later entry is one loaded table in list order. SetParams reads the
        /// same layout.
        /// </summary>
        public override FilterParams GetParams()
        {
            FilterParams pms = new FilterParams();
            pms.FilterName = filterTb.Text;
            pms.State = FltState;
            pms.Params.Add(bypassChB.IsChecked.ToString());
            pms.Params.Add(_currentLUT);
            foreach (Bralator.LUTContainer ic in _lutList)
            {
                pms.Params.Add(ic.FileName);
            }
            return pms;
        }

        public override void SetParams(FilterParams pms)
        {
            try
            {
                filterTb.Text = pms.FilterName;
                // A value that is not "True" or "False" makes bool.Parse throw FormatException,
                // which is caught below.
                bypassChB.IsChecked = bool.Parse(pms.Params[0]);
                _currentLUT = pms.Params[1];
                // Tables are appended to any already in the list, not swapped for them.
                for (int i = 2; i < pms.Params.Count; i++)
                {
                    AddLUT(pms.Params[i]);
                }

                if (!String.IsNullOrEmpty(_currentLUT))
                {
                    // Without Ctrl held, each matching call clears the others first. If the same
                    // file was loaded twice, the last match ends up selected.
                    foreach (Bralator.LUTContainer ic in _lutList)
                    {
                        if (_currentLUT == ic.FileName)
                        {
                            OnLutSelection(ic);
                        }
                    }
                }
            }
            catch (FormatException)
            {
                Message.Error("Loading Parameters Failed");
            }
        }
        
        protected override void FilterLoaded(object sender, RoutedEventArgs e)
        {
            // The controls are built only after the base class has handled loading.
            base.FilterLoaded(sender,e);
            InitGUI();
        }
        
        public override unsafe void ApplyInPlace(BitmapData bitmapData)
        {
            // When bypassed, the bitmap is left untouched.
            if (bypassChB.IsChecked == true) { return; }
            
            // get source image size
            int pixelSize = bitmapData.PixelFormat == PixelFormat.Format24bppRgb ? 3 : 4;
            int width = bitmapData.Width;
            int height = bitmapData.Height;
            // Padding bytes at the end of each row. Example: width 10 at 24bpp with stride 32
            // gives 32 − 30 = 2 bytes skipped per row.
            int offset = bitmapData.Stride - width * pixelSize;

            byte * src = (byte *)bitmapData.Scan0.ToPointer();	// pointer to source pixel

            for ( int y = 0; y < height; y++)
            {
                for ( int x = 0; x < width; x++)
                {
                    
                    byte r, g, b;
                    //ColorCalc = 0 BLUE; 1 GREEN; 2 RED
                    r = src[2];//RED
                    g = src[1];//GREEN
                    b = src[0];//BLUE
                    // GetGray's result comes from a byte, so it always lies in 0–255 and stays
                    // within the 256-entry tables.
                    int gray = GetGray(r,g,b);

                    // apply
			        src[0] = _blueArray[gray];//blue
			        src[1] = _greenArray[gray];//green
			        src[2] = _redArray[gray];//red

                    src += pixelSize;
                }
                // Skips the row padding so src starts the next row at its first pixel.
                src += offset;
            }
        }
        
        /// <summary>
        /// Example for r=200, g=100, b=50: Luminance 59.8+58.7+5.7 = 124.2, truncated to 124;
        /// QuickDirty 350/3 = 116; Desaturation (200+50)/2 = 125; DecompositionMax 200;
        /// DecompositionMin 50. A type not listed yields 0.
        /// </summary>
        private int GetGray(byte r, byte g, byte b)
        {
            byte gray = 0;
            switch (_grayscaleType)
            {
                case GrayscaleType.QuickDirty:
                    //Average
                    gray = (byte)((r + g + b) / 3);
                    break;
                case GrayscaleType.Luminance:
                    gray = (byte)(0.299 * r + 0.587 * g + 0.114 * b); break;
                case GrayscaleType.RedChannel:
                    gray = r; break;
                case GrayscaleType.GreenChannel:
                    gray = g; break;
                case GrayscaleType.BlueChannel:
                    gray = b; break;
                case GrayscaleType.Desaturation:
                    gray = (byte)((Math.Max(Math.Max(r, g), b) + Math.Min(Math.Min(r, g), b)) / 2); break;
                case GrayscaleType.DecompositionMax:
                    gray = Math.Max(Math.Max(r, g), b); break;
                case GrayscaleType.DecompositionMin:
                    gray = Math.Min(Math.Min(r, g), b); break;
            }
            return gray;
        }
        
        /// <summary>
        /// FillDataSources must run before CreateLUT, because CreateLUT reads the points.
        /// InitColorArrays sets identity tables, so a pixel maps to its own gray value until a
        /// table is selected.
        /// </summary>
        protected override void InitGUI()
        {
            // The height leaves room for the buttons placed 380 units down.
            this.Height = 430;
            // Arrow keys step through the loaded tables.
            PreviewKeyDown += OnPreviewKeyDown;

            FillDataSources();
            filterTb.Text = "Gray Level Pseudocolor";

            //info rectangle
            Border border = new Border();
            border.Background = Brushes.Silver;
            border.BorderThickness = new Thickness(1);
            border.BorderBrush = Brushes.DarkRed;
            border.VerticalAlignment = VerticalAlignment.Top;
            border.HorizontalAlignment = HorizontalAlignment.Center;
            border.Margin = new Thickness(0, 80, 0, 0);
            border.Width = 360;
            border.Height = 50;
            border.CornerRadius = new CornerRadius(5);
            filterGrid.Children.Add(border);
            
            lutNameTb = new TextBlock();
            lutNameTb.VerticalAlignment = VerticalAlignment.Top;
            lutNameTb.HorizontalAlignment = HorizontalAlignment.Center;
            lutNameTb.Margin = new Thickness(10, 80, 10, 0);
            lutNameTb.TextAlignment = TextAlignment.Center;
            lutNameTb.Text = "Initial Grayscale";
            lutNameTb.FontWeight = System.Windows.FontWeights.DemiBold;
            lutNameTb.FontSize = 14;
            lutNameTb.Foreground = Brushes.DarkRed;
            filterGrid.Children.Add(lutNameTb);

            _lutImage = new ImageBrush();
            Rectangle lutImageRect = new Rectangle();
            lutImageRect.HorizontalAlignment = HorizontalAlignment.Center;
            lutImageRect.VerticalAlignment = VerticalAlignment.Top;
            lutImageRect.Margin = new Thickness(0, 100, 0, 0);
            lutImageRect.Width = 350;
            lutImageRect.Height = 20;
            lutImageRect.Fill = _lutImage;
            filterGrid.Children.Add(lutImageRect);
            
            Label typeConLbl = new Label();
            typeConLbl.VerticalAlignment = VerticalAlignment.Top;
            typeConLbl.HorizontalAlignment = HorizontalAlignment.Center;
            typeConLbl.Margin = new Thickness(0, 30, 0, 0);
            typeConLbl.Content = "Grayscale conversion method";
            filterGrid.Children.Add(typeConLbl);
            
            grayTypeCb = new ComboBox();
            grayTypeCb.Width = 360;
            grayTypeCb.VerticalAlignment = VerticalAlignment.Top;
            grayTypeCb.ToolTip = "Grayscale conversion method";
            grayTypeCb.Margin = new Thickness(20, 50, 20, 0);
            // The handler maps SelectedIndex to a GrayscaleType, so the order of the items added
            // below must match its switch.
            grayTypeCb.SelectionChanged += GrayTypeCbSelectionChanged;
            
            ComboBoxItem cbi0 = new ComboBoxItem();
            cbi0.Content = "Luminance";
            cbi0.IsSelected = true;
            grayTypeCb.Items.Add(cbi0);

            ComboBoxItem cbi1 = new ComboBoxItem();
            cbi1.Content = "Quick&Dirty";
            grayTypeCb.Items.Add(cbi1);
            
            ComboBoxItem cbi2 = new ComboBoxItem();
            cbi2.Content = "Desaturation";
            grayTypeCb.Items.Add(cbi2);
            
            ComboBoxItem cbi3 = new ComboBoxItem();
            cbi3.Content = "Decomposition Max";
            grayTypeCb.Items.Add(cbi3);
            
            ComboBoxItem cbi4 = new ComboBoxItem();
            cbi4.Content = "Decomposition Min";
            grayTypeCb.Items.Add(cbi4);
            
            ComboBoxItem cbi5 = new ComboBoxItem();
            cbi5.Content = "Red Channel";
            grayTypeCb.Items.Add(cbi5);
            
            ComboBoxItem cbi6 = new ComboBoxItem();
            cbi6.Content = "Green Channel";
            grayTypeCb.Items.Add(cbi6);
            
            ComboBoxItem cbi7 = new ComboBoxItem();
            cbi7.Content = "Blue Channel";
            grayTypeCb.Items.Add(cbi7);
            filterGrid.Children.Add(grayTypeCb);

            lutAddBtn = new Button();
            lutAddBtn.Width = 80;
            lutAddBtn.Height = 20;
            lutAddBtn.Margin = new Thickness(120, 380, 0, 0);
            lutAddBtn.VerticalAlignment = VerticalAlignment.Top;
            lutAddBtn.HorizontalAlignment = HorizontalAlignment.Left;
            lutAddBtn.Content = "Add LUT";
            lutAddBtn.Click += LutAddBtnClick;
            filterGrid.Children.Add(lutAddBtn);

            lutRemoveBtn = new Button();
            lutRemoveBtn.Width = 80;
            lutRemoveBtn.Height = 20;
            lutRemoveBtn.Margin = new Thickness(230, 380, 0, 0);
            lutRemoveBtn.VerticalAlignment = VerticalAlignment.Top;
            lutRemoveBtn.HorizontalAlignment = HorizontalAlignment.Left;
            lutRemoveBtn.Content = "Remove LUT";
            lutRemoveBtn.Click += LutRemoveBtnClick;
            filterGrid.Children.Add(lutRemoveBtn);

            _scrollViewer = new ScrollViewer();
            _scrollViewer.Width = 360;
            _scrollViewer.Height = 220;
            _scrollViewer.Background = Brushes.Gray;
            _scrollViewer.HorizontalAlignment = HorizontalAlignment.Center;
            _scrollViewer.VerticalAlignment = VerticalAlignment.Top;
            _scrollViewer.Margin = new Thickness(0, 140, 0, 0);
            _scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            filterGrid.Children.Add(_scrollViewer);
            
            // _lutSp is the scroll content; AddLUT adds each container to it.
            _lutSp.Orientation = Orientation.Vertical;
            _scrollViewer.Content = _lutSp;

            InitColorArrays();
            CreateLUT();
        }
        
        private void InitColorArrays()
        {
            _redArray = new byte[256];
            _greenArray = new byte[256];
            _blueArray = new byte[256];

            for (int i = 0; i < 256; i++)
            {
                _redArray[i] = (byte)i;
                _greenArray[i] = (byte)i;
                _blueArray[i] = (byte)i;
            }
        }

        private void OnPreviewKeyDown(object sender,KeyEventArgs e)
        {
            // Left and Up go to the previous table, Right and Down to the next one.
            switch (e.Key)
            {
                case Key.Left:
                case Key.Up:
                    LutPrev();
                    break;
                case Key.Right:
                case Key.Down:
                    LutNext();
                    break;
                // Other keys are left unhandled so they reach other controls.
                default:
                    return;
            }
            e.Handled = true;
        }
        
        private void LutNext()
        {
            // With no tables there is nothing to step through.
            if (_lutList.Count == 0) { return; }
            int count = 0;
            double cHeight = 0;
            // count ends as the index of the first selected table, or as Count when none is
            // selected.
            foreach (Bralator.LUTContainer ic in _lutList)
            {
                if (ic.IsSelected) { break; }
                count++;
            }
            
            // Example with 3 tables: index 1 selected moves to index 2. Index 2 selected, or none
            // selected, wraps to index 0.
            if (count < _lutList.Count - 1)
            {
                // Set to true before OnLutSelection because that method clears the others and then
                // toggles this one.
                _lutList[count + 1].IsSelected = true;
                OnLutSelection(_lutList[count + 1]);
                cHeight = _lutList[count + 1].ActualHeight;
            }
            else 
            {
                _lutList[0].IsSelected = true;
                OnLutSelection(_lutList[0]);
                cHeight = _lutList[0].ActualHeight;
            }
            // Scrolls by the previous index, counting each row as its height plus 2. Example:
            // count 1 and height 50 give an offset of 104.
            _scrollViewer.ScrollToVerticalOffset(count * (cHeight + 2));
        }
        
        private void LutPrev()
        {
            if (_lutList.Count == 0) { return; }
            double cHeight = 0;
            // The number of tables before the first selected one, which is its index, or Count
            // when none is selected.
            int c = _lutList.TakeWhile(ic => !ic.IsSelected).Count();
            // Example with 4 tables: index 2 selected moves to index 1. Index 0 selected, or none
            // selected, wraps to index 3.
            if (c > 0)
            {
                _lutList[c - 1].IsSelected = true;
                OnLutSelection(_lutList[c - 1]);
                cHeight = _lutList[c - 1].ActualHeight;
            }
            else 
            {
                _lutList[_lutList.Count - 1].IsSelected = true;
                OnLutSelection(_lutList[_lutList.Count - 1]);
                cHeight = _lutList[_lutList.Count-1].ActualHeight;
            }
            // Scrolls to 1.5 rows above the previous index, with each row counted as its height
            // plus 2.
            _scrollViewer.ScrollToVerticalOffset((c - 1.5) * (cHeight + 2));
        }
        
        private void LutAddBtnClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Multiselect = true;
            // Creates the LUT folder under the application data path if needed, so the dialog can
            // open in it.
            string appDataPath = FltRack.MWnd.IOExt.AppDataPath;
            if (!Directory.Exists(appDataPath + @"\Filters\LUT"))
            {
                Directory.CreateDirectory(appDataPath + @"\Filters\LUT");
            }
            ofd.InitialDirectory = appDataPath + @"\Filters\LUT";
            // The "All Files" choice allows any name, so AddLUT checks the extension again.
            ofd.Filter = "LUT Files (*.lut)|*.lut|Image Files (*.bmp;*.jpg;*.jpeg;*.png;*.gif;*.tiff)|*.bmp;*.jpg;*.jpeg;*.png;*.gif;*tiff|All Files (*)|*";
            if (ofd.ShowDialog(FltRack) == true)
            {
                HelperClass.DoEvents();
                this.Cursor = Cursors.Wait;
                try
                {
                    // An exception stops the loop at the failing file and is shown. Files before it
                    // stay loaded, and the cursor is reset either way.
                    foreach (String fs in ofd.FileNames) { AddLUT(fs); }
                }
                catch (Exception ex)
                {
                    Message.Error(ex.Message);
                }
                this.Cursor = Cursors.Arrow;
            }
        }
        
        /// <summary>
        /// Loads one table file into a new container and adds it to the end of the list without
        /// selecting it.
        /// </summary>
        private void AddLUT(string fn)
        {
            // The extension is compared in lower case, so ".LUT" passes. Only the listed spellings
            // are accepted, so ".tif" is rejected.
            string ext = HelperClass.GetExtension(fn).ToLower();
            //check the extension
            if ((ext != ".lut") && (ext != ".bmp") && (ext != ".jpg") && (ext != ".jpeg") && (ext != ".png") && (ext != ".gif") && (ext != ".tiff"))
            {
                Message.Error("Error loading table "+HelperClass.GetFileName(fn)+", unknown file format!");
                return;
            }
            // A saved rack can name a table file that has since been moved or deleted.
            if (!File.Exists(fn))
            {
                Message.Error("Error loading table "+HelperClass.GetFileName(fn)+", file not found!");
                return;
            }

            Bralator.LUTContainer container = new Bralator.LUTContainer();

            container.Height = 50;

            Bitmap bmpLut = null;

            if (ext == ".lut")
            {
                // A .lut file is read as text or as binary depending on its size; see
                // LUTFromImageJ.
                bmpLut = LUTFromImageJ(fn);
                // An unreadable text table has been reported already and is not added.
                if (bmpLut == null) { return; }
            }
            else
            {
                // Any other accepted file is loaded as an image and used as it is.
                bmpLut = (Bitmap)Bitmap.FromFile(fn);
            }
            // The container gets a copy, so the loaded bitmap can be disposed below. Disposing it
            // releases the lock that Bitmap.FromFile holds on the file.
            container.Create(new Bitmap(bmpLut), fn);

            container.ID = _lutID;
            _lutID++;

            bmpLut.Dispose();
            
            // A click on the container selects it through OnLutSelection.
            container.MouseLeftButtonDown += new MouseButtonEventHandler(LutMouseLeftButtonDown);

            // Added to the panel and the list together, so their indexes stay aligned.
            _lutSp.Children.Add(container);
            _lutList.Add(container);

            HelperClass.DoEvents();
        }
        
        /// <summary>
        /// Removes every selected table and then selects a neighbour of the last removed position.
        /// </summary>
        private void LutRemove()
        {
            List<Bralator.LUTContainer> delList = new List<Bralator.LUTContainer>();
            // Selected items are gathered first, so _lutList is not changed while it is being
            // enumerated.
            foreach (Bralator.LUTContainer ic in _lutList)
            {
                if (ic.IsSelected)
                {
                    delList.Add(ic);
                }
            }
            int cnt = 0;
            foreach (Bralator.LUTContainer ic in delList)
            {
                // cnt ends as the index the last removed table had when it was taken out.
                cnt = _lutList.IndexOf(ic);
                _lutSp.Children.Remove(ic);
                _lutList.Remove(ic);
            }
            delList.Clear();

            Bralator.LUTContainer selectIc = null;
            // Example with 4 tables: removing index 1 selects the table that moved into index 1.
            // Removing index 3 gives cnt 3, which equals the new Count, so index 2 is selected. If
            // nothing was selected, cnt stays 0 and the first table is selected.
            if (cnt < _lutList.Count)
            {
                selectIc = _lutList[cnt];
            }
            else if (cnt > 0)
            {
                selectIc = _lutList[cnt - 1];
            }

            if (selectIc != null)
            {
                selectIc.IsSelected = true;
                OnLutSelection(selectIc);
            }

            // Removing the last table restores the identity tables and curves, the initial name
            // and the preview strip.
            if (_lutList.Count == 0)
            {
                _redDataSource.Collection.Clear();
                _greenDataSource.Collection.Clear();
                _blueDataSource.Collection.Clear();
                FillDataSources();
                InitColorArrays();

                lutNameTb.Text = "Initial Grayscale";
                _currentLUT = string.Empty;
                
                // Queued behind the points FillDataSources appends, so the curves are full by then.
                FltRack.Dispatcher.BeginInvoke(new Action(CreateLUT));
            }

            if (FltRack == null) { return; }
            // The rack is told about the change only in Image mode.
            if (FltRack.FltMode == FilterMode.Image)
            {
                FltRack.OnParamChanged(this);
            }
        }
        
        private void GrayTypeCbSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index order must match the items added in InitGUI; index 0 is the item preselected
            // there.
            switch (grayTypeCb.SelectedIndex)
            {
                case 0:
                    _grayscaleType = GrayscaleType.Luminance;
                    break;
                case 1:
                    _grayscaleType = GrayscaleType.QuickDirty;
                    break;
                case 2:
                    _grayscaleType = GrayscaleType.Desaturation;
                    break;
                case 3:
                    _grayscaleType = GrayscaleType.DecompositionMax;
                    break;
                case 4:
                    _grayscaleType = GrayscaleType.DecompositionMin;
                    break;
                case 5:
                    _grayscaleType = GrayscaleType.RedChannel;
                    break;
                case 6:
                    _grayscaleType = GrayscaleType.GreenChannel;
                    break;
                case 7:
                    _grayscaleType = GrayscaleType.BlueChannel;
                    break;
            }
            if (FltRack == null) { return; }
            if (FltRack.FltMode == FilterMode.Image)
            {
                FltRack.OnParamChanged(this);
            }
        }

        private void LutMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The handler is attached only to containers in AddLUT, so the sender is always one.
            Bralator.LUTContainer ic = (Bralator.LUTContainer)sender;
            OnLutSelection(ic);
        }
        
        /// <summary>
        /// Makes iCon the active table, loads its colors into the tables and points, and updates
        /// the preview and name.
        /// </summary>
        private void OnLutSelection(Bralator.LUTContainer iCon)
        {
            // A plain click leaves only iCon selected. A Ctrl-click toggles iCon and keeps the
            // others, which allows several tables to be selected for removal.
            if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl))
            {
                foreach (Bralator.LUTContainer i in _lutList)
                {
                    i.IsSelected = false;
                }
            }

            iCon.IsSelected = !iCon.IsSelected;
            
            // The colors are read from a copy that lives until the end of this block. Invoke is
            // synchronous, so the copy is still valid inside the delegate.
            using (Bitmap bmp = new Bitmap(iCon.Bmp))
            {
                bmp.GetPixel(1, 1);
                // The arrays and point collections are updated on the rack's dispatcher thread
                // before CreateLUT runs below.
                FltRack.Dispatcher.Invoke(DispatcherPriority.Render,
                                         (SendOrPostCallback)delegate(object arg)
                                         {
                                             // Column i of the table picture becomes entry i, read
                                             // from row 5. The picture must be at least 6 pixels
                                             // high; columns past 256 are not used, and entries
                                             // past its width keep their earlier values.
                                             for (int i = 0; i < bmp.Width && i < 256; i++)
                                             {
                                                 System.Drawing.Color c = bmp.GetPixel(i, 5);

                                                 _redDataSource.Collection[i] = new Point(i, c.R);
                                                 _greenDataSource.Collection[i] = new Point(i, c.G);
                                                 _blueDataSource.Collection[i] = new Point(i, c.B);
                                                 _redArray[i] = c.R;
                                                 _greenArray[i] = c.G;
                                                 _blueArray[i] = c.B;
                                             }
                                         }, null);
                
            }

            // The tables, preview and name follow iCon even when a Ctrl-click has just deselected
            // it.
            CreateLUT();
            
            lutNameTb.Text = HelperClass.GetFileNameOnly(iCon.FileName);
            _currentLUT = iCon.FileName;

            if (FltRack == null) { return; }
            if (FltRack.FltMode == FilterMode.Image)
            {
                FltRack.OnParamChanged(this);
            }
        }

        private void LutRemoveBtnClick(object sender, RoutedEventArgs e)
        {
            LutRemove();
        }

        /// <summary>
        /// Draws a 256×10 strip in which column i takes its color from the rounded Y values of
        /// point i in the three sources.
        /// </summary>
        public void CreateLUT()
        {
            Bitmap bitmap = new Bitmap(256, 10);
            try
            {
                for (int j = 0; j < bitmap.Height; j++)
                {
                    for (int i = 0; i < bitmap.Width; i++)
                    {
                        bitmap.SetPixel(i, j, System.Drawing.Color.FromArgb(255, 
                                                                             (int)Math.Round(_redDataSource.Collection[i].Y),
                                                                             (int)Math.Round(_greenDataSource.Collection[i].Y),
                                                                             (int)Math.Round(_blueDataSource.Collection[i].Y)));
                    }
                }
            }
            catch (ArgumentException)
            {
                return;
            }
            
            _lutImage.ImageSource = HelperClass.ToBitmapSource(bitmap);
        }
        
        /// <summary>
        /// Builds a 256×10 table picture from a text file. Each non-blank line that starts with a
        /// digit gives one entry, taken from its last three columns as red, green and blue.
        /// </summary>
        private Bitmap LUTFromText(string fn)
        {
            Bitmap ret = new Bitmap(256, 10);
            using (StreamReader sr = new StreamReader(fn))
            {
                string tempLut;
                int i = 0;
                while ((tempLut = sr.ReadLine()) != null)
                {
                    // Blank lines do not use up an entry.
                    if (String.IsNullOrWhiteSpace(tempLut)) { continue; }
                    // At most 256 entries are read. Any later lines are ignored.
                    if (i > 255) { break; }
                    string[] values = tempLut.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    char t = char.Parse(values[0].Substring(0, 1));
                    // Lines that start with something other than a digit, such as headers, are
                    // skipped.
                    if (char.IsDigit(t))
                    {
                        int l = values.Length;
                        // Example: "12 255 128 0" and "255 128 0" both give red 255, green 128,
                        // blue 0, because the leading index column is ignored. A line with fewer
                        // than three columns rejects the whole file.
                        if (l < 3)
                        {
                            Message.Error("Unable to read " + HelperClass.GetFileNameOnly(fn) + " unknown format or corrupted file");
                            ret.Dispose();
                            return null;
                        }
                        for (int j = 0; j < ret.Height; j++)
                        {
                            // The same color fills the whole column. A non-numeric value makes
                            // int.Parse throw FormatException, which stops the read.
                            ret.SetPixel(i, j, System.Drawing.Color.FromArgb(255, int.Parse(values[l - 3]), int.Parse(values[l - 2]), int.Parse(values[l - 1])));
                        }
                        i++;
                    }
                }
                sr.Close();
            }

            // If the file has fewer than 256 entries, the remaining columns keep the bitmap's zero
            // pixel value.
            return ret;
        }

        /// <summary>
        /// Reads up to 768 bytes: 256 red values, then 256 green, then 256 blue. Only the last 768
        /// bytes of longer data are used.
        /// </summary>
        private Bitmap LUTFromBinary(byte[] data)
        {
            Bitmap ret = new Bitmap(256, 10);

            int j = 0;
            int[] red = new int[256];
            int[] green = new int[256];
            int[] blue = new int[256];
            int oc = 0;
            
            if (data.Length > 768)
            {
                // Example: 800 bytes give oc = 32, so bytes 32–799 become the table.
                oc = data.Length - 768;
            }
            // Shorter data leaves the remaining entries at 0. Example: 500 bytes fill all of red
            // and green entries 0–243, and leave blue entirely 0.
            while (j + oc < data.Length)
            {
                int t = data[j + oc];
                if (j >= 0 && j < 256) { red[j] = t; }
                if (j >= 256 && j < 512) { green[j - 256] = t; }
                if (j >= 512 && j < 768) { blue[j - 512] = t; }
                j++;
            }
            
            for (int y = 0; y < ret.Height; y++)
            {
                for (int x = 0; x < ret.Width; x++)
                {
                    ret.SetPixel(x, y, System.Drawing.Color.FromArgb(255, red[x], green[x], blue[x]));
                }
            }

            return ret;
        }
        
        private Bitmap LUTFromImageJ(string fn)
        {
            byte[] fd = File.ReadAllBytes(fn);
            // Files of 1000 bytes or more are parsed as text, and smaller ones as raw bytes.
            if (fd.Length >= 1000)
            {
                //there is a text file
                return LUTFromText(fn);
            }
            else
            {
                return LUTFromBinary(fd);
            }
        }

        /// <summary>
        /// Replaces all three sources with new ones holding identity points (i, i). The points are
        /// appended through the rack's dispatcher, so they can arrive after this method returns.
        /// </summary>
        private void FillDataSources()
        {
            _redDataSource = new ObservableDataSource<Point>();
            _redDataSource.SetXYMapping(p => p);
            _greenDataSource = new ObservableDataSource<Point>();
            _greenDataSource.SetXYMapping(p => p);
            _blueDataSource = new ObservableDataSource<Point>();
            _blueDataSource.SetXYMapping(p => p);

            for (int i = 0; i < 256; i++)
            {
                Point pp = new Point(i, i);
                _redDataSource.AppendAsync(FltRack.Dispatcher, pp);
                pp = new Point(i, i);
                _greenDataSource.AppendAsync(FltRack.Dispatcher, pp);
                pp = new Point(i, i);
                _blueDataSource.AppendAsync(FltRack.Dispatcher, pp);
            }
        }
        
        protected override void ParamChanged(object sender, RoutedEventArgs e)
        {
            // The rack is told about the change only in Image mode.
            if (FltRack.FltMode == FilterMode.Image)
            {
                FltRack.OnParamChanged(this);
            }
        }
        
        #endregion
        
        #region Disposable

        /// <summary>
        /// Clears and drops the point sources, tables and containers. Every field it nulls is used
        /// by the other methods, so none of them may run afterward.
        /// </summary>
        public void Dispose()
        {
            _redDataSource.Collection.Clear();
            _redDataSource = null;
            _greenDataSource.Collection.Clear();
            _greenDataSource = null;
            _blueDataSource.Collection.Clear();
            _blueDataSource = null;

            _redArray = null;
            _greenArray = null;
            _blueArray = null;

            // Each container is disposed and taken off the panel before the list is cleared.
            foreach (LUTContainer ic in _lutList)
            {
                ic.Dispose();
                _lutSp.Children.Remove(ic);
            }
            _lutList.Clear();
            _lutList = null;
        }

        #endregion
    }
}
