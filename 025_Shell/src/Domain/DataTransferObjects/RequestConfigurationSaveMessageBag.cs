/*
 * Groups three boolean flags and a Version to save; the booleans default to false, and
 * IntroShownForVersion defaults to null.
 */
using System;

namespace Shell.Domain.DataTransferObjects
{
	public class RequestConfigurationSaveMessageBag
	{
		public bool ShowDashboard { get; set; }
		public bool AutoCheckForUpdates { get; set; }
		public bool EnablePresence { get; set; }
		public Version IntroShownForVersion { get; set; }
	}
}
