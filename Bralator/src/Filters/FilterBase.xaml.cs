using System;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bralator.Filters
{
    /// <summary>
    /// Interaction logic for FilterBase.xaml
    /// </summary>
    public partial class FilterBase : UserControl, IDisposable
    {
        private double _height;
        private bool _focused = false;
        private FilterState _fltState;

        public int ID { get; set; }

        public FilterState FltState
        {
            get { return _fltState; }
            // This touches named elements, so it must run after InitializeComponent.
            set
            {
                _fltState = value;

                if (_fltState == FilterState.Normal)
                {
                    Height = _height;
                    removeBtn.Visibility = Visibility.Visible;
                    minMaxTb.Text = "-";
                    minMaxBtn.ToolTip = "Minimize Filter";
                }
                else
                {
                    // 35 fits the 30-unit header row plus the 2-unit border above and below (30 +
                    // 4 = 34).
                    Height = 35;
                    // Hidden, unlike Collapsed, keeps the column's width, so the title does not
                    // shift.
                    removeBtn.Visibility = Visibility.Hidden;
                    minMaxTb.Text = "+";
                    minMaxBtn.ToolTip = "Maximize Filter";
                }
            }
        }

        public FilterRack FltRack { get; set; }

        public FilterBase(FilterRack fr)
            : this()
        {
            FltRack = fr;
        }

        public bool Focused
        {
            get { return _focused; }
            set
            {
                _focused = value;
                HighlightBorder(_focused);
            }
        }

        public FilterBase()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Filters with no settings of their own save their name, which the rack's LoadRack reads.
        /// </summary>
        public virtual FilterParams GetParams()
        {
            return new FilterParams { FilterName = filterTb.Text, State = FltState };
        }

        public virtual void SetParams(FilterParams pms)
        { }

        protected virtual void InitGUI()
        { }

        public virtual void ApplyInPlace(BitmapData bitmapData)
        { }

        public virtual void ApplyInPlace(System.Drawing.Bitmap bitmap)
        { }

        /// <summary>
        /// Loaded is raised again each time the rack re-adds the filter (reordering), so the filter
        /// is set up on the first one only.
        /// </summary>
        private void FilterBaseLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= FilterBaseLoaded;
            FilterLoaded(sender, e);
        }

        protected virtual void FilterLoaded(object sender, RoutedEventArgs e)
        {
            Margin = new Thickness(5);
            // Height is read before Normal writes it back. If none was set it is NaN, so restoring
            // keeps automatic sizing.
            _height = Height;
            FltState = FilterState.Normal;
        }

        /// <summary>
        /// The remove button and the bypass checkbox both route here. By default this only forwards
        /// the change to the rack; subclasses override it to refresh their own labels first.
        /// </summary>
        protected virtual void ParamChanged(object sender, RoutedEventArgs e)
        {
            FltRack.OnParamChanged(this);
        }

        private void HighlightBorder(bool focused)
        {
            filterBrd.BorderBrush = focused ? Brushes.OrangeRed : Brushes.Transparent;
        }

        private void MinMaxBtnOnClick(object sender, RoutedEventArgs e)
        {
            FltState = FltState == FilterState.Normal ? FilterState.Minimized : FilterState.Normal;
        }

        public virtual void Unload()
        { }

        public virtual void Dispose()
        { }
    }
}
