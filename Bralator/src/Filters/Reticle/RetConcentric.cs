/*
 * Draws a concentric-circle reticle onto a bitmap, with an optional radial scale line and numeric
 * radius labels, as one reticle shape of a reticle filter. The constructor builds a
 * Concentric-type RetGUI and listens to its property changes, and each change is passed to the
 * filter rack through OnParamChanged so the image is redrawn. DrawToBitmap reads all settings from
 * that GUI at draw time, together with the calibration ratio from the main window's calibration
 * window. It steps outward from the center in pixel ticks chosen by GetDivisor and GetNextTick.
 * Load and Unload attach and detach the GUI from the filter's grid.
 */
using System;
using System.ComponentModel;
using AForge.Imaging.Filters;
using Bralator.Filters;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Bralator.Filters.Reticle
{
    class RetConcentric : ReticleShape
    {
        /// <summary>
        /// RetFilter is assigned before the GUI is subscribed because the handler reaches the rack
        /// through RetFilter.FltRack.
        /// </summary>
        public RetConcentric(ReticleFilter fb)
            : base()
        {
            RetFilter = fb;
            RGUI = new RetGUI(fb, ReticleType.Concentric);
            RGUI.PropertyChanged += new PropertyChangedEventHandler(RetConcentricGUIPropertyChanged);
        }

        /// <summary>
        /// Position edits are echoed into their text boxes; every property change, including names
        /// not matched below, ends by asking the rack to re-run the filter chain.
        /// </summary>
        void RetConcentricGUIPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "PositionX":
                    RGUI.xPosTb.Text = RGUI.PositionX;
                    break;
                case "PositionY":
                    RGUI.yPosTb.Text = RGUI.PositionY;
                    break;
                default: break;
            }

            RetFilter.FltRack.OnParamChanged(RetFilter);
        }

        public override void SetDimensions(int width, int height)
        { RGUI.SetDimensions(width, height); }

        /// <summary>
        /// Turns the calibration ratio into a pixel step: for coef below 1 the distance is (10 /
        /// coef) * divisor, otherwise coef / divisor, and both land between 1 and 10. Steps under 2
        /// are multiplied by 5, and steps from 2 up to 5 are doubled, so the result falls between
        /// about 4 and 10 pixels. Example: coef 0.25 gives divisor 0.1 and distance 4, which is
        /// doubled to 8 pixels, so rings sit 8 * 0.25 = 2 calibrated units apart.
        /// </summary>
        private double GetNextTick(double x, double divisor, double coef)
        {
            double distance = 0;

            if (coef < 1)
                distance = (10 / coef) * divisor;
            else
                distance = coef / divisor;

            if (distance < 2)
                distance *= 5;

            if (distance >= 2 && distance < 5)
                distance *= 2;

            return x + distance;
        }

        /// <summary>
        /// Largest power of ten not above the magnitude of coef, for example 0.25 gives 0.1 and 37
        /// gives 10.
        /// </summary>
        private double GetDivisor(double coef)
        {
            double root = Math.Floor(Math.Log10(Math.Abs(coef)));
            return Math.Pow(10, root);
        }

        public override void DrawToBitmap(Bitmap bmp)
        {
            #region Initalization
            bool showLines = RGUI.lineChB.IsChecked == true;
            bool showNumbers = RGUI.scaleChB.IsChecked == true;
            double calRatio = RetFilter.FltRack.MWnd.CalWnd.Ratio;
            Point dp = RGUI.DrawingPosition;
            double dim = RGUI.Dimension;
            int thickness = RGUI.Thickness;
            int density = RGUI.Density;
            Color clr = RGUI.DrawingColor;

            Point p = Point.Empty;
            Point r = Point.Empty;
            Point s = Point.Empty;
            Point e = Point.Empty;
            Point o = Point.Empty;

            int w = bmp.Width;
            int h = bmp.Height;
            // One percent of the bitmap width and height; Dimension is a percentage of the width,
            // so maxRadius * wPrc is the outer radius in pixels.
            double wPrc = w / 100.0;
            double hPrc = h / 100.0;
            double maxRadius = dim / 2.0;

            // Font section
            int fontSize = RGUI.FontSize;
            Font fnt = new Font("Tahoma", fontSize);
            int ascent = fnt.FontFamily.GetCellAscent(FontStyle.Regular);
            int descent = fnt.FontFamily.GetCellDescent(FontStyle.Regular);
            // Cell ascent and descent come in font design units, and scaling by size over em
            // height turns them into points, with integer division truncating.
            int ascentPixel = fontSize * ascent / fnt.FontFamily.GetEmHeight(FontStyle.Regular); // Vertically
            int descentPixel = fontSize * descent / fnt.FontFamily.GetEmHeight(FontStyle.Regular);
            int fontHeight = ascentPixel + descentPixel;

            int heightOffset = 0;
            float dpi = 0;
            StringFormat sf = new StringFormat();
            sf.Alignment = StringAlignment.Center;
            sf.LineAlignment = StringAlignment.Center;

            Graphics g = Graphics.FromImage(bmp);
            #endregion

            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                #region Scale settings
                if (showNumbers)
                {
                    // Converts the label height from points to pixels, falling back to 96 dpi when
                    // DpiY is near zero; for example 12 points at 96 dpi becomes 16 pixels.
                    dpi = g.DpiY;
                    if (Math.Abs(dpi) < 0.01) { dpi = 96; }
                    fontHeight = (int)(fontHeight * dpi / 72);
                    fontHeight += (int)(heightOffset * hPrc);
                }
                #endregion


                // DrawingPosition.Y is measured from the bottom edge, so it is flipped against
                // bitmap rows; r is the outer end of the radius to the right of the center.
                p = new Point(dp.X, h - dp.Y);
                r = new Point((int)(dp.X + maxRadius * wPrc), h - dp.Y);
                s = p;
                e = r;
                o = s;

                Pen pen = new Pen(clr, thickness);
                SolidBrush brush = new SolidBrush(clr);
                // position keeps the exact fractional tick location while s moves by whole-pixel
                // shifts, each rounded against the true position, so rounding error does not build
                // up across rings.
                double position = s.X;
                int shift = 0;
                double divisor = GetDivisor(calRatio);

                if (showLines)
                    g.DrawLine(pen, p, r);

                // Counters
                int i = 0;
                int shiftSum = 0;

                // Drawing the center of the reticle
                g.DrawLine(pen, new Point(dp.X - 2, h - dp.Y), new Point(dp.X + 2, h - dp.Y));
                g.DrawLine(pen, new Point(dp.X, h - dp.Y - 2), new Point(dp.X, h - dp.Y + 2));

                // s walks right and o walks left by the same shift, so shiftSum is the current
                // radius in pixels, and drawing stops once s passes the outer end e. The first
                // pass has radius 0, which draws a degenerate ellipse and no label because its
                // number is 0.
                while (s.X <= e.X)
                {
                    shiftSum += shift;

                    // density picks every nth tick for a ring, for example density 3 draws rings
                    // at ticks 0, 3, 6 and so on.
                    if (i % density == 0)
                    {
                        Point sPoint = new Point(o.X, o.Y - shiftSum);
                        // With o.X at center minus radius and the top at center minus radius, a
                        // square of side 2 * radius yields a circle centered on p.
                        Rectangle rect = new Rectangle(sPoint, new Size(shiftSum * 2, shiftSum * 2));
                        g.DrawEllipse(pen, rect);

                        if (showNumbers)
                        {
                            // The label is the radius in calibrated units, the pixel distance from
                            // the center times calRatio, rounded to two decimals.
                            double number = Math.Round(((position - p.X) * calRatio), 2);
                            if (number > 0)
                            {
                                // Each label is drawn twice, near the ring's left crossing of the
                                // horizontal axis and near its right crossing.
                                Rectangle rect1 = new Rectangle(new Point(o.X - 10, o.Y - fontHeight / 2), new Size(50, fontHeight + 2));
                                g.DrawString(number.ToString(), fnt, brush, rect1, sf);
                                Rectangle rect2 = new Rectangle(new Point(s.X - 40, s.Y - fontHeight / 2), new Size(50, fontHeight + 2));
                                g.DrawString(number.ToString(), fnt, brush, rect2, sf);
                            }
                        }
                    }

                    position = GetNextTick(position, divisor, calRatio);
                    shift = (int)Math.Round(position - s.X);
                    s.X += shift;
                    o.X -= shift;

                    i++;
                }
                pen.Dispose();
                brush.Dispose();
            }
            finally
            {
                if (g != null)
                {
                    g.Dispose();
                }
                fnt.Dispose();
                sf.Dispose();
            }
        }

        public override void Load()
        {
            RetFilter.filterGrid.Children.Add(RGUI);
        }

        public override void Unload()
        {
            RetFilter.filterGrid.Children.Remove(RGUI);
        }

    }
}
