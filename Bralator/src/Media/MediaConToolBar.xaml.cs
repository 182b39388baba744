/*
 * Toolbar user control that keeps the Mediacon passed to its constructor in MCon, which only the
 * control itself can reassign.
 */
using System.Windows;
using System.Windows.Controls;

namespace Bralator.Media
{
    /// <summary>
    /// Логика взаимодействия для MediaConToolBar.xaml
    /// </summary>
    public partial class MediaConToolBar : UserControl
    {
        public Mediacon MCon
        {
            get;
            private set;
        }

        public MediaConToolBar(Mediacon mc)
        {
            InitializeComponent();
            this.MCon = mc;
        }
    }
}
