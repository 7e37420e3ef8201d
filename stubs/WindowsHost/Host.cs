// Stand-in for the MAUI Windows host (src/WinUI), which needs Windows and the MAUI workload. It does
// the host's part and no more: it starts the real app through MauiProgram.CreateMauiApp(), gives it a
// UI thread with working timers, a window and a cache folder, prints the current page as text and
// passes typed commands on as typing, taps, alert answers, focus changes and links. It holds no app
// logic: everything it prints comes from the app's pages and view models.
using System.Collections.Concurrent;
using System.Diagnostics.Tracing;
using System.Reflection;
using System.Text;
using ELRANO.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace WindowsHost;

public sealed class Host
{
    private const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";

    private readonly Loop _loop = new();
    private readonly List<InputView> _inputs = new();
    private readonly List<Button> _buttons = new();
    private Window _window = null!;
    private AlertArguments? _alert;
    private TaskCompletionSource<bool>? _alertAnswer;
    private TimeSpan _pendingWait;

    /// <summary>Starts the app as the Windows host does: UI thread, app, window, handlers, activation.</summary>
    public static Host Start()
    {
        var host = new Host();
        DispatcherProvider.SetCurrent(host._loop);
        host._loop.Invoke(host.Boot);
        host.Settle();
        return host;
    }

    private void Boot()
    {
        typeof(FileSystem).GetMethod("SetCurrent", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { new CacheFileSystem() });
        var mauiApp = MauiProgram.CreateMauiApp();
        var context = new MauiContext(new HostServices(mauiApp.Services, this));
        var app = mauiApp.Services.GetRequiredService<IApplication>();
        _window = (Window)app.CreateWindow(null);
        ((IElement)_window).Handler = new NullHandler(context);
        ((IElement)_window.Page!).Handler = new NullHandler(context);
        ((IWindow)_window).Created();
        ((IWindow)_window).Activated();
    }

    /// <summary>Runs one command line, lets the app settle and returns what the window shows.</summary>
    public string Execute(string line)
    {
        var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string? error = null;
        _loop.Invoke(() => error = parts switch
        {
            ["type", var n, .. var text] => Type(n, text.FirstOrDefault() ?? ""),
            ["tap", var n] => Tap(n),
            ["yes" or "no"] => Answer(parts[0] == "yes"),
            ["wait", var s] when double.TryParse(s, out var seconds) => Wait(seconds),
            ["leave"] => Leave(),
            ["go", var route] => Go(route),
            ["show"] => null,
            _ => $"No se entiende «{line}». Comandos: type N texto, tap N, yes, no, wait S, leave, go RUTA, show."
        });
        if (error != null) return error + Environment.NewLine;
        Settle();
        return Render();
    }

    private string? Type(string n, string text)
    {
        if (!int.TryParse(n, out var i) || i < 1 || i > _inputs.Count) return $"No hay campo [{n}].";
        _inputs[i - 1].Text = text;
        return null;
    }

    private string? Tap(string n)
    {
        if (!int.TryParse(n, out var i) || i < 1 || i > _buttons.Count) return $"No hay botón ({n}).";
        var button = _buttons[i - 1];
        if (!IsEnabled(button)) return $"El botón ({n}) está desactivado.";
        ((IButton)button).Clicked();
        return null;
    }

    private string? Answer(bool accept)
    {
        if (_alertAnswer is null) return "No hay ninguna alerta abierta.";
        var answer = _alertAnswer;
        _alert = null;
        _alertAnswer = null;
        answer.SetResult(accept);
        return null;
    }

    private string? Wait(double seconds)
    {
        // The UI thread must stay free while the time passes, so Settle does the waiting.
        _pendingWait = TimeSpan.FromSeconds(seconds);
        return null;
    }

    private string? Leave()
    {
        ((IWindow)_window).Deactivated();
        ((IWindow)_window).Activated();
        return null;
    }

