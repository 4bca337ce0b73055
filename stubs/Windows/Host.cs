// Stand-in for the Windows Runtime: the host that runs the app on one dispatcher thread, with the
// console as its screen and finger. After each command, once the dispatcher is idle, it prints the
// page and every visible element that shows text or takes input; commands come from standard input
// (or, for tests, from Do on another thread).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.Phone.UI.Input;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.StartScreen;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;

namespace Windows.UI.Xaml
{
    internal sealed partial class Host
    {
        internal static Action<string> Output = Console.WriteLine;
        internal static Host Current;
        internal static int Pending;

        readonly object _gate = new object();
        readonly Queue<Action> _work = new Queue<Action>();
        readonly Queue<Action> _idleWork = new Queue<Action>();
        readonly Queue<(object Command, int Seq)> _commands = new Queue<(object, int)>();
        readonly List<FrameworkElement> _loaded = new List<FrameworkElement>();
        internal readonly List<(MessageDialog Dialog, TaskCompletionSource<IUICommand> Result)> Dialogs = new List<(MessageDialog, TaskCompletionSource<IUICommand>)>();
        readonly string _dataFolder;
        string _reminders = "reminders: none";
        DispatcherContext _context;
        Thread _thread;
        int _activity, _seq, _doneSeq = -2, _exitCode;
        bool _needsPrint, _inputEnded, _ended;
        Exception _crash;

        internal string Screen { get; private set; } = "";
        internal readonly List<string> Log = new List<string>();
        internal bool Ended { get { return _ended; } }

        Host(string dataFolder) { _dataFolder = dataFolder; }

        // Prints one line of the host's output (what the stand-in shows of mail, launches, tiles).
        internal static void Print(string line)
        {
            var host = Current;
            if (host != null) lock (host.Log) host.Log.Add(line);
            Output(line);
        }

