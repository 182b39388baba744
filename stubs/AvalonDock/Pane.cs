// Stand-in for AvalonDock's panes: each pane is a tab control whose tabs are its DockableContents,
// headed by their Titles.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace AvalonDock
{
    public abstract class Pane : TabControl
    {
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            ((TabItem)element).SetBinding(HeaderedContentControl.HeaderProperty, new Binding("Title") { Source = item });
        }
    }

    public class DockablePane : Pane
    {
    }

    public class DocumentPane : Pane
    {
    }
}