    private string? Go(string route)
    {
        Shell.Current.GoToAsync(route).ContinueWith(t => Console.WriteLine($"! {t.Exception!.InnerException!.Message}"),
            TaskContinuationOptions.OnlyOnFaulted);
        return null;
    }

    private Task<bool> ShowAlert(Page page, AlertArguments args)
    {
        _alert = args;
        _alertAnswer = new TaskCompletionSource<bool>();
        return _alertAnswer.Task;
    }

    /// <summary>
    /// Waits until nothing has run on the UI thread for about half a second; a page that Shell has
    /// not built yet is asked for, as the platform does when it shows a ShellContent.
    /// </summary>
    private void Settle()
    {
        if (_pendingWait > TimeSpan.Zero)
        {
            Thread.Sleep(_pendingWait);
            _pendingWait = TimeSpan.Zero;
        }
        while (true)
        {
            do Thread.Sleep(100); while (!_loop.Idle);
            var missing = false;
            _loop.Invoke(() =>
            {
                if (Shell.Current is { CurrentPage: null, CurrentItem.CurrentItem.CurrentItem: IShellContentController content })
                {
                    content.GetOrCreateContent();
                    missing = true;
                }
            });
            if (!missing) return;
        }
    }

    public string Render()
    {
        var text = new StringBuilder();
        _loop.Invoke(() =>
        {
            _inputs.Clear();
            _buttons.Clear();
            var page = Shell.Current?.CurrentPage;
            text.AppendLine($"===== {page?.Title} =====");
            if (page != null) Draw(page, text);
            if (_alert != null)
            {
                text.AppendLine($"--- alerta: {_alert.Title} ---");
                text.AppendLine(_alert.Message);
                if (_alert.Accept != null) text.AppendLine($"[yes] {_alert.Accept}");
                if (_alert.Cancel != null) text.AppendLine($"[no] {_alert.Cancel}");
            }
        });
        return text.ToString();
    }