        internal static int RunConsole(Action build, string arguments)
        {
            var host = new Host(ApplicationData.Folder);
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) host.Enqueue(line);
                lock (host._gate) { host._inputEnded = true; Monitor.PulseAll(host._gate); }
            }) { IsBackground = true };
            reader.Start();
            host.Run(build, arguments);
            if (host._crash != null) Console.Error.WriteLine("crash: " + host._crash);
            return host._exitCode;
        }

        // Starts the app on a thread of its own (as tests do) and waits until its first screen is shown.
        internal static Host Launch(Func<Application> create, string dataFolder, string arguments = "")
        {
            var host = new Host(dataFolder);
            Output = _ => { };
            host._thread = new Thread(() => host.Run(() => create(), arguments)) { IsBackground = true, Name = "dispatcher" };
            host._thread.Start();
            host.Wait(-1);
            return host;
        }

        // Runs one console command on the dispatcher and answers the screen printed once it is idle.
        internal string Do(string command)
        {
            Wait(Enqueue(command));
            return Screen;
        }

        // Runs code on the dispatcher thread, as a command, and answers its result once the dispatcher is idle.
        internal T Call<T>(Func<T> func)
        {
            var result = default(T);
            Wait(Enqueue(new Action(() => result = func())));
            return result;
        }

        int Enqueue(object command)
        {
            lock (_gate)
            {
                _commands.Enqueue((command, _seq));
                Monitor.PulseAll(_gate);
                return _seq++;
            }
        }

        void Wait(int seq)
        {
            lock (_gate)
            {
                var until = DateTime.UtcNow.AddSeconds(60);
                while (_doneSeq < seq && !_ended && DateTime.UtcNow < until) Monitor.Wait(_gate, 100);
            }
            if (_crash != null) throw new InvalidOperationException("The app crashed", _crash);
            if (!_ended && _doneSeq < seq) throw new TimeoutException("The app did not get idle");
        }

        void Run(Action build, string arguments)
        {
            Current = this;
            Pending = 0;
            _context = new DispatcherContext(this);
            SynchronizationContext.SetSynchronizationContext(_context);
            Window.Current = new Window();
            FocusManager.Focused = null;
            HardwareButtons.Reset();
            InputPane.Reset();
            Windows.UI.Notifications.ToastNotificationManager.Reset();
            ApplicationData.Open(_dataFolder);
            var marker = Path.Combine(_dataFolder, ".terminated");
            var previous = File.Exists(marker) ? ApplicationExecutionState.Terminated : ApplicationExecutionState.NotRunning;
            File.Delete(marker);
            Post(() =>
            {
                build();
                Application.Current.Launch(new LaunchActivatedEventArgs { Arguments = arguments ?? "", PreviousExecutionState = previous });
            });
            _needsPrint = true;
            Loop();
            lock (_gate) { _ended = true; Monitor.PulseAll(_gate); }
            if (Current == this) Current = null;
        }

        internal void Post(Action action)
        {
            lock (_gate) { _work.Enqueue(action); _activity++; Monitor.PulseAll(_gate); }
        }

        internal void PostIdle(Action action)
        {
            lock (_gate) { _idleWork.Enqueue(action); _activity++; Monitor.PulseAll(_gate); }
        }

        internal static void QueueLoaded(FrameworkElement element)
        {
            var host = Current;
            if (host == null) return;
            host._loaded.Add(element);
            if (host._loaded.Count == 1) host.Post(host.RaiseLoaded);
        }

        internal static void QueueUnloaded(FrameworkElement element)
        {
            var host = Current;
            if (host == null) return;
            host._loaded.Remove(element);
            host.Post(() => { if (!element.IsLive) element.Invoke("Unloaded", new RoutedEventArgs { OriginalSource = element }); });
        }

        void RaiseLoaded()
        {
            while (_loaded.Count > 0)
            {
                var element = _loaded[0];
                _loaded.RemoveAt(0);
                if (element.IsLive) element.Invoke("Loaded", new RoutedEventArgs { OriginalSource = element });
            }
        }

        // Marks that the screen changed (a navigation or a dialog), so it is printed at the next idle.
        internal static void Changed()
        {
            var host = Current;
            if (host != null) host._needsPrint = true;
        }

        internal void End(int exitCode)
        {
            lock (_gate) { _ended = true; _exitCode = exitCode; Monitor.PulseAll(_gate); }
        }

        void Loop()
        {
            var quietSince = DateTime.MaxValue;
            while (true)
            {
                Action item = null;
                lock (_gate)
                {
                    if (_ended) return;
                    if (_work.Count > 0) item = _work.Dequeue();
                    else if (_idleWork.Count > 0) item = _idleWork.Dequeue();
                }
                if (item != null)
                {
                    quietSince = DateTime.MaxValue;
                    if (!Execute(item)) return;
                    continue;
                }

                lock (_gate)
                {
                    var pending = Volatile.Read(ref Pending) > 0;
                    if (pending || (_context.Outstanding > 0 && Dialogs.Count == 0))
                    {
                        if (quietSince == DateTime.MaxValue) quietSince = DateTime.UtcNow;
                        if (DateTime.UtcNow - quietSince < TimeSpan.FromSeconds(pending ? 100 : 15))
                        {
                            Monitor.Wait(_gate, 10);
                            continue;
                        }
                    }
                    var activity = _activity;
                    Monitor.Wait(_gate, 40);
                    if (_activity != activity || _work.Count > 0 || _idleWork.Count > 0) continue;
                }

                quietSince = DateTime.MaxValue;
                if (_needsPrint)
                {
                    _needsPrint = false;
                    Screen = Render();
                    Output(Screen);
                    var reminders = Windows.UI.Notifications.ToastNotificationManager.Describe();
                    if (reminders != _reminders) Print(_reminders = reminders);
                }
                (object Command, int Seq) next;
                lock (_gate)
                {
                    _doneSeq = _seq - _commands.Count - 1;
                    Monitor.PulseAll(_gate);
                    if (_commands.Count == 0)
                    {
                        if (_inputEnded && _thread == null) return;
                        Monitor.Wait(_gate, 50);
                        continue;
                    }
                    next = _commands.Dequeue();
                }
                _needsPrint = true;
                if (next.Command is Action call)
                {
                    if (!Execute(call)) return;
                    continue;
                }
                Output("> " + next.Command);
                if (!Execute(() => Command((string)next.Command))) return;
            }
        }

        bool Execute(Action item)
        {
            try
            {
                item();
                return true;
            }
            catch (Exception e)
            {
                _crash = e;
                Output("crash: " + e.GetType().Name + ": " + e.Message);
                End(1);
                return false;
            }
        }

        void Command(string line)
        {
            var parts = line.Trim().Split(new[] { ' ' }, 2);
            var verb = parts[0];
            var rest = parts.Length > 1 ? parts[1].Trim() : "";
            switch (verb)
            {
                case "tap": Tap(rest); break;
                case "type":
                    {
                        var p = rest.Split(new[] { ' ' }, 2);
                        var target = Find(p[0]);
                        var text = p.Length > 1 ? p[1] : "";
                        if (target is TextBox tb) { tb.Focus(FocusState.Keyboard); tb.Text = text; }
                        else if (target is PasswordBox pb) { pb.Focus(FocusState.Keyboard); pb.Password = text; }
                        else Print("no text box: " + p[0]);
                        break;
                    }
                case "enter":
                    {
                        var target = Find(rest) as UIElement;
                        if (target == null) { Print("not found: " + rest); break; }
                        (target as Control)?.Focus(FocusState.Keyboard);
                        target.RaiseRouted("KeyDown", new KeyRoutedEventArgs { Key = Windows.System.VirtualKey.Enter });
                        break;
                    }
                case "item":
                    {
                        var p = rest.Split(' ');
                        var list = Shown(Window.Current.Content).OfType<ListViewBase>().FirstOrDefault(l => l.Name == p[0]);
                        int index;
                        if (list == null || p.Length < 2 || !int.TryParse(p[1], out index) || index < 0 || index >= list.Containers.Count) { Print("no such item: " + rest); break; }
                        if (!Usable(list.Containers[index])) { Print("disabled: " + rest); break; }
                        list.Click(list.Containers[index]);
                        break;
                    }
                case "pivot":
                    {
                        var pivot = Shown(Window.Current.Content).OfType<Pivot>().FirstOrDefault();
                        int index;
                        if (pivot == null || !int.TryParse(rest, out index) || index < 0 || index >= pivot.Containers.Count) { Print("no such pivot item: " + rest); break; }
                        if (!Usable(pivot)) { Print("disabled: pivot"); break; }
                        pivot.SelectedIndex = index;
                        break;
                    }
                case "choose":
                    {
                        if (Dialogs.Count == 0) { Print("no dialog"); break; }
                        var command = Dialogs[0].Dialog.Commands.FirstOrDefault(c => string.Equals(c.Label, rest, StringComparison.OrdinalIgnoreCase));
                        if (command == null) { Print("no such command: " + rest); break; }
                        CloseDialog(command);
                        break;
                    }
                case "back":
                    if (Dialogs.Count > 0)
                    {
                        var dialog = Dialogs[0].Dialog;
                        var index = (int)dialog.CancelCommandIndex;
                        CloseDialog(index < dialog.Commands.Count ? dialog.Commands[index] : null);
                    }
                    else HardwareButtons.RaiseBackPressed();
                    break;
                case "tile":
                    {
                        var arguments = SecondaryTile.ArgumentsOf(rest);
                        if (arguments == null) { Print("no such tile: " + rest); break; }
                        Application.Current.Launch(new LaunchActivatedEventArgs { Arguments = arguments, TileId = rest, PreviousExecutionState = ApplicationExecutionState.Running });
                        break;
                    }
                case "suspend":
                    {
                        var args = new SuspendingEventArgs();
                        Interlocked.Increment(ref Pending);
                        Application.Current.Suspend(args);
                        Task.WhenAll(args.SuspendingOperation.Deferrals.Select(d => d.Done.Task)).ContinueWith(_ => Post(() =>
                        {
                            Interlocked.Decrement(ref Pending);
                            File.WriteAllText(Path.Combine(_dataFolder, ".terminated"), "");
                            Print("suspended");
                            End(0);
                        }));
                        break;
                    }
                case "look": break;
                case "quit": End(0); break;
                default: Print("commands: tap <name|label>, type <name> <text>, enter <name>, item <list> <index>, pivot <index>, choose <command>, back, tile <tileId>, suspend, look, quit"); break;
            }
        }

        internal Task<IUICommand> ShowDialog(MessageDialog dialog)
        {
            var result = new TaskCompletionSource<IUICommand>();
            if (dialog.Commands.Count == 0) dialog.Commands.Add(new UICommand("Close"));
            Dialogs.Add((dialog, result));
            _needsPrint = true;
            return result.Task;
        }

        void CloseDialog(IUICommand command)
        {
            var open = Dialogs[0];
            Dialogs.RemoveAt(0);
            command?.Invoked?.Invoke(command);
            open.Result.SetResult(command);
        }

        void Tap(string target)
        {
            var element = Find(target) as UIElement;
            if (element == null) { Print("not found: " + target); return; }
            if (!Usable(element)) { Print("disabled: " + target); return; }
            var pointer = new Pointer();
            element.RaiseRouted("PointerPressed", new PointerRoutedEventArgs { Pointer = pointer });
            element.RaiseRouted("PointerReleased", new PointerRoutedEventArgs { Pointer = pointer });
            element.RaiseRouted("Tapped", new TappedRoutedEventArgs());
        }

        // An element takes input when it and its ancestors are enabled and hit-testable.
        static bool Usable(DependencyObject d)
        {
            for (; d != null; d = d.TreeParent)
            {
                if (d is Control c && !c.IsEnabled) return false;
                if (d is UIElement u && !u.IsHitTestVisible) return false;
            }
            return true;
        }

        object Find(string target)
        {
            var shown = Shown(Window.Current.Content).ToList();
            return shown.OfType<FrameworkElement>().FirstOrDefault(e => e.Name == target)
                ?? shown.FirstOrDefault(e => Label(e) == target);
        }

        static bool IsShown(DependencyObject d)
        {
            if (d is UIElement u)
            {
                if (u.Visibility == Visibility.Collapsed || u.Opacity <= 0) return false;
                var bounds = Window.Current.Bounds;
                if (u.RenderTransform is TranslateTransform t && (Math.Abs(t.X) >= bounds.Width || Math.Abs(t.Y) >= bounds.Height)) return false;
            }
            return true;
        }

        // Every element shown on the screen, in tree order: of a pivot only its selected item.
        internal static IEnumerable<DependencyObject> Shown(DependencyObject root)
        {
            if (root == null || !IsShown(root)) yield break;
            yield return root;
            var children = root is Pivot p ? p.Containers.Where((c, i) => i == p.SelectedIndex) : root.TreeChildren();
            foreach (var child in children.ToList())
                foreach (var d in Shown(child)) yield return d;
        }

        static string Text(DependencyObject d)
        {
            return string.Join(" ", Shown(d).Select(x => x is TextBlock t ? t.Text : x is Run r ? r.Text : null).Where(s => !string.IsNullOrEmpty(s)));
        }

        static string Label(DependencyObject d)
        {
            switch (d)
            {
                case AppBarButton a: return a.Label;
                case ContentControl c when d is ButtonBase: return c.Content as string ?? (c.Content is DependencyObject o ? Text(o) : c.Content?.ToString());
                case ToggleSwitch s: return s.Header?.ToString();
                case TextBlock t: return t.Text;
                case Viewbox v: return v.Tag as string;
                case TextBox b: return b.PlaceholderText;
                case PasswordBox b: return b.PlaceholderText;
                default: return null;
            }
        }

        internal string Render()
        {
            var sb = new StringBuilder();
            var frame = Window.Current.Content as Frame;
            sb.AppendLine("== " + (frame?.Content?.GetType().Name ?? "(empty)") + " ==");
            Render(Window.Current.Content, sb, "");
            foreach (var (dialog, _) in Dialogs.Take(1))
            {
                sb.AppendLine("dialog: " + string.Join(" | ", new[] { dialog.Title, dialog.Content }.Where(s => !string.IsNullOrEmpty(s))));
                sb.AppendLine("  choose: " + string.Join(" | ", dialog.Commands.Select(c => c.Label)));
            }
            return sb.ToString().TrimEnd();
        }

        static void Render(DependencyObject d, StringBuilder sb, string indent)
        {
            if (d == null || !IsShown(d)) return;
            var fe = d as FrameworkElement;
            var name = string.IsNullOrEmpty(fe?.Name) ? "" : " " + fe.Name;
            var state = Usable(d) ? "" : " (disabled)";
            switch (d)
            {
                case CheckBox c: Line(sb, indent, "check" + name, (c.IsChecked == true ? "[x] " : "[ ] ") + Label(c) + state); return;
                case RadioButton r: Line(sb, indent, "radio" + name, (r.IsChecked == true ? "(o) " : "( ) ") + Label(r) + state); return;
                case ButtonBase b: Line(sb, indent, "button" + name, Label(b) + state); return;
                case ToggleSwitch s: Line(sb, indent, "toggle" + name, Label(s) + (s.IsOn ? ": on" : ": off") + state); return;
                case TextBox t: Line(sb, indent, "textbox" + name, (t.Text.Length > 0 ? "\"" + t.Text + "\"" : "(" + t.PlaceholderText + ")") + state); return;
                case PasswordBox p: Line(sb, indent, "password" + name, (p.Password.Length > 0 ? new string('*', p.Password.Length) : "(" + p.PlaceholderText + ")") + state); return;
                case RichTextBlock r:
                    var inline = Inline(r);
                    if (inline.Trim().Length > 0) Line(sb, indent, "text" + name, inline.TrimEnd());
                    return;
                case TextBlock t:
                    if (!string.IsNullOrEmpty(t.Text)) Line(sb, indent, "text" + name, t.Text);
                    return;
                case Viewbox v when v.Tag is string tag && tag.Length > 0:
                    Line(sb, indent, "icon", tag);
                    break;
                case Pivot p:
                    Line(sb, indent, "pivot" + name, string.Join(" | ", p.Containers.Select((c, i) => "[" + i + "] " + Text(((PivotItem)c).HeaderElement) + (i == p.SelectedIndex ? " *" : ""))) + state);
                    if (p.SelectedIndex >= 0 && p.SelectedIndex < p.Containers.Count) Render(p.Containers[p.SelectedIndex], sb, indent);
                    return;
                case ItemsControl items:
                    if (name.Length > 0) Line(sb, indent, "list" + name, state.Trim());
                    for (var i = 0; i < items.Containers.Count; i++)
                    {
                        var inner = new StringBuilder();
                        Render(items.Containers[i], inner, indent + "    ");
                        var text = inner.ToString();
                        sb.AppendLine(indent + "  [" + i + "]" + (text.Length > 0 ? " " + text.TrimStart().TrimEnd('\n', '\r').Replace("\n" + indent + "    ", "\n" + indent + "      ") : ""));
                    }
                    return;
            }
            foreach (var child in d.TreeChildren().ToList()) Render(child, sb, indent);
        }

        // The text of a rich text block: tappable words as _word_, buttons as [label].
        static string Inline(DependencyObject d)
        {
            if (d is ButtonBase b) return IsShown(b) ? "[" + Label(b) + "] " : "";
            if (d is TextBlock t) return !IsShown(t) ? "" : t.HasHandlers("Tapped") ? "_" + t.Text + "_" : t.Text;
            if (d is Run run) return run.Text;
            return IsShown(d) ? string.Concat(d.TreeChildren().Select(Inline)) : "";
        }

        static void Line(StringBuilder sb, string indent, string kind, string text)
        {
            sb.AppendLine(indent + kind + ": " + text?.Replace('\u00A0', ' '));
        }

        sealed class DispatcherContext : SynchronizationContext
        {
            readonly Host _host;
            int _outstanding;
            internal DispatcherContext(Host host) { _host = host; }
            internal int Outstanding { get { return Volatile.Read(ref _outstanding); } }
            public override void Post(SendOrPostCallback d, object state) { _host.Post(() => d(state)); }
            public override void Send(SendOrPostCallback d, object state) { d(state); }
            public override void OperationStarted() { Interlocked.Increment(ref _outstanding); }
            public override void OperationCompleted() { Interlocked.Decrement(ref _outstanding); lock (_host._gate) Monitor.PulseAll(_host._gate); }
            public override SynchronizationContext CreateCopy() { return this; }
        }
    }
}

