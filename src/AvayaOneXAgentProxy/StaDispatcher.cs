using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace AvayaOneXAgentProxy;

/// <summary>
/// Runs posted work on one STA thread with a Win32 message loop, so the apartment-threaded one-X
/// Agent object's calls and events are pumped.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class StaDispatcher : IStaDispatcher, IDisposable
{
    private const uint WmQuit = 0x0012;
    /// <summary>
    /// WM_APP: tells the loop that the queue holds work.
    /// </summary>
    private const uint WmRunPosted = 0x8000;
    private const uint PmNoRemove = 0x0000;

    private readonly ILogger<StaDispatcher> _logger;
    private readonly ConcurrentQueue<Action> _actions = new();
    private readonly ManualResetEventSlim _ready = new();
    private readonly Thread _thread;
    private uint _threadId;

    public StaDispatcher(ILogger<StaDispatcher> logger)
    {
        _logger = logger;
        _thread = new Thread(Run) { IsBackground = true, Name = "AvayaSta" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // PostThreadMessage fails until the thread has a message queue, so Post waits for it.
        _ready.Wait();
    }

    public void Post(Action action)
    {
        _actions.Enqueue(action);
        PostThreadMessage(_threadId, WmRunPosted, 0, 0);
    }

    /// <summary>
    /// WM_QUIT is queued behind the wake-ups of earlier posts, so their work runs before the loop ends.
    /// </summary>
    public void Dispose()
    {
        PostThreadMessage(_threadId, WmQuit, 0, 0);
        _thread.Join();
    }

    private void Run()
    {
        _threadId = GetCurrentThreadId();
        PeekMessage(out _, 0, 0, 0, PmNoRemove);
        _ready.Set();
        while (GetMessage(out var msg, 0, 0, 0) > 0)
        {
            if (msg.hwnd == 0 && msg.message == WmRunPosted)
            {
                RunPosted();
                continue;
            }
            TranslateMessage(ref msg);
            DispatchMessage(ref msg);
        }
    }

    private void RunPosted()
    {
        while (_actions.TryDequeue(out var action))
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Posted work failed on the STA thread");
            }
        }
    }

    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG msg, nint hWnd, uint filterMin, uint filterMax);

    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out MSG msg, nint hWnd, uint filterMin, uint filterMax, uint remove);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG msg);

    [DllImport("user32.dll")]
    private static extern nint DispatchMessage(ref MSG msg);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint threadId, uint msg, nint wParam, nint lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
}