    private void Draw(Element element, StringBuilder text)
    {
        if (element is VisualElement { IsVisible: false }) return;
        switch (element)
        {
            case Label label when !string.IsNullOrEmpty(label.Text):
                text.AppendLine(label.Text);
                break;
            case InputView input:
                _inputs.Add(input);
                var shown = input is Entry { IsPassword: true } ? new string('•', input.Text?.Length ?? 0) : input.Text;
                text.AppendLine($"[{_inputs.Count}] {input.Placeholder}: {shown}");
                break;
            case Button button:
                _buttons.Add(button);
                text.AppendLine($"({_buttons.Count}) {button.Text}{(IsEnabled(button) ? "" : "  [desactivado]")}");
                break;
            case Image:
                text.AppendLine("[imagen]");
                break;
            case CollectionView list when list.ItemsSource != null:
                // Without a platform a CollectionView makes no item views, so each item is made here.
                foreach (var item in list.ItemsSource)
                {
                    var view = (View)list.ItemTemplate.CreateContent();
                    view.BindingContext = item;
                    Draw(view, text);
                }
                break;
        }
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren())
            if (child is Element e) Draw(e, text);
    }

    private static bool IsEnabled(Button button) =>
        button.IsEnabled && (button.Command?.CanExecute(button.CommandParameter) ?? true);

    /// <summary>The app's services, plus the alert presenter the window asks for.</summary>
    private sealed class HostServices(IServiceProvider inner, Host host) : IServiceProvider, IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => inner.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) =>
            AlertKey.Equals(serviceKey) && serviceType == typeof(Func<Page, AlertArguments, Task<bool>>)
                ? new Func<Page, AlertArguments, Task<bool>>(host.ShowAlert)
                : (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey)
            ?? throw new InvalidOperationException($"No service for {serviceType} under {serviceKey}.");
    }

    /// <summary>A handler that draws nothing: it only carries the MauiContext.</summary>
    private sealed class NullHandler(IMauiContext context) : IViewHandler
    {
        public IMauiContext? MauiContext { get; private set; } = context;
        public IElement? VirtualView { get; private set; }
        IView? IViewHandler.VirtualView => VirtualView as IView;
        public object? PlatformView => null;
        public object? ContainerView => null;
        public bool HasContainer { get; set; }
        public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void Invoke(string command, object? args = null) { }
        public void DisconnectHandler() { }
        public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
        public void PlatformArrange(Rect frame) { }
    }

    /// <summary>The app's cache folder, which Windows would supply, under the temp folder.</summary>
    private sealed class CacheFileSystem : IFileSystem
    {
        public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "exam-client", "cache")).FullName;
        public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "exam-client", "data")).FullName;
        public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException(filename);
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);
    }

    /// <summary>The UI thread: one loop that runs what is posted to it, with its own SynchronizationContext.</summary>
    private sealed class Loop : SynchronizationContext, IDispatcher, IDispatcherProvider
    {
        private readonly BlockingCollection<Action> _queue = new();
        private readonly Thread _thread;
        private long _lastRun;
        private bool _running;

        public Loop()
        {
            // HTTP requests under way count as work: the app is not settled while it waits for the server.
            HttpRequests.Listen();
            _thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            _thread.Start();
        }

        private void Run()
        {
            SetSynchronizationContext(this);
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                _running = true;
                try { action(); }
                catch (Exception ex) { Console.WriteLine($"! {ex.GetType().Name}: {ex.Message}"); }
                Interlocked.Exchange(ref _lastRun, Environment.TickCount64);
                _running = false;
            }
        }

        public bool Idle => !_running && _queue.Count == 0 && Volatile.Read(ref HttpRequests.UnderWay) == 0
            && Environment.TickCount64 - Math.Max(Interlocked.Read(ref _lastRun), Interlocked.Read(ref HttpRequests.LastStop)) > 500;

        public void Invoke(Action action)
        {
            if (!IsDispatchRequired) { action(); return; }
            var done = new TaskCompletionSource();
            Dispatch(() =>
            {
                try { action(); done.SetResult(); }
                catch (Exception ex) { done.SetException(ex); }
            });
            done.Task.GetAwaiter().GetResult();
        }

        public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));
        public override void Send(SendOrPostCallback d, object? state) => Invoke(() => d(state));
        public bool IsDispatchRequired => Thread.CurrentThread != _thread;
        public bool Dispatch(Action action) { _queue.Add(action); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => Dispatch(action));
            return true;
        }
        public IDispatcherTimer CreateTimer() => new LoopTimer(this);
        public IDispatcher? GetForCurrentThread() => this;
    }

    /// <summary>
    /// HttpClient's own events: a request stops once its body has been read. One listener for the
    /// process, made before the first host starts, so every stop it counts has its start.
    /// </summary>
    private sealed class HttpRequests : EventListener
    {
        private static HttpRequests? _listener;
        public static int UnderWay;
        public static long LastStop;

        public static void Listen() => _listener ??= new HttpRequests();

        protected override void OnEventSourceCreated(EventSource source)
        {
            if (source.Name == "System.Net.Http") EnableEvents(source, EventLevel.Informational);
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            if (e.EventName == "RequestStart") Interlocked.Increment(ref UnderWay);
            if (e.EventName != "RequestStop") return;
            Interlocked.Exchange(ref LastStop, Environment.TickCount64);
            Interlocked.Decrement(ref UnderWay);
        }
    }

    /// <summary>A timer whose ticks run on the UI thread.</summary>
    private sealed class LoopTimer(Loop loop) : IDispatcherTimer
    {
        private Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            Timer? timer = null;
            timer = new Timer(_ => loop.Dispatch(() => OnTick(timer)));
            _timer = timer;
            timer.Change(Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        private void OnTick(Timer? from)
        {
            if (from is null || from != _timer) return;
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