namespace Windows.UI.Core
{
    public enum CoreDispatcherPriority { Idle = -2, Low = -1, Normal = 0, High = 1 }
    public delegate void DispatchedHandler();
    public delegate void IdleDispatchedHandler(IdleDispatchedHandlerArgs e);

    public sealed class IdleDispatchedHandlerArgs
    {
        /// <summary>
        /// Always true in this stub, where the real property reports whether the dispatcher is
        /// actually idle.
        /// </summary>
        public bool IsDispatcherIdle { get { return true; } }
    }

    public sealed class CoreDispatcher
    {
        internal static readonly CoreDispatcher Current = new CoreDispatcher();

        /// <summary>
        /// True on any thread that has a synchronization context, unlike the real dispatcher, which
        /// checks for its own thread.
        /// </summary>
        public bool HasThreadAccess { get { return SynchronizationContext.Current != null; } }

        public Windows.Foundation.IAsyncAction RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            var done = new TaskCompletionSource<object>();
            // The priority is ignored, so every callback joins the one queue in posting order.
            Windows.UI.Xaml.Host.Current.Post(() => { try { agileCallback(); } finally { done.SetResult(null); } });
            return global::System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(_ => (Task)done.Task);
        }

        public Windows.Foundation.IAsyncAction RunIdleAsync(IdleDispatchedHandler agileCallback)
        {
            var done = new TaskCompletionSource<object>();
            // Idle callbacks run only once the regular queue is empty, and the arguments always
            // claim the dispatcher is idle.
            Windows.UI.Xaml.Host.Current.PostIdle(() => { try { agileCallback(new IdleDispatchedHandlerArgs()); } finally { done.SetResult(null); } });
            return global::System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(_ => (Task)done.Task);
        }
    }
}

