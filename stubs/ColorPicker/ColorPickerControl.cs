// Working replacement for the WPF colour picker control the program uses: a grid of swatches and
// A, R, G and B sliders choose SelectedColor, a strip shows it, and SelectedColorChanged is raised
// whenever it changes.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace ColorPicker
{
    /// <summary>
    /// Builds its own UI in the constructor: sixteen swatch buttons, a preview strip and four
    /// sliders from 0 to 255. Swatches and sliders only set SelectedColor, and its change callback
    /// repaints the preview, moves the sliders under the _showing guard and raises the bubbling
    /// SelectedColorChanged, so a slider move writes the property once and does not loop back.
    /// </summary>
    public class ColorPickerControl : UserControl
    {
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register("SelectedColor", typeof(Color), typeof(ColorPickerControl),
                new FrameworkPropertyMetadata(Colors.Red, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorChanged));

        public static readonly RoutedEvent SelectedColorChangedEvent =
            EventManager.RegisterRoutedEvent("SelectedColorChanged", RoutingStrategy.Bubble,
                typeof(RoutedPropertyChangedEventHandler<Color>), typeof(ColorPickerControl));

        private static readonly Color[] Swatches =
        {
            Colors.Black, Colors.Gray, Colors.Silver, Colors.White, Colors.Maroon, Colors.Red, Colors.Orange, Colors.Yellow,
            Colors.Olive, Colors.Lime, Colors.Green, Colors.Cyan, Colors.Teal, Colors.Blue, Colors.Navy, Colors.Magenta
        };

        // The sliders for A, R, G and B, in that order.
        private readonly Slider[] _sliders = new Slider[4];
        private readonly Border _preview;
        // Set while the sliders are being moved to SelectedColor, so they do not write it back.
        private bool _showing;

        public ColorPickerControl()
        {
            var panel = new StackPanel();
            var swatches = new UniformGrid { Columns = 8 };
            foreach (Color color in Swatches)
            {
                var swatch = new Button { Background = new SolidColorBrush(color), Height = 20, Margin = new Thickness(1) };
                swatch.Click += (sender, e) => SelectedColor = color;
                swatches.Children.Add(swatch);
            }
            panel.Children.Add(swatches);
            _preview = new Border { Height = 24, Margin = new Thickness(1), BorderBrush = Brushes.Black, BorderThickness = new Thickness(1) };
            panel.Children.Add(_preview);
            string[] names = { "A", "R", "G", "B" };
            for (int i = 0; i < 4; i++)
            {
                var row = new DockPanel { Margin = new Thickness(1) };
                var name = new TextBlock { Text = names[i], Width = 16, VerticalAlignment = VerticalAlignment.Center };
                var value = new TextBlock { Width = 28, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                var slider = new Slider { Minimum = 0, Maximum = 255, TickFrequency = 1, IsSnapToTickEnabled = true, SmallChange = 1, LargeChange = 16 };
                value.SetBinding(TextBlock.TextProperty, new Binding("Value") { Source = slider });
                slider.ValueChanged += SliderValueChanged;
                DockPanel.SetDock(name, Dock.Left);
                DockPanel.SetDock(value, Dock.Right);
                row.Children.Add(name);
                row.Children.Add(value);
                row.Children.Add(slider);
                panel.Children.Add(row);
                _sliders[i] = slider;
            }
            Content = panel;
            // The default Red never fires the change callback, so the preview and sliders are
            // filled here directly.
            ShowColor(SelectedColor);
        }

        public Color SelectedColor
        {
            get { return (Color)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        public event RoutedPropertyChangedEventHandler<Color> SelectedColorChanged
        {
            add { AddHandler(SelectedColorChangedEvent, value); }
            remove { RemoveHandler(SelectedColorChangedEvent, value); }
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (ColorPickerControl)d;
            picker.ShowColor((Color)e.NewValue);
            picker.RaiseEvent(new RoutedPropertyChangedEventArgs<Color>((Color)e.OldValue, (Color)e.NewValue, SelectedColorChangedEvent));
        }

        private void ShowColor(Color color)
        {
            _preview.Background = new SolidColorBrush(color);
            _showing = true;
            _sliders[0].Value = color.A;
            _sliders[1].Value = color.R;
            _sliders[2].Value = color.G;
            _sliders[3].Value = color.B;
            _showing = false;
        }

        private void SliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_showing) return;
            SelectedColor = Color.FromArgb((byte)_sliders[0].Value, (byte)_sliders[1].Value, (byte)_sliders[2].Value, (byte)_sliders[3].Value);
        }
    }
}
