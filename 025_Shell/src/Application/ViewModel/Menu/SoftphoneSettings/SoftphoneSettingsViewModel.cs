/*
 * Shows the settings of each integrated softphone. On navigation it asks for them by notifying
 * mediator colleagues with a RequestSoftphoneSettingsMessageBag; the answer comes back as a
 * ReportSoftphoneSettingsMessageBag to the handler marked as its sink, which relies on the
 * constructor registering this object with the mediator. The handler rebuilds the whole tree of
 * softphone, group and setting items, then replaces HasSettings and SoftphonesSettings, raising
 * PropertyChanged for each.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model.SoftphoneIntegrationService;
using Shell.Domain.Types.SoftphoneSettings;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel.Menu.SoftphoneSettings
{
    public class SoftphoneSettingsViewModel : MenuContentViewModel
    {
        #region variable declaration

        private IMediatorFacade mediatorFacade;

        public bool HasSettings { get; set; }
        public List<SoftphoneSettingsItemViewModel> SoftphonesSettings { get; set; }
        #endregion

        #region ctor
        public SoftphoneSettingsViewModel(IMediatorFacade mediatorFacade)
        {
            this.mediatorFacade = mediatorFacade;
            mediatorFacade.Register(this);
        }

        ~SoftphoneSettingsViewModel()
        {
            mediatorFacade.Unregister(this);
        }
        #endregion

        #region methods

        public override void OnNavigatedTo()
        {
            // Each visit sends a fresh request, so the list can be rebuilt on every navigation to
            // this page.
            mediatorFacade.NotifyColleagues("RequestSoftphoneSettingsMessageBag", new RequestSoftphoneSettingsMessageBag());
        }

        public override void OnNavigatedFrom()
        {
        }

        #endregion

        #region mediator message handlers
        [MediatorMessageSink("ReportSoftphoneSettingsMessageBag")]
        void ReportSoftphoneSettings(ReportSoftphoneSettingsMessageBag bag)
        {
            // Items are collected here and copied into a new List at the end, so bindings see one
            // complete replacement rather than a list filling up.
            var softphoneSettingItems = new ObservableCollection<SoftphoneSettingsItemViewModel>();

            // A null collection yields no items, leaving HasSettings false.
            if (bag.SoftphoneIntegrationModels != null)
            {
                SoftphoneSettingsItemViewModel softphoneSettingsItemViewModel;
                foreach (var softphoneIntegrationDataModel in bag.SoftphoneIntegrationModels)
                {
                    var softphoneSettingGroupsItemViewModels = new List<SoftphoneSettingsGroupItemViewModel>();
                    // A softphone whose SettingGroups is null is skipped entirely and does not
                    // count towards HasSettings; a non-null but empty group list still adds the
                    // softphone with no groups.
                    if (softphoneIntegrationDataModel.SoftphoneSettingGroups != null)
                    {
                        softphoneSettingsItemViewModel = new SoftphoneSettingsItemViewModel();

                        foreach (var softphoneSettingsGroup in softphoneIntegrationDataModel.SoftphoneSettingGroups)
                        {
                            var softphoneSettingGroupsItemViewModel = new SoftphoneSettingsGroupItemViewModel { GroupName = softphoneSettingsGroup.Name };
                            var baseSoftphoneSettingsItemViewModels = new List<BaseSoftphoneSettingsItemViewModel>();
                            foreach (var setting in softphoneSettingsGroup.Settings)
                            {
                                var settingsItemViewModel = CreateSettingsItem(setting);
                                // Settings of types the factory does not handle come back null and
                                // are dropped, so a group can end up with an empty Settings list
                                // and is still shown. Example: a group with one bool setting and
                                // two of other types yields one item.
                                if (settingsItemViewModel != null)
                                {
                                    baseSoftphoneSettingsItemViewModels.Add(settingsItemViewModel);
                                }
                            }
                            softphoneSettingGroupsItemViewModel.Settings = baseSoftphoneSettingsItemViewModels;
                            softphoneSettingGroupsItemViewModels.Add(softphoneSettingGroupsItemViewModel);
                        }
                        softphoneSettingsItemViewModel.SoftphoneName = softphoneIntegrationDataModel.SoftphoneName;
                        softphoneSettingsItemViewModel.SettingGroups = softphoneSettingGroupsItemViewModels;
                        softphoneSettingItems.Add(softphoneSettingsItemViewModel);
                    }
                }
            }
            // Example: three softphones, one with null groups, give two items and HasSettings
            // true.
            HasSettings = softphoneSettingItems.Any();
            RaisePropertyChanged("HasSettings");
            SoftphonesSettings = new List<SoftphoneSettingsItemViewModel>(softphoneSettingItems);
            RaisePropertyChanged("SoftphonesSettings");
        }

        /// <summary>
        /// Only BoolSoftphoneSetting has a view model; any other setting type returns null.
        /// </summary>
        private BaseSoftphoneSettingsItemViewModel CreateSettingsItem(ISoftphoneSetting setting)
        {
            if (setting is BoolSoftphoneSetting)
            {
                return CreateBoolSettingsItem((BoolSoftphoneSetting)setting);
            }
            return null;
        }

        private BoolSoftphoneSettingsItemViewModel CreateBoolSettingsItem(BoolSoftphoneSetting setting)
        {
            return new BoolSoftphoneSettingsItemViewModel(mediatorFacade, setting, setting.Value);
        }
        #endregion
    }
}
