// STAND-IN for the EQATEC analytics monitor, which no registry serves. The real monitor sends the
// program's usage to an analytics service; this one sends nothing anywhere: each monitor records
// what it is told, in order, in this process (AnalyticsMonitorFactory.Created lists the monitors).
using System;
using System.Collections.Generic;

namespace EQATEC.Analytics.Monitor
{
    public interface IAnalyticsMonitor
    {
        void Start();
        void Stop();
        void TrackFeature(string featureName);
        void TrackFeatureValue(string featureName, long trackedValue);
        void TrackFeatureStart(string featureName);
        void TrackFeatureStop(string featureName);
        void TrackFeatureCancel(string featureName);
        void TrackException(Exception exception, string extraInfo);
    }

    public static class AnalyticsMonitorFactory
    {
        private static readonly List<AnalyticsMonitor> created = new List<AnalyticsMonitor>();

        /// <summary>The monitors created in this process, in order.</summary>
        public static AnalyticsMonitor[] Created
        {
            get { lock (created) return created.ToArray(); }
        }

        public static IAnalyticsMonitor CreateMonitor(string productId)
        {
            var monitor = new AnalyticsMonitor();
            lock (created)
            {
                created.Add(monitor);
            }
            return monitor;
        }
    }

    /// <summary>A monitor that records each call, e.g. "TrackFeature(Main.Exit)".</summary>
    public class AnalyticsMonitor : IAnalyticsMonitor
    {
        private readonly List<string> recorded = new List<string>();

        public string[] Recorded
        {
            get { lock (recorded) return recorded.ToArray(); }
        }

        public void Start() { Record("Start()"); }
        public void Stop() { Record("Stop()"); }
        public void TrackFeature(string featureName) { Record("TrackFeature(" + featureName + ")"); }
        public void TrackFeatureValue(string featureName, long trackedValue) { Record("TrackFeatureValue(" + featureName + ", " + trackedValue + ")"); }
        public void TrackFeatureStart(string featureName) { Record("TrackFeatureStart(" + featureName + ")"); }
        public void TrackFeatureStop(string featureName) { Record("TrackFeatureStop(" + featureName + ")"); }
        public void TrackFeatureCancel(string featureName) { Record("TrackFeatureCancel(" + featureName + ")"); }
        public void TrackException(Exception exception, string extraInfo) { Record("TrackException(" + exception.Message + ", " + extraInfo + ")"); }

        private void Record(string call)
        {
            lock (recorded)
            {
                recorded.Add(call);
            }
        }
    }
}
