/*
 * Groups a softphone's setting items under one name for display.
 */
using System.Collections.Generic;

namespace Shell.Application.ViewModel.Menu.SoftphoneSettings
{
    public class SoftphoneSettingsGroupItemViewModel
    {
        public string GroupName { get; set; }
        public IEnumerable<BaseSoftphoneSettingsItemViewModel> Settings { get; set; }
    }
}
