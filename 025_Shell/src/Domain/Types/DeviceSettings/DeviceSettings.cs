using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shell.Domain.Types.DeviceSettings
{
	/// <summary>
	/// A group of device settings as the UI shows them. The settings are of the kinds below, which
	/// the deep copy of a device model must know.
	/// </summary>
	[Serializable]
	[KnownType(typeof(BoolSetting))]
	[KnownType(typeof(ListSetting))]
	[KnownType(typeof(TextSetting))]
	[KnownType(typeof(FilePickerSetting))]
	[KnownType(typeof(StaticTextSetting))]
	[KnownType(typeof(ButtonSetting))]
	public class SettingsGroup
	{
		public SettingsGroup()
		{
			Settings = new List<IBaseSetting>();
		}

		public Guid Id { get; set; }
		public string Name { get; set; }
		public string HelpText { get; set; }
		public bool DefaultExpanded { get; set; }
		public List<IBaseSetting> Settings { get; set; }
	}

	[Serializable]
	public abstract class BaseSetting : IBaseSetting
	{
		public Guid Id { get; set; }
		public string Name { get; set; }
		public string HelpText { get; set; }
		public bool Enabled { get; set; }
		public bool CanInvoke { get; set; }
		public bool IsProtected { get; set; }
	}

	[Serializable]
	public class BoolSetting : BaseSetting
	{
		public bool Value { get; set; }
	}

	[Serializable]
	public class ListSetting : BaseSetting
	{
		public List<string> Values { get; set; }
		public string Value { get; set; }
	}

	[Serializable]
	public class TextSetting : BaseSetting
	{
		public string Value { get; set; }
		public int MinLength { get; set; }
		public int MaxLength { get; set; }
		public string RegexPattern { get; set; }
		public string RegexPatternErrorMessage { get; set; }
	}

	[Serializable]
	public class FilePickerSetting : BaseSetting
	{
		public string FileName { get; set; }
		public string DefaultFileName { get; set; }
		public string DefaultExt { get; set; }
		public string Filter { get; set; }
		public int FilterIndex { get; set; }
		public bool CheckFileExists { get; set; }
		public string InitialDirectory { get; set; }
		public string DialogTitle { get; set; }
		public string ButtonText { get; set; }
	}

	[Serializable]
	public class StaticTextSetting : BaseSetting
	{
		public string Text { get; set; }
	}

	[Serializable]
	public class ButtonSetting : BaseSetting
	{
		public string ButtonText { get; set; }
	}
}
