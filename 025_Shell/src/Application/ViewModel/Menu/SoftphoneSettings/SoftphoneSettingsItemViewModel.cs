/*
 * Holds one softphone's name together with its setting groups for display.
 */
using System.Collections.Generic;

namespace Shell.Application.ViewModel.Menu.SoftphoneSettings
{
    public class SoftphoneSettingsItemViewModel
    {
        public bool HasSettings { get; set; }
        public string SoftphoneName { get; set; }
        public IEnumerable<SoftphoneSettingsGroupItemViewModel> SettingGroups { get; set; }
    }
}
