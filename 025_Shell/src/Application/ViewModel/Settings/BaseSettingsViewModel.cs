/*
 * Common base for device setting view models, holding the model and setting ids that subclasses
 * put into their mediator messages, plus a validation flag.
 */
using System;
using GalaSoft.MvvmLight;

namespace Shell.Application.ViewModel.Settings
{
    public abstract class BaseSettingsViewModel : ViewModelBase
    {
        protected int modelId;
        protected Guid settingId;
        private bool hasValidationError;

        public BaseSettingsViewModel(int modelId, Guid settingId)
        {
            this.modelId = modelId;
            this.settingId = settingId;
        }
        
        public bool HasValidationError
        {
            get { return hasValidationError; }
            // Stores the value only when it changes and raises no PropertyChanged.
            set
            {
                if(value != hasValidationError)
                {
                    hasValidationError = value;
                }
            } 
        }
    }
}
