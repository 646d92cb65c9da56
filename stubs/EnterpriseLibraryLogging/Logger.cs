// STAND-IN for Microsoft Enterprise Library Logging, which no registry serves: the Logger.Write
// overloads the program calls. Each entry goes to the listeners that the program's configuration
// file names for its category (section loggingConfiguration: listeners, formatters with a template
// of {timestamp}, {category} and {message}, categorySources; a category that is not listed goes to
// the defaultCategory). Flat-file listeners append one line each. Without that section every
// entry is appended to %APPDATA%\Fenlario\Direct\RalmeVex.log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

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
            public string Template;
        }

        static Logger()
        {
            var section = ReadSection();
            if (section == null)
            {
                DefaultCategory = "General";
                Categories[DefaultCategory] = new List<Listener> { new Listener { FileName = @"%APPDATA%\Fenlario\Direct\RalmeVex.log", Template = DefaultTemplate } };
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
                    Template = templates.ContainsKey((string)l.Attribute("formatter") ?? string.Empty) ? templates[(string)l.Attribute("formatter")] : DefaultTemplate
                });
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

            foreach (var listener in listeners.Where(l => l.FileName != null))
            {
                var line = listener.Template
                    .Replace("{timestamp}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"))
                    .Replace("{category}", category)
                    .Replace("{message}", Convert.ToString(message));
                lock (Sync)
                {
                    try
                    {
                        var file = LocalPath(listener.FileName);
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                        File.AppendAllText(file, line + Environment.NewLine);
                    }
                    catch (IOException)
                    {
                        // Logging never stops the program.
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
