// Stand-in for BepInEx.ThreadingHelper: queues calls made from other threads and runs them on the main thread in Update.
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public sealed class ThreadingHelper : MonoBehaviour, ISynchronizeInvoke
    {
        private static readonly ConcurrentQueue<QueuedCall> Pending = new ConcurrentQueue<QueuedCall>();
        private static ThreadingHelper _instance;
        private static Thread _mainThread;
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("ThreadingHelper");

        public static ThreadingHelper Instance
        {
            get
            {
                if (!_instance)
                {
                    // The first thread that reads Instance is taken as the main thread and creates
                    // the holder object. In BepInEx the chain loader sets up the helper once, on
                    // the main thread.
                    _mainThread = Thread.CurrentThread;
                    var holder = new GameObject("BepInEx_ThreadingHelper");
                    DontDestroyOnLoad(holder);
                    _instance = holder.AddComponent<ThreadingHelper>();
                }
                return _instance;
            }
        }

        public static ISynchronizeInvoke SynchronizingObject => Instance;

        public bool InvokeRequired => Thread.CurrentThread != _mainThread;

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            var call = new QueuedCall(method, args);
            if (InvokeRequired)
            {
                Pending.Enqueue(call);
            }
            else
            {
                call.Run(true);
            }
            return call;
        }

        public object EndInvoke(IAsyncResult result)
        {
            var call = (QueuedCall)result;
            call.AsyncWaitHandle.WaitOne();
            if (call.Error != null)
            {
                throw new TargetInvocationException(call.Error);
            }
            return call.Result;
        }

        public object Invoke(Delegate method, object[] args) => EndInvoke(BeginInvoke(method, args));

        private void Update()
        {
            while (Pending.TryDequeue(out QueuedCall call))
            {
                call.Run();
                if (call.Error != null)
                {
                    Log.LogError(call.Error);
                }
            }
        }

        private sealed class QueuedCall : IAsyncResult
        {
            private readonly Delegate _method;
            private readonly object[] _args;
            private readonly ManualResetEvent _done = new ManualResetEvent(false);

            public QueuedCall(Delegate method, object[] args)
            {
                _method = method;
                _args = args;
            }

            public object Result { get; private set; }

            public Exception Error { get; private set; }

            public object AsyncState => null;

            public WaitHandle AsyncWaitHandle => _done;

            public bool CompletedSynchronously { get; private set; }

            public bool IsCompleted { get; private set; }

            public void Run(bool synchronously = false)
            {
                try
                {
                    Result = _method.DynamicInvoke(_args);
                }
                catch (TargetInvocationException e)
                {
                    Error = e.InnerException ?? e;
                }
                catch (Exception e)
                {
                    Error = e;
                }
                CompletedSynchronously = synchronously;
                IsCompleted = true;
                _done.Set();
            }
        }
    }
}
