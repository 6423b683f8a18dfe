// Stand-in for the Odyssey breadcrumb bar: a row of crumb buttons, each followed by an arrow that
// lists the crumb's items in a menu. A path is the crumbs' traces joined by '\', starting with the
// root's; the selected crumb is always the last one.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace Odyssey.Controls
{
    public class BreadcrumbBar : ContentControl
    {
        public static readonly DependencyProperty ProgressValueProperty = DependencyProperty.Register(
            "ProgressValue", typeof(double), typeof(BreadcrumbBar), new PropertyMetadata(0.0));

        private readonly StackPanel _panel = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly FrameworkElement _traceProbe = new FrameworkElement();
        private List<BreadcrumbItem> _crumbs = new List<BreadcrumbItem>();
        private object _root;

        public event BreadcrumbItemEventHandler PopulateItems;
        public event BreadcrumbItemEventHandler BreadcrumbItemDropDownOpened;
        public event BreadcrumbItemEventHandler RootClick;
        public event RoutedEventHandler SelectedBreadcrumbChanged;
        public event PathConversionEventHandler PathConversion;

        public BreadcrumbBar()
        {
            Content = _panel;
        }

        public double ProgressValue
        {
            get { return (double)GetValue(ProgressValueProperty); }
            set { SetValue(ProgressValueProperty, value); }
        }

        /// <summary>
        /// Gives an item's text in the path, evaluated with the item as DataContext. Without it
        /// the item's ToString is used.
        /// </summary>
        public BindingBase TraceBinding { get; set; }

        public object Root
        {
            get { return _root; }
            set
            {
                _root = value;
                RootItem = new BreadcrumbItem(this, value);
                Select(new List<BreadcrumbItem> { RootItem });
            }
        }

        public BreadcrumbItem RootItem { get; private set; }

        public BreadcrumbItem SelectedBreadcrumb
        {
            get { return _crumbs.Count > 0 ? _crumbs[_crumbs.Count - 1] : null; }
        }

        public object SelectedItem
        {
            get { return SelectedBreadcrumb != null ? SelectedBreadcrumb.Data : null; }
        }

        public string Path
        {
            get { return DisplayPathFromBreadcrmbItem(SelectedBreadcrumb, false); }
            set
            {
                if (PathConversion != null)
                    PathConversion(this, new PathConversionEventArgs());
                if (RootItem == null)
                    return;

                // The first part is the root's trace; each later part names an item of the crumb
                // before it. The crumbs stop at the first part that matches no item.
                _crumbs = new List<BreadcrumbItem> { RootItem };
                string[] parts = (value ?? "").Split('\\');
                for (int i = 1; i < parts.Length; i++)
                {
                    BreadcrumbItem last = _crumbs[_crumbs.Count - 1];
                    RaiseItemEvent(PopulateItems, last);
                    object next = null;
                    foreach (object o in last.Items)
                    {
                        if (GetTrace(o) == parts[i])
                        {
                            next = o;
                            break;
                        }
                    }
                    if (next == null)
                        break;
                    _crumbs.Add(new BreadcrumbItem(this, next));
                }
                Select(_crumbs);
            }
        }

        /// <summary>
        /// The path from the root up to item, or null when item is not one of the shown crumbs.
        /// </summary>
        public string DisplayPathFromBreadcrmbItem(BreadcrumbItem item, bool setPath)
        {
            int index = _crumbs.IndexOf(item);
            if (index < 0)
                return null;
            List<string> traces = new List<string>();
            for (int i = 0; i <= index; i++)
                traces.Add(GetTrace(_crumbs[i].Data));
            string path = string.Join(@"\", traces);
            if (setPath)
                Path = path;
            return path;
        }

        /// <summary>
        /// Shows the given crumbs, selects the last one and raises SelectedBreadcrumbChanged.
        /// </summary>
        private void Select(List<BreadcrumbItem> crumbs)
        {
            _crumbs = crumbs;
            _panel.Children.Clear();
            foreach (BreadcrumbItem crumb in crumbs)
            {
                _panel.Children.Add(MakeButton(TraceText(crumb.Data), crumb, CrumbClick));
                _panel.Children.Add(MakeButton("\u25B8", crumb, ArrowClick));
            }
            if (SelectedBreadcrumbChanged != null)
                SelectedBreadcrumbChanged(this, new RoutedEventArgs());
        }

        private void CrumbClick(object sender, RoutedEventArgs e)
        {
            BreadcrumbItem crumb = (BreadcrumbItem)((Button)sender).Tag;
            int index = _crumbs.IndexOf(crumb);
            if (index < 0)
                return;
            Select(_crumbs.GetRange(0, index + 1));
            if (index == 0)
                RaiseItemEvent(RootClick, crumb);
        }

        private void ArrowClick(object sender, RoutedEventArgs e)
        {
            Button arrow = (Button)sender;
            BreadcrumbItem crumb = (BreadcrumbItem)arrow.Tag;
            RaiseItemEvent(PopulateItems, crumb);
            RaiseItemEvent(BreadcrumbItemDropDownOpened, crumb);
            if (crumb.Items.Count == 0)
                return;

            ContextMenu menu = new ContextMenu { PlacementTarget = arrow, Placement = PlacementMode.Bottom };
            foreach (object o in crumb.Items)
            {
                object data = o;
                MenuItem menuItem = new MenuItem { Header = TraceText(data) };
                // Choosing an item cuts the path after this crumb and adds the item's crumb.
                menuItem.Click += delegate
                {
                    int index = _crumbs.IndexOf(crumb);
                    if (index < 0)
                        return;
                    List<BreadcrumbItem> crumbs = _crumbs.GetRange(0, index + 1);
                    crumbs.Add(new BreadcrumbItem(this, data));
                    Select(crumbs);
                };
                menu.Items.Add(menuItem);
            }
            menu.IsOpen = true;
        }

        private Button MakeButton(object content, BreadcrumbItem crumb, RoutedEventHandler click)
        {
            Button button = new Button
            {
                Content = content,
                Tag = crumb,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 1, 4, 1)
            };
            button.Click += click;
            return button;
        }

        /// <summary>
        /// A text block showing data's trace, kept up to date through TraceBinding. A TextBlock
        /// rather than a string, so underscores in names are not taken as access keys.
        /// </summary>
        private TextBlock TraceText(object data)
        {
            TextBlock text = new TextBlock { DataContext = data };
            if (TraceBinding != null)
                text.SetBinding(TextBlock.TextProperty, TraceBinding);
            else
                text.Text = Convert.ToString(data);
            return text;
        }

        private string GetTrace(object data)
        {
            if (TraceBinding == null)
                return Convert.ToString(data);
            _traceProbe.DataContext = data;
            BindingOperations.SetBinding(_traceProbe, FrameworkElement.TagProperty, TraceBinding);
            string trace = Convert.ToString(_traceProbe.Tag);
            BindingOperations.ClearBinding(_traceProbe, FrameworkElement.TagProperty);
            _traceProbe.DataContext = null;
            return trace;
        }

        private void RaiseItemEvent(BreadcrumbItemEventHandler handler, BreadcrumbItem item)
        {
            if (handler != null)
                handler(this, new BreadcrumbItemEventArgs(item));
        }
    }
}
