// STAND-IN for Microsoft Enterprise Library Logging (and the one Common type), which no registry
// serves: the log entry, the text formatter and the custom trace listener base that the logging
// listener part (032) derives from. Logger.cs creates the listeners that the configuration names.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Microsoft.Practices.EnterpriseLibrary.Common.Configuration
{
    /// <summary>Names the configuration data type of a configurable element.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ConfigurationElementTypeAttribute : Attribute
    {
        public ConfigurationElementTypeAttribute(Type configurationType)
        {
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Logging.Configuration
{
    /// <summary>The configuration data of a listener of the program's own type.</summary>
    public class CustomTraceListenerData
    {
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    /// <summary>One entry as Logger.Write hands it to the listeners of its category.</summary>
    public class LogEntry
    {
        internal LogEntry(string message, string category, IDictionary<string, object> extendedProperties)
        {
            Message = message;
            Category = category;
            TimeStamp = DateTime.Now;
            ExtendedProperties = extendedProperties ?? new Dictionary<string, object>();
        }

        public string Message { get; private set; }

        public IDictionary<string, object> ExtendedProperties { get; private set; }

        internal string Category { get; private set; }

        internal DateTime TimeStamp { get; private set; }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Logging.Formatters
{
    /// <summary>Formats an entry by a template of {timestamp}, {category} and {message}.</summary>
    public class TextFormatter
    {
        private readonly string template;

        public TextFormatter(string template)
        {
            this.template = template;
        }

        public string Format(LogEntry entry)
        {
            return template
                .Replace("{timestamp}", entry.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss.fff"))
                .Replace("{category}", entry.Category)
                .Replace("{message}", entry.Message);
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Logging.TraceListeners
{
    /// <summary>A trace listener of the program's own, with the formatter its configuration names.</summary>
    public abstract class CustomTraceListener : TraceListener
    {
        public Formatters.TextFormatter Formatter { get; set; }
    }
}
