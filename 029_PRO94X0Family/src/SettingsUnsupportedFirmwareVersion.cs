using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DeviceApi;
using DevicePluginInterface.Settings;
using DevicePluginInterface;

namespace PRO94X0Family
{
    internal class SettingsUnsupportedFirmwareVersion : SettingsBase
    {
        #region Members

        /// <summary>
        /// The device for which the settings belong.
        /// </summary>
        private readonly IDevice device;

        /// <summary>
        /// Reference to plugin device interface. Used for storing Plugin device specific settings such as SoftphoneInFocus.
        /// </summary>
        private readonly PluginDevice pluginDevice;

        /// <summary>
        /// The device settings.
        /// </summary>
        private readonly Dictionary<Guid, Setting> deviceSettings;

        /// <summary>
        /// The unsaved setting identifications.
        /// </summary>
        private readonly List<Guid> unwrittenSettingIds;

        /// <summary>
        /// List of avalible softhphone on the host
        /// </summary>
        private List<SoftphoneInfo> availableSoftphoneInfos;

        /// <summary>
        /// The product information settings group.
        /// </summary>
        private SettingsGroup productInfoGroup;

        /// <summary>
        /// The softphone settings group.
        /// </summary>
        private SettingsGroup softphoneGroup;

        /// <summary>
        /// The standard softphone GUID as defined by the SDK
        /// </summary>
        private readonly Guid standardSoftphoneGuid = new Guid("2496C9C6-E2DC-4585-9916-B30C9AC9505A");

        /// <summary>
        /// The display name of the 'Standard softphone'.
        /// </summary>
        private const string standardSoftphoneName = "Standard softphone";

        /// <summary>
        /// The 'none' softphone GUID as defined by the SDK
        /// </summary>
        private readonly Guid noneSoftphoneGuid = new Guid("0DF82E80-5035-49C8-93C1-6FC74661CAEE");

        /// <summary>
        /// The display name of the 'None (Audio Only)' softphone.
        /// </summary>
        private const string noneSoftphoneName = "None (Audio only)";
        #endregion

        #region GUIDs

        /// <summary>
        /// The predefined <see cref="Guid"/> setting: product information group
        /// </summary>
        private readonly Guid productInfoGroupGuid = new Guid("655B029F-8788-4C4A-9A1D-3E71DF4D879F");

        /// <summary>
        /// The display name of product information group.
        /// </summary>
        private const string productInfoGroupName = "Product Information";

        /// <summary>
        /// The predefined <see cref="Guid"/> setting: windows audio name
        /// </summary>
        private readonly Guid audioNameGuid = new Guid("EE01DEDB-CDC4-4409-B15A-682915F24445");

        /// <summary>
        /// The display name of the windows audio device name.
        /// </summary>
        private const string audioNameName = "Windows audio device name";

        /// <summary>
        /// The help text describing the windows audio device name.
        /// </summary>
        private const string audioNameHelp = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";

        /// <summary>
        /// The predefined <see cref="Guid"/> setting: firmware version
        /// </summary>
        private readonly Guid fwVersionGuid = new Guid("F3578EE4-8154-40E1-8F6F-9F93036946C8");

        /// <summary>
        /// The display name of the firmware version.
        /// </summary>
        private const string fwVersionName = "Firmware version";

        /// <summary>
        /// The help text describing the firmware version.
        /// </summary>
        private const string fwVersionHelp = "The current firmware version in this device.";

        /// <summary>
        /// The predefined <see cref="Guid"/> setting: Lync compatibility type
        /// </summary>
        private readonly Guid lyncCompliantGuid = new Guid("94A388C9-8508-46C3-B060-36CD9F2DB507");

        /// <summary>
        /// The display name of the Lync compatibility type.
        /// </summary>
        private const string lyncCompliantName = "Optimized for Microsoft Lync";

        /// <summary>
        /// The help text describing the Lync compatibility type.
        /// </summary>
        private const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";

        /// <summary>
        /// The predefined <see cref="Guid"/> setting: Stock keeping unit number
        /// </summary>
        private readonly Guid skuNoGuid = new Guid("D403FC93-3A3C-49E6-87F6-847350B985EC");

        /// <summary>
        /// The display name of the Stock keeping unit number.
        /// </summary>
        private const string skuNoName = "Part number";

        /// <summary>
        /// The help text describing the Stock keeping unit number.
        /// </summary>
        private const string skuNoHelp = "Stock keeping unit number.";

