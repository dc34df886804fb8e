/*
 * Limits the app to one running instance per user with a named mutex, and lets a later launch ask
 * the first to come forward through a named auto-reset event. The constructor creates both
 * handles. The first instance then calls StartListening, while a later one calls
 * SignalExistingInstance. Dispose stops the listener loop and releases the handles.
 */
using System;
using System.Threading;

namespace ITMultiTool.Services
{
    public sealed class SingleInstanceService : IDisposable
    {
        private readonly Mutex _mutex;
        private readonly EventWaitHandle _bringToFrontEvent;
        private readonly bool _isFirstInstance;
        private Thread? _listenerThread;
        private volatile bool _disposed;

        public bool IsFirstInstance => _isFirstInstance;

        public SingleInstanceService()
        {
            string userName = Environment.UserName;
            // Both names include the user name, so each user gets a separate instance.
            string mutexName = "ITMultiTool_SingleInstance_" + userName;
            string eventName = "ITMultiTool_BringToFront_" + userName;

            // Only the process that creates the mutex gets ownership; _isFirstInstance is false
            // when the mutex already existed.
            _mutex = new Mutex(initiallyOwned: true, name: mutexName, out _isFirstInstance);
            // Opens the event if it exists or creates it; auto-reset means each Set wakes a single
            // wait and then clears.
            _bringToFrontEvent = new EventWaitHandle(initialState: false, mode: EventResetMode.AutoReset, name: eventName);
        }

        public void SignalExistingInstance()
        {
            try
            {
                _bringToFrontEvent.Set();
            }
            catch { /* ignore */ }
        }

        public void StartListening(Action onBringToFront)
        {
            if (!_isFirstInstance)
                return;

            _listenerThread = new Thread(() =>
            {
                while (!_disposed)
                {
                    try
                    {
                        // The 1 s timeout makes the loop recheck _disposed at least once a second.
                        if (_bringToFrontEvent.WaitOne(1000))
                        {
                            if (_disposed) break;
                            // Queued to the UI thread without waiting; if no WPF Application
                            // exists, nothing is invoked.
                            System.Windows.Application.Current?.Dispatcher.BeginInvoke(onBringToFront);
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }
                    catch { /* ignore */ }
                }
            })
            {
                IsBackground = true,
                Name = "SingleInstanceListener"
            };
            _listenerThread.Start();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            try
            {
                // Setting the event first wakes the listener so it sees _disposed at once; a wait
                // on the disposed handle ends the loop through ObjectDisposedException.
                _bringToFrontEvent.Set();
                _bringToFrontEvent.Dispose();
            }
            catch { /* ignore */ }

            try
            {
                // Only the instance that owns the mutex releases it; every instance disposes its
                // handle.
                if (_isFirstInstance)
                {
                    _mutex.ReleaseMutex();
                }
                _mutex.Dispose();
            }
            catch { /* ignore */ }
        }
    }
}
