/*
 * Wraps softphone settings for display and saving. The base class copies Name, HelpText and Id
 * from the setting once, and its SaveCommand sends the wrapped setting to mediator colleagues in
 * an UpdateSoftphoneSettingsMessageBag. The bool subclass reads and writes Value straight on that
 * same setting instance, so an edit made through the view is already in the object that Save
 * sends.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Types.SoftphoneSettings;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel.Menu.SoftphoneSettings
{
    public abstract class BaseSoftphoneSettingsItemViewModel
    {
        ISoftphoneSetting softphoneSetting;
        IMediatorFacade mediatorFacade;
        internal Guid Id { get; private set; }
        public string Name { get; private set; }
        public string HelpText { get; private set; }
        public ICommand SaveCommand { get; private set; }

        public BaseSoftphoneSettingsItemViewModel(ISoftphoneSetting softphoneSetting, IMediatorFacade mediatorFacade)
        {
            this.softphoneSetting = softphoneSetting;
            this.mediatorFacade = mediatorFacade;
            Name = softphoneSetting.Name;
            HelpText = softphoneSetting.HelpText;
            Id = softphoneSetting.Id;
            // The command is built once per item in the constructor rather than lazily on first
            // read.
            SaveCommand = new RelayCommand(SaveCommandExecute);
        }

        void SaveCommandExecute()
        {
            var data = new UpdateSoftphoneSettingsMessageBag()
                {
                    SoftphoneSetting = softphoneSetting
                };
            mediatorFacade.NotifyColleagues("UpdateSoftphoneSettingsMessageBag", data);
        }
    }

    public class BoolSoftphoneSettingsItemViewModel : BaseSoftphoneSettingsItemViewModel
    {
        readonly BoolSoftphoneSetting boolSoftphoneSetting;

        /// <summary>
        /// No change notification is raised here; the value lives only in the wrapped setting.
        /// </summary>
        public bool Value
        {
            get { return boolSoftphoneSetting.Value; }
            set { boolSoftphoneSetting.Value = value; }
        }

        public BoolSoftphoneSettingsItemViewModel(IMediatorFacade mediatorFacade, BoolSoftphoneSetting boolSoftphoneSetting, bool value)
            : base(boolSoftphoneSetting, mediatorFacade)
        {
            this.boolSoftphoneSetting = boolSoftphoneSetting;
        }
        
    }
}
