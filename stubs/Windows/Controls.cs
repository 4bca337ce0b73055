// Stand-in for the Windows Runtime: the controls of Windows.UI.Xaml.Controls (and Primitives,
// Navigation) that the app and its XAML use, with plain behaviour: taps click, toggles toggle, text
// boxes raise their change events, lists make one container per item, frames navigate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using Windows.Foundation;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Markup;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Navigation;

namespace Windows.UI.Xaml.Controls
{
    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);
    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

    public sealed class TextChangedEventArgs : RoutedEventArgs { }

    public sealed class ItemClickEventArgs : RoutedEventArgs
    {
        public object ClickedItem { get; internal set; }
    }

    public sealed class PivotItemEventArgs
    {
        public PivotItem Item { get; set; }
    }

    public enum Orientation { Vertical, Horizontal }
    public enum ListViewSelectionMode { None, Single, Multiple, Extended }
    public enum Symbol { Repeat = 57637, Pin = 57665, UnPin = 57750 }

    public class Control : FrameworkElement
    {
        public bool IsEnabled { get; set; } = true;
        public bool IsTabStop { get; set; } = true;
        public Thickness Padding { get; set; }

        /// <summary>
        /// Focus ignores the FocusState argument and IsTabStop, and only a disabled or collapsed
        /// control refuses it. On Windows, a control with IsTabStop false cannot receive input
        /// focus at all.
        /// </summary>
        public bool Focus(FocusState value)
        {
            if (!IsEnabled || Visibility == Visibility.Collapsed) return false;
            FocusManager.Move(this);
            return true;
        }

        protected virtual void OnPointerPressed(PointerRoutedEventArgs e) { }
        protected virtual void OnPointerReleased(PointerRoutedEventArgs e) { }
        protected virtual void OnTapped(TappedRoutedEventArgs e) { }

        internal override void OnRouted(string name, RoutedEventArgs args)
        {
            if (name == "PointerPressed") OnPointerPressed((PointerRoutedEventArgs)args);
            else if (name == "PointerReleased") OnPointerReleased((PointerRoutedEventArgs)args);
            else if (name == "Tapped") OnTapped((TappedRoutedEventArgs)args);
        }

        internal override Size MeasureOverride(Size available)
        {
            var content = base.MeasureOverride(available);
            return Sized(new Size(content.Width + Padding.Left + Padding.Right, content.Height + Padding.Top + Padding.Bottom));
        }
    }

    [ContentProperty(Name = "Content")]
    public class ContentControl : Control
    {
        object _content;
        UIElement _presented;
        DataTemplate _contentTemplate;

        public TransitionCollection ContentTransitions { get; set; }

        public object Content
        {
            get { return _content; }
            set { _content = value; Present(); }
        }

        public DataTemplate ContentTemplate
        {
            get { return _contentTemplate; }
            set { _contentTemplate = value; Present(); }
        }

        /// <summary>
        /// If the content is not an element and there is no ContentTemplate, the content stays in
        /// Content but nothing is presented. Windows instead shows its string form in a default
        /// text block.
        /// </summary>
        void Present()
        {
            Orphan(_presented);
            _presented = _content as UIElement;
            if (_presented == null && _content != null && _contentTemplate != null)
            {
                _presented = (UIElement)_contentTemplate.LoadContent();
                if (_presented is FrameworkElement fe) fe.DataContext = _content;
            }
            Adopt(_presented);
        }

        internal override IEnumerable<DependencyObject> TreeChildren() { if (_presented != null) yield return _presented; }

        internal override Size MeasureOverride(Size available)
        {
            // In this stub, a string content is sized at 10 per character by 20 high, plus
            // padding. It is not laid out as real text, unlike Windows.
            if (_content is string s) return Sized(new Size(10 * s.Length + Padding.Left + Padding.Right, 20 + Padding.Top + Padding.Bottom));
            return base.MeasureOverride(available);
        }
    }

    [ContentProperty(Name = "Content")]
    public class ContentPresenter : FrameworkElement
    {
        object _content;
        UIElement _presented;

        public object Content
        {
            get { return _content; }
            set
            {
                Orphan(_presented);
                _content = value;
                _presented = value as UIElement;
                Adopt(_presented);
            }
        }

        internal override IEnumerable<DependencyObject> TreeChildren() { if (_presented != null) yield return _presented; }
    }

    [ContentProperty(Name = "Content")]
    public class UserControl : Control
    {
        UIElement _content;

        public UIElement Content
        {
            get { return _content; }
            set { Orphan(_content); _content = value; Adopt(value); }
        }

        internal override IEnumerable<DependencyObject> TreeChildren() { if (_content != null) yield return _content; }
    }

    public class Page : UserControl
    {
        AppBar _bottomAppBar;

        public Frame Frame { get; internal set; }

        public AppBar BottomAppBar
        {
            get { return _bottomAppBar; }
            set { Orphan(_bottomAppBar); _bottomAppBar = value; Adopt(value); }
        }

        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }
        protected virtual void OnNavigatingFrom(NavigatingCancelEventArgs e) { }

        internal void NavigatedTo(NavigationEventArgs e) { OnNavigatedTo(e); }
        internal void NavigatedFrom(NavigationEventArgs e) { OnNavigatedFrom(e); }
        internal void NavigatingFrom(NavigatingCancelEventArgs e) { OnNavigatingFrom(e); }

        internal override IEnumerable<DependencyObject> TreeChildren() { return base.TreeChildren().Concat(_bottomAppBar != null ? new DependencyObject[] { _bottomAppBar } : new DependencyObject[0]); }
    }

    public class Frame : ContentControl
    {
        object _parameter;

        /// <summary>
        /// CacheSize is stored but never read. Every navigation, GoBack included, creates a new
        /// page instance through Activator, whereas Windows can reuse cached pages.
        /// </summary>
        public int CacheSize { get; set; }
        public IList<PageStackEntry> BackStack { get; } = new List<PageStackEntry>();
        public int BackStackDepth { get { return BackStack.Count; } }
        public bool CanGoBack { get { return BackStack.Count > 0; } }
        public Type CurrentSourcePageType { get; private set; }

        public event NavigatedEventHandler Navigated;
        public event NavigationFailedEventHandler NavigationFailed;

        public bool Navigate(Type sourcePageType) { return Navigate(sourcePageType, null); }

        public bool Navigate(Type sourcePageType, object parameter) { return Go(sourcePageType, parameter, NavigationMode.New); }

        public void GoBack()
        {
            if (!CanGoBack) return;
            var entry = BackStack[BackStack.Count - 1];
            Go(entry.SourcePageType, entry.Parameter, NavigationMode.Back);
        }

        bool Go(Type type, object parameter, NavigationMode mode)
        {
            var old = Content as Page;
            if (old != null)
            {
                var cancel = new NavigatingCancelEventArgs { SourcePageType = type, Parameter = parameter, NavigationMode = mode };
                old.NavigatingFrom(cancel);
                if (cancel.Cancel) return false;
            }
            Page page;
            try
            {
                page = (Page)Activator.CreateInstance(type);
            }
            catch (TargetInvocationException e)
            {
                var failed = new NavigationFailedEventArgs { SourcePageType = type, Exception = e.InnerException };
                if (NavigationFailed == null) global::System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                NavigationFailed(this, failed);
                return false;
            }
            if (mode == NavigationMode.Back) BackStack.RemoveAt(BackStack.Count - 1);
            if (old != null)
            {
                if (mode == NavigationMode.New) BackStack.Add(new PageStackEntry(CurrentSourcePageType, _parameter, null));
                old.NavigatedFrom(new NavigationEventArgs { SourcePageType = type, Parameter = parameter, NavigationMode = mode, Content = page });
            }
            Show(page, type, parameter, mode);
            return true;
        }

        void Show(Page page, Type type, object parameter, NavigationMode mode)
        {
            page.Frame = this;
            CurrentSourcePageType = type;
            _parameter = parameter;
            Content = page;
            var args = new NavigationEventArgs { SourcePageType = type, Parameter = parameter, NavigationMode = mode, Content = page };
            page.NavigatedTo(args);
            Navigated?.Invoke(this, args);
            Host.Changed();
        }

        public string GetNavigationState()
        {
            // Only string parameters survive here, and any other parameter is written as null.
            // Windows also serializes simple types such as numbers, characters and GUIDs.
            var entries = BackStack.Select(e => new[] { e.SourcePageType.AssemblyQualifiedName, e.Parameter as string }).ToList();
            entries.Add(new[] { CurrentSourcePageType?.AssemblyQualifiedName, _parameter as string });
            return global::System.Text.Json.JsonSerializer.Serialize(entries);
        }

        public void SetNavigationState(string navigationState)
        {
            var entries = global::System.Text.Json.JsonSerializer.Deserialize<List<string[]>>(navigationState);
            BackStack.Clear();
            foreach (var e in entries.Take(entries.Count - 1))
                BackStack.Add(new PageStackEntry(Type.GetType(e[0]), e[1], null));
            var current = entries.Last();
            if (current[0] == null) return;
            var type = Type.GetType(current[0]);
            Show((Page)Activator.CreateInstance(type), type, current[1], NavigationMode.Refresh);
        }
    }

    public class Panel : FrameworkElement
    {
        public Panel() { Children = new UIElementCollection(this); }
        public UIElementCollection Children { get; }
        public Brush Background { get; set; }
        internal override IEnumerable<DependencyObject> TreeChildren() { return Children; }
    }

    public sealed class UIElementCollection : TreeCollection<UIElement>
    {
        internal UIElementCollection(DependencyObject owner) : base(owner) { }
    }

    [ContentProperty(Name = "Children")]
    public class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty = DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), new PropertyMetadata(0));
        public static readonly DependencyProperty ColumnProperty = DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), new PropertyMetadata(0));
        public static readonly DependencyProperty RowSpanProperty = DependencyProperty.RegisterAttached("RowSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));
        public static readonly DependencyProperty ColumnSpanProperty = DependencyProperty.RegisterAttached("ColumnSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));

        public RowDefinitionCollection RowDefinitions { get; } = new RowDefinitionCollection();
        public ColumnDefinitionCollection ColumnDefinitions { get; } = new ColumnDefinitionCollection();

        public static void SetRow(FrameworkElement element, int value) { element.SetValue(RowProperty, value); }
        public static void SetColumn(FrameworkElement element, int value) { element.SetValue(ColumnProperty, value); }
        public static void SetRowSpan(FrameworkElement element, int value) { element.SetValue(RowSpanProperty, value); }
        public static void SetColumnSpan(FrameworkElement element, int value) { element.SetValue(ColumnSpanProperty, value); }
    }

    public sealed class RowDefinition : DependencyObject
    {
        public GridLength Height { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public sealed class ColumnDefinition : DependencyObject
    {
        public GridLength Width { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public sealed class RowDefinitionCollection : Collection<RowDefinition> { }
    public sealed class ColumnDefinitionCollection : Collection<ColumnDefinition> { }

    [ContentProperty(Name = "Children")]
    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }

        /// <summary>
        /// Each visible child is measured with the panel's own available size. On Windows, a
        /// StackPanel gives its children unbounded room along the stacking direction.
        /// </summary>
        internal override Size MeasureOverride(Size available)
        {
            double w = 0, h = 0;
            foreach (var child in Children.Where(c => c.Visibility == Visibility.Visible))
            {
                child.Measure(available);
                if (Orientation == Orientation.Vertical) { w = Math.Max(w, child.DesiredSize.Width); h += child.DesiredSize.Height; }
                else { w += child.DesiredSize.Width; h = Math.Max(h, child.DesiredSize.Height); }
            }
            return Sized(new Size(w, h));
        }
    }

    [ContentProperty(Name = "Children")]
    public class Canvas : Panel
    {
        public static readonly DependencyProperty ZIndexProperty = DependencyProperty.RegisterAttached("ZIndex", typeof(int), typeof(Canvas), new PropertyMetadata(0));

        public static void SetZIndex(UIElement element, int value) { element.SetValue(ZIndexProperty, value); }
    }

    [ContentProperty(Name = "Child")]
    public class Border : FrameworkElement
    {
        UIElement _child;

        public UIElement Child
        {
            get { return _child; }
            set { Orphan(_child); _child = value; Adopt(value); }
        }

        public Brush Background { get; set; }
        public Thickness Padding { get; set; }

        internal override IEnumerable<DependencyObject> TreeChildren() { if (_child != null) yield return _child; }

        internal override Size MeasureOverride(Size available)
        {
            var size = new Size(0, 0);
            if (_child != null) { _child.Measure(available); size = _child.DesiredSize; }
            return Sized(new Size(size.Width + Padding.Left + Padding.Right, size.Height + Padding.Top + Padding.Bottom));
        }
    }

    [ContentProperty(Name = "Child")]
    public sealed class Viewbox : FrameworkElement
    {
        UIElement _child;

        public UIElement Child
        {
            get { return _child; }
            set { Orphan(_child); _child = value; Adopt(value); }
        }

        public Stretch Stretch { get; set; }

        internal override IEnumerable<DependencyObject> TreeChildren() { if (_child != null) yield return _child; }
    }

    public class ScrollViewer : ContentControl { }

    [ContentProperty(Name = "Inlines")]
    public sealed class TextBlock : FrameworkElement
    {
        string _text = "";

        public TextBlock() { Inlines = new InlineCollection(this); }

        public string Text
        {
            get { return Inlines.Count > 0 ? string.Concat(Inlines.OfType<Run>().Select(r => r.Text)) : _text; }
            set { Inlines.Clear(); _text = value ?? ""; }
        }

        public InlineCollection Inlines { get; }
        public Brush Foreground { get; set; }
        public double FontSize { get; set; } = 15;
        public TextWrapping TextWrapping { get; set; } = TextWrapping.NoWrap;
        public Thickness Padding { get; set; }

        /// <summary>
        /// Width is 10 per character and height 20 per line, whatever the FontSize. Wrapping
        /// divides the width by the room left, not at word breaks as real text layout does.
        /// </summary>
        internal override Size MeasureOverride(Size available)
        {
            var width = 10.0 * Text.Length;
            var lines = 1;
            var room = available.Width - Margin.Left - Margin.Right - Padding.Left - Padding.Right;
            if (TextWrapping != TextWrapping.NoWrap && room > 0 && width > room)
            {
                lines = (int)Math.Ceiling(width / room);
                width = room;
            }
            return Sized(new Size(width + Padding.Left + Padding.Right, 20 * lines + Padding.Top + Padding.Bottom));
        }
    }

    [ContentProperty(Name = "Blocks")]
    public sealed class RichTextBlock : FrameworkElement
    {
        public RichTextBlock() { Blocks = new BlockCollection(this); }
        public BlockCollection Blocks { get; }
        public TextWrapping TextWrapping { get; set; }
        internal override IEnumerable<DependencyObject> TreeChildren() { return Blocks; }
    }

    public class TextBox : Control
    {
        string _text = "";

        public string Text
        {
            get { return _text; }
            // TextChanged is raised synchronously inside this setter. On Windows it is raised
            // asynchronously, after the change has been made.
            set
            {
                value = value ?? "";
                if (value == _text) return;
                _text = value;
                Invoke("TextChanged", new TextChangedEventArgs { OriginalSource = this });
            }
        }

        public string PlaceholderText { get; set; }
        public InputScope InputScope { get; set; }
        public bool IsTextPredictionEnabled { get; set; } = true;
        public TextWrapping TextWrapping { get; set; }
        public event TextChangedEventHandler TextChanged { add { On("TextChanged", value); } remove { Off("TextChanged", value); } }
    }

    public sealed class PasswordBox : Control
    {
        string _password = "";

        public string Password
        {
            get { return _password; }
            set
            {
                value = value ?? "";
                if (value == _password) return;
                _password = value;
                Invoke("PasswordChanged", new RoutedEventArgs { OriginalSource = this });
            }
        }

        public string PlaceholderText { get; set; }
        public event RoutedEventHandler PasswordChanged { add { On("PasswordChanged", value); } remove { Off("PasswordChanged", value); } }
    }

    public class Button : ButtonBase { }

    public class CheckBox : ToggleButton { }

    public class RadioButton : ToggleButton
    {
        public string GroupName { get; set; }

        internal override void Toggle()
        {
            if (IsChecked == true) return;
            IsChecked = true;
            var scope = GroupName == null ? Parent : (DependencyObject)Window.Current.Content;
            if (scope == null) return;
            foreach (var other in FrameworkElement.Descendants(scope).OfType<RadioButton>())
                if (other != this && other.GroupName == GroupName && (GroupName != null || other.Parent == Parent)) other.IsChecked = false;
        }
    }

    public sealed class ToggleSwitch : Control
    {
        bool _isOn;

        public object Header { get; set; }
        public event RoutedEventHandler Toggled { add { On("Toggled", value); } remove { Off("Toggled", value); } }

        public bool IsOn
        {
            get { return _isOn; }
            set
            {
                if (value == _isOn) return;
                _isOn = value;
                Invoke("Toggled", new RoutedEventArgs { OriginalSource = this });
            }
        }

        protected override void OnTapped(TappedRoutedEventArgs e) { IsOn = !IsOn; e.Handled = true; }
    }

    public class AppBar : ContentControl { }

    public interface ICommandBarElement { }

    [ContentProperty(Name = "PrimaryCommands")]
    public sealed class CommandBar : AppBar
    {
        public CommandBar()
        {
            PrimaryCommands = new TreeCollection<ICommandBarElement>(this);
            SecondaryCommands = new TreeCollection<ICommandBarElement>(this);
        }

        public IList<ICommandBarElement> PrimaryCommands { get; }
        public IList<ICommandBarElement> SecondaryCommands { get; }

        internal override IEnumerable<DependencyObject> TreeChildren() { return PrimaryCommands.Concat(SecondaryCommands).OfType<DependencyObject>(); }
    }

    public sealed class AppBarButton : Button, ICommandBarElement
    {
        public string Label { get; set; }
        public IconElement Icon { get; set; }
    }

    public class IconElement : FrameworkElement { }

    public sealed class SymbolIcon : IconElement
    {
        public SymbolIcon(Symbol symbol) { Symbol = symbol; }
        public Symbol Symbol { get; set; }
    }

    public sealed class ProgressBar : RangeBase
    {
        public bool IsIndeterminate { get; set; }
    }

    public sealed class ProgressRing : Control
    {
        public bool IsActive { get; set; }
    }

    public sealed class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
        public event RoutedEventHandler ImageOpened { add { On("ImageOpened", value); } remove { Off("ImageOpened", value); } }
    }

    public sealed class MediaElement : FrameworkElement
    {
        public Uri Source { get; set; }
        public bool AutoPlay { get; set; } = true;
        internal readonly List<Uri> Played = new List<Uri>();

        /// <summary>
        /// Play only records the source in Played and prints it, without any playback. Setting
        /// Source never starts playback even with AutoPlay true, and Stop does nothing, unlike a
        /// real MediaElement.
        /// </summary>
        public void Play()
        {
            if (Source == null) return;
            Played.Add(Source);
            Host.Print("play: " + Source);
        }
        public void Stop() { }
    }

    public class DataTemplateSelector
    {
        public DataTemplate SelectTemplate(object item, DependencyObject container) { return SelectTemplateCore(item, container); }
        protected virtual DataTemplate SelectTemplateCore(object item, DependencyObject container) { return null; }
    }

    public sealed class ItemsPanelTemplate : FrameworkTemplate { }

    public sealed class ItemCollection : ObservableCollection<object> { }

    [ContentProperty(Name = "Items")]
    public class ItemsControl : Control
    {
        object _itemsSource;
        internal readonly List<ContentControl> Containers = new List<ContentControl>();

        public ItemsControl()
        {
            // While ItemsSource is set, changes to Items are silently ignored. On Windows,
            // modifying Items while ItemsSource is set throws.
            Items.CollectionChanged += (s, e) => { if (_itemsSource == null) Generate(); };
        }

        public ItemCollection Items { get; } = new ItemCollection();
        public DataTemplate ItemTemplate { get; set; }
        public DataTemplateSelector ItemTemplateSelector { get; set; }
        public ItemsPanelTemplate ItemsPanel { get; set; }

        public object ItemsSource
        {
            get { return _itemsSource; }
            set
            {
                if (_itemsSource is INotifyCollectionChanged old) old.CollectionChanged -= SourceChanged;
                _itemsSource = value;
                if (value is INotifyCollectionChanged now) now.CollectionChanged += SourceChanged;
                Generate();
            }
        }

        void SourceChanged(object sender, NotifyCollectionChangedEventArgs e) { Generate(); }

        internal virtual ContentControl NewContainer() { return new ContentControl(); }

        /// <summary>
        /// Every change to Items or to a notifying ItemsSource discards all containers and builds
        /// new ones. Containers of unchanged items therefore do not keep their identity or state,
        /// whereas Windows keeps them.
        /// </summary>
        internal virtual void Generate()
        {
            foreach (var c in Containers) Orphan(c);
            Containers.Clear();
            foreach (var item in (IEnumerable)_itemsSource ?? Items)
            {
                var container = NewContainer();
                Containers.Add(container);
                Adopt(container);
                if (!(item is UIElement))
                {
                    container.DataContext = item;
                    container.ContentTemplate = ItemTemplateSelector?.SelectTemplate(item, container) ?? ItemTemplate;
                }
                container.Content = item;
            }
        }

        internal override IEnumerable<DependencyObject> TreeChildren() { return Containers; }

        internal override Size MeasureOverride(Size available)
        {
            double w = 0, h = 0;
            foreach (var c in Containers) { c.Measure(available); w = Math.Max(w, c.DesiredSize.Width); h += c.DesiredSize.Height; }
            return Sized(new Size(w, h));
        }
    }

    public class ListViewBase : Selector
    {
        public bool IsItemClickEnabled { get; set; }
        public ListViewSelectionMode SelectionMode { get; set; } = ListViewSelectionMode.Single;
        public event ItemClickEventHandler ItemClick { add { On("ItemClick", value); } remove { Off("ItemClick", value); } }

        /// <summary>
        /// Selector has no SelectedIndex or SelectedItem in this stub, so SelectionMode is stored
        /// but no tap ever selects. A tap only raises ItemClick, and only when IsItemClickEnabled
        /// is true.
        /// </summary>
        internal void Click(ContentControl container)
        {
            if (IsItemClickEnabled) Invoke("ItemClick", new ItemClickEventArgs { ClickedItem = container.Content, OriginalSource = container });
        }

        internal override ContentControl NewContainer() { return new ListViewItem(); }
    }

    public class ListView : ListViewBase { }

    public class ListViewItem : SelectorItem
    {
        protected override void OnTapped(TappedRoutedEventArgs e)
        {
            if (Parent is ListViewBase list && list.IsItemClickEnabled)
            {
                list.Click(this);
                e.Handled = true;
            }
        }
    }

    public class PivotItem : ContentControl
    {
        internal FrameworkElement HeaderElement;
        public object Header { get; set; }
    }

    public class Pivot : ItemsControl
    {
        int _selectedIndex = -1;
        bool _raised;

        public object Title { get; set; }
        public DataTemplate HeaderTemplate { get; set; }
        public event TypedEventHandler<Pivot, PivotItemEventArgs> PivotItemLoaded;
        public event TypedEventHandler<Pivot, PivotItemEventArgs> PivotItemUnloaded;

        public Pivot()
        {
            Loaded += (s, e) => { if (!_raised) RaiseItem(_selectedIndex, true); };
            Unloaded += (s, e) => _raised = false;
        }

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                if (value == _selectedIndex) return;
                var old = _selectedIndex;
                _selectedIndex = value;
                if (IsLive) { RaiseItem(old, false); RaiseItem(value, true); }
            }
        }

        void RaiseItem(int index, bool loaded)
        {
            if (index < 0 || index >= Containers.Count) return;
            _raised |= loaded;
            var item = (PivotItem)Containers[index];
            Host.Current?.Post(() =>
            {
                if (!Containers.Contains(item)) return;
                (loaded ? PivotItemLoaded : PivotItemUnloaded)?.Invoke(this, new PivotItemEventArgs { Item = item });
                Host.Changed();
            });
        }

        internal override ContentControl NewContainer() { return new PivotItem(); }

        internal override void Generate()
        {
            base.Generate();
            foreach (PivotItem c in Containers)
            {
                c.Header = c.Content;
                c.HeaderElement = HeaderTemplate?.LoadContent() as FrameworkElement;
                if (c.HeaderElement != null) c.HeaderElement.DataContext = c.Content;
            }
            _selectedIndex = Containers.Count > 0 ? 0 : -1;
            if (IsLive) RaiseItem(_selectedIndex, true);
        }
    }
}

