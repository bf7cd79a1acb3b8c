// Stand-in for the Windows Phone 8 SDK (System.Windows.Threading): the one UI thread's queue. The
// stand-in phone runs posted work until the app is idle: nothing queued and no asynchronous
// operation (a BackgroundWorker, a browser fetch) outstanding.
using System;
using System.Collections.Generic;
using System.Threading;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private readonly Queue<Action> queue = new Queue<Action>();
        private readonly object gate = new object();
        private int outstanding;

        internal Dispatcher()
        {
            Context = new DispatcherSynchronizationContext(this);
        }

        internal SynchronizationContext Context { get; }

        public void BeginInvoke(Action a)
        {
            lock (gate)
            {
                queue.Enqueue(a);
                Monitor.PulseAll(gate);
            }
        }

        internal void OperationStarted()
        {
            lock (gate)
            {
                outstanding++;
            }
        }

        internal void OperationCompleted()
        {
            lock (gate)
            {
                outstanding--;
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>
        /// Runs the action as the UI thread would, then the queued work until the app is idle or
        /// the time runs out. False when the app ended on an unhandled exception.
        /// </summary>
        internal bool Run(Action action, TimeSpan timeout)
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            DateTime until = DateTime.UtcNow + timeout;
            if (action != null && !Invoke(action))
            {
                return false;
            }
            while (true)
            {
                Action next;
                lock (gate)
                {
                    while (queue.Count == 0)
                    {
                        TimeSpan left = until - DateTime.UtcNow;
                        if (outstanding == 0 || left <= TimeSpan.Zero)
                        {
                            return true;
                        }
                        Monitor.Wait(gate, left);
                    }
                    next = queue.Dequeue();
                }
                if (!Invoke(next))
                {
                    return false;
                }
            }
        }

        private static bool Invoke(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                if (Application.Current != null && Application.Current.RaiseUnhandledException(ex))
                {
                    return true;
                }
                StandIn.PhoneHost.EndedBy = ex;
                return false;
            }
        }
    }

    internal class DispatcherSynchronizationContext : SynchronizationContext
    {
        private readonly Dispatcher dispatcher;

        internal DispatcherSynchronizationContext(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            dispatcher.BeginInvoke(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            d(state);
        }

        public override void OperationStarted()
        {
            dispatcher.OperationStarted();
        }

        public override void OperationCompleted()
        {
            dispatcher.OperationCompleted();
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }
    }
}
