// Stand-in for the Windows Runtime: colours, brushes, transforms, shapes, text elements, images and
// animations of Windows.UI.Xaml. Nothing is drawn; an animation sets its target property to its end
// value at once and reports Completed after its duration.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI.Xaml.Markup;
using Windows.UI.Xaml.Media;

namespace Windows.UI
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b) { return new Color { A = a, R = r, G = g, B = b }; }

        public override string ToString() { return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B); }
    }

    public static class Colors
    {
        public static Color Transparent { get { return Color.FromArgb(0, 255, 255, 255); } }
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
    }
}

namespace Windows.UI.Xaml.Media
{
    public enum Stretch { None, Fill, Uniform, UniformToFill }

    public class Brush : DependencyObject { }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
        public override string ToString() { return Color.ToString(); }
    }

    public class GeneralTransform : DependencyObject
    {
        readonly Point _offset;
        internal GeneralTransform() { }
        internal GeneralTransform(double x, double y) { _offset = new Point(x, y); }
        /// <summary>
        /// Only the internal offset is added; a TranslateTransform's X and Y are ignored here,
        /// unlike Windows, where TransformPoint applies them.
        /// </summary>
        public Point TransformPoint(Point point) { return new Point(point.X + _offset.X, point.Y + _offset.Y); }
    }

    public class Transform : GeneralTransform { }

    public sealed class TranslateTransform : Transform
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class ImageSource : DependencyObject { }

    public sealed class DoubleCollection : List<double> { }

    public sealed class PointCollection : List<Point> { }

    public static class VisualTreeHelper
    {
        public static int GetChildrenCount(DependencyObject reference) { return reference.TreeChildren().Count(); }
        public static DependencyObject GetChild(DependencyObject reference, int childIndex) { return reference.TreeChildren().ElementAt(childIndex); }
        public static DependencyObject GetParent(DependencyObject reference) { return reference.TreeParent; }
    }
}

namespace Windows.UI.Xaml.Media.Imaging
{
    public class BitmapSource : ImageSource { }

    public sealed class BitmapImage : BitmapSource
    {
        public BitmapImage() { }
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }
        public Uri UriSource { get; set; }
    }
}

namespace Windows.UI.Xaml.Shapes
{
    public class Shape : FrameworkElement
    {
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; } = 1;
        public DoubleCollection StrokeDashArray { get; set; }
    }

    public sealed class Line : Shape
    {
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
    }

    public sealed class Polygon : Shape
    {
        public PointCollection Points { get; set; } = new PointCollection();
    }

    public sealed class Path : Shape { }
}

namespace Windows.UI.Xaml.Documents
{
    public abstract class TextElement : DependencyObject
    {
        public Brush Foreground { get; set; }
    }

    public abstract class Inline : TextElement { }

    [ContentProperty(Name = "Text")]
    public sealed class Run : Inline
    {
        public string Text { get; set; } = "";
    }

    [ContentProperty(Name = "Child")]
    public sealed class InlineUIContainer : Inline
    {
        UIElement _child;

        public UIElement Child
        {
            get { return _child; }
            set { Orphan(_child); _child = value; Adopt(value); }
        }

        internal override IEnumerable<DependencyObject> TreeChildren() { if (_child != null) yield return _child; }
    }

    public abstract class Block : TextElement { }

    [ContentProperty(Name = "Inlines")]
    public sealed class Paragraph : Block
    {
        public Paragraph() { Inlines = new InlineCollection(this); }
        public InlineCollection Inlines { get; }
        internal override IEnumerable<DependencyObject> TreeChildren() { return Inlines; }
    }

    public sealed class InlineCollection : TreeCollection<Inline>
    {
        internal InlineCollection(DependencyObject owner) : base(owner) { }
    }

    public sealed class BlockCollection : TreeCollection<Block>
    {
        internal BlockCollection(DependencyObject owner) : base(owner) { }
    }
}

namespace Windows.UI.Xaml.Media.Animation
{
    public enum EasingMode { EaseOut, EaseIn, EaseInOut }

    public struct RepeatBehavior
    {
        public double Count { get; set; }
        internal bool IsForever { get; private set; }
        public static RepeatBehavior Forever { get { return new RepeatBehavior { IsForever = true }; } }
    }

    public class EasingFunctionBase : DependencyObject
    {
        public EasingMode EasingMode { get; set; }
    }

    public sealed class CubicEase : EasingFunctionBase { }

    public class Timeline : DependencyObject
    {
        public Duration Duration { get; set; }
        public bool AutoReverse { get; set; }
        public RepeatBehavior RepeatBehavior { get; set; }
        public event EventHandler<object> Completed;
        internal void RaiseCompleted() { Completed?.Invoke(this, null); }
    }

    public sealed class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
        public bool EnableDependentAnimation { get; set; }
        public EasingFunctionBase EasingFunction { get; set; }
    }

    public sealed class TimelineCollection : Collection<Timeline> { }

    [ContentProperty(Name = "Children")]
    public sealed class Storyboard : Timeline
    {
        public static readonly DependencyProperty TargetPropertyProperty = DependencyProperty.RegisterAttached("TargetProperty", typeof(string), typeof(Storyboard), null);
        static readonly DependencyProperty TargetProperty = DependencyProperty.RegisterAttached("Target", typeof(DependencyObject), typeof(Storyboard), null);
        int _run;

        public TimelineCollection Children { get; } = new TimelineCollection();

        public static void SetTarget(Timeline timeline, DependencyObject target) { timeline.SetValue(TargetProperty, target); }


        /// <summary>
        /// Only DoubleAnimation children with a To value act, and that value is set at once by
        /// reflection on the CLR property whose name equals the TargetProperty string, so a path
        /// such as "(UIElement.Opacity)" sets nothing; Windows instead animates the value over the
        /// duration. Completed fires only when a host is present, after the storyboard's duration
        /// or else its longest child's, and only if neither Stop nor a later Begin bumped _run
        /// meanwhile.
        /// </summary>
        public void Begin()
        {
            var run = ++_run;
            foreach (var animation in Children.OfType<DoubleAnimation>())
            {
                var target = animation.GetValue(TargetProperty);
                var path = (string)animation.GetValue(TargetPropertyProperty);
                if (target != null && path != null && animation.To.HasValue)
                    target.GetType().GetProperty(path)?.SetValue(target, animation.To.Value);
            }
            if (RepeatBehavior.IsForever) return;
            var host = Host.Current;
            if (host == null) return;
            var duration = Duration.TimeSpan > TimeSpan.Zero ? Duration.TimeSpan : Children.Select(c => c.Duration.TimeSpan).DefaultIfEmpty().Max();
            Interlocked.Increment(ref Host.Pending);
            Task.Delay(duration).ContinueWith(_ => host.Post(() =>
            {
                Interlocked.Decrement(ref Host.Pending);
                if (run != _run) return;
                RaiseCompleted();
                foreach (var child in Children) child.RaiseCompleted();
            }));
        }

        /// <summary>
        /// Stop only keeps the pending Completed from firing, and values set by Begin stay; in
        /// Windows, Stop returns the animated properties to their earlier values.
        /// </summary>
        public void Stop() { _run++; }

        /// <summary>
        /// Empty body here, while in Windows Seek moves the storyboard to the offset.
        /// </summary>
        public void Seek(TimeSpan offset) { }
    }

    public class Transition : DependencyObject { }

    public sealed class NavigationThemeTransition : Transition { }

    public sealed class TransitionCollection : Collection<Transition> { }

    public class NavigationTransitionInfo : DependencyObject { }
}
