/*
 * Queues actions for processing; Start and Stop control whether the queue runs them.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Shell.Domain.Synchronization
{
    public interface IWorkQueue
    {
        void Start();
        void Stop();

        void AddWork(Action action);
    }
}
