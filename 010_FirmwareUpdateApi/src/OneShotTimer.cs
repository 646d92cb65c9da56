using System;
using System.Threading;

namespace FirmwareUpdateApi
{
    /// <summary>Restarts an updater's one-shot timer from a tick, unless Cleanup has released the timer meanwhile.</summary>
    internal static class OneShotTimer
    {
        internal static void Restart(Timer timer, int dueTime)
        {
            if (timer == null)
                return;
            try
            {
                timer.Change(dueTime, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            { }
        }
    }
}