namespace Windows.UI.Xaml.Controls.Primitives
{
    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click { add { On("Click", value); } remove { Off("Click", value); } }

        internal virtual void Toggle() { }

        protected override void OnTapped(TappedRoutedEventArgs e)
        {
            Toggle();
            Invoke("Click", new RoutedEventArgs { OriginalSource = this });
        }
    }

    public class ToggleButton : ButtonBase
    {
        bool? _isChecked = false;

        public event RoutedEventHandler Checked { add { On("Checked", value); } remove { Off("Checked", value); } }
        public event RoutedEventHandler Unchecked { add { On("Unchecked", value); } remove { Off("Unchecked", value); } }

        public bool? IsChecked
        {
            get { return _isChecked; }
            set
            {
                // Setting null here raises Unchecked, whereas Windows raises Indeterminate. The
                // stub has no IsThreeState, so Toggle only alternates between true and false.
                if (value == _isChecked) return;
                _isChecked = value;
                Invoke(value == true ? "Checked" : "Unchecked", new RoutedEventArgs { OriginalSource = this });
            }
        }

        internal override void Toggle() { IsChecked = IsChecked != true; }
    }

    public class RangeBase : Control { }

    public class Selector : ItemsControl { }

    public class SelectorItem : ContentControl { }
}

namespace Windows.UI.Xaml.Navigation
{
    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);
    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public enum NavigationMode { New, Back, Forward, Refresh }

    public sealed class NavigationEventArgs
    {
        public object Content { get; internal set; }
        public NavigationMode NavigationMode { get; internal set; }
        public object Parameter { get; internal set; }
        public Type SourcePageType { get; internal set; }
    }

    public sealed class NavigatingCancelEventArgs
    {
        public bool Cancel { get; set; }
        public NavigationMode NavigationMode { get; internal set; }
        public Type SourcePageType { get; internal set; }
        public object Parameter { get; internal set; }
    }

    public sealed class NavigationFailedEventArgs
    {
        public Exception Exception { get; internal set; }
        public bool Handled { get; set; }
        public Type SourcePageType { get; internal set; }
    }

    public sealed class PageStackEntry
    {
        /// <summary>
        /// The navigationTransitionInfo argument is ignored. On Windows it is kept and exposed as
        /// NavigationTransitionInfo.
        /// </summary>
        public PageStackEntry(Type sourcePageType, object parameter, NavigationTransitionInfo navigationTransitionInfo)
        {
            SourcePageType = sourcePageType;
            Parameter = parameter;
        }

        public Type SourcePageType { get; }
        public object Parameter { get; }
    }
}

