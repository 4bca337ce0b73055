// Stand-in for the Windows Runtime: the core of Windows.UI.Xaml (dependency objects, the element
// tree, Application and Window, resources, styles, templates) with plain behaviour: no drawing and
// no real layout engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Markup;
using Windows.UI.Xaml.Media;

namespace Windows.UI.Xaml
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);
    public delegate void SuspendingEventHandler(object sender, SuspendingEventArgs e);

    public sealed class ApplicationInitializationCallbackParams { }

    public class RoutedEventArgs
    {
        internal bool HandledCore;
        public object OriginalSource { get; internal set; }
    }

    public sealed class DependencyPropertyChangedEventArgs
    {
        public DependencyProperty Property { get; internal set; }
    }

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) : this(defaultValue, null) { }
        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            DefaultValue = defaultValue;
            PropertyChangedCallback = propertyChangedCallback;
        }
        public object DefaultValue { get; }
        public PropertyChangedCallback PropertyChangedCallback { get; }
    }

    public sealed class DependencyProperty
    {
        internal DependencyProperty(string name, Type propertyType, Type ownerType, PropertyMetadata metadata)
        {
            Name = name;
            PropertyType = propertyType;
            OwnerType = ownerType;
            Metadata = metadata ?? new PropertyMetadata(null);
        }

        internal string Name { get; }
        internal Type PropertyType { get; }
        internal Type OwnerType { get; }
        internal PropertyMetadata Metadata { get; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            return new DependencyProperty(name, propertyType, ownerType, typeMetadata);
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
        {
            return new DependencyProperty(name, propertyType, ownerType, defaultMetadata);
        }
    }

    public class DependencyObject
    {
        readonly Dictionary<DependencyProperty, object> _values = new Dictionary<DependencyProperty, object>();
        internal DependencyObject TreeParent;
        internal bool IsLive;
        internal Dictionary<string, object> NameScope;

        public CoreDispatcher Dispatcher { get { return CoreDispatcher.Current; } }

        public object GetValue(DependencyProperty dp)
        {
            object value;
            return _values.TryGetValue(dp, out value) ? value : dp.Metadata.DefaultValue;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            var old = GetValue(dp);
            _values[dp] = value;
            if (!Equals(old, value) && dp.Metadata.PropertyChangedCallback != null)
                dp.Metadata.PropertyChangedCallback(this, new DependencyPropertyChangedEventArgs { Property = dp });
        }

        internal virtual IEnumerable<DependencyObject> TreeChildren() { return Enumerable.Empty<DependencyObject>(); }

        internal void Adopt(DependencyObject child)
        {
            if (child == null) return;
            child.TreeParent = this;
            if (IsLive) child.SetLive(true);
        }

        internal void Orphan(DependencyObject child)
        {
            if (child == null || child.TreeParent != this) return;
            child.TreeParent = null;
            if (child.IsLive) child.SetLive(false);
        }

        internal void SetLive(bool live)
        {
            IsLive = live;
            if (this is FrameworkElement fe)
            {
                if (live) { fe.ApplyBindings(); Host.QueueLoaded(fe); }
                else Host.QueueUnloaded(fe);
            }
            foreach (var child in TreeChildren().ToList())
                if (child != null && child.IsLive != live) child.SetLive(live);
        }

        internal object FindInScope(string name)
        {
            for (var d = this; d != null; d = d.TreeParent)
            {
                object found;
                if (d.NameScope != null && d.NameScope.TryGetValue(name, out found)) return found;
            }
            return null;
        }
    }

    // Keeps its items' parent links: adding to a live tree makes the item live (and Loaded).
    public class TreeCollection<T> : Collection<T>
    {
        readonly DependencyObject _owner;
        internal TreeCollection(DependencyObject owner) { _owner = owner; }

        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); _owner.Adopt(item as DependencyObject); }
        protected override void SetItem(int index, T item) { _owner.Orphan(this[index] as DependencyObject); base.SetItem(index, item); _owner.Adopt(item as DependencyObject); }
        protected override void RemoveItem(int index) { var item = this[index]; base.RemoveItem(index); _owner.Orphan(item as DependencyObject); }
        protected override void ClearItems() { var items = this.ToList(); base.ClearItems(); foreach (var i in items) _owner.Orphan(i as DependencyObject); }
    }

    public class UIElement : DependencyObject
    {
        readonly Dictionary<string, List<Delegate>> _handlers = new Dictionary<string, List<Delegate>>();
        Transform _renderTransform;

        public Visibility Visibility { get; set; }
        public double Opacity { get; set; } = 1;
        public bool IsHitTestVisible { get; set; } = true;
        public Size DesiredSize { get; private set; }

        public Transform RenderTransform
        {
            get { return _renderTransform; }
            set { _renderTransform = value; }
        }

        public event TappedEventHandler Tapped { add { On("Tapped", value); } remove { Off("Tapped", value); } }
        public event PointerEventHandler PointerPressed { add { On("PointerPressed", value); } remove { Off("PointerPressed", value); } }
        public event PointerEventHandler PointerReleased { add { On("PointerReleased", value); } remove { Off("PointerReleased", value); } }
        public event PointerEventHandler PointerMoved { add { On("PointerMoved", value); } remove { Off("PointerMoved", value); } }
        public event KeyEventHandler KeyDown { add { On("KeyDown", value); } remove { Off("KeyDown", value); } }
        public event RoutedEventHandler GotFocus { add { On("GotFocus", value); } remove { Off("GotFocus", value); } }
        public event RoutedEventHandler LostFocus { add { On("LostFocus", value); } remove { Off("LostFocus", value); } }

        internal void On(string name, Delegate handler)
        {
            List<Delegate> list;
            if (!_handlers.TryGetValue(name, out list)) _handlers[name] = list = new List<Delegate>();
            list.Add(handler);
        }

        internal void Off(string name, Delegate handler)
        {
            List<Delegate> list;
            if (_handlers.TryGetValue(name, out list)) list.Remove(handler);
        }

        internal bool HasHandlers(string name)
        {
            List<Delegate> list;
            return _handlers.TryGetValue(name, out list) && list.Count > 0;
        }

        // Raises a routed event on this element and its ancestors until one marks it handled.
        internal void RaiseRouted(string name, RoutedEventArgs args)
        {
            args.OriginalSource = args.OriginalSource ?? this;
            for (DependencyObject d = this; d != null && !args.HandledCore; d = d.TreeParent)
            {
                var element = d as UIElement;
                if (element == null) continue;
                element.OnRouted(name, args);
                if (!args.HandledCore) element.Invoke(name, args);
            }
        }

        internal void Invoke(string name, object args)
        {
            List<Delegate> list;
            if (!_handlers.TryGetValue(name, out list)) return;
            foreach (var handler in list.ToList())
            {
                try { handler.DynamicInvoke(this, args); }
                catch (TargetInvocationException e) { global::System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            }
        }

        internal virtual void OnRouted(string name, RoutedEventArgs args) { }

        public void Measure(Size availableSize) { DesiredSize = MeasureOverride(availableSize); }

        internal virtual Size MeasureOverride(Size available) { return new Size(0, 0); }

        public void UpdateLayout() { }

        public bool CapturePointer(Input.Pointer value) { return true; }

        public void ReleasePointerCapture(Input.Pointer value) { }

        public GeneralTransform TransformToVisual(UIElement visual)
        {
            double x = 0, y = 0;
            for (DependencyObject d = this; d != null && d != visual; d = d.TreeParent)
            {
                if (d is FrameworkElement fe) { x += fe.Margin.Left; y += fe.Margin.Top; }
                if (d is UIElement u && u.RenderTransform is TranslateTransform t) { x += t.X; y += t.Y; }
            }
            return new GeneralTransform(x, y);
        }
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty NameProperty = DependencyProperty.Register("Name", typeof(string), typeof(FrameworkElement), null);
        object _dataContext;
        bool _hasDataContext;
        Style _style;
        internal List<Binding> Bindings;

        public string Name { get; set; }
        public object Tag { get; set; }
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public DependencyObject Parent { get { return TreeParent; } }

        public event RoutedEventHandler Loaded { add { On("Loaded", value); } remove { Off("Loaded", value); } }
        public event RoutedEventHandler Unloaded { add { On("Unloaded", value); } remove { Off("Unloaded", value); } }

        public object DataContext
        {
            get
            {
                if (_hasDataContext) return _dataContext;
                for (var d = TreeParent; d != null; d = d.TreeParent)
                    if (d is FrameworkElement fe) return fe.DataContext;
                return null;
            }
            set
            {
                _dataContext = value;
                _hasDataContext = true;
                RefreshBindings();
            }
        }

        public Style Style
        {
            get { return _style; }
            set { _style = value; value?.ApplyTo(this); }
        }

        public double ActualWidth { get { return Actual(true); } }
        public double ActualHeight { get { return Actual(false); } }

        double Actual(bool width)
        {
            var own = width ? Width : Height;
            if (!double.IsNaN(own)) return own;
            for (var d = TreeParent; d != null; d = d.TreeParent)
                if (d is FrameworkElement fe)
                {
                    var m = width ? Margin.Left + Margin.Right : Margin.Top + Margin.Bottom;
                    return Math.Max(0, (width ? fe.ActualWidth : fe.ActualHeight) - m);
                }
            var window = Window.Current;
            return window == null ? 0 : width ? window.Bounds.Width : window.Bounds.Height;
        }

        public object FindName(string name)
        {
            return FindInScope(name);
        }

        internal static IEnumerable<DependencyObject> Descendants(DependencyObject root)
        {
            foreach (var child in root.TreeChildren())
            {
                if (child == null) continue;
                yield return child;
                foreach (var d in Descendants(child)) yield return d;
            }
        }

        // Re-evaluates the bindings of this element and of every element below it.
        internal void RefreshBindings()
        {
            ApplyBindings();
            foreach (var d in Descendants(this).OfType<FrameworkElement>().ToList()) d.ApplyBindings();
        }

        internal void ApplyBindings()
        {
            if (Bindings == null) return;
            foreach (var b in Bindings) b.Apply(this);
        }

        internal override Size MeasureOverride(Size available)
        {
            var size = new Size(0, 0);
            foreach (var child in TreeChildren().OfType<UIElement>())
            {
                if (child.Visibility == Visibility.Collapsed) continue;
                child.Measure(available);
                size = new Size(Math.Max(size.Width, child.DesiredSize.Width), Math.Max(size.Height, child.DesiredSize.Height));
            }
            return Sized(size);
        }

        internal Size Sized(Size content)
        {
            var w = double.IsNaN(Width) ? content.Width : Width;
            var h = double.IsNaN(Height) ? content.Height : Height;
            return new Size(w + Margin.Left + Margin.Right, h + Margin.Top + Margin.Bottom);
        }
    }

    // A {Binding} from XAML: a path on the data context, or on a named element.
    internal sealed class Binding
    {
        internal PropertyInfo Target;
        internal string Path;
        internal string ElementName;

        internal void Apply(FrameworkElement element)
        {
            object source;
            if (ElementName != null)
            {
                source = element.FindInScope(ElementName);
                if (source == null) return;
            }
            else
            {
                source = element.DataContext;
                if (source == null) return;
            }
            var value = Evaluate(source, Path);
            if (value == null && Target.PropertyType.IsValueType) return;
            if (value != null && !Target.PropertyType.IsInstanceOfType(value))
                value = XamlReader.Convert(value.ToString(), Target.PropertyType, null);
            Target.SetValue(element, value);
        }

        internal static object Evaluate(object source, string path)
        {
            if (string.IsNullOrEmpty(path) || path == ".") return source;
            foreach (var part in path.Split('.'))
            {
                if (source == null) return null;
                var name = part;
                string index = null;
                var bracket = part.IndexOf('[');
                if (bracket >= 0)
                {
                    name = part.Substring(0, bracket);
                    index = part.Substring(bracket + 1, part.Length - bracket - 2);
                }
                if (name.Length > 0) source = source.GetType().GetProperty(name)?.GetValue(source);
                if (index != null && source != null)
                {
                    if (source is IList list) source = list[int.Parse(index)];
                    else if (source is IDictionary dict) source = dict[index];
                }
            }
            return source;
        }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get { object value; return TryGetValue(key, out value) ? value : null; }
            set { base[key] = value; }
        }
    }

    public class SetterBase : DependencyObject { }

    public sealed class Setter : SetterBase
    {
        public DependencyProperty Property { get; set; }
        public object Value { get; set; }
    }

    public sealed class SetterBaseCollection : Collection<SetterBase> { }

    [ContentProperty(Name = "Setters")]
    public sealed class Style : DependencyObject
    {
        public Style() { }
        public Style(Type targetType) { TargetType = targetType; }
        public Type TargetType { get; set; }
        public Style BasedOn { get; set; }
        public SetterBaseCollection Setters { get; } = new SetterBaseCollection();

        internal void ApplyTo(FrameworkElement element)
        {
            BasedOn?.ApplyTo(element);
            foreach (var setter in Setters.OfType<Setter>())
                XamlReader.SetMember(element, setter.Property.Name, setter.Value, null);
        }
    }

    public class FrameworkTemplate : DependencyObject
    {
        internal global::System.Xml.Linq.XElement Content;
        internal object Owner;
        internal List<ResourceDictionary> Scope;
    }

    public sealed class DataTemplate : FrameworkTemplate
    {
        public DependencyObject LoadContent() { return (DependencyObject)XamlReader.Instantiate(this); }
    }

    public sealed class VisualState : DependencyObject
    {
        public string Name { get; set; }
    }

    [ContentProperty(Name = "States")]
    public sealed class VisualStateGroup : DependencyObject
    {
        public string Name { get; set; }
        public IList<VisualState> States { get; } = new List<VisualState>();
    }

    public class VisualStateManager : DependencyObject
    {
        static readonly global::System.Runtime.CompilerServices.ConditionalWeakTable<FrameworkElement, IList<VisualStateGroup>> Groups =
            new global::System.Runtime.CompilerServices.ConditionalWeakTable<FrameworkElement, IList<VisualStateGroup>>();

        public static IList<VisualStateGroup> GetVisualStateGroups(FrameworkElement obj)
        {
            return Groups.GetValue(obj, _ => new List<VisualStateGroup>());
        }

        public static bool GoToState(Control control, string stateName, bool useTransitions) { return true; }
    }

    public class Application
    {
        public Application() { Current = this; }

        public static Application Current { get; private set; }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public event SuspendingEventHandler Suspending;

        protected virtual void OnLaunched(LaunchActivatedEventArgs args) { }

        internal void Launch(LaunchActivatedEventArgs args) { OnLaunched(args); }

        internal void Suspend(SuspendingEventArgs args) { Suspending?.Invoke(this, args); }

        public void Exit() { Host.Current?.End(0); }

        public static void Start(ApplicationInitializationCallback callback)
        {
            var args = Environment.GetCommandLineArgs();
            Environment.ExitCode = Host.RunConsole(() => callback(new ApplicationInitializationCallbackParams()), args.Length > 1 ? args[1] : "");
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            var path = global::System.IO.Path.Combine(AppContext.BaseDirectory, resourceLocator.AbsolutePath.TrimStart('/'));
            XamlReader.Load(global::System.IO.File.ReadAllText(path), component);
        }
    }

    public sealed class Window
    {
        UIElement _content;

        public static Window Current { get; internal set; }
        public Rect Bounds { get; } = new Rect(0, 0, 480, 800);
        public CoreDispatcher Dispatcher { get { return CoreDispatcher.Current; } }

        public UIElement Content
        {
            get { return _content; }
            set
            {
                if (_content != null) _content.SetLive(false);
                _content = value;
                if (value != null) value.SetLive(true);
            }
        }

        public void Activate() { }
    }

    public enum Visibility { Visible, Collapsed }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum TextWrapping { NoWrap = 1, Wrap = 2, WrapWholeWords = 3 }
    public enum FocusState { Unfocused, Pointer, Keyboard, Programmatic }
    public enum GridUnitType { Auto, Pixel, Star }

    public struct Thickness
    {
        public Thickness(double uniformLength) { Left = Top = Right = Bottom = uniformLength; }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public struct GridLength
    {
        public GridLength(double pixels) : this(pixels, GridUnitType.Pixel) { }
        public GridLength(double value, GridUnitType type) { Value = value; GridUnitType = type; }
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public static GridLength Auto { get { return new GridLength(1, GridUnitType.Auto); } }
    }

    public struct Duration
    {
        public Duration(TimeSpan timeSpan) { TimeSpan = timeSpan; }
        public TimeSpan TimeSpan { get; }
    }
}

