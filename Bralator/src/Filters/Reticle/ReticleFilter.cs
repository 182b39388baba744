/*
 * Draws one selectable eyepiece reticle onto each video frame and saves or restores its settings.
 * Seven shape objects are built once, and the type combo box picks which one LoadReticle loads.
 * ApplyInPlace draws only that shape, but first resizes every shape when the frame size changes.
 * GetParams writes a flat string list: two header entries, then a fixed-size block per shape in
 * list order. SetParams reads the list back in the same order and restores the shape blocks later
 * on the dispatcher, so the shape list order is part of the saved format.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Collections.Generic;
using Bralator.VisualTest;
using Color = System.Windows.Media.Color;

namespace Bralator.Filters.Reticle
{
    /// <summary>
    /// Controls the display and creation of Reticles 
    /// </summary>
    public sealed class ReticleFilter : FilterBase
    {
        /// <summary>
        /// Gets current Reticle Type selected
        /// </summary>
        public ReticleType RetType { get; private set; }
        /// <summary>
        /// Shape that's in use
        /// </summary>
        private ReticleShape _retShape;
        /// <summary>
        /// The Width of the newest MediaLoaded
        /// </summary>
        public int PixelWidth { get; private set; }
        /// <summary>
        /// The Height of the newest MediaLoaded
        /// </summary>
        public int PixelHeight { get; private set; }

        /// <summary>
        /// List of all the shapes 
        /// </summary>
        private List<ReticleShape> _shapeList;
        /// <summary>
        /// Main UI object that controls all the shape UI
        /// </summary>
        private ShapeSwitch _shapeSwitch;

        /// <summary>
        /// Coeffienct pixel to micorns*1000
        /// </summary>
        public double Coef { get; set; }
        /// <summary>
        /// Constructor for the reticle filter
        /// </summary>
        /// <param name="fr"></param>
        public ReticleFilter(FilterRack fr)
        {
            // The rack is stored before InitGUI runs, so a parameter change raised while the UI is
            // built can reach it; ParamChanged skips the call while the rack is null.
            FltRack = fr;
            // The UI is built here rather than in a load handler, so the shapes and controls exist
            // right after construction and GetParams or SetParams can be called before the control
            // is shown.
            InitGUI();
        }
        /// <summary>
        /// Gets parameters of all relevant UI elements, adds to the filterparams object and returns the object
        /// </summary>
        /// <returns></returns>
        public override FilterParams GetParams()
        {
            // Builds the save record from the name, the state and the last frame size, followed by
            // the string entries below.
            FilterParams p = new FilterParams();
            p.FilterName = filterTb.Text;
            p.State = FltState;
            p.PixelHeight = PixelHeight;
            p.PixelWidth = PixelWidth;

            // These are header entries 0 and 1: the bypass state and the selected reticle type
            // index. SetParams reads these two positions directly.
            p.Params.Add(bypassChB.IsChecked.ToString());
            p.Params.Add(_shapeSwitch.retTypeCb.SelectedIndex.ToString());
            // Writes one block per shape in _shapeList order. Each block holds 16 values plus 9
            // placeholders, 25 entries in all, so seven shapes give 2 + 7 * 25 = 177 entries.
            foreach (ReticleShape retShape in _shapeList)
            {
                // The order of these 16 values must match offsets 0 to 15 in SetParams; reordering
                // or inserting one shifts every later value.
                p.Params.Add(retShape.RGUI.retThickCb.SelectedIndex.ToString("0"));
                p.Params.Add(retShape.RGUI.PositionX);
                p.Params.Add(retShape.RGUI.PositionY);
                p.Params.Add(retShape.RGUI.DrawingColor.A.ToString("0"));
                p.Params.Add(retShape.RGUI.DrawingColor.R.ToString("0"));
                p.Params.Add(retShape.RGUI.DrawingColor.G.ToString("0"));
                p.Params.Add(retShape.RGUI.DrawingColor.B.ToString("0"));
                p.Params.Add(retShape.RGUI.retOrientCb.SelectedIndex.ToString("0"));
                p.Params.Add(retShape.RGUI.lineChB.IsChecked.ToString());
                p.Params.Add(retShape.RGUI.symChB.IsChecked.ToString());
                p.Params.Add(retShape.RGUI.scaleChB.IsChecked.ToString());
                p.Params.Add(retShape.RGUI.unitsChB.IsChecked.ToString());
                p.Params.Add(retShape.RGUI.ltrChB.IsChecked.ToString());
                p.Params.Add(retShape.RGUI.retFontSizeCb.SelectedIndex.ToString("0"));
                // Invariant culture keeps a dot as the decimal separator whatever the system
                // locale, so 3.5 is stored as "3.50" and parsed back with the same culture.
                p.Params.Add(retShape.RGUI.dimensionSld.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                p.Params.Add(retShape.RGUI.densityCb.SelectedIndex.ToString("0"));


                //IParams
                p.Params.Add("N/A");
                p.Params.Add("N/A");
                p.Params.Add("N/A");
                p.Params.Add("N/A");
                p.Params.Add("N/A");
                p.Params.Add("N/A");
                p.Params.Add("N/A");
                p.Params.Add("N/A");
                p.Params.Add("N/A");
            }
            return p;
        }
        /// <summary>
        /// Sets parameters within the corresponding UI element
        /// </summary>
        /// <param name="pms"></param>
        public override void SetParams(FilterParams pms)
        {
            // The name, state, frame size and the two header entries are restored at once and
            // outside the try, so a malformed header throws to the caller instead of showing the
            // error message.
            filterTb.Text = pms.FilterName;
            FltState = pms.State;
            PixelWidth = pms.PixelWidth;
            PixelHeight = pms.PixelHeight;
            bypassChB.IsChecked = bool.Parse(pms.Params[0]);
            // When the index differs from the current one, this raises SelectionChanged, which
            // updates RetType, loads that shape and notifies the rack before the shape blocks are
            // restored.
            _shapeSwitch.retTypeCb.SelectedIndex = int.Parse(pms.Params[1]);
            // The per-shape restore is queued at Background priority, so it runs after this method
            // returns and after pending higher-priority dispatcher work, not immediately.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new System.Action(() =>
                {
                    try
                    {
                        // i starts past the two header entries, and the block for shape number
                        // count begins at count + i.
                        int i = 2;
                        for (int count = 0; count < _shapeList.Count; count++)
                        {
                            // Stops when the list ends before this shape's block, so a record with
                            // fewer blocks restores only the leading shapes. A block cut short
                            // partway throws on indexing and lands in the catch.
                            if (pms.Params.Count <= count + i)
                            {
                                break;
                            }
                            ReticleShape retShape = _shapeList[count];
                            retShape.RGUI.retThickCb.SelectedIndex = int.Parse(pms.Params[count + i]);
                            retShape.RGUI.xPosTb.Text = pms.Params[count + i + 1];
                            retShape.RGUI.yPosTb.Text = pms.Params[count + i + 2];
                            retShape.RGUI.retColorPicker.SelectedColor = Color.FromArgb(byte.Parse(pms.Params[count + i + 3]),
                                byte.Parse(pms.Params[count + i + 4]), byte.Parse(pms.Params[count + i + 5]), byte.Parse(pms.Params[count + i + 6]));
                            retShape.RGUI.retOrientCb.SelectedIndex = int.Parse(pms.Params[count + i + 7], System.Globalization.CultureInfo.InvariantCulture);
                            retShape.RGUI.lineChB.IsChecked = bool.Parse(pms.Params[count + i + 8]);
                            retShape.RGUI.symChB.IsChecked = bool.Parse(pms.Params[count + i + 9]);
                            retShape.RGUI.scaleChB.IsChecked = bool.Parse(pms.Params[count + i + 10]);
                            retShape.RGUI.unitsChB.IsChecked = bool.Parse(pms.Params[count + i + 11]);
                            retShape.RGUI.ltrChB.IsChecked = bool.Parse(pms.Params[count + i + 12]);
                            retShape.RGUI.retFontSizeCb.SelectedIndex = int.Parse(pms.Params[count + i + 13]);
                            retShape.RGUI.dimensionSld.Value = double.Parse(pms.Params[count + i + 14], System.Globalization.CultureInfo.InvariantCulture);
                            retShape.RGUI.densityCb.SelectedIndex = int.Parse(pms.Params[count + i + 15]);
                            retShape.RGUI.ControlsVisibility();
                            // Adding 24 here while count adds 1 moves the base by 25: shape 0
                            // reads from index 2, shape 1 from 27 and shape 2 from 52.
                            i += 9 + 15;
                        }
                        RetType = (ReticleType)_shapeSwitch.retTypeCb.SelectedIndex;

                    }
                    catch (Exception)
                    {
                        // Any parse or index failure in the queued restore ends up here, and
                        // shapes before the failing one keep their restored values.
                        Message.Error("Loading Reticle Filter Parameters Failed");
                    }
                }));
        }
        /// <summary>
        /// Initializes the GUI
        /// </summary>
        protected override void InitGUI()
        {
            Height = 540;
            filterTb.Text = "Eyepiece Reticle";

            _shapeSwitch = new ShapeSwitch();
            _shapeSwitch.VerticalAlignment = VerticalAlignment.Top;
            filterGrid.Children.Add(_shapeSwitch);

            // Subscribed before any index change, so later selections reload the shape and notify
            // the rack.
            _shapeSwitch.retTypeCb.SelectionChanged += RetTypeCbSelectionChanged;

            // The shapes must exist before LoadReticle runs, because it walks _shapeList to unload
            // them and pick the active one.
            CreateShapes();
            RetType = (ReticleType)_shapeSwitch.retTypeCb.SelectedIndex;
            LoadReticle();
            base.InitGUI();
        }
        /// <summary>
        /// Creates the shape objects
        /// </summary>
        private void CreateShapes()
        {
            // List order fixes the block order in the saved parameters; changing it makes older
            // saved records restore onto the wrong shapes.
            _shapeList = new List<ReticleShape>();

            RetLine retLine = new RetLine(this);
            _shapeList.Add(retLine);

            RetCrossLine retCrossLine = new RetCrossLine(this);
            _shapeList.Add(retCrossLine);

            RetRuler retRuler = new RetRuler(this);
            _shapeList.Add(retRuler);

            RetConcentric retConcentric = new RetConcentric(this);
            _shapeList.Add(retConcentric);

            // The three scale bars share one class and are told apart only by ScaleBarType, which
            // LoadReticle checks.
            RetScaleBar retScaleBar1 = new RetScaleBar(this, ScaleBarType.Type1);
            _shapeList.Add(retScaleBar1);

            RetScaleBar retScaleBar2 = new RetScaleBar(this, ScaleBarType.Type2);
            _shapeList.Add(retScaleBar2);

            RetScaleBar retScaleBar3  = new RetScaleBar(this, ScaleBarType.Type3);
            _shapeList.Add(retScaleBar3);
            

            // Sets each shape's initial control visibility; SetParams repeats this after filling a
            // block.
            foreach (ReticleShape retShape in _shapeList)
            {
                retShape.RGUI.ControlsVisibility();
            }
        }
        /// <summary>
        /// Event handler that handles the changing of the Combo box
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RetTypeCbSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            // The combo index is cast straight to ReticleType, so the item order in the box must
            // match the enum values.
            RetType = (ReticleType)cb.SelectedIndex;
            LoadReticle();
            ParamChanged(sender, e);
        }
        /// <summary>
        /// Applys changes the Bitmap in that filter stack
        /// </summary>
        /// <param name="bmp"></param>
        public override void ApplyInPlace(Bitmap bmp)
        {
            // Nothing is drawn when bypass is checked or no shape has been loaded, and the frame
            // is left unchanged.
            if (bypassChB.IsChecked.GetValueOrDefault() && bypassChB.IsChecked != null || _retShape == null)
            {
                    return;
            }

            // Every shape, not only the active one, gets the new size, so a shape chosen later
            // also draws at the right scale. For example, switching from 640x480 to 1920x1080
            // frames resizes all seven shapes once, and later frames of that size skip this block.
            if (bmp.Width != PixelWidth || bmp.Height != PixelHeight)//In the event a new image is played the dimensions are changed
            {
                PixelWidth = bmp.Width;
                PixelHeight = bmp.Height;
                foreach (ReticleShape retShape in _shapeList)
                {
                    retShape.SetDimensions(PixelWidth, PixelHeight);
                }
            }
            _retShape.DrawToBitmap(bmp);
        }
        /// <summary>
        /// Switches the shape that is currently on the bitmap
        /// </summary>
        private void LoadReticle()
        {
            //Unloads all reticles

            foreach (ReticleShape retShape in _shapeList)
            {
                // Every shape is unloaded first, so at most one is loaded afterwards.
                retShape.Unload();
            }
            // Each case loads the shape whose class matches RetType, checking ScaleBarType as well
            // for scale bars, and makes it the one ApplyInPlace draws. A value with no case leaves
            // every shape unloaded.
            switch (RetType)
            {
                case ReticleType.DimensionedLine:
                    foreach (ReticleShape retShape in _shapeList)
                    {
                        if (retShape as RetLine != null)
                        {
                            retShape.Load();
                            _retShape = retShape;
                        }
                    }
                    break;
                case ReticleType.CrossLine:
                    foreach (ReticleShape retShape in _shapeList)
                    {
                        if (retShape as RetCrossLine != null)
                        {
                            retShape.Load();
                            _retShape = retShape;
                        }
                    }
                    break;
                case ReticleType.Ruler:
                    foreach (ReticleShape retShape in _shapeList)
                    {
                        if (retShape as RetRuler != null)
                        {
                            retShape.Load();
                            _retShape = retShape;
                        }
                    }
                    break;
                case ReticleType.Concentric:
                    foreach (ReticleShape retShape in _shapeList)
                    {
                        if (retShape as RetConcentric != null)
                        {
                            retShape.Load();
                            _retShape = retShape;
                        }
                    }
                    break;
                case ReticleType.ScaleBar1:
                    foreach (ReticleShape retShape in _shapeList)
                    {
                        retShape.Unload();
                        RetScaleBar scaleBar = retShape as RetScaleBar;
                        if (scaleBar != null)
                        {
                            if (scaleBar.ScaleType == ScaleBarType.Type1)
                            {
                                scaleBar.Load();
                                _retShape = retShape;
                            }

                        }
                    }
                    break;
                case ReticleType.ScaleBar2:
                    foreach (ReticleShape retShape in _shapeList)
                    {
                        RetScaleBar scaleBar = retShape as RetScaleBar;
                        if (scaleBar != null)
                        {
                            if (scaleBar.ScaleType == ScaleBarType.Type2)
                            {
                                scaleBar.Load();
                                _retShape = retShape;
                            }

                        }
                    }
                    break;
                case ReticleType.ScaleBar3:
                    foreach (ReticleShape retShape in _shapeList)
                    {
                        RetScaleBar scaleBar = retShape as RetScaleBar;
                        if (scaleBar != null)
                        {
                            if (scaleBar.ScaleType == ScaleBarType.Type3)
                            {
                                scaleBar.Load();
                                _retShape = retShape;
                            }

                        }
                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Event handler that handles UI changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void ParamChanged(object sender, RoutedEventArgs e)
        {
            // The rack may be unset when a change fires, so the notification is skipped in that
            // case.
            if (FltRack == null) return;
            FltRack.OnParamChanged(this);
        }
    }
}
