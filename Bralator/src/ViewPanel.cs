/*
 * Keeps a data-space rectangle for a Viewbox hosted in a plotter viewport. SetPosition sizes it
 * from the panel's own size, and BringToFront lifts the panel above its siblings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Collections.Generic;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Bralator.Media;
using Rectangle = Microsoft.Research.DynamicDataDisplay.DataRect;

namespace Bralator
{
    public class ViewPanel : ViewportHostPanel
    {
        #region Properties

        public Rectangle Visible
        {
            get;
            private set;
        }

        public Point Position
        {
            get { return new Point(Visible.XMin, Visible.YMin); }
        }

        public double PanelWidth { get; set; }
        public double PanelHeight { get; set; }
        public Viewbox VBox { get; set; }
        public int ID { get; set; }
        public Mediacon MediaCon { get; set; }
        public bool InWorkspace { get; set; }
        #endregion

        #region Methods

        public void SetPosition(Point pos, double ratio)
        {
            // Size scales with ratio, e.g. pos (10,20), PanelWidth 200, PanelHeight 100, ratio 0.5
            // gives a 100 by 50 rectangle at (10,20).
            Visible = new Rectangle(
                pos.X,
                pos.Y,
                PanelWidth * ratio,
                PanelHeight * ratio);

            ViewportPanel.SetViewportBounds(VBox, Visible);
        }

        public void BringToFront(ChartPlotter cp)
        {
            // Removing and re-adding moves the panel to the end of Children, above the other
            // elements.
            cp.Children.Remove(this);
            cp.Children.Add(this);
            MediaCon.MWnd.WSpace.BringSelToFront();
        }

        #endregion
    }
}
