/*
 * Checks which usage entries written through the logging library reach the analytics monitor, and
 * which don't. The program tests construct the App first through StartApp and then start the
 * program. They then take the single monitor that AnalyticsMonitorFactory lists as created and
 * read its Recorded calls as strings. The last test drives the trace listener alone, without the
 * program.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EQATEC.Analytics.Monitor;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Presentation.View;
using TraceListenerExtension;
using Xunit;

namespace Tests.Shell
{
    /// <summary>
    /// The program's usage log: the entries of category "RI" reach the analytics monitor through the
    /// listener that the logging section names. The program starts as its App starts, in a domain
    /// of its own (one monitor per start).
    /// </summary>
    public class UsageTrackingTests
    {
        public UsageTrackingTests()
        {
            RunningProgram.DeleteDatabase();
        }

        [Fact]
        public void TheStartAndAnAttachedDeviceAreTracked_EntriesOfOtherCategoriesAreNot()
        {
            RunningProgram.Run(() =>
            {
                StartApp();
                var program = RunningProgram.Start();
                // One entry has no category argument and the other uses "General"; the
                // DoesNotContain check below shows that neither is tracked.
                Logger.Write("[Track:Not usage]");
                Logger.Write("[Track:Not usage]", "General");
                program.AttachAndReadSettings(RunningProgram.DeviceFromFile(0x2544), "Fenlario SPEAK 810");

                var monitor = AnalyticsMonitorFactory.Created.Single();
                // The wait is on the attached-count value, the other entries are checked only once
                // it is recorded, and Start() must come first.
                RunningProgram.WaitUntil(() => monitor.Recorded.Contains("TrackFeatureValue(Attached USB Devices.Count, 1)"));
                Assert.Equal("Start()", monitor.Recorded.First());
                Assert.Contains("TrackFeature(Attached Devices.Fenlario SPEAK 810)", monitor.Recorded);
                Assert.Contains("TrackFeature(Attached Devices (PID).0x2544)", monitor.Recorded);
                Assert.DoesNotContain("TrackFeature(Not usage)", monitor.Recorded);
            });
        }

        [Fact]
        public void TheMainWindowsTimingAndAnUnhandledExceptionAreTracked()
        {
            RunningProgram.Run(() =>
            {
                StartApp();
                // The private static handler is invoked by reflection with the value going from
                // false to true and then true to false, which records the start and then the stop
                // of the visible-window feature.
                var visibleChanged = typeof(MainView).GetMethod("OnIsVisibleChanged", BindingFlags.NonPublic | BindingFlags.Static);
                visibleChanged.Invoke(null, new object[] { null, new DependencyPropertyChangedEventArgs(null, false, true) });
                visibleChanged.Invoke(null, new object[] { null, new DependencyPropertyChangedEventArgs(null, true, false) });
                LeaveAFaultedTask();

                var monitor = AnalyticsMonitorFactory.Created.Single();
                RunningProgram.WaitUntil(() =>
                {
                    // Collecting and running finalizers on every check lets the faulted task be
                    // finalized, which raises TaskScheduler.UnobservedTaskException; the four
                    // records are Start, the two window records and that exception.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    return monitor.Recorded.Length == 4;
                });
                Assert.Equal(new[] { "Start()", "TrackFeatureStart(Main window.Visible)", "TrackFeatureStop(Main window.Visible)" }, monitor.Recorded.Take(3));
                Assert.Contains("Nobody waits for this task", monitor.Recorded[3]);
                Assert.EndsWith(", Unhandled Exception - TaskScheduler_UnobservedTaskException)", monitor.Recorded[3]);
            });
        }

        /// <summary>
        /// The App as the program starts. Its constructor raises the thread pool's minimum, which is one
        /// per process: the tests share theirs, so the minimum is set back.
        /// </summary>
        private static void StartApp()
        {
            int workers, ports;
            ThreadPool.GetMinThreads(out workers, out ports);
            new global::Shell.App();
            ThreadPool.SetMinThreads(workers, ports);
        }

        /// <summary>
        /// NoInlining keeps the task out of the test method's frame so it can be collected. The
        /// continuation never reads the fault, and only the continuation is waited on, so the
        /// exception stays unobserved.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void LeaveAFaultedTask()
        {
            Task.Run(() => { throw new InvalidOperationException("Nobody waits for this task"); }).ContinueWith(t => { }).Wait();
        }

        [Fact]
        public void OnlyEntriesBetweenStartAndStop_AndValuesThatAreWholeNumbers_AreTracked()
        {
            // "Before start" and "After stop" fall outside Start and Stop, and "many" is not a
            // whole number, so the monitor created last holds only Start(), the value 2 and
            // Stop().
            var listener = new RITraceListener();
            listener.WriteLine("[Track:Before start]");
            listener.WriteLine("[Start]");
            listener.WriteLine("[TrackValue:Devices.Count,many]");
            listener.WriteLine("[TrackValue:Devices.Count,2]");
            listener.WriteLine("[Stop]");
            listener.WriteLine("[Track:After stop]");

            Assert.Equal(new[] { "Start()", "TrackFeatureValue(Devices.Count, 2)", "Stop()" }, AnalyticsMonitorFactory.Created.Last().Recorded);
        }
    }
}
