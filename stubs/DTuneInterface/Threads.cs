// Stand-in for the host application's SDK (DTuneInterface): the UI thread, background work and
// work threads that run their items one at a time, in order. Written from the product's calls.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Threading;

namespace DTuneInterface
{
    /// <summary>
    /// Where work runs: on the UI thread, or on the thread pool.
    /// </summary>
    public static class Execute
    {
        private static readonly object s_lock = new object();
        private static Dispatcher s_uiThread;

        /// <summary>
        /// The dispatcher of the UI thread. The host sets it to its own; when it has not, a thread
        /// running a dispatcher is started on first use.
        /// </summary>
        public static Dispatcher UIThread
        {
            get
            {
                lock (s_lock)
                {
                    if (s_uiThread == null)
                    {
                        ManualResetEvent started = new ManualResetEvent(false);
                        Thread thread = new Thread(() =>
                        {
                            s_uiThread = Dispatcher.CurrentDispatcher;
                            started.Set();
                            Dispatcher.Run();
                        });
                        thread.Name = "UI";
                        thread.IsBackground = true;
                        thread.SetApartmentState(ApartmentState.STA);
                        thread.Start();
                        started.WaitOne();
                    }
                    return s_uiThread;
                }
            }
            set
            {
                lock (s_lock)
                {
                    s_uiThread = value;
                }
            }
        }

        /// <summary>
        /// Runs the action on the UI thread: at once when called there, else queued. An exception
        /// is logged, as the host's UI thread does with what it is not handed back.
        /// </summary>
        public static void OnUI(Action action)
        {
            Dispatcher ui = UIThread;
            if (ui.CheckAccess())
            {
                Run(action);
            }
            else
            {
                ui.BeginInvoke(DispatcherPriority.Normal, new Action(() => Run(action)));
            }
        }

        /// <summary>
        /// Queues the action on the thread pool; an exception is logged.
        /// </summary>
        public static void OnBackground(Action action)
        {
            ThreadPool.QueueUserWorkItem(_ => Run(action));
        }

        private static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }
        }
    }

    /// <summary>
    /// The result that a work item hands back.
    /// </summary>
    public class WorkItemResult
    {
        public object result;
    }

    public delegate WorkItemResult WorkHandlerDelegate(int id, object[] args);

    /// <summary>
    /// One thread that runs work items with one handler, in the order they came; each item's
    /// callback gets a CallBackResult whose result is the handler's WorkItemResult.
    /// </summary>
    public class pdiSingleWorkThread : IDisposable
    {
        private readonly WorkHandlerDelegate m_handler;
        private readonly DataServiceEX.pdiSequenceThread m_thread = new DataServiceEX.pdiSequenceThread();
        private int m_nextId;

        public pdiSingleWorkThread(WorkHandlerDelegate handler)
        {
            m_handler = handler;
        }

        public void BeginInvoke(string name, Action<object> callback, params object[] args)
        {
            int id = Interlocked.Increment(ref m_nextId);
            m_thread.BeginInvoke(() =>
            {
                WorkItemResult result = m_handler(id, args);
                if (callback != null)
                {
                    callback(new CallBackResult(name, result));
                }
            });
        }

        public void Dispose()
        {
            m_thread.Dispose();
        }
    }
}

namespace DTuneInterface.DataServiceEX
{
    /// <summary>
    /// One thread that runs actions in the order they came. Dispose lets the queued ones finish.
    /// </summary>
    public class pdiSequenceThread : IDisposable
    {
        private readonly BlockingCollection<Action> m_queue = new BlockingCollection<Action>();

        public pdiSequenceThread()
        {
            Thread thread = new Thread(() =>
            {
                foreach (Action action in m_queue.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        pdiLog.Add(ex);
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void BeginInvoke(Action action)
        {
            m_queue.Add(action);
        }

        public void Dispose()
        {
            m_queue.CompleteAdding();
        }
    }
}
