/*
 * Loads vector images stored as XAML canvas files in the app package and shows them in Viewboxes,
 * and also holds small UI helpers for animation, layout measuring, input focus, submit-button
 * state and navigation. ReadCanvas keeps each file's raw XAML text in a static cache keyed by its
 * path under Assets/Images. BuildCanvasCache preloads that cache from the resource map, and
 * GetCanvas parses the cached text into a new Canvas on each call. PopulateViewbox builds on
 * GetCanvas and can fade the result in through AnimateDouble.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.ApplicationModel.Resources.Core;
using Windows.Foundation;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Markup;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.ViewManagement;

namespace Taldeno.Util
{
    public static class GraphicsUtils
    {
        /// <summary>
        /// Keys are paths relative to Assets/Images without the .xaml extension, and values are the
        /// raw XAML text.
        /// </summary>
        private static readonly Dictionary<string, string> CanvasCache = new Dictionary<string, string>();
        private static bool _canvasCacheBuilt;

        public static SolidColorBrush GetThemeBrush(string key)
        {
            return Utils.GetResource<SolidColorBrush>(key);
        }

        public static void BuildCanvasCache()
        {
            // The flag is set before any read starts, so a repeat call returns at once even while
            // the first preload is still running.
            if (_canvasCacheBuilt) return;
            _canvasCacheBuilt = true;

            var stopwatch = new Stopwatch();
            stopwatch.Start();
            // A key ending in .../Images/Icons/Star.xaml yields Icons/Star, which matches the
            // filename form ReadCanvas expects.
            var resourcePaths = (from c in Windows.ApplicationModel.Resources.Core.ResourceManager.Current.MainResourceMap where c.Key.Contains("Images") && c.Key.EndsWith(".xaml") select Regex.Split(Regex.Split(c.Key, "/Images/")[1], ".xaml")[0]);
            foreach (var path in resourcePaths)
            {
                // Each read starts without being awaited, so this method returns before the cache
                // is filled.
                ReadCanvas(path);
            }
            stopwatch.Stop();
        }

        public static async Task<Canvas> GetCanvas(string filename)
        {
            try
            {
                // The text is parsed again on every call, so each caller gets its own Canvas. A
                // XAML element can have only one parent, so one Canvas could not be shared between
                // Viewboxes.
                var xaml = await ReadCanvas(filename);
                var canvas = (Canvas)XamlReader.Load(xaml);
                return canvas;
            }
            catch (FileNotFoundException)
            {
                // A missing asset gives null, so the Viewbox child is simply cleared.
                return null;
            }
        }

        public static async void PopulateViewbox(object sender, string filename, bool fade = false)
        {
            var viewbox = (Viewbox)sender;
            // Opacity is set to zero before the await so the image never shows at full opacity
            // before the fade starts.
            if (fade)
                viewbox.Opacity = 0;

            var viewboxReference = viewbox;
            var canvas = await GetCanvas(filename);
            viewboxReference.Child = canvas;

            if (fade)
                AnimateDouble(viewbox, "Opacity", from: 0, to: 1, ms: 500);
        }

        public static Storyboard AnimateDouble(DependencyObject element, string property, double from, double to, double ms, bool linearEasing = false, bool autoReverse = false, bool repeat = false)
        {
            var duration = new Duration(TimeSpan.FromMilliseconds(ms));
            // The storyboard and the animation share one duration.
            var sb = new Storyboard { Duration = duration };

            var da = new DoubleAnimation
            {
                From = from,
                To = to,
                Duration = duration,
                EnableDependentAnimation = true,
                AutoReverse = autoReverse
            };
            if (repeat)
            {
                sb.RepeatBehavior = RepeatBehavior.Forever;
            }
            if (!linearEasing)
            {
                // Without linearEasing, the default curve is a cubic ease-in-out.
                da.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut };
            }
            Storyboard.SetTarget(da, element);
            da.SetValue(Storyboard.TargetPropertyProperty, property);

            sb.Children.Add(da);

            // The animation starts at once, and the returned storyboard lets the caller stop or
            // watch it.
            sb.Begin();
            return sb;
        }

        private static async Task<string> ReadCanvas(string filename)
        {
            if (CanvasCache.ContainsKey(filename))
            {
                return CanvasCache[filename];
            }

            var file = await StorageFile.GetFileFromApplicationUriAsync(new Uri("ms-appx:///Assets/Images/" + filename + ".xaml"));
            using (var stream = await file.OpenStreamForReadAsync())
            {
                using (var streamReader = new StreamReader(stream))
                {
                    var xaml = await streamReader.ReadToEndAsync();

                    // The key is checked again because another read of the same file may have
                    // finished during the awaits above.
                    if (!CanvasCache.ContainsKey(filename))
                    {
                        CanvasCache.Add(filename, xaml);
                    }
                    return xaml;
                }
            }
        }

        public static Point GetPosition(UIElement element, UIElement ancestor)
        {
            // This gives the element's top-left corner in the ancestor's coordinates.
            return element.TransformToVisual(ancestor).TransformPoint(new Point(0, 0));
        }

        public static void Measure(UIElement element, double width = double.PositiveInfinity)
        {
            // Height is left unbounded, so DesiredSize then reports the element's natural height
            // for the given width.
            element.Measure(new Size(width, double.PositiveInfinity));
        }

        /// <summary>
        /// Siblings are scanned in child order, and the first empty TextBox or PasswordBox gets
        /// focus, which can be fe itself. The method returns false when every box is filled.
        /// </summary>
        public static bool FocusNextInputBox(FrameworkElement fe)
        {
            foreach (var o in Utils.GetChildren(fe.Parent))
            {
                if (o is TextBox)
                {
                    var tb = (TextBox)o;
                    if (string.IsNullOrEmpty(tb.Text))
                    {
                        tb.Focus(FocusState.Programmatic);
                        return true;
                    }
                }
                else if (o is PasswordBox)
                {
                    var pb = (PasswordBox)o;
                    if (string.IsNullOrEmpty(pb.Password))
                    {
                        pb.Focus(FocusState.Programmatic);
                        return true;
                    }
                }
            }
            return false;
        }

        public static void SetChromeColors(object backgroundBrush, bool darkForeground = false, bool transparent = true)
        {
        }

        public static void EnableDisableSubmit(FrameworkElement sender)
        {
            var parent = (FrameworkElement)(sender.Parent);
            var allHaveText = true;

            foreach (TextBox tb in Utils.FindElements<TextBox>(parent))
            {
                // A text box holding only whitespace counts as empty. Passwords are not trimmed.
                if (string.IsNullOrEmpty(tb.Text?.Trim()))
                {
                    allHaveText = false;
                    break;
                }
            }

            // Password boxes are checked only when all text boxes have passed.
            if (allHaveText)
            {
                foreach (PasswordBox pb in Utils.FindElements<PasswordBox>(parent))
                {
                    if (string.IsNullOrEmpty(pb.Password))
                    {
                        allHaveText = false;
                        break;
                    }
                }
            }

            var submitButton = (Button)Utils.FindTag(parent, "submitButton");
            submitButton.IsEnabled = allHaveText;
        }

        public static void ClearBackStack(Frame frame)
        {
            frame.BackStack.Clear();
        }

        public static void InsertScrollViewer(Grid container)
        {
            var sv = new ScrollViewer();
            var sibling = container.Children[0];
            // The child is removed first, because it cannot become the viewer's content while it
            // still has a parent. Only the first child is wrapped, and the viewer is added at the
            // end of Children.
            container.Children.Remove(sibling);
            container.Children.Add(sv);
            sv.Content = sibling;
        }
    }
}
