using System;
using System.Runtime.Serialization;

namespace Shell.Domain.Types.SoftphoneSettings
{
	/// <summary>
	/// The settings of one softphone integration as the UI shows them.
	/// </summary>
	[Serializable]
	[KnownType(typeof(BoolSoftphoneSetting))]
	public class SoftphoneSettingsGroup : ISoftphoneSettingsGroup
	{
		public string Name { get; set; }
		public ISoftphoneSetting[] Settings { get; set; }
	}

	[Serializable]
	public class BoolSoftphoneSetting : ISoftphoneSetting
	{
		public BoolSoftphoneSetting(Guid id, string name, string helpText, bool value)
		{
			Id = id;
			Name = name;
			HelpText = helpText;
			Value = value;
		}

		public Guid Id { get; set; }
		public string Name { get; set; }
		public string HelpText { get; set; }
		public bool CanInvoke { get; set; }
		public bool Value { get; set; }
	}
}
