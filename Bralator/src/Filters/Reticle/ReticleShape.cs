/*
 * Draws a reticle onto video bitmaps. ReticleShape is a base whose hooks do nothing, and
 * RetCrossLine overrides them to draw a cross from the settings in its RetGUI control. Load puts
 * that control into the filter's grid, and Unload removes it. Drawing is skipped until the control
 * reports it is loaded. Each GUI property change is passed to the filter rack.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Controls;

namespace Bralator.Filters.Reticle
{
    /// <summary>
    /// Every member here is an empty virtual, so a shape that overrides nothing draws nothing.
    /// </summary>
    public class ReticleShape
    {
        protected ReticleFilter RetFilter { get; set; }

        public RetGUI RGUI { get; protected set; }

        public virtual void SetDimensions(int width, int height)
        { }

        public virtual void DrawToBitmap(Bitmap bmp) 
        { }

        public virtual void Load() 
        { }

        public virtual void Unload()
        { }
    }

    public class RetCrossLine : ReticleShape
    {
        public RetCrossLine(ReticleFilter fb)
        {
            RetFilter = fb;
            RGUI = new RetGUI(fb, ReticleType.CrossLine);
            // The constructor subscribes here, so every change made in the GUI reaches the rack
            // from then on.
            RGUI.PropertyChanged += RetCrossLineGUIPropertyChanged;
        }

        private void RetCrossLineGUIPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "PositionX":
                    RGUI.xPosTb.Text = RGUI.PositionX;
                    break;
                case "PositionY":
                    RGUI.yPosTb.Text = RGUI.PositionY;
                    break;
            }

            // This runs for every property name, not only the two position cases above.
            RetFilter.FltRack.OnParamChanged(RetFilter);
        }


        public override void SetDimensions(int width, int height)
        {
            RGUI.SetDimensions(width, height);
        }


        public override void DrawToBitmap(Bitmap bmp)
        {
            // Nothing is drawn before Load has put the GUI into the grid and it has loaded.
            if (!RGUI.IsLoaded)
                return;

            Point pt = RGUI.DrawingPosition;
            double dim = RGUI.Dimension;
            int thick = RGUI.Thickness;
            Color color = RGUI.DrawingColor;

            //#lets start by making a cross of lines with the properties.
            Point pta = Point.Empty;
            Point ptb = Point.Empty;
            int width = bmp.Width;
            int height = bmp.Height;
            // Dimension is a percent of the bitmap size. With width 200 and dim 10, the unit is 2
            // and the half is 5, so the line spans pt.X±10 pixels.
            double xPixelUnit = width / 100d; //1percent
            double yPixelUnit = height / 100d;
            double dimenHalf = dim / 2;
            using (var g = Graphics.FromImage(bmp))
            using (var pen = new Pen(color, thick))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                // Y is flipped, so the position counts up from the bottom. With height 100 and
                // pt.Y 30, the line is drawn at row 70.
                pta = new Point((int)(pt.X - (dimenHalf * xPixelUnit)), height - pt.Y);
                ptb = new Point((int)(pt.X + (dimenHalf * xPixelUnit)), height - pt.Y);

                g.DrawLine(pen, pta, ptb);

                // The vertical arm uses the height-based unit, so on a non-square bitmap it
                // differs in pixels from the horizontal arm.
                pta = new Point(pt.X, height - (int)((pt.Y - (dimenHalf * yPixelUnit))));
                ptb = new Point(pt.X, height - (int)((pt.Y + (dimenHalf * yPixelUnit))));

                g.DrawLine(pen, pta, ptb);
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
