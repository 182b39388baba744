/*
 * Runs the morphology operation picked by a row of radio buttons on each frame, in place, through
 * a temporary 24bpp bitmap. The frame's bytes are copied into that bitmap, the matching AForge
 * filter runs on the copy, and the result is copied back. GetParams and SetParams save and restore
 * the bypass flag and the four radio states as strings in a fixed order. Any change of a radio
 * button is reported to the rack through ParamChanged. InitGUI must run before the other members
 * are used, since it creates the radio buttons they read.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using Controls;
using AForge.Controls;
using AForge.Imaging;
using AForge.Imaging.Filters;

namespace Bralator.Filters
{
    /// <summary>
    /// Runs one AForge morphology operation on a 24bpp copy of the frame. Only the first three
    /// bytes of each pixel are copied there and back, so for 4-byte pixels the fourth byte is left
    /// unchanged.
    /// </summary>
    public sealed class Morphology : FilterBase
    {
        /// <summary>
        /// The filter objects are created once and reused for every frame.
        /// </summary>
        Opening _opening = new Opening();
        Closing _closing = new Closing();
        Erosion _erosion = new Erosion();
        Dilatation _dilatation = new Dilatation();
        
        /// <summary>
        /// Created in InitGUI and null until it runs, so GetParams, SetParams and ApplyInPlace
        /// depend on the constructor having called it.
        /// </summary>
        RadioButton _openingRb;
        RadioButton _closingRb;
        RadioButton _erosionRb;
        RadioButton _dilatationRb;

        //---------------------------------------------------------------------
        public override FilterParams GetParams()
        {
            FilterParams pms = new FilterParams();
            pms.FilterName          = this.filterTb.Text;
            pms.State               = this.FltState;
            // ToString on the checked state gives "True" or "False", which bool.Parse in SetParams
            // reads back.
            pms.Params.Add(bypassChB.IsChecked.ToString());
            // The order here is bypass, opening, closing, erosion, dilatation. SetParams reads
            // back by index 0..4.
            pms.Params.Add(_openingRb.IsChecked.ToString());
            pms.Params.Add(_closingRb.IsChecked.ToString());
            pms.Params.Add(_erosionRb.IsChecked.ToString());
            pms.Params.Add(_dilatationRb.IsChecked.ToString());
            return pms;
        }

        //---------------------------------------------------------------------
        public override void SetParams(FilterParams pms)
        {
            // Only FormatException is handled. A list with fewer than five entries throws out of
            // this method.
            try
            {
                // The name is set before any parsing, so a FormatException at a later index leaves
                // the name and any earlier values already applied.
                this.filterTb.Text     = pms.FilterName;

                bypassChB.IsChecked    = bool.Parse(pms.Params[0]);
                // Setting a radio button here fires its Checked or Unchecked handlers, so the
                // rack's OnParamChanged may run several times while parameters load.
                _openingRb.IsChecked    = bool.Parse(pms.Params[1]);
                _closingRb.IsChecked    = bool.Parse(pms.Params[2]);
                _erosionRb.IsChecked    = bool.Parse(pms.Params[3]);
                _dilatationRb.IsChecked = bool.Parse(pms.Params[4]);
                
            }
            catch(FormatException)
            {
                Message.Error("Loading Morphology Filter Parameters Failed");
            }
        }

        //---------------------------------------------------------------------
        public Morphology(FilterRack fr)
        {
            // FltRack is set before InitGUI because ParamChanged dereferences it as soon as a
            // radio button changes.
            this.FltRack = fr;
            
            InitGUI();
        }

        //---------------------------------------------------------------------
        protected override void FilterLoaded(Object sender, RoutedEventArgs e)
        {
            base.FilterLoaded(sender, e);
        }

        //---------------------------------------------------------------------
        public override unsafe void ApplyInPlace(System.Drawing.Imaging.BitmapData bitmapData)
        {
            // IsChecked is a nullable bool, so only true bypasses; null or false runs the filter.
            if (bypassChB.IsChecked == true) return;
            
            // A new temporary bitmap is made for each frame. The finally block disposes it even
            // when an operation throws.
            Bitmap tmp_bitmap = new Bitmap(bitmapData.Width, bitmapData.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            try
            {
                //--Format given bd
                int     pixelSize   = (bitmapData.PixelFormat == System.Drawing.Imaging.PixelFormat.Format24bppRgb)
                                            ? 3 : 4;
                int     width       = bitmapData.Width;
                int     height      = bitmapData.Height;
                // Padding at the end of each source row, skipped after the last pixel. For
                // example, width 10, 3-byte pixels and stride 32 give an offset of 32 - 30 = 2.
                int     offset      = bitmapData.Stride - bitmapData.Width * pixelSize;
                byte*    p          = (byte*)(bitmapData.Scan0).ToPointer();
                
                //--Create and copy internal bd
                System.Drawing.Imaging.BitmapData tmp_bd = tmp_bitmap.LockBits(
                    new Rectangle(0, 0, tmp_bitmap.Width, tmp_bitmap.Height),
                    System.Drawing.Imaging.ImageLockMode.ReadWrite,
                    System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                // The temporary bitmap has its own stride, so its row padding is computed
                // separately from the source's offset.
                byte* itmp_p = (byte*)(tmp_bd.Scan0).ToPointer();

                // The first pass copies the frame into the temporary bitmap.
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++, itmp_p += 3)
                    {
                        *itmp_p         = *p;
                        *(itmp_p + 1)   = *(p + 1);
                        *(itmp_p + 2)   = *(p + 2);
                        p += pixelSize;
                    }
                    p += offset;
                    // GDI+ rounds a bitmap's stride up to a multiple of 4. For width 10 that gives
                    // 32 - 30 = 2 bytes to skip.
                    itmp_p += tmp_bd.Stride - width * 3;
                }

                //--Perform op on internal bd
                if (_openingRb.IsChecked == true) _opening.ApplyInPlace(tmp_bd);
                if (_closingRb.IsChecked == true) _closing.ApplyInPlace(tmp_bd);
                if (_erosionRb.IsChecked == true) _erosion.ApplyInPlace(tmp_bd);
                if (_dilatationRb.IsChecked == true) _dilatation.ApplyInPlace(tmp_bd);

                //--Copy results to given bd
                p           = (byte*)(bitmapData.Scan0).ToPointer();
                itmp_p      = (byte*)(tmp_bd.Scan0).ToPointer();
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++, itmp_p += 3)
                    {
                        *p         = *itmp_p;
                        *(p + 1)   = *(itmp_p + 1);
                        *(p + 2)   = *(itmp_p + 2);
                        p += pixelSize;
                    }
                    p += offset;
                    itmp_p += tmp_bd.Stride - width * 3;
                }
                // LockBits is paired with this unlock before the finally block disposes the
                // bitmap.
                tmp_bitmap.UnlockBits(tmp_bd);
            }
            finally
            {
                tmp_bitmap.Dispose();
            }
            
        }

        //---------------------------------------------------------------------
        protected override void InitGUI()
        {
            //--WKSP parameters
            filterTb.Text = "Morphology";
            // A height of 90 leaves room for the radio row, which sits 35 units below the grid's
            // top.
            this.Height = 90;
            
            //--Build and insert GUI elements
            _openingRb = new RadioButton();
            // All four buttons share GroupName "2", so checking one unchecks the others in that
            // group.
            _openingRb.GroupName = "2";
            _openingRb.Content = "Opening";
            _openingRb.VerticalAlignment = VerticalAlignment.Top;
            _openingRb.HorizontalAlignment = HorizontalAlignment.Left;
            // Left margins of 10, 85, 160 and 230 place the four buttons in one row, from left to
            // right.
            _openingRb.Margin = new Thickness(10, 35, 0, 0);
            filterGrid.Children.Add(_openingRb);
            // This is checked before the handlers are attached, so no ParamChanged fires while the
            // filter is being built.
            _openingRb.IsChecked = true;
            // Both events are handled. Switching the selection raises Unchecked on the old button
            // and Checked on the new one, so ParamChanged runs twice for each switch.
            _openingRb.Checked += new RoutedEventHandler(ParamChanged);
            _openingRb.Unchecked += new RoutedEventHandler(ParamChanged);
            
            _closingRb = new RadioButton();
            _closingRb.GroupName = "2";
            _closingRb.Content = "Closing";
            _closingRb.VerticalAlignment = VerticalAlignment.Top;
            _closingRb.HorizontalAlignment = HorizontalAlignment.Left;
            _closingRb.Margin = new Thickness(85, 35, 0, 0);
            filterGrid.Children.Add(_closingRb);
            // This button starts unchecked, so attaching its handlers here raises nothing during
            // construction.
            _closingRb.Checked += new RoutedEventHandler(ParamChanged);
            _closingRb.Unchecked += new RoutedEventHandler(ParamChanged);
            
            _erosionRb = new RadioButton();
            _erosionRb.GroupName = "2";
            _erosionRb.Content = "Erosion";
            _erosionRb.VerticalAlignment = VerticalAlignment.Top;
            _erosionRb.HorizontalAlignment = HorizontalAlignment.Left;
            _erosionRb.Margin = new Thickness(160, 35, 0, 0);
            filterGrid.Children.Add(_erosionRb);
            _erosionRb.Checked += new RoutedEventHandler(ParamChanged);
            _erosionRb.Unchecked += new RoutedEventHandler(ParamChanged);
            
            _dilatationRb = new RadioButton();
            _dilatationRb.GroupName = "2";
            _dilatationRb.Content = "Dilatation";
            _dilatationRb.VerticalAlignment = VerticalAlignment.Top;
            _dilatationRb.HorizontalAlignment = HorizontalAlignment.Left;
            _dilatationRb.Margin = new Thickness(230, 35, 0, 0);
            filterGrid.Children.Add(_dilatationRb);
            _dilatationRb.Checked += new RoutedEventHandler(ParamChanged);
            _dilatationRb.Unchecked += new RoutedEventHandler(ParamChanged);
        }

        //---------------------------------------------------------------------
        protected override void ParamChanged(Object sender, RoutedEventArgs e)
        {
            // The filter passes itself, so the rack knows which filter changed. The sender and
            // event arguments are not used.
            FltRack.OnParamChanged(this);
        }
    }
}
