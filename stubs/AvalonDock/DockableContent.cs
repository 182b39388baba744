// Stand-in for AvalonDock's DockableContent: content shown as a tab of the pane that holds it.
// Nothing floats or docks elsewhere by dragging, so DockableStyle is only kept.
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace AvalonDock
{
    public enum DockableStyle
    {
        None
    }

    public class DockableContent : ContentControl
    {
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(DockableContent));

        public DockableContent()
        {
            IsCloseable = true;
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public bool IsCloseable { get; set; }

        public DockableStyle DockableStyle { get; set; }

        /// <summary>
        /// Moves the content into the manager's first DocumentPane and shows it there.
        /// </summary>
        public void ShowAsDocument(DockingManager manager)
        {
            DocumentPane pane = manager.Panes().OfType<DocumentPane>().First();
            MoveTo(pane);
            pane.SelectedItem = this;
        }

        /// <summary>
        /// Takes the content out of its pane. Unless forced, a content that is not closeable stays.
        /// </summary>
        public void Close(bool force)
        {
            if (!force && !IsCloseable) return;
            ((Pane)Parent).Items.Remove(this);
        }

        internal void MoveTo(Pane pane)
        {
            // Items of a pane have the pane as their logical parent.
            var current = (Pane)Parent;
            if (current == pane) return;
            current.Items.Remove(this);
            pane.Items.Add(this);
        }
    }
}
