/*
 * Draws a dimensioned line onto a frame: a straight line with a tick at each end and a centred
 * label giving its length in calibrated units. Position, length, thickness, colour, font size and
 * orientation come from a RetGUI control, which Load and Unload add to and remove from the reticle
 * filter's grid. GUI property changes update the position text boxes and are reported to the
 * filter rack. DrawToBitmap takes the line length as a percentage of the image width or height,
 * turns it into pixels, multiplies by the calibration window's ratio for the label and draws with
 * GDI+.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Controls;
using Bralator.Filters.Reticle;
using AForge.Imaging.Filters;
using System.Windows.Forms;
namespace Bralator.Filters.Reticle
{
    public class RetLine : ReticleShape
    {
        public RetLine(ReticleFilter fb)
        {
            RetFilter = fb;
            RGUI = new RetGUI(fb, ReticleType.DimensionedLine);
            RGUI.PropertyChanged += RetLineGUIPropertyChanged;
        }
        private void RetLineGUIPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the two position properties are copied to their text boxes; other properties
            // need no text update here.
            switch (e.PropertyName)
            {
                case "PositionX":
                    RGUI.xPosTb.Text = RGUI.PositionX;
                    break;
                case "PositionY":
                    RGUI.yPosTb.Text = RGUI.PositionY;
                    break;
            }
            // Every property change, not only a position change, is reported to the rack.
            RetFilter.FltRack.OnParamChanged(RetFilter);
        }

        public override void SetDimensions(int width, int height)
        {
            RGUI.SetDimensions(width, height);
        }

        public override void DrawToBitmap(System.Drawing.Bitmap bmp)
        {
            var ratio = RetFilter.FltRack.MWnd.CalWnd.Ratio;
            var unit = RetFilter.FltRack.MWnd.CalWnd.Units;
            // Pixel lengths show as whole numbers and any other unit gets three decimals, so 12.5
            // shows as 12.500.
            var format = unit == "pixels" ? "0" : "0.000";

            var dp = RGUI.DrawingPosition;
            var dimension = RGUI.Dimension;
            var fontSize = RGUI.FontSize;
            var thickness = RGUI.Thickness;

            bool showUnit = RGUI.unitsChB.IsChecked == true;
            var color = RGUI.DrawingColor;
            var ori = RGUI.Orientation;

            var pointOne = Point.Empty;
            var pointTwo = Point.Empty;

            var width = bmp.Width;
            var height = bmp.Height;
            // Percent-to-pixel factors: on an 800 px wide image xFactor is 8, so a dimension of 50
            // spans 400 px.
            var xFactor = (double)width / (100d);
            var yFactor = (double)height / (100d);

            var halfDimension = dimension / 2;
            var labelPt = Point.Empty;

            var text = string.Empty;


            #region "Font Properties"

            var usedFont = new Font("Tahoma", fontSize);

            // Size text....
            var ascent = usedFont.FontFamily.GetCellAscent(FontStyle.Regular);
            var descent = usedFont.FontFamily.GetCellDescent(FontStyle.Regular);
            // Ascent and descent are converted from font design units to points by scaling with
            // fontSize over the em height; the sum is turned into pixels in the orientation
            // branches.
            var ascentPixel = fontSize * ascent / usedFont.FontFamily.GetEmHeight(FontStyle.Regular);
            var descentPixel = fontSize * descent / usedFont.FontFamily.GetEmHeight(FontStyle.Regular);

            // Text needs some height for writing
            var fontHeight = ascentPixel + descentPixel;
            // Extra label height, as a percentage of the image side the label runs across.
            var added = 2;

            #endregion


            var length = 0d;
            var fpointPerInch = 0f;
            var spointPerInch = 0f;

            var rec = RectangleF.Empty;
            var pen = new Pen(color, thickness);
            var brush = new SolidBrush(color);

            var g = Graphics.FromImage(bmp);
            try
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                switch (ori)
                {
                    case ReticleOrientation.Horizontal:

                        fpointPerInch = g.DpiY;
                        if (Math.Abs(fpointPerInch) < 0.01) fpointPerInch = 96.0f;
                        // Font height is scaled by DPI / 72 and padded by 2% of the image height.
                        // A 600 px tall image adds 12 px.
                        fontHeight = (int)((fontHeight * fpointPerInch) / 72.0f);
                        fontHeight = fontHeight + (int)(added * yFactor);
                        // The GUI's Y is counted from the bottom, so it is flipped to GDI+'s
                        // top-down rows; dp.X is used as a pixel column and the line runs
                        // halfDimension percent of the width either side of it.
                        pointOne = new Point((int)(dp.X - (halfDimension * xFactor)), height - dp.Y);
                        pointTwo = new Point((int)(dp.X + (halfDimension * xFactor)), height - dp.Y);

                        // Example: dimension 50 on an 800 px wide image with ratio 0.1 gives 50 *
                        // 8 * 0.1 = 40 units.
                        length = dimension * xFactor * ratio;

                        text = length.ToString(format, CultureInfo.InvariantCulture) + (showUnit ? " " + unit : string.Empty);

                        // A position in the lower half of the image, since dp.Y counts from the
                        // bottom, puts the label above the line, otherwise below it, so the label
                        // faces the image centre.
                        labelPt =
                            dp.Y < height / 2f
                                ?

                                new Point(pointOne.X, pointOne.Y - fontHeight - thickness / 2)
                                :
                                new Point(pointOne.X, pointOne.Y + thickness / 2);
                        // The label box spans the full line length, so centre alignment puts the
                        // text over the line's middle.
                        rec = new RectangleF(labelPt.X, labelPt.Y, (int)(dimension * xFactor), fontHeight);

                        // End ticks reach thickness + 5 px past each side of the line. They are shifted
                        // inward by half the pen width to stay within the line's ends.
                        g.DrawLine(pen, new Point(pointOne.X + thickness / 2, pointOne.Y + thickness + 5), new Point(pointOne.X + thickness / 2, pointOne.Y - thickness - 5));
                        g.DrawLine(pen, new Point(pointTwo.X - thickness / 2, pointTwo.Y + thickness + 5), new Point(pointTwo.X - thickness / 2, pointTwo.Y - thickness - 5));
                        break;
                    case ReticleOrientation.Vertical:

                        // Same font sizing as the horizontal case, using DpiX and padding by 2% of
                        // the image width.
                        spointPerInch = g.DpiX;
                        if (Math.Abs(spointPerInch) < 0.01) spointPerInch = 96.0f;
                        fontHeight = (int)((fontHeight * spointPerInch) / 72.0f);


                        fontHeight = fontHeight + (int)(added * xFactor);
                        // After RotateTransform(90) a point (u, v) lands on the image at (-v, u),
                        // so v = -dp.X puts the line at column dp.X and u runs along the image
                        // height around row height - dp.Y.
                        pointOne = new Point((int)(height - dp.Y + (halfDimension * yFactor)), -dp.X);
                        pointTwo = new Point((int)(height - dp.Y - (halfDimension * yFactor)), -dp.X);

                        length = ((dimension * yFactor)) * ratio;

                        text = length.ToString(format, CultureInfo.InvariantCulture) + (showUnit ? " " + unit : string.Empty);

                        // When dp.X is left of centre, the smaller v places the label to the right
                        // of the line on the image, otherwise to its left, again facing the
                        // centre.
                        labelPt =
                            width - dp.X > width / 2f
                                ?
                                new Point(pointTwo.X, pointTwo.Y - fontHeight - thickness / 2)
                                :
                                new Point(pointTwo.X, pointTwo.Y + thickness / 2);

                        // The rotation must come before any drawing and stays in effect for the
                        // main line and label drawn after the switch.
                        g.RotateTransform(90.0f);
                        g.DrawLine(pen, new Point(pointOne.X - thickness / 2, pointOne.Y + 5 + thickness), new Point(pointOne.X - thickness / 2, pointOne.Y - thickness - 5));
                        g.DrawLine(pen, new Point(pointTwo.X + thickness / 2, pointTwo.Y + 5 + thickness), new Point(pointTwo.X + thickness / 2, pointTwo.Y - thickness - 5));

                        // pointTwo has the smaller u, the upper end on the image, so the box
                        // starts there and spans the line length.
                        rec = new RectangleF(labelPt.X, labelPt.Y, (int)((dimension * yFactor)), fontHeight);
                        break;
                }

                var textFormat = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                };


                // Drawn after the switch so both orientations share it; in the vertical case it is
                // still rotated.
                g.DrawLine(pen, pointOne, pointTwo);
                g.DrawString(text, usedFont, brush, rec, textFormat);
                textFormat.Dispose();


            }
            finally
            {
                // The graphics, pen, brush and font are released even when drawing throws.
                if (g != null)
                    g.Dispose();
                pen.Dispose();
                brush.Dispose();
                usedFont.Dispose();
            }
        }

        public override void Load()
        {
            // Load and Unload add and remove the same RGUI instance, so the shape's settings
            // persist across them.
            RetFilter.filterGrid.Children.Add(RGUI);
        }
        public override void Unload()
        {
            RetFilter.filterGrid.Children.Remove(RGUI);
        }

    }
}
