using System;
using System.Collections.Concurrent;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Domain.Model.Environment;
using Shell.Domain.Model.ErrorReportingService;

namespace Shell.Domain.Synchronization
{
    /// <summary>
    /// Work to process in sequence, on one worker thread, in the order it was added. Work may be
    /// added before Start and from inside running work, which then runs after it. A failing item is
    /// reported and the queue goes on. Stop lets the worker finish what is queued; a worker that
    /// does not finish in time leaves the program in a state it cannot recover from.
    /// </summary>
    public class WorkQueue : IWorkQueue
    {
        private const int StopTimeoutMilliseconds = 10000;

        private readonly IEnvironment environment;
        private readonly IErrorReportingService errorReportingService;
        private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        private Thread worker;

        public WorkQueue(IEnvironment environment, IErrorReportingService errorReportingService)
        {
            this.environment = environment;
            this.errorReportingService = errorReportingService;
        }

        public void Start()
        {
            lock (work)
            {
                if (worker != null)
                {
                    return;
                }
                worker = new Thread(Process) { IsBackground = true, Name = "WorkQueue" };
                worker.Start();
            }
        }

        public void Stop()
        {
            Thread running;
            lock (work)
            {
                if (work.IsAddingCompleted)
                {
                    return;
                }
                work.CompleteAdding();
                running = worker;
            }
            if (running != null && running != Thread.CurrentThread && !running.Join(StopTimeoutMilliseconds))
            {
                environment.FastFail("RalmeVex: The work queue did not stop");
            }
        }

        public void AddWork(Action action)
        {
            lock (work)
            {
                if (work.IsAddingCompleted)
                {
                    Logger.Write("WorkQueue.AddWork: the queue is stopped, the work is dropped");
                    return;
                }
                work.Add(action);
            }
        }

        private void Process()
        {
            foreach (var action in work.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    errorReportingService.ReportError(ex, "Work queue item failed");
                }
            }
        }
    }
}
