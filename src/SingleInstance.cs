using System.Runtime.InteropServices;
using System.Threading;

namespace Cylario.CallPop;

/// <summary>
/// 두 번째 실행 정책: 같은 사용자 세션에서 원본 앱은 하나만 떠 있도록 한다(Mutex 선점). 후속 실행은 곧바로 종료한다.
/// 이벤트는 "이미 떠 있는 앱의 창을 앞으로 가져오라"는 의미다.
/// </summary>
public static class SingleInstance
{
    /// <summary>
    /// The Local\ prefix scopes both names to the current logon session.
    /// </summary>
    private const string MutexName = @"Local\CylarioCallPop";
    private const string ActivateEventName = @"Local\CylarioCallPop.Activate";

    private static Mutex? _mutex;
    private static EventWaitHandle? _activate;
    private static RegisteredWaitHandle? _wait;

    /// <summary>
    /// 원본 앱 프로세스 선점. false면 이미 원본이 떠 있는 것 → 호출측에서 종료해야 한다.
    /// </summary>
    public static bool Acquire()
    {
        try
        {
            _mutex = new Mutex(true, MutexName, out var owned);
            if (!owned)
            {
                _mutex.Dispose();
                _mutex = null;
                return false;
            }
        }
        catch
        {
            // If the mutex cannot be created, the app runs as the first instance instead of
            // exiting.
            return true;
        }

        try
        {
            // With AutoReset, each Set releases one pending wait callback.
            _activate = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
        }
        catch
        {
            _activate = null;
        }

        return true;
    }

    /// <summary>원본 프로세스에서 후속 실행의 활성화 요청을 대기한다.</summary>
    public static void ListenForActivation(Action onActivate)
    {
        if (_activate == null || _wait != null) return;
        // The callback runs on a thread-pool thread, so onActivate is called off the UI thread.
        _wait = ThreadPool.RegisterWaitForSingleObject(
            _activate, (_, _) => onActivate(), null, Timeout.Infinite, executeOnlyOnce: false);
    }

    /// <summary>
    /// 후속 실행 프로세스에서: 원본 프로세스의 활성화 이벤트를 열어 신호를 보낸다.
    /// 원본이 아직 이벤트 핸들을 만들기 전일 수 있으므로 1초 남짓 재시도한다.
    /// </summary>
    public static bool SignalFirstInstance()
    {
        try
        {
            // This lets the first instance bring its window to the front when it is signalled.
            AllowSetForegroundWindow(ASFW_ANY);
        }
        catch
        {
        }

        // Five tries 200 ms apart give about one second in total.
        for (var i = 0; i < 5; i++)
        {
            try
            {
                if (EventWaitHandle.TryOpenExisting(ActivateEventName, out var ev))
                {
                    using (ev) ev.Set();
                    return true;
                }
            }
            catch
            {
            }

            Thread.Sleep(200);
        }
        return false;
    }

    public static void Release()
    {
        // The wait is unregistered before the event it waits on is disposed.
        try { _wait?.Unregister(null); } catch { }
        _wait = null;
        try { _activate?.Dispose(); } catch { }
        _activate = null;
        try { _mutex?.ReleaseMutex(); _mutex?.Dispose(); } catch { }
        _mutex = null;
    }

    private const int ASFW_ANY = -1;

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);
}
