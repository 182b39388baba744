/*
 * Places an editable text box, starting as "Label", inside a padded transparent frame on a
 * draggable plotter point. The box's text colour is bound to the point's Foreground, so
 * recolouring through the base class reaches the typed text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.Charts.Shapes;

namespace Microsoft.Research.DynamicDataDisplay.DynamicObjects
{
    /// <summary>
    /// A text the user types on the plotter. Its frame drags it; the text inside takes the typing.
    /// </summary>
    public class DynamicLabel : DynamicObjectBase
    {
        private readonly DraggablePoint _label;

        public DynamicLabel(ChartPlotter plotter, Point position) : base(plotter)
        {
            var text = new TextBox { Text = "Label", Background = Brushes.Transparent };
            _label = AddPart(new DraggablePoint { Position = position, Content = new Border { Padding = new Thickness(4), Background = Brushes.Transparent, Child = text } });
            // The Border content is not a Shape, so Paint sets only Foreground, and this binding
            // carries it on.
            text.SetBinding(Control.ForegroundProperty, new Binding("Foreground") { Source = _label });
        }

        public override void MatchPoints(double ratio)
        {
            _label.Position = Scale(_label.Position, ratio);
        }

        /// <summary>
        /// There is no measure to recompute, so SetUnits changes nothing shown.
        /// </summary>
        protected override void Refresh()
        {
        }
    }
}