namespace Windows.UI.Xaml.Input
{
    public delegate void TappedEventHandler(object sender, TappedRoutedEventArgs e);
    public delegate void PointerEventHandler(object sender, PointerRoutedEventArgs e);
    public delegate void KeyEventHandler(object sender, KeyRoutedEventArgs e);

    public sealed class TappedRoutedEventArgs : RoutedEventArgs
    {
        public bool Handled { get { return HandledCore; } set { HandledCore = value; } }
    }

    public sealed class Pointer { }

    public sealed class PointerRoutedEventArgs : RoutedEventArgs
    {
        public bool Handled { get { return HandledCore; } set { HandledCore = value; } }
        public Pointer Pointer { get; internal set; }

        /// <summary>
        /// This gives the position of the original source's own origin relative to relativeTo, or
        /// the zero point when the source is not an element. Windows returns where the pointer
        /// actually is.
        /// </summary>
        public Windows.UI.Input.PointerPoint GetCurrentPoint(UIElement relativeTo)
        {
            var source = OriginalSource as UIElement;
            var p = source == null ? new Point() : source.TransformToVisual(relativeTo).TransformPoint(new Point());
            return new Windows.UI.Input.PointerPoint { Position = p };
        }
    }

    public sealed class KeyRoutedEventArgs : RoutedEventArgs
    {
        public bool Handled { get { return HandledCore; } set { HandledCore = value; } }
        public Windows.System.VirtualKey Key { get; internal set; }
    }

