// Stand-in for WPF's System.Windows.Threading.Dispatcher, for the plain net10.0 test build where
// WPF does not exist. It holds only what LogService calls (CheckAccess, BeginInvoke) and the
// CurrentDispatcher that hands one out. Work queued from other threads runs in order, one item at
// a time, on the thread pool instead of on a message loop.
namespace System.Windows.Threading;

public sealed class Dispatcher
{
    [ThreadStatic] private static Dispatcher? _current;
    private readonly Thread _owner = Thread.CurrentThread;
    private readonly object _gate = new();
    private Task _queue = Task.CompletedTask;

    private Dispatcher()
    {
    }

    public static Dispatcher CurrentDispatcher => _current ??= new Dispatcher();

    public bool CheckAccess() => Thread.CurrentThread == _owner;

    public Task BeginInvoke(Delegate method, params object[] args)
    {
        lock (_gate)
        {
            _queue = _queue.ContinueWith(_ => method.DynamicInvoke(args), TaskScheduler.Default);
            return _queue;
        }
    }
}
