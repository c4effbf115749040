/*
 * Lets one launcher process own a session-wide named mutex while later ones signal it through a
 * named auto-reset event. Acquire creates or opens both by name; the owner then calls
 * StartActivationListener and a non-owner calls SignalFirstInstance. The listener thread waits on
 * the activate event and a private stop event, running the callback once per wake-up until Dispose
 * sets the stop event. Dispose then waits briefly for the thread, releases the mutex if owned and
 * disposes the handles.
 */
using System;
using System.Threading;

namespace Quavilia.Libs
{
    /// <summary>
    /// Named-mutex single-instance gate. A later instance signals the first
    /// through a named auto-reset event; the first instance's background
    /// listener thread then runs the activation callback.
    /// </summary>
    public sealed class SingleInstance : IDisposable
    {
        /// <summary>
        /// The Local\ prefix scopes both names to the current logon session, so instances in other
        /// sessions do not collide.
        /// </summary>
        private const string MutexName = @"Local\TalviRo.Launcher.SingleInstance.v1";
        private const string ActivateEventName = @"Local\TalviRo.Launcher.Activate.v1";

        private readonly Mutex _mutex;
        private readonly bool _owned;
        private readonly EventWaitHandle _activateEvent;
        private EventWaitHandle _stopEvent;
        private Thread _listenerThread;

        private SingleInstance(Mutex mutex, bool owned, EventWaitHandle activateEvent)
        {
            _mutex = mutex;
            _owned = owned;
            _activateEvent = activateEvent;
        }

        public bool IsFirstInstance => _owned;

        /// <summary>
        /// The default wait is TimeSpan.Zero, so WaitOne checks ownership without blocking. An
        /// abandoned mutex is still acquired by this wait, so it counts as owned. If the event
        /// cannot be created, the instance works without activation: no listener starts and
        /// signalling does nothing.
        /// </summary>
        public static SingleInstance Acquire(TimeSpan wait = default)
        {
            var mutex = new Mutex(false, MutexName);
            bool owned;
            try { owned = mutex.WaitOne(wait, false); }
            catch (AbandonedMutexException) { owned = true; }

            EventWaitHandle activate = null;
            try
            {
                activate = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
            }
            catch (Exception ex)
            {
                Logger.Debug($"SingleInstance activate event create failed: {ex.Message}");
            }
            return new SingleInstance(mutex, owned, activate);
        }

        public void StartActivationListener(Action onActivate)
        {
            // Only the owner listens, and a second call does nothing once a thread exists.
            if (!_owned || _activateEvent == null || onActivate == null) return;
            if (_listenerThread != null) return;

            // Manual reset keeps the stop signal set, so the loop exits however many times it
            // waits.
            _stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            var handles = new WaitHandle[] { _activateEvent, _stopEvent };
            _listenerThread = new Thread(() =>
            {
                while (true)
                {
                    int idx;
                    // Index 0 is the activate event and 1 the stop event; a wait that throws, such
                    // as on disposed handles, ends the loop.
                    try { idx = WaitHandle.WaitAny(handles); }
                    catch { break; }

                    if (idx == 1) break;

                    // The callback runs on this background thread, not the UI thread; its
                    // exceptions are logged so the loop keeps listening.
                    try { onActivate(); }
                    catch (Exception ex) { Logger.Warn("Activation callback failed", ex); }
                }
            })
            { IsBackground = true, Name = "SingleInstanceActivationListener" };
            _listenerThread.Start();
        }

        public void SignalFirstInstance()
        {
            // Auto-reset wakes one waiting listener per Set; signals sent before the listener
            // wakes collapse into one.
            try { _activateEvent?.Set(); }
            catch (Exception ex) { Logger.Debug($"SingleInstance signal failed: {ex.Message}"); }
        }

        public void Dispose()
        {
            try { _stopEvent?.Set(); } catch { }
            // The join is capped at 500 ms; the thread is a background thread, so it cannot keep
            // the process alive.
            try { if (_listenerThread != null && _listenerThread.IsAlive) _listenerThread.Join(500); } catch { }
            try { if (_owned) _mutex.ReleaseMutex(); }
            catch (Exception ex) { Logger.Debug($"SingleInstance release failed: {ex.Message}"); }
            try { _activateEvent?.Dispose(); } catch { }
            try { _stopEvent?.Dispose(); } catch { }
            _mutex.Dispose();
        }
    }
}
