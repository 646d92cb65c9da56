/*
 * Turns trace output into calls on an analytics monitor. WriteLine matches each text message
 * against bracketed commands: "[Start]" creates and starts the monitor, "[Stop]" stops and
 * releases it, and the "[Track...:name]" forms record features, values and timings; any other text
 * is ignored. TraceData accepts LogEntry objects and sends "[Exception]" entries straight to the
 * monitor; other entries are turned into text that takes the same command path. Tracking commands
 * only have an effect between a "[Start]" and a "[Stop]".
 */
using EQATEC.Analytics.Monitor;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Microsoft.Practices.EnterpriseLibrary.Logging.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Logging.TraceListeners;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace TraceListenerExtension
{
    /// <summary>
    /// Summary description for RITraceListener.
    /// </summary>
    [ConfigurationElementType(typeof(CustomTraceListenerData))]
    public class RITraceListener : CustomTraceListener
    {
        private const string EQATECANALYTICS_PRODUCTKEY = "***REMOVED***";
        /// <summary>
        /// Serializes WriteLine so that creating, stopping and using the monitor cannot interleave
        /// across threads.
        /// </summary>
        private object lockObject = new object();
        /// <summary>
        /// Null until "[Start]" and again after "[Stop]"; every tracking branch checks it and drops
        /// the command while it is null.
        /// </summary>
        private IAnalyticsMonitor analyticsMonitor;

        public override void Write(string message)
        {
            // Partial writes are treated as whole lines, so a fragment only acts if it is a
            // complete command by itself.
            this.WriteLine(message);
        }

        public override void WriteLine(string message)
        {
            lock (this.lockObject)
            {
                if (message == "[Start]")
                {
                    // A repeated "[Start]" keeps the running monitor instead of creating a second
                    // one.
                    if (this.analyticsMonitor == null)
                    {
                        this.analyticsMonitor = AnalyticsMonitorFactory.CreateMonitor(EQATECANALYTICS_PRODUCTKEY);
                        this.analyticsMonitor.Start();
                    }
                }
                else if (message == "[Stop]")
                {
                    if (this.analyticsMonitor != null)
                    {
                        this.analyticsMonitor.Stop();
                        // Clearing the field lets a later "[Start]" create a fresh monitor.
                        this.analyticsMonitor = null;
                    }
                }
                else if (message.StartsWith("[Track:") && message.EndsWith("]"))
                {
                    // Strips the 7-character "[Track:" prefix and then the closing bracket, e.g.
                    // "[Track:Login]" becomes "Login".
                    var feature = message.Remove(0, 7);
                    feature = feature.Remove(feature.Length - 1);
                    if (this.analyticsMonitor != null)
                    {
                        this.analyticsMonitor.TrackFeature(feature);
                    }
                }
                else if (message.StartsWith("[TrackValue:") && message.EndsWith("]"))
                {
                    // Strips "[TrackValue:" (12 characters) and the bracket, e.g.
                    // "[TrackValue:Items,5]" gives "Items,5", which splits into the name "Items"
                    // and the value 5. A name containing a comma yields more than two parts and is
                    // skipped.
                    var detail = message.Remove(0, 12);
                    detail = detail.Remove(detail.Length - 1);
                    var details = detail.Split(',');
                    if (this.analyticsMonitor != null && details.Length == 2)
                    {
                        try
                        {
                            var value = Convert.ToInt32(details[1]);
                            this.analyticsMonitor.TrackFeatureValue(details[0], value);
                        }
                        catch (FormatException)
                        {
                            // if the 2nd part is not a valid number, we'll just skip the tracking
                        }
                    }
                }
                else if (message.StartsWith("[TrackTimingStart:") && message.EndsWith("]"))
                {
                    // The prefix lengths 18, 17 and 19 in these timing branches match
                    // "[TrackTimingStart:", "[TrackTimingStop:" and "[TrackTimingCancel:".
                    var feature = message.Remove(0, 18);
                    feature = feature.Remove(feature.Length - 1);
                    if (this.analyticsMonitor != null)
                    {
                        this.analyticsMonitor.TrackFeatureStart(feature);
                    }
                }
                else if (message.StartsWith("[TrackTimingStop:") && message.EndsWith("]"))
                {
                    var feature = message.Remove(0, 17);
                    feature = feature.Remove(feature.Length - 1);
                    if (this.analyticsMonitor != null)
                    {
                        this.analyticsMonitor.TrackFeatureStop(feature);
                    }
                }
                else if (message.StartsWith("[TrackTimingCancel:") && message.EndsWith("]"))
                {
                    var feature = message.Remove(0, 19);
                    feature = feature.Remove(feature.Length - 1);
                    if (this.analyticsMonitor != null)
                    {
                        this.analyticsMonitor.TrackFeatureCancel(feature);
                    }
                }
            }
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            // The filter is consulted with only the data object; with no filter every event
            // passes.
            if (this.Filter == null || this.Filter.ShouldTrace(eventCache, source, eventType, id, null, null, data, null))
            {
                LogEntry entry = data as LogEntry;
                if (entry != null)
                {
                    if (entry.Message == "[Exception]")
                    {
                        // Both extended properties must be present and of the expected types,
                        // otherwise the exception entry is silently dropped rather than formatted.
                        if (entry.ExtendedProperties.ContainsKey("Exception") && entry.ExtendedProperties.ContainsKey("Description"))
                        {
                            var ex = entry.ExtendedProperties["Exception"] as Exception;
                            var description = entry.ExtendedProperties["Description"] as string;

                            if (this.analyticsMonitor != null && ex != null && description != null)
                            {
                                this.analyticsMonitor.TrackException(ex, description);
                            }
                        }
                    }
                    else if (this.Formatter != null)
                    {
                        // Formatted text goes through the command parser, so it only has an effect
                        // if it forms exactly one of the bracketed commands.
                        this.WriteLine(this.Formatter.Format(entry));
                    }
                    else
                    {
                        // The base class writes through this class's Write and WriteLine
                        // overrides, so its output is parsed as commands too.
                        base.TraceData(eventCache, source, eventType, id, entry);
                    }
                }
                else
                {
                    base.TraceData(eventCache, source, eventType, id, data);
                }
            }

        }
    }
}
