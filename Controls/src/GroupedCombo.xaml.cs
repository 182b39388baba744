using System.Collections.ObjectModel;
using System.Windows.Data;

namespace Controls
{
    /// <summary>
    /// A combo box whose items are grouped under their Category.
    /// </summary>
    public partial class GroupedCombo
    {
        private readonly ObservableCollection<Item> _items = new ObservableCollection<Item>();

        public GroupedCombo()
        {
            InitializeComponent();
            ListCollectionView view = new ListCollectionView(_items);
            view.GroupDescriptions.Add(new PropertyGroupDescription("Category"));
            Combo.ItemsSource = view;
        }

        public void ItemAdd(string name, string category)
        {
            _items.Add(new Item { Name = name, Category = category });
            if (_items.Count == 1)
            {
                SetDefault();
            }
        }

        /// <summary>
        /// Selects the leading entry again, so SelectedItem is never null once an item is added.
        /// </summary>
        public void SetDefault()
        {
            Combo.SelectedIndex = 0;
        }
    }
}
