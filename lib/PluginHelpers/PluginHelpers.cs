/*
 * Holds a logger that forwards each line to the Enterprise Library Logger, and a work queue. The
 * queue's single background thread runs the actions in its BlockingCollection one after another,
 * in the order they were added, until Stop.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace PluginHelpers
{
    public interface ILogger
    {
        void Write(string message);
    }

    /// <summary>Writes a plug-in's log lines to the program's log.</summary>
    public class LoggerWrapper : ILogger
    {
        public void Write(string message)
        {
            Logger.Write(message);
        }
    }

    public interface IWorkQueue
    {
        void Start();
        void Stop();
    }

    /// <summary>A device's own worker thread, which runs its work in sequence from Start to Stop.</summary>
    public class WorkQueue : IWorkQueue
    {
        private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        private Thread worker;

        public void Start()
        {
            lock (work)
            {
                // A second Start finds the thread and returns. After Stop the queue does not
                // restart, because worker stays set.
                if (worker != null)
                {
                    return;
                }
                worker = new Thread(() =>
                {
                    // The loop blocks while the collection is empty, and ends once CompleteAdding
                    // has been called and every action has been taken.
                    foreach (var action in work.GetConsumingEnumerable())
                    {
                        action();
                    }
                }) { IsBackground = true, Name = "Plug-in work queue" };
                worker.Start();
            }
        }

        public void Stop()
        {
            lock (work)
            {
                // The check makes a repeated Stop do nothing.
                if (!work.IsAddingCompleted)
                {
                    work.CompleteAdding();
                }
            }
        }
    }
}