namespace Windows.UI.Popups
{
    public delegate void UICommandInvokedHandler(IUICommand command);

    public interface IUICommand
    {
        string Label { get; set; }
        UICommandInvokedHandler Invoked { get; set; }
        object Id { get; set; }
    }

    public sealed class UICommand : IUICommand
    {
        public UICommand() { }
        public UICommand(string label) { Label = label; }
        public UICommand(string label, UICommandInvokedHandler action) : this(label) { Invoked = action; }
        public UICommand(string label, UICommandInvokedHandler action, object commandId) : this(label, action) { Id = commandId; }
        public string Label { get; set; }
        public UICommandInvokedHandler Invoked { get; set; }
        public object Id { get; set; }
    }

    public sealed class MessageDialog
    {
        public MessageDialog(string content) : this(content, "") { }
        public MessageDialog(string content, string title) { Content = content; Title = title; }
        public string Content { get; set; }
        public string Title { get; set; }
        public IList<IUICommand> Commands { get; } = new List<IUICommand>();
        public uint CancelCommandIndex { get; set; } = uint.MaxValue;
        public uint DefaultCommandIndex { get; set; }

        public Windows.Foundation.IAsyncOperation<IUICommand> ShowAsync()
        {
            // A second dialog is queued behind the first here, while the real ShowAsync throws if
            // a dialog is already open.
            var shown = Windows.UI.Xaml.Host.Current.ShowDialog(this);
            return global::System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(_ => shown);
        }
    }
}

