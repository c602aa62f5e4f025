/*
 * Wraps a WPF dispatcher so that callers on any thread can run work on its owning thread, either
 * blocking or queued. The IfRequired variants run the action directly when the caller is already
 * on that thread.
 */
using System;
using System.Threading;
using System.Windows.Threading;

namespace DentalCAM.Utils {
    public sealed class WPFContext {

        private readonly Dispatcher _dispatcher;

        public bool IsSynchronized {
            get {
                return _dispatcher.Thread == Thread.CurrentThread;
            }
        }

        /// <summary>
        /// Binds to the calling thread's dispatcher; Dispatcher.CurrentDispatcher creates one if
        /// that thread has none.
        /// </summary>
        public WPFContext() : this(Dispatcher.CurrentDispatcher) {
        }

        public WPFContext(Dispatcher dispatcher) {
            this._dispatcher = dispatcher;
        }

        public void Invoke(Action action) {
            _dispatcher.Invoke(action);
        }

        public void InvokeIfRequired(Action action, DispatcherPriority prio = DispatcherPriority.Normal) {
            if (IsSynchronized) {
                action.Invoke();
            } else {
                _dispatcher.Invoke(action, prio);
            }
        }

        public void BeginInvoke(Action action) {
            _dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// On the owner thread the action runs at once and synchronously instead of being queued,
        /// so the caller sees its effects on return.
        /// </summary>
        public void BeginInvokeIfRequired(Action action, DispatcherPriority prio = DispatcherPriority.Normal) {
            if (IsSynchronized) {
                action.Invoke();
            } else {
                _dispatcher.BeginInvoke(action, prio);
            }
        }
    }
}
