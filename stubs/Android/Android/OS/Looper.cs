// Stand-in for Android.OS.Looper (Android API): the main thread and its message queue. Work posted here runs
// one item at a time on a dedicated thread that carries a SynchronizationContext, so awaits resume on it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Android.Runtime;

namespace Android.OS
{
    public sealed class Looper
    {
        static readonly Lazy<Looper> main = new Lazy<Looper>(() => new Looper());

        readonly object gate = new object();
        // Each item remembers the app (context) that posted it.
        readonly Queue<(Action Action, LooperContext Owner)> queue = new Queue<(Action, LooperContext)>();
        readonly Thread thread;
        bool busy;
        /// <summary>The context of the app now on the screen: only its async work counts as pending.</summary>
        LooperContext context;

        Looper()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public static Looper MainLooper => main.Value;

        public Thread Thread => thread;

        public bool IsCurrentThread => Thread.CurrentThread == thread;

        Exception crash;

        /// <summary>Returns and clears the exception that stopped the app since the last call, if one did.</summary>
        public Exception TakeCrash() => Interlocked.Exchange(ref crash, null);

        public void Post(Action action)
        {
            lock (gate)
            {
                queue.Enqueue((action, context));
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Runs <paramref name="action"/> on this thread and waits for it; an exception it throws crashes the app.</summary>
        public void Send(Action action)
        {
            if (IsCurrentThread)
            {
                Run(action);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try
                    {
                        Run(action);
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
        }

        /// <summary>
        /// Waits until the queue is empty and no async void work started here is still running, or, while
        /// <paramref name="waitingForUser"/> holds (a dialog or popup is up), until the queue has stayed quiet a moment.
        /// </summary>
        public void WaitIdle(Func<bool> waitingForUser, int timeoutMs = 10000)
        {
            var clock = Stopwatch.StartNew();
            var quietSince = -1L;
            lock (gate)
            {
                while (clock.ElapsedMilliseconds < timeoutMs && crash == null)
                {
                    if (queue.Count > 0 || busy)
                    {
                        quietSince = -1;
                        Monitor.Wait(gate, 50);
                        continue;
                    }
                    if (quietSince < 0)
                        quietSince = clock.ElapsedMilliseconds;
                    var quiet = clock.ElapsedMilliseconds - quietSince;
                    if (quiet >= 30 && context.PendingOperations == 0 || quiet >= 300 && waitingForUser())
                        return;
                    Monitor.Wait(gate, 10);
                }
            }
        }

        /// <summary>
        /// Gives the main thread a fresh context for a newly shown app, so async work an earlier app left waiting
        /// (a dialog nobody will answer) no longer keeps the new one from settling.
        /// </summary>
        public void NewContext()
        {
            Send(() => SynchronizationContext.SetSynchronizationContext(context = new LooperContext(this)));
        }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(context = new LooperContext(this));
            while (true)
            {
                (Action Action, LooperContext Owner) item;
                lock (gate)
                {
                    busy = false;
                    while (queue.Count == 0)
                    {
                        Monitor.PulseAll(gate);
                        Monitor.Wait(gate);
                    }
                    item = queue.Dequeue();
                    busy = true;
                }
                Run(item.Action, item.Owner);
            }
        }

        void Run(Action action, LooperContext owner = null)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                // Work left behind by an app no longer shown ends nothing: that app is gone.
                if (owner != null && owner != context)
                    return;
                // An exception escaping main-thread work ends the app, as on a device.
                crash = (e as System.Reflection.TargetInvocationException)?.InnerException ?? e;
                AndroidEnvironment.RaiseUnhandled(crash);
            }
        }

        sealed class LooperContext : SynchronizationContext
        {
            readonly Looper looper;
            int pendingOperations;

            public int PendingOperations => pendingOperations;

            public LooperContext(Looper looper)
            {
                this.looper = looper;
            }

            public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => looper.Send(() => d(state));

            public override void OperationStarted() => Interlocked.Increment(ref pendingOperations);

            public override void OperationCompleted()
            {
                Interlocked.Decrement(ref pendingOperations);
                lock (looper.gate)
                    Monitor.PulseAll(looper.gate);
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