namespace Windows.UI.ViewManagement
{
    public sealed class InputPaneVisibilityEventArgs
    {
        public Windows.Foundation.Rect OccludedRect { get; internal set; }
    }

    public sealed class InputPane
    {
        static InputPane _current = new InputPane();
        internal bool Shown;

        public static InputPane GetForCurrentView() { return _current; }
        internal static void Reset() { _current = new InputPane(); }

        /// <summary>
        /// A fixed rectangle while the pane is shown and an empty one otherwise, unlike the real
        /// input pane, which reports where the keyboard actually covers the view.
        /// </summary>
        public Windows.Foundation.Rect OccludedRect { get { return Shown ? new Windows.Foundation.Rect(0, 480, 480, 320) : new Windows.Foundation.Rect(); } }
        public event Windows.Foundation.TypedEventHandler<InputPane, InputPaneVisibilityEventArgs> Showing;
        public event Windows.Foundation.TypedEventHandler<InputPane, InputPaneVisibilityEventArgs> Hiding;

        internal void Show(bool show)
        {
            if (show == Shown) return;
            Shown = show;
            var args = new InputPaneVisibilityEventArgs { OccludedRect = OccludedRect };
            (show ? Showing : Hiding)?.Invoke(this, args);
        }
    }

    public sealed class StatusBar
    {
        static readonly StatusBar Instance = new StatusBar();
        public static StatusBar GetForCurrentView() { return Instance; }
        /// <summary>
        /// Does nothing and completes at once, unlike the real call, which hides the status bar.
        /// </summary>
        public Windows.Foundation.IAsyncAction HideAsync() { return global::System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(_ => Task.CompletedTask); }
    }
}

namespace Windows.Phone.UI.Input
{
    public sealed class BackPressedEventArgs
    {
        public bool Handled { get; set; }
    }

    public static class HardwareButtons
    {
        public static event EventHandler<BackPressedEventArgs> BackPressed;
        internal static void Reset() { BackPressed = null; }

        internal static void RaiseBackPressed()
        {
            var args = new BackPressedEventArgs();
            foreach (EventHandler<BackPressedEventArgs> handler in BackPressed?.GetInvocationList() ?? new Delegate[0])
            {
                handler(null, args);
            }
            // An unhandled back press only prints a line here, while the real phone leaves the
            // app.
            if (!args.Handled) Windows.UI.Xaml.Host.Print("back: not handled");
        }
    }
}
