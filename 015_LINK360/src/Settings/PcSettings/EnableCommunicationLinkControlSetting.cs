/*
 * Keeps a PC-side boolean that controls the manual audio buttons in Direct Dashboard. The value is
 * stored through the settings persister as the text "True" or "False" under a single key. Read
 * parses the stored text, Write stores and saves it at once, and reset writes false through the
 * same path.
 */
using System.Collections.Generic;

namespace LINK360.Settings.PcSettings
{
	internal class EnableCommunicationLinkControlSetting : PluginSettingFramework.PcSetting, IEnableCommunicationLinkControlSetting
	{
		private bool lastReadOrWrittenValue;

		public EnableCommunicationLinkControlSetting(SettingsPersister.ISettingsPersister settingsPersister)
			: base(settingsPersister)
		{
			SupportsResetSetting = true;
			DevicePluginSetting = new DevicePluginInterface.Settings.Setting(new System.Guid("FE23CD72-B85F-4080-9593-71E820993EFC"),
				"Manual control of PC audio from Direct Dashboard",
				"Add two buttons to Direct Dashboard that enable manual control of audio from the PC. The 'PC audio link' button will allow you to open an audio link between the PC and the headset. The 'PC communication link' button will allow you to open a communication link between the PC and the headset that will not be interrupted when an incoming call from another connected phone is received.",
				readOnly: true,
				optional: false,
				advanced: false,
				showResetButton: true,
				value: new DevicePluginInterface.Settings.BoolSettingValue(false));
		}

		public override DevicePluginInterface.Settings.IBaseSettingValue Read()
		{
			// Anything other than the exact text "True", including "true", reads as disabled.
			lastReadOrWrittenValue = (SettingsPersister.GetValue(new List<string>() { "enableCommunicationLinkControl" }, "False") == "True");
			SetValue(new DevicePluginInterface.Settings.BoolSettingValue(lastReadOrWrittenValue));
			HasUnwrittenValue = false;

			return DevicePluginSetting.Value;
		}

		public override void SetValue(DevicePluginInterface.Settings.IBaseSettingValue newSettingValue)
		{
			// The setting is dirty only while the staged value differs from the last value read or
			// written.
			HasUnwrittenValue = lastReadOrWrittenValue != ((DevicePluginInterface.Settings.BoolSettingValue)newSettingValue).Value;
			base.SetValue(newSettingValue);
		}

		public override void Write()
		{
			bool newValue = ((DevicePluginInterface.Settings.BoolSettingValue)DevicePluginSetting.Value).Value;
			SettingsPersister.SetValue(new List<string>() { "enableCommunicationLinkControl" }, newValue ? "True" : "False");
			// The value is saved immediately, so it persists even if no further write follows.
			SettingsPersister.Save();
			lastReadOrWrittenValue = newValue;
			// Listeners run before HasUnwrittenValue is cleared, so during the event the flag
			// still shows the state it had before Write.
			OnSettingValueChanged(this, DevicePluginSetting.Value);
			HasUnwrittenValue = false;
		}

		public override void ResetToDefaultValue()
		{
			// Reset always writes and raises the change event, even when the stored value is
			// already false.
			SetValue(new DevicePluginInterface.Settings.BoolSettingValue(false));
			Write();
		}
	}
}
