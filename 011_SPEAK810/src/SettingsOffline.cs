/*
 * Overrides three settings properties with fixed values, so any caller receives the same empty
 * answer no matter the device state.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface.Settings;

namespace SPEAK810
{

	internal class SettingsOffline : SettingsBase
	{
		public override bool SupportsSettingsForCurrentFirmwareVersion
		{
			get
			{
				return false;
			}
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
				// Each read builds a new empty wrapper, so callers never share an instance and
				// enumeration yields nothing.
				return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>());
			}
		}
	}

}
