// STAND-IN for Microsoft Enterprise Library Logging, which no registry serves: the Logger.Write
// overloads the program calls. Each entry goes to the listeners that the program's configuration
// file names for its category (section loggingConfiguration: listeners, formatters with a template
// of {timestamp}, {category} and {message}, categorySources; a category that is not listed goes to
// the defaultCategory). Flat-file listeners append one line each; a listener with a type is created
// from that type (a CustomTraceListener, with its formatter) and gets each entry by TraceData.
// Without that section every entry is appended to %APPDATA%\Fenlario\Direct\RalmeVex.log.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Practices.EnterpriseLibrary.Logging.Formatters;
using Microsoft.Practices.EnterpriseLibrary.Logging.TraceListeners;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public static class Logger
    {
        private const string DefaultTemplate = "{timestamp} [{category}] {message}";
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, List<Listener>> Categories = new Dictionary<string, List<Listener>>();
        private static readonly string DefaultCategory;

        private class Listener
        {
            public string FileName;
            public TextFormatter Formatter;
            public TraceListener TraceListener;
        }

        static Logger()
        {
            var section = ReadSection();
            if (section == null)
            {
                DefaultCategory = "General";
                Categories[DefaultCategory] = new List<Listener> { new Listener { FileName = @"%APPDATA%\Fenlario\Direct\RalmeVex.log", Formatter = new TextFormatter(DefaultTemplate) } };
                return;
            }

            DefaultCategory = (string)section.Attribute("defaultCategory") ?? "General";
            var templates = section.Elements("formatters").Elements("add")
                .ToDictionary(f => (string)f.Attribute("name"), f => (string)f.Attribute("template") ?? DefaultTemplate);
            var listeners = section.Elements("listeners").Elements("add").ToDictionary(
                l => (string)l.Attribute("name"),
                l => new Listener
                {
                    FileName = (string)l.Attribute("fileName"),
                    Formatter = new TextFormatter(templates.ContainsKey((string)l.Attribute("formatter") ?? string.Empty) ? templates[(string)l.Attribute("formatter")] : DefaultTemplate),
                    TraceListener = l.Attribute("type") == null ? null : (TraceListener)Activator.CreateInstance(Type.GetType((string)l.Attribute("type"), true))
                });
            foreach (var listener in listeners.Values.Where(l => l.TraceListener is CustomTraceListener))
            {
                ((CustomTraceListener)listener.TraceListener).Formatter = listener.Formatter;
            }
            foreach (var category in section.Elements("categorySources").Elements("add"))
            {
                Categories[(string)category.Attribute("name")] = category.Elements("listeners").Elements("add")
                    .Select(l => listeners[(string)l.Attribute("name")])
                    .ToList();
            }
        }

        public static void Write(object message)
        {
            Write(message, DefaultCategory);
        }

        public static void Write(object message, string category)
        {
            Write(message, category, null);
        }

        public static void Write(object message, string category, IDictionary<string, object> properties)
        {
            List<Listener> listeners;
            if (!Categories.TryGetValue(category ?? DefaultCategory, out listeners) && !Categories.TryGetValue(DefaultCategory, out listeners))
            {
                return;
            }

            var entry = new LogEntry(Convert.ToString(message), category, properties);
            foreach (var listener in listeners)
            {
                lock (Sync)
                {
                    if (listener.TraceListener != null)
                    {
                        listener.TraceListener.TraceData(new TraceEventCache(), category, TraceEventType.Information, 0, entry);
                    }
                    else if (listener.FileName != null)
                    {
                        try
                        {
                            var file = LocalPath(listener.FileName);
                            Directory.CreateDirectory(Path.GetDirectoryName(file));
                            File.AppendAllText(file, listener.Formatter.Format(entry) + Environment.NewLine);
                        }
                        catch (IOException)
                        {
                            // Logging never stops the program.
                        }
                    }
                }
            }
        }

        /// <summary>The configured path on this machine: %APPDATA% is the roaming application data folder.</summary>
        private static string LocalPath(string fileName)
        {
            var path = fileName.Replace("%APPDATA%", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            return Environment.ExpandEnvironmentVariables(path).Replace('\\', Path.DirectorySeparatorChar);
        }

        private static XElement ReadSection()
        {
            var configurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            if (configurationFile == null || !File.Exists(configurationFile))
            {
                return null;
            }
            return XDocument.Load(configurationFile).Root.Element("loggingConfiguration");
        }
    }
}
