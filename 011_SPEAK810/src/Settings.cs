/*
 * Builds and maintains the settings page for one speakerphone. Every setting lives in a dictionary
 * keyed by fixed GUIDs, and the entries are regrouped into four display groups whenever values
 * change. The constructor fills the dictionary with read-only product details and disabled
 * placeholders. UpdateSettingsFromDevice then reads live values and protection state under the
 * plugin device's access lock. UI edits go through SetSetting, which only records the new value
 * and marks its GUID as unwritten; ApplySettings later writes the pending values, entering the
 * device's configuration mode for the Bluetooth switch. The AvailableSoftphones setter rebuilds
 * the softphone list and may rewrite the device's target softphone, and
 * ResetSettingsToDefaultValues triggers a factory reset and waits for it to finish.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using DeviceApi;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using DeviceApi.Consts;

namespace SPEAK810
{
    /// <summary>
    /// Every public member overrides a SettingsBase member: the host reads groups through
    /// SettingsGroups and pushes changes through SetSetting, ApplySettings and Invoke.
    /// </summary>
    class Settings : SettingsBase

    {
        /// <summary>
        /// Display name of the fallback softphone entry. The constructor and the
        /// AvailableSoftphones setter both insert this entry first, so index 0 of
        /// availableSoftphoneInfos always resolves to it.
        /// </summary>
        private const string standardSoftphoneName = "Standard softphone";
        private const string productInfoGroupName = "Product Information";
        private const string audioNameName = "Windows audio device name (USB)";
        private const string audioNameHelp = "The speakerphone name used in Windows applications. Make sure your softphone is using this speakerphone name.";
        private const string fwVersionName = "Firmware version";
        private const string fwVersionHelp = "The current firmware version in this device.";
        private const string lyncCompliantName = "Optimized for Microsoft Lync (USB)";
        private const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";
        private const string skuNoName = "Part number";
        private const string skuNoHelp = "Stock keeping unit number.";
        private const string headsetGroupName = "Speakerphone";
        private const string voiceControlSettingName = "Voice guidance";
        private const string voiceControlSettingHelp = "Voice guidance provides speech based information about speakerphone state and can guide you through e.g. Bluetooth pairing.";
        private const string softphoneGroupName = "Softphone (PC)";
        private const string preferredSoftphoneSettingName = "Preferred softphone (USB)";
        private const string preferredSoftphoneSettingHelp = "The preferred softphone will be automatically used when a call is initiated using the Fenlario speakerphone. The speakerphone will still be usable with other softphones, and audio applications.";
        private const string localRingToneSettingName = "Ringtone in speakerphone";
        private const string localRingToneSettingHelp = "When enabled, a ringtone will be played by the speakerphone for incoming calls. Enable this if your softphone does not play a ringtone.";
        private const string bluetoothGroupName = "Bluetooth";
        private const string enableBlueToothSettingName = "Bluetooth support";
        private const string enableBlueToothSettingHelp = "When disabled it will not be possible to connect to the speakerphone from other Bluetooth devices.";
        private const string clearPairingListSettingName = "Clear pairing list";
        private const string clearPairingListSettingHelp = "Push to clear the list of all devices that have been paired with the speakerphone.";
        /// <summary>
        /// Length bounds passed to every TextSettingValue built for the device name, from 1 to 30
        /// characters.
        /// </summary>
        private const int customNameMinLength = 1;
        private const int customNameMaxLength = 30;
        private const string customNameRegex = "";
        private const string customNameRegexErrorMessage = "";
        private const string customNameSettingName = "Device name";
        private const string customNameSettingHelp = "Create a Bluetooth device name for the speakerphone.";

        /// <summary>
        /// These GUIDs are the keys of deviceSettings and the ids the host passes back to
        /// SetSetting and Invoke. standardSoftphoneGuid also serves as the SoftphoneInfo id of the
        /// fallback softphone.
        /// </summary>
        private static readonly Guid standardSoftphoneGuid = new Guid("BEBC2C6D-9BC7-41B8-9BFF-21E7D4298AE5");
        private static readonly Guid audioNameGuid = new Guid("F5EEFF4D-C026-4301-B23E-3B031E329F19");
        private static readonly Guid fwVersionGuid = new Guid("E82AFD55-ABE3-466F-8320-21F02D25A399");
        private static readonly Guid lyncCompliantGuid = new Guid("874CA207-D645-469A-B1C8-9CC752AA8317");
        private static readonly Guid skuNoGuid = new Guid("1C95883D-FC73-4F77-BF70-5A1B560AC77D");
        private static readonly Guid voiceControlGuid = new Guid("B512ADF7-75FF-4AC7-BB58-B74A00CF62BA");
        private static readonly Guid preferredSoftphoneGuid = new Guid("876C3B74-DBEE-4EB1-886E-26BAC546624F");
        private static readonly Guid localRingToneSettingGuid = new Guid("A97C6975-8A49-43C3-A645-F8349463BFF3");
        private static readonly Guid enableBlueToothGuid = new Guid("6EB5BF09-7411-4A42-A708-AD05B691197E");
        private static readonly Guid clearPairingListGuid = new Guid("73088C26-499A-409D-B2CE-BCE9E3A971C8");
        private static readonly Guid customNameGuid = new Guid("98103F16-4DBF-4997-9D9E-C62762564F6B");

        /// <summary>
        /// The same device object is held twice: device as IDeviceBase for parameter access, and
        /// usbDevice as the IDevice cast, which is null when the object does not implement IDevice.
        /// Many settings and groups appear only when usbDevice is not null.
        /// </summary>
        private IDeviceBase device;
        private IDevice usbDevice;
        /// <summary>
        /// Supplies the shared deviceAccessLock, the device presence check, and the
        /// SoftphoneInFocus and CustomName properties that this class updates.
        /// </summary>
        private PluginDevice pluginDevice;

        /// <summary>
        /// Holds the current Setting per GUID. Entries are always replaced, never edited in place,
        /// and UpdateSettingsGroups must run after a replacement before the groups show it.
        /// </summary>
        private Dictionary<Guid, Setting> deviceSettings = new Dictionary<Guid, Setting>();
        /// <summary>
        /// GUIDs changed through SetSetting and not yet written by ApplySettings. HasUnsavedChanges
        /// is true while this list is non-empty, and UpdateSettingsFromDevice clears it, which
        /// drops pending edits.
        /// </summary>
        private List<Guid> unwrittenSettingIds = new List<Guid>();
        private List<SoftphoneInfo> availableSoftphoneInfos;

        /// <summary>
        /// Ids marked as protected by the host. The ProtectedParameterIds setter only ever adds to
        /// this list.
        /// </summary>
        private List<int> protectedParameterIds = new List<int>();
        /// <summary>
        /// Set by CheckForPassword. While it is true, every parameter counts as protected and
        /// factory reset is not offered.
        /// </summary>
        private bool isPasswordProtected = false;

        private SettingsGroup productInfoGroup;
        private SettingsGroup headsetGroup;
        /// <summary>
        /// These enabled flags start false, so the constructor's placeholders are disabled until
        /// UpdateSettingsFromDevice computes the flags from the protection state.
        /// </summary>
        private bool voiceControlSettingEnabled;
        private SettingsGroup softphoneGroup;
        private bool preferredSoftphoneSettingEnabled;
        private bool localRingToneSetttingEnabled;
        private SettingsGroup bluetoothGroup;
        private bool bluetoothEnabled;
        private bool customNameSettingEnabled;

        /// <summary>
        /// Builds a complete initial dictionary so that UpdateSettingsGroups can run at once. Only
        /// the product details come from the device here; editable settings get placeholder values.
        /// </summary>
        public Settings(IDeviceBase device, PluginDevice pluginDevice)
        {
            this.device = device;
            this.pluginDevice = pluginDevice;

            this.usbDevice = device as IDevice;

			// These defaults stay when a parameter is missing or empty, or when a read throws. If
			// the second read fails, an audio name already read by the first is kept.
			System.String skuNo = "N/A";
			System.String audioName = "N/A";
            // Read the default values from the device
            try
            {
                // The commercial name is read only when the device reports the parameter as
                // supported. The version id is read unconditionally and replaces the default only
                // when it is non-empty.
                if (device.IsParameterSupported(ParameterId.COMMERCIAL_NAME))
                {
					audioName = device.GetStringParameter(ParameterId.COMMERCIAL_NAME, -1);
				}

                var str = device.GetStringParameter(ParameterId.READ_VERSION_ID, -1);
                if(!string.IsNullOrEmpty(str))
                {
                    skuNo = str;
                }
			}
			catch (Exception ex)
			{
				Logger.Write("SPEAK810: Exception reading audio name: " + ex);
			}


            
            
            // Define the available softphones
            this.availableSoftphoneInfos = new List<SoftphoneInfo>() {
                new SoftphoneInfo() {
                    Id = standardSoftphoneGuid,
                    Name = SPEAK810.Settings.standardSoftphoneName
                }
            };
            
            // Product information group
            deviceSettings[audioNameGuid] = new Setting(audioNameGuid, audioNameName, audioNameHelp, true, false, false, false, new StaticTextSettingValue(audioName));
            deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false, new StaticTextSettingValue(device.FirmwareVersion.ToString(3)));
            if (this.usbDevice != null)
            {
                // This row exists only for IDevice objects and reads Yes when ProductId equals
                // DeviceConst.MS_PID.
                deviceSettings[lyncCompliantGuid] = new Setting(lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp, true, false, false, false, new StaticTextSettingValue(usbDevice.ProductId == DeviceConst.MS_PID ? "Yes" : "No"));
            }

            deviceSettings[skuNoGuid] = new Setting(skuNoGuid, skuNoName, skuNoHelp, true, false, false, false, new StaticTextSettingValue(skuNo));
            // Headset group
            deviceSettings[voiceControlGuid] = new Setting(voiceControlGuid, voiceControlSettingName, voiceControlSettingHelp, this.voiceControlSettingEnabled, false, false, true, new BoolSettingValue(false));
            
            //Softphone group
            List<string> preferredSoftphoneSettingGuidValueList = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
            // The options are a copy of the softphone names, and the first name, the standard
            // softphone, is preselected.
            deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, this.preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(new List<string>(preferredSoftphoneSettingGuidValueList) , preferredSoftphoneSettingGuidValueList[0]));
            deviceSettings[localRingToneSettingGuid] = new Setting(localRingToneSettingGuid, localRingToneSettingName, localRingToneSettingHelp, this.localRingToneSetttingEnabled, false, false, true, new BoolSettingValue(false));

            //Bluetooth group
            deviceSettings[enableBlueToothGuid] = new Setting(enableBlueToothGuid, enableBlueToothSettingName, enableBlueToothSettingHelp, this.bluetoothEnabled, false, false, true, new BoolSettingValue(false));        

            // The clear pairing button is created only when the device supports CONNECT_COMMAND,
            // and it is created enabled with CanInvoke true.
            if (device.IsParameterSupported(ParameterId.CONNECT_COMMAND) == true)
            {
                deviceSettings[clearPairingListGuid] = new Setting(clearPairingListGuid, clearPairingListSettingName, clearPairingListSettingHelp, true, false, true, false, new ButtonSettingValue("Clear"));
            }

            deviceSettings[customNameGuid] = new Setting(customNameGuid, customNameSettingName, customNameSettingHelp, this.customNameSettingEnabled, false, false, true, new TextSettingValue("", customNameMinLength, customNameMaxLength, customNameRegex, customNameRegexErrorMessage));

			// Building the groups here lets SettingsGroups return content before the first device
			// read.
			UpdateSettingsGroups();

        }

        #region General settings
        /// <summary>
        /// Settings are offered for every firmware version, and HasSettings below is also
        /// unconditionally true.
        /// </summary>
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return true; }
        }

        public override bool HasSettings
        {
            get { return true; }
        }

        /// <summary>
        /// Returns a new list on each call, ordered headset, softphone, Bluetooth, product
        /// information. Any group that is null or has no settings is left out.
        /// </summary>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get { 
				List<SettingsGroup> result = new List<SettingsGroup>();
				if(this.headsetGroup != null && this.headsetGroup.Settings.Count > 0)
					result.Add(this.headsetGroup);
                if (this.softphoneGroup != null && this.softphoneGroup.Settings.Count > 0)
                    result.Add(this.softphoneGroup);
				if(this.bluetoothGroup != null && this.bluetoothGroup.Settings.Count > 0)
					result.Add(this.bluetoothGroup);
				if(this.productInfoGroup != null && this.productInfoGroup.Settings.Count > 0)
					result.Add(this.productInfoGroup);
				return new ReadOnlyCollection<SettingsGroup>(result);
			}
        }
        #endregion
        
        #region Settings to device
        /// <summary>
        /// Re-reads every editable value and its protection state from the device and replaces the
        /// matching dictionary entries. This is what turns the constructor's placeholders into live
        /// settings.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("SPEAK810: UpdateSettingsFromDevice");
            // Pending UI edits are discarded before anything else, even when no device is attached
            // and the method returns early.
            unwrittenSettingIds.Clear();

            if (pluginDevice.device == null)
            {
                return;
            }
            // Taking deviceAccessLock keeps these reads from interleaving with ApplySettings,
            // which takes the same lock.
            lock (pluginDevice.deviceAccessLock)
            {
                try
                {
                    // This call must come first, because IsParameterProtected below reads the
                    // isPasswordProtected value it sets.
                    CheckForPassword();

                    
                    System.Boolean VOL_MEN_GUIDANCE_ENB = device.GetBooleanParameter(ParameterId.VOL_MEN_GUIDANCE_ENB, -1);
                    
                    System.Boolean isProtected = IsParameterProtected(ParameterId.VOL_MEN_GUIDANCE_ENB);
                    // A protected setting is shown disabled and flagged IsProtected, and it stays
                    // included in the configuration file. isProtected is reassigned for each
                    // parameter below.
                    this.voiceControlSettingEnabled = !isProtected;
                    deviceSettings[Settings.voiceControlGuid] = new Setting(Settings.voiceControlGuid, Settings.voiceControlSettingName, Settings.voiceControlSettingHelp, this.voiceControlSettingEnabled, isProtected, false, true, new BoolSettingValue(VOL_MEN_GUIDANCE_ENB));
                    #region preferred SOFTPHONE

                    // Runs only when TARGET_SOFTPHONE_GUID is supported. If the string is
                    // malformed, the exception is logged and spGuid stays Guid.Empty, which
                    // selects the standard softphone.
                    if (device.IsParameterSupported(ParameterId.TARGET_SOFTPHONE_GUID) == true)
                    {
                        string targetSoftphoneGuid = device.GetStringParameter(ParameterId.TARGET_SOFTPHONE_GUID, -1);
                        Guid spGuid = Guid.Empty;
                        try
                        {
                            spGuid = new Guid(targetSoftphoneGuid);
                        }
                        catch (System.Exception ex)
                        {
                            Logger.Write("SPEAK810: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                        }
                        this.preferredSoftphoneSettingEnabled = true;
                        List<string> preferredSoftphoneSettingGuidValueList = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                        // Maps the device GUID to a display name. An id not present in
                        // availableSoftphoneInfos selects index 0, the standard softphone.
                        String preferredSoftphoneSettingGuidValue = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault()?.Name ?? availableSoftphoneInfos[0].Name;
                        deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, this.preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(preferredSoftphoneSettingGuidValueList, preferredSoftphoneSettingGuidValue));
                        // SoftphoneInFocus is written and announced only when it differs, so
                        // repeated refreshes raise no extra change events.
                        if (this.pluginDevice.SoftphoneInFocus != spGuid)
                        {
                            this.pluginDevice.SoftphoneInFocus = spGuid;
                            this.pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                        }
                    }
                    #endregion
                    
                    System.Boolean LOCAL_RINGTONE_MODE = device.GetBooleanParameter(ParameterId.LOCAL_RINGTONE_MODE, -1);
                    
                    isProtected = IsParameterProtected(ParameterId.LOCAL_RINGTONE_MODE);
                    this.localRingToneSetttingEnabled = !isProtected;
                    deviceSettings[Settings.localRingToneSettingGuid] = new Setting(Settings.localRingToneSettingGuid, Settings.localRingToneSettingName, Settings.localRingToneSettingHelp, this.localRingToneSetttingEnabled, isProtected, false, true, new BoolSettingValue(LOCAL_RINGTONE_MODE));
					#region Friendly Name
					System.String LINE_NN_NAME = device.GetStringParameter(ParameterId.LINE_NN_NAME, -1);
                    
                    isProtected = IsParameterProtected(ParameterId.LINE_NN_NAME);
                    this.customNameSettingEnabled = !isProtected;
                    // The name read from the device is also copied to pluginDevice.CustomName.
                    pluginDevice.CustomName = LINE_NN_NAME;
                    deviceSettings[Settings.customNameGuid] = new Setting(Settings.customNameGuid, Settings.customNameSettingName, Settings.customNameSettingHelp, this.customNameSettingEnabled, isProtected, false, true, new TextSettingValue(LINE_NN_NAME, SPEAK810.Settings.customNameMinLength, SPEAK810.Settings.customNameMaxLength, SPEAK810.Settings.customNameRegex, SPEAK810.Settings.customNameRegexErrorMessage));
                    #endregion   

                    System.Boolean DISABLE_BT = device.GetBooleanParameter(ParameterId.DISABLE_BT, -1);
                    
                    isProtected = IsParameterProtected(ParameterId.DISABLE_BT);
                    // Bluetooth support is editable only when DISABLE_BT is not protected and
                    // usbDevice is not null. The checkbox shows the inverse of the DISABLE_BT
                    // value read.
                    this.bluetoothEnabled = isProtected==false && this.usbDevice != null;
                    deviceSettings[enableBlueToothGuid] = new Setting(enableBlueToothGuid, enableBlueToothSettingName, enableBlueToothSettingHelp, this.bluetoothEnabled, isProtected, false, true, new BoolSettingValue(!DISABLE_BT));

                    // This entry is rebuilt unconditionally. It is enabled unless CONNECT_COMMAND
                    // is protected, and both CanInvoke and IncludeInConfigurationFile are false.
                    isProtected = IsParameterProtected(ParameterId.CONNECT_COMMAND);
                    bool clearPairingListEnabled = !isProtected;
                    deviceSettings[clearPairingListGuid] = new Setting(clearPairingListGuid, clearPairingListSettingName, clearPairingListSettingHelp, clearPairingListEnabled, isProtected, false, false, new ButtonSettingValue("Clear"));

                    Logger.Write("SPEAK810: UpdateSettingsFromDevice done");

                }
                catch (System.Exception ex)
                {
                    // A read failure is logged and rethrown. The group rebuild below is then
                    // skipped, so the groups keep the Setting objects from the last successful
                    // build.
                    Logger.Write(string.Format("SPEAK810: UpdateSettingsFromDevice exception: {0}", ex));
                    throw;
                }

                UpdateSettingsGroups();
			}
        }
        #endregion

        #region Device to settings
        /// <summary>
        /// Depends only on unwrittenSettingIds, not on comparing values, so setting a value back to
        /// its original still counts as a change.
        /// </summary>
        public override bool HasUnsavedChanges()
        {
            return unwrittenSettingIds.Count > 0;
        }

        /// <summary>
        /// Only the clear pairing list id does anything, and only when usbDevice is not null; other
        /// ids return silently. The command is sent without taking deviceAccessLock.
        /// </summary>
        public override void Invoke(Guid id)
        {
            try
            {
                // Button click
                if (id == clearPairingListGuid && this.usbDevice != null)
                {
                    device.SendCommand(ParameterId.CONNECT_COMMAND, -1);
                }
            }
            catch (System.Exception ex)
            {
                Logger.Write(String.Format("SPEAK810: Inkvoke got exception: {0}", ex));
                throw;
            }

        }

        /// <summary>
        /// Writes pending settings in a fixed order under deviceAccessLock. A GUID leaves
        /// unwrittenSettingIds only after its write returns, so settings that failed or were never
        /// reached stay pending for a later call.
        /// </summary>
        public override void ApplySettings()
        {
            Logger.Write(string.Format("SPEAK810: ApplySettings - {0} changed settings", this.unwrittenSettingIds.Count));
            
            if(HasUnsavedChanges() == false)
            {
                return;
            }

            // failItems records whether configuration mode was entered, which decides what the
            // finally block does. ex carries a failure past the finally block so it can be
            // rethrown afterwards.
            bool failItems = false;
            Exception ex = null;

            try
            {
                lock (pluginDevice.deviceAccessLock)
                {
                    #region Apply Settings
                    // With no device attached nothing is written and all GUIDs stay pending, but
                    // the finally block still rebuilds the groups.
                    if (pluginDevice.device != null)
                    {
                        if (unwrittenSettingIds.Contains(Settings.voiceControlGuid))
                        {
                            BoolSettingValue setting = deviceSettings[voiceControlGuid].Value as BoolSettingValue;
                            device.SetParameter(ParameterId.VOL_MEN_GUIDANCE_ENB, setting.Value, -1);
                            unwrittenSettingIds.Remove(voiceControlGuid);
                        }

                        if (unwrittenSettingIds.Contains(Settings.preferredSoftphoneGuid))
                        {
                            ListSettingValue setting = deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;
                            // Maps the selected display name back to its SoftphoneInfo id. The
                            // device then receives the GUID string and the flag from
                            // ConvertSoftphoneGuidToProprietaryTelephonyControl.
                            Guid spGuid = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == setting.Value).FirstOrDefault().Id;
                            device.SetParameter(ParameterId.TARGET_SOFTPHONE_GUID, spGuid.ToString(), -1);
                            device.SetParameter(ParameterId.SOFTPHONE_INTERFACE_CONTROL, ConvertSoftphoneGuidToProprietaryTelephonyControl(spGuid), -1);
                            pluginDevice.SoftphoneInFocus = spGuid;
                            pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                            unwrittenSettingIds.Remove(preferredSoftphoneGuid);
                        }

                        if (unwrittenSettingIds.Contains(Settings.localRingToneSettingGuid))
                        {
                            BoolSettingValue setting = deviceSettings[localRingToneSettingGuid].Value as BoolSettingValue;
                            // The ringtone write is skipped when the stored value is not a
                            // BoolSettingValue, but the GUID is still cleared.
                            if (setting != null)
                            {
                                device.SetParameter(ParameterId.LOCAL_RINGTONE_MODE, setting.Value, -1);
                            }
                            unwrittenSettingIds.Remove(localRingToneSettingGuid);
                        }

                        if (unwrittenSettingIds.Contains(Settings.customNameGuid))
                        {
                            TextSettingValue setting = deviceSettings[customNameGuid].Value as TextSettingValue;
                            
                            device.SetParameter(ParameterId.LINE_NN_NAME, setting.Value, -1);
                            // The new name is mirrored into pluginDevice.CustomName right after
                            // the device write.
                            pluginDevice.CustomName = setting.Value;
                            unwrittenSettingIds.Remove(customNameGuid);
                        }

                        #region Apply protected settings

                        // The Bluetooth setting is written last because it needs configuration
                        // mode, which is requested by reading PD_PROC_CRMODE_REQ. A false result
                        // aborts with a message telling the user to leave the device idle.
                        if (unwrittenSettingIds.Contains(Settings.enableBlueToothGuid))
                        {
                            Logger.Write("SPEAK810: Entering configuration update mode");

                            // This throw happens before failItems is set. The finally block
                            // therefore rebuilds the groups and sends no PD_PROC_CRMODE_RES, and
                            // the Bluetooth GUID stays pending.
                            if (device.GetBooleanParameter(ParameterId.PD_PROC_CRMODE_REQ, -1) == false)
                            {
                                throw new Exception("The device is not in a state where all settings can be applied. Make sure device is idle and try to apply settings again.");
                            }

                            // From here on, the finally block releases configuration mode whether
                            // or not the write below succeeds.
                            failItems = true;

                            BoolSettingValue setting = deviceSettings[enableBlueToothGuid].Value as BoolSettingValue;
                            device.SetParameter(ParameterId.DISABLE_BT, !setting.Value, -1);

                            unwrittenSettingIds.Remove(enableBlueToothGuid);
                        }
						#endregion

                        Logger.Write("SPEAK810: ApplySettings done -> NotifyPropertyChanged");
					}
                    #endregion
                }
            }
            catch(Exception e)
            {
                // The exception is stored rather than rethrown here. The single throw after the
                // finally block rethrows whichever exception was captured last.
                Logger.Write(string.Format("SPEAK810: ApplySettings exception: {0}", e));
                ex = e;
            }
            finally
            {
                try
                {

                    // After configuration mode was used, only PD_PROC_CRMODE_RES is sent, and the
                    // groups are neither rebuilt nor announced. Otherwise the groups are rebuilt
                    // and a Settings change is raised.
                    if (failItems)
                    {
                        Logger.Write("SPEAK810: Leaving configuration update mode");
                        device.SendCommand(ParameterId.PD_PROC_CRMODE_RES, -1);
                    }
                    else
                    {
                        this.UpdateSettingsGroups();
                        this.pluginDevice.NotifyPropertyChanged("Settings");
                    }
                }
                catch (Exception e)
                {
                    // A failure here replaces any exception stored by the catch above.
                    ex = e;
                }
            }
            //If the setting fails - then throw exception messages
            if (ex != null)
            {
                throw ex;
            }
        }
        #endregion

        #region Changes from UI
        /// <summary>
        /// Records a UI edit in memory only. The GUID is marked pending once, and its Setting is
        /// replaced with the same metadata and the new value; nothing reaches the device until
        /// ApplySettings.
        /// </summary>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write(string.Format("SPEAK810: Change setting {0}", id));

            // Unknown ids are logged and ignored, so a stray GUID never becomes pending.
            if (!deviceSettings.ContainsKey(id))
            {
                Logger.Write(string.Format("SPEAK810: Setting '{0}' does not exist in the plugin", id));
                return;
            }

            if (!unwrittenSettingIds.Contains(id))
            {
                unwrittenSettingIds.Add(id);
            }
            Setting s = deviceSettings[id];
            deviceSettings[id] = new Setting(s.Id, s.Name, s.HelpText, s.Enabled, s.IsProtected, s.CanInvoke, s.IncludeInConfigurationFile, newValue);
            // Rebuilding the groups lets the host see the new value on its next SettingsGroups
            // read.
            UpdateSettingsGroups();
            
        }
        #endregion

        /// <summary>
        /// Merges the given ids into protectedParameterIds and skips duplicates. Earlier ids are
        /// never removed, a null list throws in the foreach, and the merged ids take effect on the
        /// next UpdateSettingsFromDevice.
        /// </summary>
        public override List<int> ProtectedParameterIds
        {
            set
            {
                foreach (int id in value)
                {
                    if (!this.protectedParameterIds.Contains(id))
                    {
                        this.protectedParameterIds.Add(id);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds availableSoftphoneInfos as the standard entry followed by the given list in
        /// order. For IDevice objects it then makes sure the device's target softphone is among
        /// them, rewrites the preferred softphone setting and sends the matching interface control
        /// flag.
        /// </summary>
        public override List<SoftphoneInfo> AvailableSoftphones
        {

            set {
                List<SoftphoneInfo> softphoneInfos = value;
                // Clearing keeps the same list instance. Adding the standard entry first keeps it
                // at index 0, which the name lookups below fall back to.
                this.availableSoftphoneInfos.Clear();
                this.availableSoftphoneInfos.Add(new SoftphoneInfo()
                {
                    Id = standardSoftphoneGuid,
                    Name = SPEAK810.Settings.standardSoftphoneName
                });

                foreach (SoftphoneInfo softphoneInfo in softphoneInfos)
                {
                    this.availableSoftphoneInfos.Add(softphoneInfo);
                }

                // Update the setting values, if the list of softphones has been updated.
                if (this.usbDevice != null)
                {
                    try
                    {
                        // Any exception below is logged and swallowed, so a failure stops the
                        // update partway and never reaches the caller.
                        string targetSoftphoneGuid = device.GetStringParameter(DeviceApi.ParameterId.TARGET_SOFTPHONE_GUID, -1);
                        System.Guid spGuid = System.Guid.Empty;

                        // A malformed GUID string leaves spGuid as Guid.Empty, which then goes
                        // through the same lookup.
                        try
                        {
                            spGuid = new System.Guid(targetSoftphoneGuid);
                        }
                        catch (System.Exception ex)
                        {
                            Logger.Write("SPEAK810: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                        }

                        //Verify that the current target softphone guid exist in the list of available softphones
                        bool isTargetSoftphoneExistInTheAvailableSoftphones = this.availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).Any();

                        // A replacement is chosen and written to the device only when the current
                        // target is not offered; a target that is offered is kept unchanged.
                        if (!isTargetSoftphoneExistInTheAvailableSoftphones)
                        {
                            //The target softphone doesn't exist in the list of available softphones
                            //Chose between Lync or Standard softphone
                            var lyncSoftphone = this.availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
                            // When ProductId equals DeviceConst.MS_PID, the replacement is the
                            // first softphone flagged IsLyncSoftphone, or the standard softphone
                            // if none is flagged.
                            if (this.usbDevice.ProductId == DeviceConst.MS_PID)
                            {
                                //For Lync device use Lync softphone if any or Standard softphone
                                if (lyncSoftphone != null)
                                {
                                    spGuid = lyncSoftphone.Id;
                                }
                                else
                                {
                                    spGuid = standardSoftphoneGuid;
                                }

                            }
                            else
                            {
                                //For BI or UC chose SdkSoftphone for certain Softphone group, Lync softphone if we have one,
                                //first softphone in the list of available softphones, if any, or the Standard softphone
                                SoftphoneInfo generalSoftphone = this.availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();
                                // Other devices try these in order: the first softphone flagged
                                // IsSdkSoftphone, then the IsLyncSoftphone entry when exactly one
                                // softphone was passed, then the first passed softphone without
                                // that flag, and finally the standard one. For example, passing A
                                // flagged IsLyncSoftphone plus an unflagged B, with no SDK entry,
                                // gives B. Passing A alone gives A, and an empty list gives the
                                // standard softphone.
                                if (generalSoftphone != null)
                                {
                                    spGuid = generalSoftphone.Id;
                                }
                                else if (lyncSoftphone != null && softphoneInfos.Count == 1)
                                {
                                    spGuid = lyncSoftphone.Id;
                                }
                                else if (softphoneInfos.Count > 0)
                                {
                                    spGuid = Guid.Empty;
                                    foreach (SoftphoneInfo softphoneInfo in softphoneInfos)
                                    {
                                        if (!softphoneInfo.IsLyncSoftphone)
                                        {
                                            spGuid = softphoneInfo.Id;
                                            break;
                                        }
                                    }
                                    // If spGuid still equals Guid.Empty after the loop, the
                                    // IsLyncSoftphone entry is used when present, otherwise the
                                    // standard softphone.
                                    if (spGuid.Equals(Guid.Empty))
                                    {
                                        //The list of available softphones doesn't contain any other softphone than Lync one.
                                        if (lyncSoftphone != null)
                                        {
                                            spGuid = lyncSoftphone.Id;
                                        }
                                        else
                                        {
                                            //SPEAK810 is connected via USB. The Lync softphone is not available and we don't see any other softphone from the SDK
                                            //Use the standard one then.
                                            spGuid = SPEAK810.Settings.standardSoftphoneGuid;
                                        }
                                    }
                                }
                                else
                                {
                                    spGuid = SPEAK810.Settings.standardSoftphoneGuid;
                                }
                            }

                            // The chosen target is persisted on the device through usbDevice.
                            this.usbDevice.SetParameter(DeviceApi.ParameterId.TARGET_SOFTPHONE_GUID, spGuid.ToString(), -1);

                        }

                        //SPEAK810: Update the list of available softphones setting
                        List<string> preferredSoftphoneSettingGuidValueList = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                        // The setting reflects spGuid whether it was kept or just chosen, and an
                        // id absent from the list shows index 0. The Enabled flag is the value
                        // last set by UpdateSettingsFromDevice, which is false before the first
                        // read.
                        String preferredSoftphoneSettingGuidValue = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault()?.Name ?? availableSoftphoneInfos[0].Name;
                        deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(preferredSoftphoneSettingGuidValueList, preferredSoftphoneSettingGuidValue));
                        UpdateSettingsGroups();
                        // The interface control flag is sent on every call, even when the target
                        // was kept.
                        this.usbDevice.SetParameter(DeviceApi.ParameterId.SOFTPHONE_INTERFACE_CONTROL, ConvertSoftphoneGuidToProprietaryTelephonyControl(spGuid), -1);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("SPEAK810: Exception during initialization of HID interface: " + ex);
                    }
                }
            }
        }

        /// <summary>
        /// Reset is offered only for IDevice objects without password protection.
        /// isPasswordProtected is refreshed only inside UpdateSettingsFromDevice, so it reads false
        /// before the first refresh.
        /// </summary>
        public override bool SupportsResetSettingsToDefaultValues
        {
            get
            {
                return this.usbDevice != null && this.isPasswordProtected == false;
            }
        }

        /// <summary>
        /// Requests configuration mode, writes a fixed string to TARGET_SOFTPHONE_GUID, triggers
        /// the factory reset and waits for completion, then releases configuration mode. Settings
        /// are not re-read here.
        /// </summary>
        public override void ResetSettingsToDefaultValues()
        {

            Logger.Write("SPEAK810: Resetting settings to default values");

            try
            {
                // A refusal throws before the inner try, so PD_PROC_CRMODE_RES is not sent on this
                // path. The outer catch logs only the message and rethrows.
                if(device.GetBooleanParameter(ParameterId.PD_PROC_CRMODE_REQ, -1) == false)
                {
                    Logger.Write("SPEAK810 : ResetSettingsToDefaultValues: Configuration mode permission denied");
                    throw new Exception("The device is not in a state where settings can be reset. Make sure device is idle and try again.");
                }

                device.SetParameter(DeviceApi.ParameterId.TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000", -1);

                // Apply restore factory settings and wait for the change to take effect
                try
                {
                    // Writes 1 to PD_PROC_RESET_SPK_REQ, then sleeps 500 ms before each read while
                    // the parameter reads 0. If the third read returns non-zero, the wait lasts
                    // about 1.5 seconds. Any exception from the request or the polling is
                    // swallowed and ends the wait.
                    device.SetParameter(ParameterId.PD_PROC_RESET_SPK_REQ, 1, -1);
                    try
                    {
                        do
                        {
                            Thread.Sleep(500);
                        }
                        while (device.GetIntegerParameter(ParameterId.PD_PROC_RESET_SPK_REQ, -1) == 0);
                    }
                    catch (Exception)
                    { 
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Sent in finally so configuration mode is released once the reset has been
                    // attempted, even when the request or the polling failed.
                    device.SendCommand(ParameterId.PD_PROC_CRMODE_RES, -1);
                }
            }
            catch (Exception ex)
            {
                Logger.Write("SPEAK810: ResetSettingsToDefaultValues exception: " + ex.Message);
                throw;
            }
        }

        #region Private methods
        /// <summary>
        /// Rebuilds all four group objects from the current dictionary entries. Each lookup reads a
        /// key stored by the constructor or by UpdateSettingsFromDevice.
        /// </summary>
        private void UpdateSettingsGroups()
		{
			List<Setting> headsetSettings = new List<Setting>() {
                deviceSettings[voiceControlGuid]
            };

			// Only the headset group passes true as the fourth SettingsGroup argument; the other
			// three pass false.
			this.headsetGroup = new SettingsGroup(SettingsGroup.SharedGroupId0, headsetGroupName, null, true, headsetSettings);


			List<Setting> softphoneSettings = new List<Setting>();
            // The preferred softphone is listed only for IDevice objects, while the ringtone
            // setting is always listed.
            if (usbDevice != null)
            {
                softphoneSettings.Add(deviceSettings[preferredSoftphoneGuid]);
            }
            softphoneSettings.Add(deviceSettings[localRingToneSettingGuid]);
			this.softphoneGroup = new SettingsGroup(SettingsGroup.SharedGroupId1, softphoneGroupName, null, false, softphoneSettings);

			List<Setting> bluetoothSettings = new List<Setting>();
            // IDevice objects get Bluetooth support, device name and, when present, clear pairing
            // list; other objects show only the device name.
            if (usbDevice != null)
            {
                bluetoothSettings.Add(deviceSettings[enableBlueToothGuid]);
                bluetoothSettings.Add(deviceSettings[customNameGuid]);
                if (deviceSettings.ContainsKey(clearPairingListGuid))
                {
                    bluetoothSettings.Add(deviceSettings[clearPairingListGuid]);
                }
            }
            else
            {
                bluetoothSettings.Add(deviceSettings[customNameGuid]);
            }
            this.bluetoothGroup = new SettingsGroup(SettingsGroup.SharedGroupId5, bluetoothGroupName, null, false, bluetoothSettings);

			// Audio name and the lyncCompliantGuid row are added only for IDevice objects, while
			// firmware version and part number always appear. A non-IDevice object therefore shows
			// two rows.
			List<Setting> productInfoSettings = new List<Setting>();
            if (usbDevice != null)
            {
                productInfoSettings.Add(deviceSettings[audioNameGuid]);
            }
            productInfoSettings.Add(deviceSettings[fwVersionGuid]);
            if (usbDevice != null)
            {
                productInfoSettings.Add(deviceSettings[lyncCompliantGuid]);
            }

            productInfoSettings.Add(deviceSettings[skuNoGuid]);
			this.productInfoGroup = new SettingsGroup(SettingsGroup.SharedGroupId2, productInfoGroupName, null, false, productInfoSettings);
		}

        /// <summary>
        /// Returns false for standardSoftphoneGuid and for the first softphone flagged
        /// IsLyncSoftphone, and true for any other id. For example, an id from an IsSdkSoftphone
        /// entry yields true.
        /// </summary>
        private bool ConvertSoftphoneGuidToProprietaryTelephonyControl(System.Guid spGuid)
        {
            SoftphoneInfo lyncSoftphone = this.availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
            if (spGuid.Equals(SPEAK810.Settings.standardSoftphoneGuid) || (lyncSoftphone != null && spGuid.Equals(lyncSoftphone.Id)))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// isPasswordProtected is reset on entry and becomes true at the first non-zero byte of the
        /// host authentication data. It stays false when no such byte exists, and becomes true when
        /// the read throws.
        /// </summary>
        private void CheckForPassword()
        {
            this.isPasswordProtected = false;

            try
            {
                foreach (byte b in device.GetByteArrayParameter(ParameterId.SECURITY_PASSWORD_SEND_HOST_AUTH_DATA, -1))
                {
                    if (b != 0)
                    {
                        this.isPasswordProtected = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                this.isPasswordProtected = true;
            }
        }

        /// <summary>
        /// A parameter counts as protected when the host listed its id or the device is password
        /// protected. Password protection therefore disables every editable setting at once.
        /// </summary>
        private bool IsParameterProtected(int parameterId)
        {
            return protectedParameterIds.Contains(parameterId) || isPasswordProtected;
        }

        #endregion
    }
}
