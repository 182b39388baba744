// Stand-in for AvalonDock's DockingManager. It shows its layout (a ResizingPanel of panes) as its
// content, and saves and restores which pane holds each named DockableContent, the content each
// pane shows and each pane's ResizeWidth. It floats, drags and auto-hides nothing.
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace AvalonDock
{
    public class DockingManager : ContentControl
    {
        /// <summary>
        /// Writes the layout to an XML file: a Layout element holding a Pane element per pane, in
        /// layout order, with its ResizeWidth, each holding a DockableContent element per named
        /// content with its Name and IsSelected.
        /// </summary>
        public void SaveLayout(string fileName)
        {
            var converter = new GridLengthConverter();
            var layout = new XElement("Layout");
            foreach (Pane pane in Panes())
            {
                var paneElement = new XElement("Pane",
                    new XAttribute("ResizeWidth", converter.ConvertToInvariantString(ResizingPanel.GetResizeWidth(pane))));
                foreach (DockableContent content in pane.Items.OfType<DockableContent>().Where(c => c.Name != ""))
                {
                    paneElement.Add(new XElement("DockableContent",
                        new XAttribute("Name", content.Name),
                        new XAttribute("IsSelected", pane.SelectedItem == content)));
                }
                layout.Add(paneElement);
            }
            new XDocument(layout).Save(fileName);
        }

        /// <summary>
        /// Reads back what SaveLayout writes: the Nth Pane element applies to the Nth pane, and each
        /// content it names moves into that pane. Names that no content has are skipped. A missing
        /// file or folder or malformed XML throws as XDocument.Load does.
        /// </summary>
        public void RestoreLayout(string fileName)
        {
            XDocument document = XDocument.Load(fileName);
            var converter = new GridLengthConverter();
            List<Pane> panes = Panes().ToList();
            List<DockableContent> contents = panes.SelectMany(p => p.Items.OfType<DockableContent>()).ToList();
            List<XElement> paneElements = document.Root.Elements("Pane").ToList();
            for (int i = 0; i < panes.Count && i < paneElements.Count; i++)
            {
                ResizingPanel.SetResizeWidth(panes[i],
                    (GridLength)converter.ConvertFromInvariantString((string)paneElements[i].Attribute("ResizeWidth")));
                foreach (XElement contentElement in paneElements[i].Elements("DockableContent"))
                {
                    DockableContent content = contents.FirstOrDefault(c => c.Name == (string)contentElement.Attribute("Name"));
                    if (content == null) continue;
                    content.MoveTo(panes[i]);
                    if ((bool)contentElement.Attribute("IsSelected")) panes[i].SelectedItem = content;
                }
            }
        }

        /// <summary>
        /// The panes of the layout, in the order they stand in it.
        /// </summary>
        internal IEnumerable<Pane> Panes()
        {
            return Panes(Content as ResizingPanel);
        }

        private static IEnumerable<Pane> Panes(ResizingPanel panel)
        {
            if (panel == null) yield break;
            foreach (UIElement child in panel.Children)
            {
                if (child is Pane)
                {
                    yield return (Pane)child;
                }
                else
                {
                    foreach (Pane pane in Panes(child as ResizingPanel)) yield return pane;
                }
            }
        }
    }
}
