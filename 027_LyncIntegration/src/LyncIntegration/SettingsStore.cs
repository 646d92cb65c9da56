using System;
using System.IO;
using System.Xml.Linq;
using FenlarioTelephonyApi;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace LyncIntegration
{
    /// <summary>
    /// What the part and its worker thread share: the user's set-presence setting, kept in the
    /// settings file, whether the host lets the part change presence, and the flags of the client's
    /// and the headset's state.
    /// </summary>
    internal class SettingsStore : ISoftphoneBridge
    {
        private static readonly SettingsStore Instance = new SettingsStore();

        private readonly object sync = new object();
        private string settingsFilePath;
        private bool presenceChangeEnabled;
        private bool availability, connected, mute, status;
        private ICallControl callControl;
        private ITelephonyDevice device;

        public static SettingsStore GetInstance()
        {
            return Instance;
        }

        public void SetSettingsFilePath(string path)
        {
            settingsFilePath = path;
        }

        /// <summary>Presence changes when the host allows it and the user's setting is on.</summary>
        public bool IsPresenceChangeEnabled()
        {
            return presenceChangeEnabled && ReadSettingValue();
        }

        public void SetPresenceChangeEnabled(bool enabled)
        {
            presenceChangeEnabled = enabled;
        }

        /// <summary>The user's set-presence setting; on until the user turns it off.</summary>
        public bool ReadSettingValue()
        {
            lock (sync)
            {
                try
                {
                    return !File.Exists(settingsFilePath) || (bool)XDocument.Load(settingsFilePath).Root.Element("SetPresenceEnabled");
                }
                catch (Exception e)
                {
                    Logger.Write("SettingsStore: unable to read " + settingsFilePath + ": " + e.Message);
                    return true;
                }
            }
        }

        public void WriteSettingValue(bool value)
        {
            lock (sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(settingsFilePath));
                new XDocument(new XElement("SoftphoneSettings", new XElement("SetPresenceEnabled", value))).Save(settingsFilePath);
            }
        }

        public bool ReadAvailabilityFlag() { return availability; }
        public bool ReadConnectedFlag() { return connected; }
        public bool ReadMuteFlag() { return mute; }
        public void WriteAvailabilityFlag(bool value) { availability = value; }
        public void WriteConnectedFlag(bool value) { connected = value; }
        public void WriteMuteFlag(bool value) { mute = value; }
        public void WriteStatusFlag(bool value) { status = value; }

        public void RegisterCallControl(ICallControl callControl)
        {
            this.callControl = callControl;
        }

        public void RegisterDevice(ITelephonyDevice device)
        {
            this.device = device;
        }
    }
}
