using DevicePluginInterface.Settings;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PRO94X0Family
{
    class SettingsOffline : SettingsBase
    {
        /// <summary>
        /// Gets a value indicating whether this instance supports settings for current firmware version.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance supports settings for current firmware version; otherwise, <c>false</c>.
        /// </value>
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return false; }
        }

        public override bool HasSettings
        {
            get
            {
                return false;
            }
        }

        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>());
            }
        }
    }
}