namespace Windows.UI.Xaml.Markup
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public string Name;
    }

    public interface IXamlType
    {
        string FullName { get; }
        Type UnderlyingType { get; }
    }

    public struct XmlnsDefinition { }

    public interface IXamlMetadataProvider
    {
        IXamlType GetXamlType(Type type);
        IXamlType GetXamlType(string fullName);
        XmlnsDefinition[] GetXmlnsDefinitions();
    }

    public class XamlParseException : Exception
    {
        public XamlParseException(string message) : base(message) { }
    }
}

namespace Windows.ApplicationModel
{
    public sealed class SuspendingDeferral
    {
        internal readonly global::System.Threading.Tasks.TaskCompletionSource<bool> Done = new global::System.Threading.Tasks.TaskCompletionSource<bool>();
        public void Complete() { Done.TrySetResult(true); }
    }

    public sealed class SuspendingOperation
    {
        internal readonly List<SuspendingDeferral> Deferrals = new List<SuspendingDeferral>();

        public SuspendingDeferral GetDeferral()
        {
            var deferral = new SuspendingDeferral();
            Deferrals.Add(deferral);
            return deferral;
        }
    }

    public sealed class SuspendingEventArgs
    {
        public SuspendingOperation SuspendingOperation { get; } = new SuspendingOperation();
    }
}

namespace Windows.ApplicationModel.Activation
{
    public enum ApplicationExecutionState { NotRunning, Running, Suspended, Terminated, ClosedByUser }

    public sealed class LaunchActivatedEventArgs
    {
        public string Arguments { get; internal set; } = "";
        public string TileId { get; internal set; } = "App";
        public ApplicationExecutionState PreviousExecutionState { get; internal set; }
    }
}