    public enum InputScopeNameValue { Default = 0, Url = 1, EmailSmtpAddress = 5, Number = 29, Search = 50, Text = 49, ChatWithoutEmoji = 68 }

    public sealed class InputScopeName : DependencyObject
    {
        public InputScopeName() { }
        public InputScopeName(InputScopeNameValue nameValue) { NameValue = nameValue; }
        public InputScopeNameValue NameValue { get; set; }
    }

    public sealed class InputScope : DependencyObject
    {
        public IList<InputScopeName> Names { get; } = new List<InputScopeName>();
    }

    public static class FocusManager
    {
        internal static Windows.UI.Xaml.Controls.Control Focused;

        public static object GetFocusedElement() { return Focused; }

        internal static void Move(Windows.UI.Xaml.Controls.Control target)
        {
            var old = Focused;
            if (old == target) return;
            Focused = target;
            old?.RaiseRouted("LostFocus", new RoutedEventArgs());
            target.RaiseRouted("GotFocus", new RoutedEventArgs());
            // The stub shows the input pane whenever a TextBox or PasswordBox gains focus and
            // hides it for any other control, whatever input moved the focus. On Windows, the
            // touch keyboard also depends on the input device.
            InputPane.GetForCurrentView().Show(target is Windows.UI.Xaml.Controls.TextBox || target is Windows.UI.Xaml.Controls.PasswordBox);
        }
    }
}

namespace Windows.UI.Input
{
    public sealed class PointerPoint
    {
        public Point Position { get; internal set; }
    }
}
