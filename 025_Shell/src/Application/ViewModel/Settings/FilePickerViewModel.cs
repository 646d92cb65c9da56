/*
 * Backs a setting whose value is a file chosen through the standard open file dialog. The dialog
 * is configured from the view model's properties; when the user confirms, FileName is updated and
 * the whole setting is sent as a FilePickerSetting inside a RequestSettingChangeMessageBag to
 * mediator colleagues. A separate invoke command sends only the model and setting ids. Most
 * properties are set once in the constructor and raise no change notification; FileName is the one
 * that announces its changes.
 */
using System;
using System.IO;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Types.DeviceSettings;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel.Settings
{
    public class FilePickerViewModel : BaseSettingsViewModel
    {
        #region variable declaration
        private IMediatorFacade mediatorFacade;
        private string fileName;
        #endregion

        #region commands
        private ICommand openFileBrowserCommand;
        private ICommand invokeCmd;
        #endregion

        #region ViewModel class properties
        public string DefaultFileName { get; private set; }
        public string Filter { get; private set; }
        public bool CheckFileExist { get; private set; }
        public string InitialDirectory { get; private set; }
        public string DialogTitle { get; private set; }
        public string ButtonText { get; private set; }
        public string Name { get; private set; }
        public string HelpText { get; private set; }
        public bool Enabled { get; private set; }
        public bool IsProtected { get; private set; }
        public string DefaultExtension { get; set; }
        public string LabelText { get; set; }
        public bool CanInvoke { get; private set; }
        /// <summary>
        /// FileExists is recalculated with File.Exists only in the FileName setter, not in the
        /// constructor.
        /// </summary>
        public bool FileExists { get; private set; }
        
        public string FileName
        {
            get { return fileName; }
            set
            {
                // Assigning the same string again does nothing, so File.Exists is not rechecked.
                if(value != fileName)
                {
                    fileName = value;
                    FileExists = File.Exists(fileName);
                    // SimpleFilename is derived from FileName, so it is announced together with
                    // it.
                    RaisePropertyChanged("CanInvoke");
                    RaisePropertyChanged("FileName");
                    RaisePropertyChanged("SimpleFilename");
                }
                
            }
        }

        public string SimpleFilename
        {
            get
            {
                // Null or empty gives "-"; otherwise the name without folder or extension, so
                // "ring.wav" gives "ring".
                if (string.IsNullOrEmpty(FileName))
                    return "-";
                return Path.GetFileNameWithoutExtension(FileName);
            }
        }
         #endregion

         #region ctor
        public FilePickerViewModel(IMediatorFacade mediatorFacade, int modelId, Guid id, string name, string fileName,
                                   string defaultFileName, string defaultExtension, string filter, bool checkFileExist,
                                   string initialDirectory, string dialogTitle, string buttonText, string helpText, bool enabled,
                                   bool canInvoke, bool isProtected) : base(modelId, id)
        {
            this.mediatorFacade = mediatorFacade;
            // Assigned to the field, so the setter's notifications and File.Exists check are
            // skipped during construction.
            this.fileName = fileName;

            DefaultFileName = defaultFileName;
            DefaultExtension = defaultExtension;
            Filter = filter;
            CheckFileExist = checkFileExist;
            InitialDirectory = initialDirectory;
            DialogTitle = dialogTitle;
            ButtonText = buttonText;
            CanInvoke = canInvoke;
            Name = name;
            HelpText = helpText;
            Enabled = enabled;
            IsProtected = isProtected;
        }
        #endregion

        #region commands

        public ICommand OpenFileBrowserCommand
        {
            get
            {
               // Both commands are created on first read and cached.
               return openFileBrowserCommand ?? (openFileBrowserCommand = new RelayCommand(ExecuteOpenFileBrowserCommand));
            }
        }

        private void ExecuteOpenFileBrowserCommand()
        {
            // The dialog opens on the current FileName with the configured filter, extension,
            // title and start folder.
            var dialog = new OpenFileDialog
            {
                DefaultExt = DefaultExtension,
                Filter = Filter,
                Title = DialogTitle,
                FileName = FileName,
                CheckFileExists = CheckFileExist,
                InitialDirectory = InitialDirectory
            };

            // Show open file dialog box
            bool? result = dialog.ShowDialog();

            // ShowDialog returns a nullable bool; only true counts as confirmed, so a cancelled or
            // closed dialog changes nothing and sends no message.
            if (result == true) 
            {
                // Goes through the setter first, so FileExists and the bindings are updated before
                // the change request is sent.
                FileName = dialog.FileName;
                // The message carries a snapshot of all the setting's current properties, not just
                // the chosen path.
                var filePickerSetting = new FilePickerSetting
                                            {
                                                FileName = FileName,
                                                DefaultFileName = DefaultFileName,
                                                DefaultExt = DefaultExtension,
                                                Filter = Filter,
                                                CheckFileExists = CheckFileExist,
                                                InitialDirectory = InitialDirectory,
                                                DialogTitle = DialogTitle,
                                                ButtonText = ButtonText,
                                                CanInvoke = CanInvoke,
                                                Name = Name,
                                                HelpText = HelpText,
                                                Enabled = Enabled,
                                                IsProtected = IsProtected
                                            };
                // modelId and settingId from the base class tell the receiver which model and
                // setting the new value belongs to.
                var data = new RequestSettingChangeMessageBag
                               {
                                   Id = modelId,
                                   SettingId = settingId,
                                   Value = filePickerSetting
                               };

                mediatorFacade.NotifyColleagues("RequestSettingChangeMessageBag", data);
            }
        }

        public ICommand InvokeCmd
        {
            get
            {
                return invokeCmd ?? (invokeCmd = new RelayCommand(InvokeCmdClick));
            }
        }

        /// <summary>
        /// Same invoke message as the button setting: only the ids, no file name, and no CanExecute
        /// check on CanInvoke or Enabled.
        /// </summary>
        private void InvokeCmdClick()
        {
            var data = new RequestSettingInvokeMessageBag
            {
                Id = modelId,
                SettingId = settingId
            };

            mediatorFacade.NotifyColleagues("RequestSettingInvokeMessageBag", data);
        }
        #endregion
    }
}
