using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SettingsPersister
{
    /// <summary>Values kept on the PC under a path of keys, with a default for a value not yet kept.</summary>
    public interface ISettingsPersister
    {
        T GetValue<T>(List<string> keyPath, T defaultValue);
        void SetValue<T>(List<string> keyPath, T value);
        void Save();
    }

    /// <summary>
    /// Keeps the values in an XML file, one nested &lt;setting key="..."&gt; element per key of the
    /// path. The file is read when the persister is made and written by Save.
    /// </summary>
    public class SettingsPersister : ISettingsPersister
    {
        private readonly object sync = new object();
        private readonly string xmlFilePath;
        private readonly XDocument document;

        public SettingsPersister(string xmlFilePath)
        {
            this.xmlFilePath = xmlFilePath;
            document = File.Exists(xmlFilePath) ? XDocument.Load(xmlFilePath) : new XDocument(new XElement("settings"));
        }

        public T GetValue<T>(List<string> keyPath, T defaultValue)
        {
            lock (sync)
            {
                var element = Find(keyPath, false);
                return element == null
                    ? defaultValue
                    : (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(element.Value);
            }
        }

        public void SetValue<T>(List<string> keyPath, T value)
        {
            lock (sync)
            {
                Find(keyPath, true).Value = TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value);
            }
        }

        public void Save()
        {
            lock (sync)
            {
                var folder = Path.GetDirectoryName(Path.GetFullPath(xmlFilePath));
                Directory.CreateDirectory(folder);
                document.Save(xmlFilePath);
            }
        }

        private XElement Find(IEnumerable<string> keyPath, bool create)
        {
            var element = document.Root;
            foreach (var key in keyPath)
            {
                var child = element.Elements("setting").FirstOrDefault(e => (string)e.Attribute("key") == key);
                if (child == null)
                {
                    if (!create)
                    {
                        return null;
                    }
                    child = new XElement("setting", new XAttribute("key", key));
                    element.Add(child);
                }
                element = child;
            }
            return element;
        }
    }
}