        /// <summary>
        /// The predefined <see cref="Guid"/> setting: DECT Region
        /// </summary>
        private readonly Guid dectRegionGuid = new Guid("643AAA4F-7896-44B4-B8B7-777F307918D2");

        /// <summary>
        /// The display name of the DECT Region.
        /// </summary>
        private const string dectRegionName = "DECT region";

        /// <summary>
        /// The help text describing the DECT Region.
        /// </summary>
        private const string dectRegionHelp = "The DECT region this product is approved for. Do not use the product outside of this region.";

        /// <summary>
        /// The predefined <see cref="Guid"/> setting: Softphone group
        /// </summary>
        private readonly Guid softphoneGroupGuid = new Guid("0ABDB071-145E-44AE-8974-35A38C649C0B");

        /// <summary>
        /// The display name of the Softphone group.
        /// </summary>
        private const string softphoneGroupName = "Softphone (PC)";

        /// <summary>
        /// The predefined <see cref="Guid"/> setting: preferred softphone
        /// </summary>
        private readonly Guid preferredSoftphoneGuid = new Guid("50AA4897-61E9-4360-A28F-4E8B87560B23");

        /// <summary>
        /// The display name of the preferred softphone.
        /// </summary>
        private const string preferredSoftphoneSettingName = "Preferred softphone";

        /// <summary>
        /// The help text describing the preferred softphone.
        /// </summary>
        private const string preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.";

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor: Initializes a new instance of the <see cref="SettingsUnsupportedFirmwareVersion"/> class.
        /// used when device firmware is unsupported.
        /// </summary>
        public SettingsUnsupportedFirmwareVersion(IDevice device, PluginDevice pluginDevice)
        {
            string part_number = "N/A";
            string firmware = String.Empty;
            string regionName = String.Empty;
            string micNotPlugged = "No audio (softphone disabled)";

            this.device = device;
            this.pluginDevice = pluginDevice;
            this.deviceSettings = new Dictionary<Guid, Setting>();
            this.unwrittenSettingIds = new List<Guid>();

            //default list with standard softphone
            this.availableSoftphoneInfos = new List<SoftphoneInfo>() { new SoftphoneInfo() { Id = standardSoftphoneGuid, Name = standardSoftphoneName } };

            try
            {
                if (device.IsParameterSupported(4))
                {
                    micNotPlugged = device.GetStringParameter(4);
                }
                part_number = device.GetStringParameter(5050);
                regionName = Utilities.GetDectRegionName(device.GetIntegerParameter(5046));
                firmware = Utilities.GetValueAndServicePackString(device.GetByteArrayParameter(3500));
            }
            catch (Exception ex)
            {
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("PRO 94X0: SettingsUnsupportedFirmwareVersion constructor exception: " + ex);
            }

            this.deviceSettings[this.audioNameGuid] = new Setting(this.audioNameGuid, audioNameName, audioNameHelp, true, false, false, false, new StaticTextSettingValue(micNotPlugged));
            this.deviceSettings[this.fwVersionGuid] = new Setting(this.fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false, new StaticTextSettingValue(String.Format("{0} ({1})", device.FirmwareVersion.ToString(3), firmware)));
            this.deviceSettings[this.lyncCompliantGuid] = new Setting(this.lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp, true, false, false, false, new StaticTextSettingValue(device.IsLyncCompliant ? "Yes" : "No"));
            this.deviceSettings[this.dectRegionGuid] = new Setting(this.dectRegionGuid, dectRegionName, dectRegionHelp, true, false, false, false, new StaticTextSettingValue(regionName));
            this.deviceSettings[this.skuNoGuid] = new Setting(this.skuNoGuid, skuNoName, skuNoHelp, true, false, false, false, new StaticTextSettingValue(part_number));

            List<string> preferredSoftphoneSettingGuidValues = this.availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();

            this.deviceSettings[this.preferredSoftphoneGuid] = new Setting(this.preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, true, false, false, true, new ListSettingValue(new List<string>(preferredSoftphoneSettingGuidValues), preferredSoftphoneSettingGuidValues[0]));

            this.UpdateSettingsGroups();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets a value indicating whether this instance supports settings for current firmware version.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance supports settings for current firmware version; otherwise, <c>false</c>.
        /// </value>
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has device settings.
        /// </summary>
        /// <value><c>true</c> if this instance has settings; otherwise, <c>false</c>.</value>
        public override bool HasSettings
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets the settings groups.
        /// </summary>
        /// <value>The settings groups.</value>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>() { this.softphoneGroup, this.productInfoGroup });
            }
        }

