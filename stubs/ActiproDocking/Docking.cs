// Stand-in for Actipro's WPF docking (ActiproSoftware.Windows.Controls.Docking: DockSite, Workspace, DockingWindow,
// ToolWindow, DockSiteLayoutSerializer), a paid library that no registry here serves. Only the members the
// console (005_ServerManager) uses. The dock site shows its tool windows in a column on the left and its
// documents as tabs, each with a close button; the layout serializer keeps which tool windows are open, not where they dock.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Xml.Linq;

[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/docking", "ActiproSoftware.Windows.Controls.Docking")]

namespace ActiproSoftware.Windows.Controls
{
    /// <summary>The side of a dock site a tool window docks on.</summary>
    public enum Side
    {
        Left,
        Top,
        Right,
        Bottom
    }
}

namespace ActiproSoftware.Windows.Controls.Docking
{
    public enum DockingWindowState
    {
        Docked,
        AutoHide,
        Document
    }

    /// <summary>A pane of the dock site: its DataContext and Content are the view model it shows.</summary>
    public class DockingWindow : ContentControl
    {
        internal DockSite Owner { get; set; }

        public void Activate()
        {
            Owner?.Activate(this);
        }

        public void Close()
        {
            Owner?.Close(this);
        }
    }

    public class ToolWindow : DockingWindow
    {
    }

    public class DocumentWindow : DockingWindow
    {
    }

    public class DockingWindowsEventArgs : EventArgs
    {
        public DockingWindowsEventArgs(IList<DockingWindow> windows)
        {
            Windows = windows;
        }

        public IList<DockingWindow> Windows { get; }

        public bool Cancel { get; set; }
    }

    /// <summary>
    /// Makes a tool window for each item of ToolItemsSource and a document window for each item of
    /// DocumentItemsSource, with the view the template selectors choose for the item.
    /// </summary>
    /// <summary>The document area of a dock site: what it holds fills the site.</summary>
    public class Workspace : ContentControl
    {
    }

    public class DockSite : ContentControl
    {
        private readonly StackPanel toolPanel = new StackPanel();
        private readonly TabControl documentTabs = new TabControl();

        public static readonly DependencyProperty ToolItemsSourceProperty = DependencyProperty.Register(nameof(ToolItemsSource), typeof(IEnumerable), typeof(DockSite),
            new PropertyMetadata(null, (d, e) => ((DockSite)d).OnItemsSourceChanged(e, true)));

        public static readonly DependencyProperty DocumentItemsSourceProperty = DependencyProperty.Register(nameof(DocumentItemsSource), typeof(IEnumerable), typeof(DockSite),
            new PropertyMetadata(null, (d, e) => ((DockSite)d).OnItemsSourceChanged(e, false)));

        public DockSite()
        {
            var grid = new DockPanel();
            DockPanel.SetDock(toolPanel, Dock.Left);
            grid.Children.Add(toolPanel);
            grid.Children.Add(documentTabs);
            Content = grid;
        }

        public IEnumerable ToolItemsSource
        {
            get => (IEnumerable)GetValue(ToolItemsSourceProperty);
            set => SetValue(ToolItemsSourceProperty, value);
        }

        public IEnumerable DocumentItemsSource
        {
            get => (IEnumerable)GetValue(DocumentItemsSourceProperty);
            set => SetValue(DocumentItemsSourceProperty, value);
        }

        public DataTemplateSelector ToolItemTemplateSelector { get; set; }

        public DataTemplateSelector DocumentItemTemplateSelector { get; set; }

        public List<ToolWindow> ToolWindows { get; } = new List<ToolWindow>();

        public List<DocumentWindow> Documents { get; } = new List<DocumentWindow>();

        public event EventHandler<DockingWindowsEventArgs> WindowsClosing;

        public event EventHandler<DockingWindowsEventArgs> WindowsClosed;

        public DockingWindow ContainerFromItem(object item)
        {
            return ToolWindows.Cast<DockingWindow>().Concat(Documents).FirstOrDefault(w => w.DataContext == item);
        }

        private void OnItemsSourceChanged(DependencyPropertyChangedEventArgs e, bool tools)
        {
            if (e.OldValue is INotifyCollectionChanged oldCollection)
                oldCollection.CollectionChanged -= tools ? (NotifyCollectionChangedEventHandler)OnToolsChanged : OnDocumentsChanged;
            if (e.NewValue is INotifyCollectionChanged newCollection)
                newCollection.CollectionChanged += tools ? (NotifyCollectionChangedEventHandler)OnToolsChanged : OnDocumentsChanged;
            Refresh(tools);
        }

        private void OnToolsChanged(object sender, NotifyCollectionChangedEventArgs e) => Refresh(true);

        private void OnDocumentsChanged(object sender, NotifyCollectionChangedEventArgs e) => Refresh(false);

        /// <summary>Keeps one window per item: windows of items that left go, items that came get one.</summary>
        private void Refresh(bool tools)
        {
            var items = ((tools ? ToolItemsSource : DocumentItemsSource) ?? new object[0]).Cast<object>().ToList();
            if (tools)
            {
                ToolWindows.RemoveAll(w => !items.Contains(w.DataContext));
                foreach (var item in items.Where(i => ToolWindows.All(w => w.DataContext != i)))
                    ToolWindows.Add(new ToolWindow { Owner = this, DataContext = item, Content = item, ContentTemplateSelector = ToolItemTemplateSelector });
                toolPanel.Children.Clear();
                foreach (var window in ToolWindows)
                    toolPanel.Children.Add(window);
            }
            else
            {
                Documents.RemoveAll(w => !items.Contains(w.DataContext));
                foreach (var item in items.Where(i => Documents.All(w => w.DataContext != i)))
                    Documents.Add(new DocumentWindow { Owner = this, DataContext = item, Content = item, ContentTemplateSelector = DocumentItemTemplateSelector });
                documentTabs.Items.Clear();
                foreach (var window in Documents)
                    documentTabs.Items.Add(new TabItem { Header = Header(window), Content = window });
            }
        }

        /// <summary>A document's tab: its name and a button that closes it.</summary>
        private static object Header(DockingWindow window)
        {
            var close = new Button { Content = "x", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(3, 0, 3, 0) };
            close.Click += (s, e) => window.Close();
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(new TextBlock { Text = window.DataContext?.ToString() });
            header.Children.Add(close);
            return header;
        }

        internal void Activate(DockingWindow window)
        {
            foreach (TabItem tab in documentTabs.Items)
            {
                if (tab.Content == window)
                    tab.IsSelected = true;
            }
        }

        /// <summary>Asks WindowsClosing first; the item leaves its source collection when that is a list.</summary>
        internal void Close(DockingWindow window)
        {
            var args = new DockingWindowsEventArgs(new List<DockingWindow> { window });
            WindowsClosing?.Invoke(this, args);
            if (args.Cancel)
                return;
            var source = (window is ToolWindow ? ToolItemsSource : DocumentItemsSource) as IList;
            if (source != null && !source.IsReadOnly)
                source.Remove(window.DataContext);
            else if (window is ToolWindow tool)
                ToolWindows.Remove(tool);
            else
                Documents.Remove((DocumentWindow)window);
            Refresh(window is ToolWindow);
            WindowsClosed?.Invoke(this, args);
        }
    }
}

namespace ActiproSoftware.Windows.Controls.Docking.Serialization
{
    /// <summary>
    /// Saves and restores a dock site's layout as XML. The stand-in keeps the names of the open tool
    /// windows' view models; applying a layout activates those windows.
    /// </summary>
    public class DockSiteLayoutSerializer
    {
        private XDocument layout = new XDocument(new XElement("DockSiteLayout"));

        public void LoadFromFile(string path)
        {
            layout = XDocument.Load(path);
        }

        public void LoadFromString(string xml)
        {
            layout = XDocument.Parse(xml);
        }

        public void ApplyTo(DockSite dockSite)
        {
            var names = layout.Root.Elements("ToolWindow").Select(e => (string)e.Attribute("Name")).ToList();
            foreach (var window in dockSite.ToolWindows)
            {
                if (names.Contains(window.DataContext?.GetType().Name))
                    window.Activate();
            }
        }

        public string SaveToString(DockSite dockSite)
        {
            return new XElement("DockSiteLayout", dockSite.ToolWindows.Select(w => new XElement("ToolWindow", new XAttribute("Name", w.DataContext?.GetType().Name ?? "")))).ToString();
        }

        public void SaveToFile(string path, DockSite dockSite)
        {
            File.WriteAllText(path, SaveToString(dockSite));
        }
    }
}
