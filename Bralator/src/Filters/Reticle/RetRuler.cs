/*
 * Draws a calibrated measuring ruler onto a bitmap as a reticle shape, with settings read from its
 * RetGUI panel. DrawRuler turns the panel's position, length, tick height, colour and font into a
 * horizontal line whose Y counts up from the bitmap bottom. It then steps tick by tick, taking the
 * pixel step from the calibration ratio through GetDivisor and GetNextTick, and labels use the
 * same ratio to turn pixel distance into measured units. Panel property changes are reported to
 * the filter rack, and Load and Unload add or remove the panel from the filter's grid.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using Math = System.Math;

namespace Bralator.Filters.Reticle {
    public class RetRuler : ReticleShape {
        #region Constructors
        //-------------------------------------------
        // CONSTRUCTORS
        //-------------------------------------------
        public RetRuler(ReticleFilter fb) {
            RetFilter = fb;
            RGUI = new RetGUI(fb, ReticleType.Ruler);

            RGUI.PropertyChanged += RetRulerGUIPropertyChanged;
        }

        /// <summary>
        /// Mirrors PositionX and PositionY into their text boxes; every property change, listed
        /// here or not, is then reported to the rack.
        /// </summary>
        void RetRulerGUIPropertyChanged(object sender, PropertyChangedEventArgs e) {
            switch (e.PropertyName) {
                case "PositionX":
                    RGUI.xPosTb.Text = RGUI.PositionX;
                    break;
                case "PositionY":
                    RGUI.yPosTb.Text = RGUI.PositionY;
                    break;
            }
            
            RetFilter.FltRack.OnParamChanged(RetFilter);
        }
        #endregion

        public override void DrawToBitmap(Bitmap bmp) {
            DrawRuler(bmp);
        }

        public override void SetDimensions(int width, int height) {
            RGUI.SetDimensions(width, height);
        }

        /// <summary>
        /// Returns x plus a pixel step from 4 to 10. The base step is (10/coef)*divisor below coef
        /// 1, else coef/divisor; with divisor the power of ten at or below coef, the base lies in 1
        /// to 10. Below 2 it is multiplied by 5, from 2 up to 5 by 2. Examples: coef 0.05, divisor
        /// 0.01 gives 2 then 4; coef 0.8, divisor 0.1 gives 1.25 then 6.25; coef 25, divisor 10
        /// gives 2.5 then 5.
        /// </summary>
        private double GetNextTick(double x, double divisor, double coef) {
            double nextTick = 0;

            if (coef < 1) {
                nextTick = (10/coef) * divisor;
            }
            else {
                nextTick = coef / divisor;
            }

            if (nextTick < 2) {
                nextTick *= 5;
            }

            if (nextTick >= 2 && nextTick < 5) {
                nextTick *= 2;
            }

            return x + nextTick;
        }

        /// <summary>
        /// Power of ten at or below the absolute coef: 0.05 gives 0.01, 3 gives 1, 25 gives 10.
        /// </summary>
        private double GetDivisor(double coef) {
            var div = Math.Floor(Math.Log10(Math.Abs(coef)));
            return Math.Pow(10.0, div);
        }

        private void DrawRuler(Bitmap bmp) {
            //-------------------------------------------
            // args
            //-------------------------------------------
            #region Args and Prepares

            var lineArg = RGUI.lineChB.IsChecked.GetValueOrDefault() &&
                          RGUI.lineChB.IsChecked != null;

            var symArg = RGUI.symChB.IsChecked.GetValueOrDefault() &&
                         RGUI.symChB.IsChecked != null;

            var scaleArg = RGUI.scaleChB.IsChecked.GetValueOrDefault() &&
                           RGUI.scaleChB.IsChecked != null;

            var ltrArg = RGUI.ltrChB.IsChecked.GetValueOrDefault() &&
                         RGUI.ltrChB.IsChecked != null;

            // Calibration ratio, measured units per pixel; it sets both tick spacing and label
            // values.
            var ratio = RetFilter.FltRack.MWnd.CalWnd.Ratio;
            var drawingPosition = RGUI.DrawingPosition;
            var dimArg = RGUI.Dimension;
            var thickness = RGUI.Thickness;
            var drawingColor = RGUI.DrawingColor;

            var start = Point.Empty;
            var end = Point.Empty;
            var tickRghBegin = Point.Empty;
            var tickRghEnd = Point.Empty;
            var tickLftBegin = Point.Empty;

            var bmpW = bmp.Width;
            var bmpH = bmp.Height;

            // One percent of width and height; Dimension is the ruler length as a percentage of
            // width, halved in dim05.
            var w001 = (double) bmpW/100;
            var h001 = (double) bmpH/100;

            var dim05 = dimArg/2.0;

            var fontSize = RGUI.FontSize;
            var drawFont = new Font("Tahoma", fontSize);

            //Required for correctly string alignment
            var ascent = drawFont.FontFamily.GetCellAscent(FontStyle.Regular);
            var descent = drawFont.FontFamily.GetCellDescent(FontStyle.Regular);
            // Ascent and descent are scaled from font design units to points through the em
            // height; their sum is the text line height in points.
            var ascentSize = fontSize*ascent/drawFont.FontFamily.GetEmHeight(FontStyle.Regular);
            var descentSize = fontSize*descent/drawFont.FontFamily.GetEmHeight(FontStyle.Regular);
            var lineSize = ascentSize + descentSize;
            var strOffs = 0;
            var dpi = 0.0f;

            var stringFormat = new StringFormat {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
            };

            #endregion

            //-------------------------------------------
            // drawing
            //-------------------------------------------

            var gr = Graphics.FromImage(bmp);

            try {
                //Scale formatting to the image DPI
                if (scaleArg) {
                    dpi = gr.DpiY;

                    if (Math.Abs(dpi) < 0.01)
                        dpi = 96;

                    // Converts points to pixels at the graphics DPI, with 96 used when DpiY is
                    // about zero; e.g. 12 points at 96 DPI gives 16 pixels. Labels are drawn only
                    // under scaleArg, so only then is this height needed.
                    lineSize = (int) (lineSize*dpi/72.0);
                    lineSize += (int) (strOffs*h001);
                }

                // Without ltrArg the ruler is centred: start is the position and ticks run both
                // ways; with it the span runs left to right from X minus half the length. Example:
                // width 1000 and Dimension 40 give 200 pixels per half. Y is flipped so the
                // position counts up from the bottom edge.
                start = !ltrArg
                    ? new Point(drawingPosition.X, bmpH - drawingPosition.Y)
                    : new Point((int) (drawingPosition.X - dim05*w001), bmpH - drawingPosition.Y);

                end = new Point((int) (drawingPosition.X + dim05*w001), bmpH - drawingPosition.Y);

                tickRghBegin = start;
                tickRghEnd = end;
                tickLftBegin = tickRghBegin;

                var pen = new Pen(drawingColor, 1.0f);
                var brush = new SolidBrush(drawingColor);

                // i keeps the exact fractional position of the next tick while tick points move by
                // its rounded difference j, so rounding error does not build up.
                double i = tickRghBegin.X;

                int j = 0;
                // Ticks are from pixel related to cm but cm
                // number per tick is related to calibration factor
                // if calibration factor goes larger number of tick per cm goes larger
                // and vict versa. according to a little social experinces
                // i decided that numberOfTickPerCm should be related to
                // log_10 of calibration factor.
                var lenSpan = GetDivisor(ratio);

                //If line checkbox is marked the main ruler line will be drawn
                if (lineArg) {
                    gr.DrawLine(pen, start, end);

                    // Adds a mirrored segment of equal length left of start for the centred ruler.
                    if (!ltrArg)
                        gr.DrawLine(pen, new Point(2*start.X - end.X, start.Y), start);
                }

                // Draw the lines of ruler and enumerate.
                const int nSub = 5;
                const int nMain = 10;
                // Every 10th tick is main (3x thickness long, labelled under scaleArg), every 5th
                // medium (2x), others 1x; symArg adds the same length below the line, and
                // thickness sets only tick length since the pen width stays 1. Each step moves X
                // by at least 4 pixels, so X always advances and the loop ends once it passes
                // end.X.
                for (var k = 0; tickRghBegin.X <= tickRghEnd.X; k++) {
                    if (k % nMain == 0) {
                        if (!ltrArg)
                        gr.DrawLine(pen,
                                new Point(tickLftBegin.X, tickLftBegin.Y),
                                new Point(tickLftBegin.X, (tickLftBegin.Y - thickness * 3)));

                        gr.DrawLine(pen,
                                    new Point(tickRghBegin.X, tickRghBegin.Y),
                                    new Point(tickRghBegin.X, (tickRghBegin.Y - thickness * 3)));

                        if (symArg) {
                            if (!ltrArg)
                            gr.DrawLine(pen,
                                    new Point(tickLftBegin.X, tickLftBegin.Y),
                                            new Point(tickLftBegin.X, (tickLftBegin.Y + thickness * 3)));

                            gr.DrawLine(pen,
                                    new Point(tickRghBegin.X, tickRghBegin.Y),
                                        new Point(tickRghBegin.X, (tickRghBegin.Y + thickness * 3)));
                        }

                        if (scaleArg) {
                            // Label value is pixel distance from start times the ratio, rounded to
                            // two places, e.g. 80 pixels at ratio 0.05 gives 4; the left side
                            // shows it negated.
                            double nVal = Math.Round((i - start.X) * ratio, 2);
                            Rectangle lbl;
                            if (!ltrArg) {
                                // Labels sit in a 50-pixel-wide box centred on the tick, above the
                                // tick top by the line height plus 5.
                                lbl = new Rectangle(
                                           new Point(tickLftBegin.X - 25, tickLftBegin.Y - thickness * 3 - lineSize - 5),
                                           new Size(50, lineSize + 2));

                                gr.DrawString((-nVal).ToString(), drawFont, brush,
                                                 lbl, stringFormat);
                            }
                                var p = new Point(tickRghBegin.X - 25, tickRghBegin.Y - thickness*3 - lineSize - 5);
                                var s = new Size(50, lineSize + 2);
                                lbl = new Rectangle(p, s);

                                gr.DrawString(nVal.ToString(), drawFont, brush,
                                                 lbl, stringFormat);
                        }
                    }
                    else if (k % nSub == 0) {
                        if (!ltrArg)
                        gr.DrawLine(pen, 
                                    new Point(tickLftBegin.X, tickLftBegin.Y),
                                    new Point(tickLftBegin.X, (tickLftBegin.Y - thickness * 2)));

                        gr.DrawLine(pen, 
                                    new Point(tickRghBegin.X, tickRghBegin.Y),
                                    new Point(tickRghBegin.X, (tickRghBegin.Y - thickness * 2)));

                        if (symArg) {
                            if (!ltrArg)
                            gr.DrawLine(pen, 
                                    new Point(tickLftBegin.X, tickLftBegin.Y),
                                        new Point(tickLftBegin.X, (tickLftBegin.Y + thickness*2)));

                            gr.DrawLine(pen, 
                                    new Point(tickRghBegin.X, tickRghBegin.Y),
                                            new Point(tickRghBegin.X, (tickRghBegin.Y + thickness*2)));
                        }
                    }
                    else {
                        if (!ltrArg)                     
                        gr.DrawLine(pen, 
                                    new Point(tickLftBegin.X, tickLftBegin.Y),
                                    new Point(tickLftBegin.X, (tickLftBegin.Y - thickness)));

                        gr.DrawLine(pen, 
                                    new Point(tickRghBegin.X, tickRghBegin.Y),
                                    new Point(tickRghBegin.X, (tickRghBegin.Y - thickness)));

                        if (symArg) {
                            if (!ltrArg)
                            gr.DrawLine(pen, 
                                    new Point(tickLftBegin.X, tickLftBegin.Y),
                                        new Point(tickLftBegin.X, (tickLftBegin.Y + thickness)));

                            gr.DrawLine(pen, 
                                    new Point(tickRghBegin.X, tickRghBegin.Y),
                                            new Point(tickRghBegin.X, (tickRghBegin.Y + thickness)));
                        }
                    }

                    i = GetNextTick(i, lenSpan, ratio);
                    j = (int) Math.Round(i - tickRghBegin.X);

                    // Left ticks move by the same j, so both sides stay symmetric about start.
                    tickRghBegin.X += j;

                    if (!ltrArg)
                        tickLftBegin.X -= j;
                    }
                pen.Dispose();
                brush.Dispose();
            }
            finally {
                gr.Dispose();
                drawFont.Dispose();
                stringFormat.Dispose();
            }
        }


        public override void Load() {
            RetFilter.filterGrid.Children.Add(RGUI);
        }


        public override void Unload() {
            RetFilter.filterGrid.Children.Remove(RGUI);
        }
    }
}