        #endregion

        #region Interface methods

        /// <summary>
        /// Updates the device settings from the actual device.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("PRO 94X0: UpdateSettingsFromDevice");

            this.unwrittenSettingIds.Clear();
            try
            {

                string spIdString = this.device.GetStringParameter(10005);
                Guid spGuid = Guid.Empty;

                try
                {
                    spGuid = new Guid(spIdString);
                }
                catch (Exception ex)
                {
                    Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("PRO 94X0: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                }

                List<string> preferredSoftphoneSettingGuidValues = this.availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                
                SoftphoneInfo currentActiveSoftphone = this.availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();

                string activeSoftphoneName = currentActiveSoftphone != null ? currentActiveSoftphone.Name : this.availableSoftphoneInfos[0].Name;

                this.deviceSettings[this.preferredSoftphoneGuid] = new Setting(this.preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, true, false, false, true, new ListSettingValue(preferredSoftphoneSettingGuidValues, activeSoftphoneName));


                //set the softphone in focus
                if(this.pluginDevice.SoftphoneInFocus != spGuid)
                {
                    this.pluginDevice.SoftphoneInFocus = spGuid;
                    this.pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                }

                this.UpdateSettingsGroups();
                this.pluginDevice.NotifyPropertyChanged("Settings");
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("PRO 94X0: UpdateSettingsFromDevice done");
            }
            catch (Exception ex)
            {
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(string.Format("PRO 94X0: UpdateSettingsFromDevice exception: {0}", ex));
                throw;            
            }
       }

        /// <summary>
        /// Set the current list of available softphones on the host
        /// This method can be set through the plugin interface IParameterSettings.
        /// </summary>
        public override List<SoftphoneInfo> AvailableSoftphones
        {
            set 
            {
                List<SoftphoneInfo> softphones = value;

                this.availableSoftphoneInfos.Clear();

                this.availableSoftphoneInfos.Add(new SoftphoneInfo() { Id = standardSoftphoneGuid, Name = standardSoftphoneName });

                foreach (SoftphoneInfo softphone in softphones)
                {
                    this.availableSoftphoneInfos.Add(softphone);
                }

                this.availableSoftphoneInfos.Add(new SoftphoneInfo() { Id = noneSoftphoneGuid, Name = noneSoftphoneName });

                try
                {
                    //get softphone GUID
                    string spIdString = this.device.GetStringParameter(10005);
                    Guid spGuid = Guid.Empty;

                    try
                    {
                        spGuid = new Guid(spIdString);
                    }
                    catch (Exception ex)
                    {
                        Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("PRO 94X0: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                    }

                    //if spGuid is not in list - pick a default softphone
                    bool containsSoftphoneInfo = this.availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id.Equals(spGuid)).Any();

                    if (!containsSoftphoneInfo)
                    {
                        SoftphoneInfo lyncSoftphoneInfo = this.availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
                        if (device.IsLyncCompliant)
                        {
                            if (lyncSoftphoneInfo != null)
                            {
                                //untouched Lync device - use the Lync Softphone that came from MSFT integration
                                spGuid = lyncSoftphoneInfo.Id;
                            }
                            else
                            {
                                //otherwise it's likely the MSFT integration is running as standalone - but is not running at this time.
                                //Fall back to standard
                                spGuid = standardSoftphoneGuid;
                            }
                        }
                        else
                        {
                            //start with the SDK softphone
                            SoftphoneInfo sdkSoftphoneInfo = this.availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();

                            if (sdkSoftphoneInfo != null)
                            {
                                spGuid = sdkSoftphoneInfo.Id;
                            }
                            else if (lyncSoftphoneInfo != null && softphones.Count == 1)
                            {
                                //standalone software without work-a-rounds
                                spGuid = lyncSoftphoneInfo.Id;
                            }
                            else if (softphones.Count > 0)
                            {
                                //take the first that is not Lync softphone
                                spGuid = Guid.Empty;
                                foreach (SoftphoneInfo softphone in softphones)
                                {
                                    if (!softphone.IsLyncSoftphone)
                                    {
                                        spGuid = softphone.Id;
                                        break;
                                    }
                                }

                                if (spGuid.Equals(Guid.Empty))
                                {
                                    if (lyncSoftphoneInfo != null)
                                    {
                                        //fall back - just received a list of only non-supported softphones
                                        spGuid = lyncSoftphoneInfo.Id;
                                    }
                                    else
                                    {
                                        //still nothing - give the user something to work with
                                        spGuid = standardSoftphoneGuid;
                                    }
                                }
                            }
                            else
                            {
                                //empty list - force user to do something
                                spGuid = standardSoftphoneGuid;
                            }
                        }
                        //Set the target softphone guid
                        this.device.SetParameter(10005, spGuid.ToString());
                    }

                    //Set List of softphones available to choose from en combobox
                    List<string> preferredSoftphoneSettingGuidValues = this.availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();

                    //Set current - Defaults to standard if no Id
                    SoftphoneInfo currentSoftphone = this.availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();

                    string currentPreferedSoftphonName = currentSoftphone != null ? currentSoftphone.Name : this.availableSoftphoneInfos[0].Name;

                    this.deviceSettings[this.preferredSoftphoneGuid] = new Setting(this.preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, true, false, false, true, new ListSettingValue(preferredSoftphoneSettingGuidValues, currentPreferedSoftphonName));                    
                    this.UpdateSettingsGroups();
                }
                catch (Exception ex)
                {
                    Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("PRO 94X0: Exception during initialization of preferred softphone: " + ex);
                }
            }
        }

        /// <summary>
        /// Determines whether device settings has unsaved changes.
        /// </summary>
        /// <returns>Unsaved changes</returns>
        public override bool HasUnsavedChanges()
        {
            return this.unwrittenSettingIds.Count > 0;
        }

        /// <summary>
        /// Applies the device settings to the actual device.
        /// </summary>
        public override void ApplySettings()
        {
            Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(string.Format("PRO 94X0: ApplySettings - {0} changed settings", this.unwrittenSettingIds.Count));

            // Stop if no changes
            if (!this.HasUnsavedChanges())
            {
                return;
            }
       
            try
            {
                if (this.unwrittenSettingIds.Contains(this.preferredSoftphoneGuid))
                {
                    ListSettingValue setting = this.deviceSettings[this.preferredSoftphoneGuid].Value as ListSettingValue;

                    Guid selectedSoftphoneId = this.availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == setting.Value).FirstOrDefault().Id;
                    
                    this.device.SetParameter(10005, selectedSoftphoneId.ToString());

                    //set the softphone in focus
                    this.pluginDevice.SoftphoneInFocus = selectedSoftphoneId;
                    this.pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");

                    this.unwrittenSettingIds.Remove(this.preferredSoftphoneGuid);
                }
            }
            catch (Exception ex)
            {
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(string.Format("PRO 94X0: ApplySettings exception: {0}", ex));
                throw;
            }
        }

        /// <summary>
        /// Changes a device setting.
        /// </summary>
        /// <param name="id">The setting id.</param>
        /// <param name="newValue">The setting new value.</param>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            //Stop if the setting is not found
            Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(string.Format("PRO 94X0: Change setting {0}", id));
            if (!this.deviceSettings.ContainsKey(id))
            {
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(string.Format("PRO 94X0: Setting '{0}' does not exist in the plugin", id));
                return;
            }

            //Remember that this setting has been changed
            if (!this.unwrittenSettingIds.Contains(id))
            {
                this.unwrittenSettingIds.Add(id);
            }

            //Change the setting value
            Setting oldSetting = this.deviceSettings[id];
            Setting newSetting = new Setting(oldSetting.Id, oldSetting.Name, oldSetting.HelpText, oldSetting.Enabled, oldSetting.IsProtected, oldSetting.CanInvoke, oldSetting.IncludeInConfigurationFile, newValue);
            this.deviceSettings[id] = newSetting;

            this.UpdateSettingsGroups();
        }

        #endregion

        #region Helper methods

        #region UpdateSettingsGroups

        /// <summary>
        /// Updates the settings groups.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            this.softphoneGroup = new SettingsGroup(this.softphoneGroupGuid, softphoneGroupName, null, true, new List<Setting>() { this.deviceSettings[this.preferredSoftphoneGuid] });
            this.productInfoGroup = new SettingsGroup(this.productInfoGroupGuid, productInfoGroupName, null, false, new List<Setting>() { this.deviceSettings[this.audioNameGuid], this.deviceSettings[this.fwVersionGuid], this.deviceSettings[this.lyncCompliantGuid], this.deviceSettings[this.skuNoGuid], this.deviceSettings[this.dectRegionGuid] });
        }

        #endregion

        #endregion
    }
}
