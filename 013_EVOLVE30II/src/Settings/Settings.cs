/*
 * Keeps an in-memory table of headset settings keyed by GUID, fills it from the device through
 * GnProtocol reads, and writes back only the entries the user has changed. SetSetting stores a new
 * value and queues its id; ApplySettings sends each queued value with the matching GnProtocol
 * command and removes the id from the queue. UpdateSettingsFromDevice,
 * SetStaticProductInformation, SetSetting and the AvailableSoftphones setter each end by
 * rebuilding the three display groups from the table. The preferred softphone is kept only in a
 * per-user settings file, and it decides through a HID feature usage whether the headset uses
 * proprietary or standard telephony control. UsbHidDevice, GnProtocol, GnpDestinationAddress and
 * the firmware version from SetStaticProductInformation must be set before device reads, device
 * writes or group rebuilds run.
 */
using GnProtocolCommands;
using SettingsPersister;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

using Autofac;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using UsbHidDeviceInterface;
using GnProtocol;
using PluginHelpers;

namespace EVOLVE30_II.Settings
{
    public class Settings : ISettings, ISettingsBase, IDevicePluginSettings, IUsbHidInjection
    {
        /// <summary>
        /// Resolved from IocContainer in the constructor; every read, write, reset and failure path
        /// logs through it with an "EVOLVE 30 II" prefix.
        /// </summary>
        private readonly ILogger logger;
        /// <summary>
        /// Parameter ids the host marks as protected. The list only grows through the
        /// ProtectedParameterIds setter, and IsParameterProtected checks it to lock a setting.
        /// </summary>
        private List<int> protectedParameterIds;
        /// <summary>
        /// Softphones offered in the preferred-softphone list. Index 0 is always the standard
        /// softphone entry, because both the constructor and the AvailableSoftphones setter add it
        /// first, so code that falls back to index 0 gets the standard softphone.
        /// </summary>
        private List<SoftphoneInfo> availableSoftphoneInfos;
        /// <summary>
        /// Set by CheckForPassword when the device reports any nonzero password byte or the read
        /// fails. While it is true, IsParameterProtected treats every parameter as protected and
        /// reset to defaults is not offered.
        /// </summary>
        private bool isPasswordProtected;

        /// <summary>
        /// HID collection chosen by the UsbHidDevice setter. SetTelephonyControl dereferences it,
        /// so UsbHidDevice must be set before a preferred softphone is applied.
        /// </summary>
        private ITopLevelCollection topLevelCollection;

        /// <summary>
        /// Id of the device this setting belongs to
        /// </summary>
        private DeviceIdentifier deviceId;

        /// <summary>
        /// Set only by SetStaticProductInformation. It is compared against firmwareVersionVP1 to
        /// decide whether SafeTone is read, written and shown, so that method must run before
        /// UpdateSettingsGroups, ApplySettings or UpdateSettingsFromDevice.
        /// </summary>
        private Version firmwareVersion;
        /// <summary>
        /// Threshold version 2.0.0, set in the constructor; firmware at or above it gets the
        /// SafeTone setting.
        /// </summary>
        private Version firmwareVersionVP1;

        /// <summary>
        /// Parameter ids for the parameters that control the settings.
        /// </summary>
        private const int AUDIO_PROTECTION_LEVEL = 5004;
        /// <summary>
        /// These parameter ids are never sent to the device here. They only serve as keys for
        /// IsParameterProtected, which decides whether the matching setting is locked.
        /// </summary>
        private const int SOUND_MODE = 5009;
        private const int ENABLE_BUTTON_SOUNDS = 5086;
        private const int MUTE_REMINDER_INTERVAL = 5051;
        private const int OPTIMIZE_AUDIO_FOR_MUSIC = 5079;
        private const int ENABLE_HEADSET_RINGTONE_FOR_SOFTPHONE = 5061;
        private const int SOFTPHONE_INTEGRATION = 2408;

        /// <summary>
        /// Display name of the first softphone entry, which is always present; its id is
        /// standardSoftphoneGuid.
        /// </summary>
        private const string standardSoftphoneName = "Standard softphone";

        /// <summary>
        /// Settings file for this plugin. The file is located in the application data folder for the Windows user.
        /// </summary>
        private const string EVOLVE30_II_SETTINGS_FILE = @"Fenlario\Direct\EVOLVE30_II_DeviceSettings.xml";

        /// <summary>
        /// List containing all settings and information for this device
        /// </summary>
        private Dictionary<Guid, Setting> deviceSettings = new Dictionary<Guid, Setting>();

        /// <summary>
        /// List containing settings changed in application, but not written to device
        /// </summary>
        private List<Guid> unwrittenSettingsId = new List<Guid>();

        /// <summary>
        /// Usage page and usage of the HID feature that SetTelephonyControl switches between
        /// proprietary and standard telephony control.
        /// </summary>
        private const int USAGE_PAGE_GN_TELEPHONY = 0xFF30;
        private const int USAGE_GN_TELEPHONY_CONTROL = 0xFFFF;

        /// <summary>
        /// Only MONO_MS_PID and DUO_MS_PID are tested. On those two products the product
        /// information reports certification "Yes", and the default-softphone choice favours the
        /// IsLyncSoftphone entry.
        /// </summary>
        private const int DUO_MS_PID = 0x0312;
        private const int DUO_PID = 0x0313;
        private const int MONO_MS_PID = 0x0314;
        private const int MONO_PID = 0x0315;

        /// <summary>
        /// Fixed id of the standard softphone entry.
        /// ConvertSoftphoneGuidToProprietaryTelephonyControl maps it to standard, non-proprietary
        /// telephony control.
        /// </summary>
        private Guid standardSoftphoneGuid = new Guid("48BA58AA-1FCA-430D-B55A-61463674116B");

        /// <summary>
        ///  Headset settings group and unique id
        /// </summary>
        const string headsetGroupName = "Headset";
        /// <summary>
        /// Each group stays null until UpdateSettingsGroups first runs, and SettingsGroups leaves
        /// null groups out.
        /// </summary>
        SettingsGroup headsetGroup;

        /// <summary>
        /// Settings for headset group
        /// </summary>
        readonly Guid toneSettingGuid = new Guid("F4B212A2-3051-4CC8-8897-9057DB1EE71E");
        const string toneSettingName = "Tone setting";
        const string toneSettingHelp = "Select an audio preference for all sounds.";
        /// <summary>
        /// The order is significant. ApplySettings writes the chosen name's index as the sound mode
        /// byte, and UpdateSettingsFromDevice uses the byte it reads as the index, so Normal is 0,
        /// Bass is 1 and Treble is 2.
        /// </summary>
        readonly string[] toneSettingValueNames = { "Normal", "Bass", "Treble" };
        SettingItem toneSetting;
        /// <summary>
        /// Each *SettingEnabled flag holds the last Enabled state computed for its Setting. All of
        /// them start false, so every device setting is greyed out until UpdateSettingsFromDevice
        /// has run.
        /// </summary>
        bool toneSettingEnabled = false;

        readonly Guid buttonSoundGuid = new Guid("50390AC8-4E2E-44B8-8A6D-5ED0B9CBE971");
        const string buttonSoundSettingName = "Button sounds";
        const string buttonSoundSettingHelp = "When enabled, sounds will be played for headset actions and status.";
        SettingItem buttonSound;
        bool buttonSoundSettingEnabled = false;

        Guid safeToneGuid = new Guid("C6C4B882-1DC6-4FAA-8D27-B6ED726548C3");
        /// <summary>
        /// Entry positions are significant. ApplySettings sends 0, 3 or 5 for entries 0, 1 and 2,
        /// and UpdateSettingsFromDevice maps a read of 3 or 5 back to entries 1 and 2.
        /// </summary>
        string[] safeToneSettingsValue = { "Basic PeakStop protection against sound spikes", "IntelliTone average daily audio exposure", "Australian acoustic safety guideline (G.616)" };
        const string safeToneSettingName = "Audio protection (SafeTone)";
        const string safeToneSettingHelp = "The headset will always protect you against sound spikes. You can select to also let the headset auto adjust the volume level, to limit your daily exposure to audio.";
        bool safeToneSettingEnabled = false;
        SettingItem safeTone;

        readonly Guid enableMrtGuid = new Guid("8FE70A01-BF23-4F1F-A7B1-BA4E51E7B854");
        const string enableMrtSettingName = "Mute reminder tone";
        const string enableMrtSettingHelp = "When enabled, a reminder tone will be played periodically when the microphone is muted.";
        SettingItem enableMrt;
        bool enableMrtSettingEnabled = false;

        readonly Guid enableMusicGuid = new Guid("4D8A7C20-B2A4-4F86-A421-276096524572");
        const string enableMusicSettingName = "Optimize audio for music";
        const string enableMusicSettingHelp = "When enabled, audio performance will be optimized for music (only when not on a call). When on a call, the audio performance will be optimized for calls. When disabled, the audio performance will always be optimized for calls.";
        SettingItem enableMusic;
        bool enableMusicSettingEnabled = false;

        /// <summary>
        ///  Settings group and unique id
        /// </summary>
        const string softphoneGroupName = "Softphone (PC)";
        SettingsGroup softphoneGroup;
        readonly Guid enableSoftphoneIntegrationGuid = new Guid("27720549-9D2A-4E93-9C55-3ABAD66F69C4");
        SettingItem enableSoftphoneIntegration;

        const string enableSoftphoneIntegrationSettingName = "Softphone integration";
        const string enableSoftphoneIntegrationSettingHelp = "Softphone integration connects the buttons on your device " +
            "with the softphone, so you can answer, end or mute calls directly from your Fenlario device. If you have issues " +
            "with softphones interfering with each other, try to disable softphone integration.";
        bool enableSoftphoneIntegrationSettingEnabled = false;

        /// <summary>
        /// Settings for softphone group
        /// 
        /// </summary>
        readonly Guid localRingtoneGuid = new Guid("281571C2-00AF-45D9-8448-8117FE4A758F");
        const string localRingtoneSettingName = "Ringtone in headset";
        const string localRingtoneSettingHelp =
            "When enabled, a ringtone will be played by the headset for incoming calls. Enable this if your softphone does not play a ringtone.";
        SettingItem localRingtone;
        bool localRingtoneSettingEnabled = false;

        readonly Guid preferredSoftphoneGuid = new Guid("6D0DF9EB-8471-4A2B-B3C4-70C84C38CB98");
        const string preferredSoftphoneSettingName = "Preferred softphone";
        const string preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.";
        SettingItem preferredSoftphone;
        bool preferredSoftphoneSettingEnabled = false;

        /// <summary>
        /// ResetSettingsToDefaultValues writes this id to the settings file as the preferred
        /// softphone.
        /// </summary>
        private Guid defaultSoftphoneGuid = new Guid("00000000-0000-0000-0000-000000000000");

        /// <summary>
        ///  Product Information group and unique id
        /// </summary>
        const string productInfoGroupName = "Product Information";
        SettingsGroup productInfoGroup;

        /// <summary>
        /// product information
        /// </summary>
        readonly Guid audioDeviceNameGuid = new Guid("F6AD3711-68EB-4CC1-BB7F-67E1716A42F0");
        const string audioDeviceName = "Windows audio device name";
        const string audioDeviceNameHelp = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";

        readonly Guid fwVersionGuid = new Guid("3F704410-6380-4800-BCD7-FE0647525CB0");
        const string fwVersionName = "Firmware version";
        const string fwVersionHelp = "The current firmware version in this device.";

        readonly Guid lyncCompliantGuid = new Guid("BA396492-BB80-4A38-B574-A5FED3835B94");
        const string lyncCompliantName = "Certified for Skype for Business";
        const string lyncCompliantHelp = "Shows if your device is certified for Skype for Business.";

        readonly Guid skuNoGuid = new Guid("2BC3DA81-04DD-4079-BD14-7FA79AD9EF7F");
        const string skuNoName = "Part number";
        const string skuNoHelp = "Stock keeping unit number.";

        #region ISettings.Id

        /// <summary>
        /// Constructor
        /// </summary>
        public Settings(DeviceIdentifier id)
        {
            this.deviceId = id;
            // The logger comes from the container, so the container must already be built when a
            // device's Settings is constructed.
            logger = IocContainer.Container.Resolve<ILogger>();

            this.deviceSettings = new Dictionary<Guid, Setting>();
            this.unwrittenSettingsId = new List<Guid>();
            this.protectedParameterIds = new List<int>();

            // The list starts with only the standard softphone, so the preferred-softphone entry
            // has at least one name before the host supplies AvailableSoftphones.
            availableSoftphoneInfos = new List<SoftphoneInfo>
            {
                //Default softphone - always support PC audio
                new SoftphoneInfo()
                {
                    Id = standardSoftphoneGuid,
                    Name = standardSoftphoneName
                }
            };

            // Initialize setting
            this.deviceSettings[toneSettingGuid] = new Setting(
                toneSettingGuid,
                toneSettingName,
                toneSettingHelp,
                toneSettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(new List<string>(toneSettingValueNames), toneSettingValueNames[0]));

            // The Setting arguments are, in order, Id, Name, HelpText, Enabled, IsProtected,
            // CanInvoke, IncludeInConfigurationFile and Value, which is the order SetSetting
            // copies them in. Every device entry starts with Enabled false and an off or
            // first-list value until UpdateSettingsFromDevice reads the device.
            this.deviceSettings[buttonSoundGuid] = new Setting(
                buttonSoundGuid,
                buttonSoundSettingName,
                buttonSoundSettingHelp,
                buttonSoundSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));

            this.deviceSettings[enableMrtGuid] = new Setting(
                enableMrtGuid,
                enableMrtSettingName,
                enableMrtSettingHelp,
                enableMrtSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));

            this.deviceSettings[enableMusicGuid] = new Setting(
                enableMusicGuid,
                enableMusicSettingName,
                enableMusicSettingHelp,
                enableMusicSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));

            // The SafeTone entry is created for every firmware, but UpdateSettingsGroups only
            // shows it from firmwareVersionVP1 on.
            this.deviceSettings[safeToneGuid] = new Setting(
                safeToneGuid,
                safeToneSettingName,
                safeToneSettingHelp,
                safeToneSettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(new List<string>(safeToneSettingsValue), safeToneSettingsValue[0]));

            this.deviceSettings[enableSoftphoneIntegrationGuid] = new Setting(
                enableSoftphoneIntegrationGuid,
                enableSoftphoneIntegrationSettingName,
                enableSoftphoneIntegrationSettingHelp,
                enableSoftphoneIntegrationSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));

            this.deviceSettings[localRingtoneGuid] = new Setting(
                localRingtoneGuid,
                localRingtoneSettingName,
                localRingtoneSettingHelp,
                localRingtoneSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));

            // At this point only the standard entry exists, so softphoneNames holds one name and
            // the preferred softphone starts as the standard softphone.
            List<String> softphoneNames = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
            this.deviceSettings[preferredSoftphoneGuid] = new Setting(
                preferredSoftphoneGuid,
                preferredSoftphoneSettingName,
                preferredSoftphoneSettingHelp,
                preferredSoftphoneSettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(new List<string>(softphoneNames), softphoneNames[0]));

            // The product information entries are read-only text; SetStaticProductInformation
            // later replaces them with values from the device.
            this.deviceSettings[audioDeviceNameGuid] = new Setting(
                audioDeviceNameGuid,
                audioDeviceName,
                audioDeviceNameHelp,
                true,   // This setting is always enabled to be read by the user
                false,  // This setting belongs to the plugin and has no parameter id
                false,  // This setting can't be invoked
                false,  // Skip configuration file export for this setting
                new StaticTextSettingValue("None"));

            this.deviceSettings[fwVersionGuid] = new Setting(
                fwVersionGuid,
                fwVersionName,
                fwVersionHelp,
                true,   // This setting is always enabled to be read by the user
                false,  // This setting belongs to the plugin and has no parameter id
                false,  // This setting can't be invoked
                false,  // Skip configuration file export for this setting
                new StaticTextSettingValue("None"));

            this.deviceSettings[lyncCompliantGuid] = new Setting(
                lyncCompliantGuid,
                lyncCompliantName,
                lyncCompliantHelp,
                true,   // This setting is always enabled to be read by the user
                false,  // This setting belongs to the plugin and has no parameter id
                false,  // This setting can't be invoked
                false,  // Skip configuration file export for this setting
                new StaticTextSettingValue("No"));

            this.deviceSettings[skuNoGuid] = new Setting(
                skuNoGuid,
                skuNoName,
                skuNoHelp,
                true,   // This setting is always enabled to be read by the user
                false,  // This setting belongs to the plugin and has no parameter id
                false,  // This setting can't be invoked
                false,  // Skip configuration file export for this setting
                new StaticTextSettingValue("None"));

            // firmwareVersion itself is not set here; SetStaticProductInformation provides it.
            firmwareVersionVP1 = new Version(2, 0, 0);
        }
        #endregion

        /// <summary>
        /// Set-only. It replaces the softphone list with the host's entries. For a HID device it
        /// then keeps the stored preferred softphone if that one is still available, or otherwise
        /// picks one by product rules. It saves the choice to the settings file, switches telephony
        /// control to match and rebuilds the display groups.
        /// </summary>
        public List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                var softphones = value;
                // Clearing the list and re-adding the standard entry keeps it at index 0 whatever
                // the host passes. Host entries follow in the order given, and duplicates are
                // kept.
                availableSoftphoneInfos.Clear();

                //Default softphone - always support PC audio
                availableSoftphoneInfos.Add(new SoftphoneInfo()
                {
                    Id = standardSoftphoneGuid,
                    Name = standardSoftphoneName
                });

                foreach (var softphone in softphones)
                {
                    availableSoftphoneInfos.Add(softphone);
                }

                // For any other identifier type only the list changes; the preferred-softphone
                // entry keeps its old names and the file is not touched.
                if (deviceId is UsbHidDeviceIdentifier)
                {
                    try
                    {
                        // The persister is resolved with the file path as its string constructor
                        // argument; the same pattern is used wherever the preferred softphone is
                        // read or written.
                        string settingsFile = SettingsFileName();

                        //Read current stored value for 'preferred softphone'
                        var settings = IocContainer.Container.Resolve<ISettingsPersister>(new TypedParameter(typeof(string), settingsFile));
                        // The fallback is the id at index 0, which is the standard softphone, so a
                        // file with no stored value yields the standard softphone.
                        var softphoneGuid = settings.GetValue(new List<string> { "preferredSoftphone" }, availableSoftphoneInfos[0].Id.ToString());

                        // If the stored text does not parse as a GUID, spGuid stays Guid.Empty.
                        // The availability check below then finds no match and the selection rules
                        // run.
                        Guid spGuid = Guid.Empty;
                        //Check if read guid is available - otherwise use then default
                        try
                        {
                            spGuid = new Guid(softphoneGuid);
                        }
                        catch (Exception e)
                        {
                            logger.Write("EVOLVE 30 II: Invalid target softphone guid - exception" + e.Message);
                        }

                        // The code picks a new softphone only when the stored id is missing from
                        // the current list; a stored choice that is still available is kept as it
                        // is.
                        if (!availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).Any())
                        {
                            var lyncSoftphone = this.availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();

                            // Example: on a MONO_MS_PID headset with entries [standard, X] where X
                            // is the IsLyncSoftphone entry, a stored id that is not listed leads
                            // to X. Without such an entry the standard softphone is chosen.
                            if (usbHidDevice.ProductId == MONO_MS_PID || usbHidDevice.ProductId == DUO_MS_PID)
                            {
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
                                // For other products the first IsSdkSoftphone entry wins. Example:
                                // the host passes [L, A] where L is IsLyncSoftphone and A is
                                // IsSdkSoftphone, so A is chosen even though L is the only other
                                // candidate.
                                var sdkSoftphone = this.availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();
                                if (sdkSoftphone != null)
                                {
                                    spGuid = sdkSoftphone.Id;
                                }
                                else if (lyncSoftphone != null && softphones.Count == 1)
                                {
                                    spGuid = lyncSoftphone.Id;
                                }
                                else if (softphones.Count > 0)
                                {
                                    // Takes the first host entry that is not IsLyncSoftphone.
                                    // Example: for [L, B, C] with no SDK entry, B is chosen.
                                    foreach (var softphone in softphones)
                                    {
                                        if (!softphone.IsLyncSoftphone)
                                        {
                                            spGuid = softphone.Id;
                                            break;
                                        }
                                    }
                                    
                                    // Only when spGuid still names no listed entry after the loop
                                    // does this fall back to the IsLyncSoftphone entry, and
                                    // failing that to the standard softphone.
                                    if (!availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).Any())
                                    {
                                        if (lyncSoftphone != null)
                                        {
                                            spGuid = lyncSoftphone.Id;
                                        }
                                        else
                                        {
                                            spGuid = standardSoftphoneGuid;
                                        }
                                    }
                                }
                                else
                                {
                                    // An empty host list leaves the standard softphone as the only
                                    // choice.
                                    spGuid = standardSoftphoneGuid;
                                }
                            }
                        }

                        //Update preferred softphone setting and values
                        List<String> softphoneNames = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                        // The display value is the chosen softphone's name, or the standard
                        // entry's name if no entry carries the chosen id.
                        var dstName = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                        var dstValue = dstName != null ? dstName.Name : availableSoftphoneInfos[0].Name;

                        // The entry is rebuilt with the new name list, so the choices match
                        // availableSoftphoneInfos. Enabled reuses the last computed
                        // preferredSoftphoneSettingEnabled, and IsProtected is false.
                        this.deviceSettings[preferredSoftphoneGuid] = new Setting(
                            preferredSoftphoneGuid,
                            preferredSoftphoneSettingName,
                            preferredSoftphoneSettingHelp,
                            preferredSoftphoneSettingEnabled,
                            false,
                            false,
                            true,
                            new ListSettingValue(softphoneNames, dstValue));

                        // The choice is saved even when it did not change. Telephony control is
                        // then set from it; for example, the standard softphone gives false, which
                        // means standard HID control.
                        settings.SetValue(new List<string> { "preferredSoftphone" }, spGuid.ToString());
                        settings.Save();
                        SetTelephonyControl(ConvertSoftphoneGuidToProprietaryTelephonyControl(spGuid));
                        UpdateSettingsGroups();
                    }
                    catch (Exception e)
                    {
                        // Exceptions from file access, selection, telephony control or the group
                        // rebuild are logged and not rethrown. availableSoftphoneInfos has already
                        // been replaced by then.
                        logger.Write("EVOLVE 30 II: Exception during initialization of HID interface: " + e);
                    }

                }
            }
        }

        /// <summary>
        /// Indicate if the plugin has settings.
        /// </summary>
        /// <returns>true, if the plugin has settings</returns>
        public bool HasSettings => true;

        /// <summary>
        /// Gets/sets list of protected settings ids
        /// </summary>
        public List<int> ProtectedParameterIds
        {
            // Merges the given ids into the existing list. Ids already present are skipped and
            // none are ever removed, so protection only accumulates. New ids take effect the next
            // time UpdateSettingsFromDevice or SetSetting recomputes Enabled.
            set
            {
                foreach (int paramId in value)
                {
                    if (!protectedParameterIds.Contains(paramId))
                    {
                        protectedParameterIds.Add(paramId);
                    }
                }
            }
            get
            {
                // Returns the list itself, so a caller that edits it changes protection directly.
                return protectedParameterIds;
            }
        }

        public ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                // Groups come back in a fixed order: headset, softphone, product information. A
                // group that is null, which is the case before the first UpdateSettingsGroups, or
                // that is empty is left out.
                List<SettingsGroup> settingsGroup = new List<SettingsGroup>();

                if (headsetGroup != null && headsetGroup.Settings.Count > 0)
                {
                    settingsGroup.Add(headsetGroup);
                }

                if (softphoneGroup != null && softphoneGroup.Settings.Count > 0)
                {
                    settingsGroup.Add(softphoneGroup);
                }

                if (productInfoGroup != null && productInfoGroup.Settings.Count > 0)
                {
                    settingsGroup.Add(productInfoGroup);
                }

                return new ReadOnlyCollection<SettingsGroup>(settingsGroup);
            }
        }

        public bool SupportsResetSettingsToDefaultValues
        {
            get
            {
                // Reflects the last CheckForPassword result; the setter discards its value.
                return !isPasswordProtected;
            }
            set
            {
                // not used
            }
        }

        public bool SupportsSettingsForCurrentFirmwareVersion => true;

        /// <summary>
        /// Writes queued settings in a fixed order: tone, button sounds, SafeTone, mute reminder,
        /// music, ringtone, preferred softphone, softphone integration. Each branch removes its id
        /// only after its write, so an exception leaves that id and all later ones queued and
        /// HasUnsavedChanges stays true. The id is also removed when the stored value is not of the
        /// expected type, in which case nothing is sent.
        /// </summary>
        public void ApplySettings()
        {
            logger.Write(string.Format("EVOLVE 30 II: ApplySettings - {0} changed settings", unwrittenSettingsId.Count));

            if (!HasUnsavedChanges())
            {
                return;
            }

            // Records that configuration mode was entered, so the finally block knows it has to
            // leave it.
            bool doneWriteSettings = false;
            Exception lastException = null;
            try
            {
                if (unwrittenSettingsId.Contains(this.toneSettingGuid))
                {
                    ListSettingValue setting = deviceSettings[toneSettingGuid].Value as ListSettingValue;
                    if (setting != null)
                    {
                        // Example: with Values [Normal, Bass, Treble] and Value "Bass", FindIndex
                        // returns 1 and byte 1 is written.
                        var newValue = Array.FindIndex(setting.Values.ToArray(), i => i == setting.Value);
                        
                        GnpConfigSoundMode.Write(this.GnProtocol, this.GnpDestinationAddress, (byte)newValue);
                    }
                    unwrittenSettingsId.Remove(this.toneSettingGuid);
                }

                if (unwrittenSettingsId.Contains(this.buttonSoundGuid))
                {
                    BoolSettingValue setting = deviceSettings[buttonSoundGuid].Value as BoolSettingValue;
                    if (setting != null)
                    {
                        // Writes 0xFF for on and 0x00 for off; UpdateSettingsFromDevice treats any
                        // nonzero byte read back as on.
                        GnpConfigButtonSounds.Write(this.GnProtocol, this.GnpDestinationAddress, setting.Value ? (byte)0xFF : (byte)0x00);
                    }
                    unwrittenSettingsId.Remove(this.buttonSoundGuid);
                }

                // Needs firmwareVersion to be set; below 2.0.0 no SafeTone write is sent.
                if (this.firmwareVersion.CompareTo(firmwareVersionVP1) >= 0 &&
                       unwrittenSettingsId.Contains(this.safeToneGuid))
                {
                    ListSettingValue setting = deviceSettings[safeToneGuid].Value as ListSettingValue;
                    // Entry 0, or a value that matches no later entry, sends 0; entry 1 sends 3
                    // and entry 2 sends 5. This is the reverse of the mapping in
                    // UpdateSettingsFromDevice. Matching uses string equality with the list
                    // entries.
                    byte value = 0;
                    if (setting != null)
                    {
                        if (setting.Value == setting.Values[1])
                        {
                            value = 3;
                        }
                        else if (setting.Value == setting.Values[2])
                        {
                            value = 5;
                        }

                        GnpConfigIntellitoneLevel.Write(this.GnProtocol, this.GnpDestinationAddress, value);
                    }
                    unwrittenSettingsId.Remove(this.safeToneGuid);
                }
              

                if (unwrittenSettingsId.Contains(this.enableMrtGuid))
                {
                    BoolSettingValue setting = deviceSettings[enableMrtGuid].Value as BoolSettingValue;
                    if (setting != null)
                    {
                        // On sends 0x14 and off sends 0x00; reading any nonzero byte back shows
                        // the setting as on.
                        GnpConfigMuteReminderInterval.Write(this.GnProtocol, this.GnpDestinationAddress, setting.Value ? (byte)0x14 : (byte)0x00);
                    }
                    unwrittenSettingsId.Remove(this.enableMrtGuid);
                }

                if (unwrittenSettingsId.Contains(this.enableMusicGuid))
                {
                    BoolSettingValue setting = deviceSettings[enableMusicGuid].Value as BoolSettingValue;
                    if (setting != null)
                    {
                        GNPConfigMusicMode.Write(this.GnProtocol, this.GnpDestinationAddress, setting.Value ? (byte)0x01 : (byte)0x00);
                    }
                    unwrittenSettingsId.Remove(this.enableMusicGuid);
                }

                if (unwrittenSettingsId.Contains(this.localRingtoneGuid))
                {
                    BoolSettingValue setting = deviceSettings[localRingtoneGuid].Value as BoolSettingValue;
                    if (setting != null)
                    {
                        // The target argument here is default(GnpEhookTarget), while
                        // UpdateSettingsFromDevice reads with 0x0 and takes element 1 of the
                        // result.
                        GnpConfigHsRinger.Write(this.GnProtocol, this.GnpDestinationAddress, default(GnpEhookTarget), (byte)(setting.Value ? 0x1 : 0x0));
                    }
                    unwrittenSettingsId.Remove(this.localRingtoneGuid);
                }

                // Nothing is sent over GnProtocol for this setting. The selected name is mapped
                // back to an id by the first name match, so two softphones that share a name
                // resolve to the first one. The id is persisted, telephony control is switched and
                // SoftphoneInFocus is updated.
                if (unwrittenSettingsId.Contains(this.preferredSoftphoneGuid))
                {
                    ListSettingValue setting = deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;
                    Guid softphoneGuid = this.availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == setting.Value).FirstOrDefault().Id;

                    string settingsFile = SettingsFileName();
                    ISettingsPersister settings = IocContainer.Container.Resolve<ISettingsPersister>(new TypedParameter(typeof(string), settingsFile));
                    settings.SetValue(new List<string> { "preferredSoftphone" }, softphoneGuid.ToString());
                    settings.Save();
                    SetTelephonyControl(ConvertSoftphoneGuidToProprietaryTelephonyControl(softphoneGuid));

                    this.SoftphoneInFocus = softphoneGuid;
                    unwrittenSettingsId.Remove(this.preferredSoftphoneGuid);
                }

                // Only softphone integration needs configuration mode, and this branch runs last,
                // so every other queued setting is already written when permission is checked. If
                // permission is refused, the exception leaves this id queued, and because
                // doneWriteSettings is still false no end-of-mode command is sent.
                if (unwrittenSettingsId.Contains(this.enableSoftphoneIntegrationGuid))
                {
                    logger.Write("EVOLVE 30 II: Entering configuration update mode");

                    // Some configuration changes require read and write calls to be atomic (eg. neg/pos files)
                    // so enter configuration mode before calling any write functions.
                    if (!GnpDeviceGetConfigModePermission.Read(GnProtocol, GnpDestinationAddress))
                    {
                        throw new Exception("The device is not in a state where all settings can be applied. Make sure device is idle and try to apply settings again.");
                    }

                    // Set right after permission is granted, so the finally block always ends
                    // configuration mode even if the write below throws.
                    doneWriteSettings = true;

                    if (unwrittenSettingsId.Contains(this.enableSoftphoneIntegrationGuid))
                    {
                        BoolSettingValue setting = deviceSettings[enableSoftphoneIntegrationGuid].Value as BoolSettingValue;
                        if (setting != null)
                        {
                            GnpConfigSoftphoneIntegration.Write(this.GnProtocol, this.GnpDestinationAddress, (byte)(setting.Value ? 1 : 0));
                        }
                        unwrittenSettingsId.Remove(this.enableSoftphoneIntegrationGuid);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Write("EVOLVE 30 II: ApplySettings exception:" + e.Message);
                lastException = e;
            }
            finally
            {
                // The finally block either ends configuration mode or rebuilds the display groups,
                // never both. An exception thrown here replaces any earlier one.
                try
                {
                    if (doneWriteSettings)
                    {
                        logger.Write("EVOLVE 30 II: Leaving configuration update mode");
                        GnpDeviceEndConfigMode.Write(GnProtocol, GnpDestinationAddress);
                    }
                    else
                    {
                        UpdateSettingsGroups();
                    }
                }
                catch (Exception fe)
                {
                    lastException = fe;
                }
            }

            // The error is rethrown only after the finally block, so the device leaves
            // configuration mode before the caller sees it. Rethrowing the stored exception object
            // resets its stack trace.
            if (lastException != null)
            {
                throw lastException;
            }
        }

        /// <summary>
        /// True while any changed id is still unwritten; UpdateSettingsFromDevice clears the queue
        /// and so discards pending changes.
        /// </summary>
        public bool HasUnsavedChanges()
        {
            return unwrittenSettingsId.Count > 0;
        }

        public void Invoke(Guid id)
        {
            //not used
        }

        /// <summary>
        /// Needs configuration-mode permission. It first writes defaultSoftphoneGuid to the
        /// settings file, then sends the set-default command and polls until the device confirms.
        /// It always ends configuration mode afterwards, and every failure is logged and rethrown
        /// to the caller.
        /// </summary>
        public void ResetSettingsToDefaultValues()
        {
            logger.Write("EVOLVE 30 II: Resetting settings to default values");

            try
            {
                if (GnpDeviceGetConfigModePermission.Read(GnProtocol, GnpDestinationAddress))
                {
                    // Also set default softphone back to default
                    string settingsFile = SettingsFileName();
                    ISettingsPersister settings = IocContainer.Container.Resolve<ISettingsPersister>(new TypedParameter(typeof(string), settingsFile));
                    settings.SetValue(new List<string> { "preferredSoftphone" }, defaultSoftphoneGuid.ToString());
                    // The file is rewritten before the device reset is attempted, so it stays
                    // changed even if the device command then fails.
                    settings.Save();

                    try
                    {
                        GnpConfigSetdefault.Write(GnProtocol, GnpDestinationAddress);

                        try
                        {
                            bool factoryDefaultStatus = false;
                            int retryCount = 0;
                            // Polls every 500 ms, up to 20 attempts or about 10 seconds, until the
                            // device reports that the reset is done.
                            do
                            {
                                System.Threading.Thread.Sleep(500);
                                retryCount++;
                                factoryDefaultStatus = GnpConfigSetdefault.Read(GnProtocol, GnpDestinationAddress);
                            }
                            while (!factoryDefaultStatus && retryCount < 20);

                            // No confirmation within 20 attempts raises an exception, which the
                            // nested catches log and rethrow.
                            if (!factoryDefaultStatus)
                            {
                                throw new Exception("It was not possible to verify that settings were set to default values.");
                            }
                        }
                        catch (Exception rsdve)
                        {
                            logger.Write("EVOLVE 30 II: ResetSettingsToDefaultValues exception:" + rsdve.Message);
                            throw;
                        }
                    }
                    catch (Exception setdefe)
                    {
                        logger.Write("EVOLVE 30 II: ResetSettingsToDefaultValues exception:" + setdefe.Message);
                        throw;
                    }
                    finally
                    {
                        // Configuration mode is left whether or not the reset succeeded. A failing
                        // reset can be logged up to three times as it passes out through the
                        // nested catches.
                        GnpDeviceEndConfigMode.Write(GnProtocol, GnpDestinationAddress);
                    }
                }
                else
                {
                    logger.Write("EVOLVE 30 II: ResetSettingsToDefaultValues: Configuration mode permission denied ");
                    // Without permission nothing is changed, not even the settings file.
                    throw new Exception("The device is not in a state where settings can be reset. Make sure device is idle and try again.");
                }
            }
            catch (Exception e)
            {
                logger.Write("EVOLVE 30 II: ResetSettingsToDefaultValues exception:" + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Unknown ids are logged and ignored. Otherwise the new value replaces the stored one with
        /// all metadata copied, the type of newValue is not checked, and nothing reaches the device
        /// until ApplySettings.
        /// </summary>
        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            logger.Write(string.Format("EVOLVE 30 II: Change setting {0}", id));

            if (!deviceSettings.ContainsKey(id))
            {
                logger.Write(string.Format("EVOLVE 30 II: Setting '{0}' does not exist in the plugin", id));
                return;
            }

            // Repeated changes to one id are queued once, and the latest value wins because
            // ApplySettings reads from deviceSettings.
            if (!unwrittenSettingsId.Contains(id))
            {
                unwrittenSettingsId.Add(id);
            }

            Setting setting = deviceSettings[id];
            deviceSettings[id] = new Setting(setting.Id, setting.Name, setting.HelpText, setting.Enabled, setting.IsProtected, setting.CanInvoke, setting.IncludeInConfigurationFile, newValue);

            // Changing softphone integration recomputes Enabled for three entries. Example:
            // integration set to false disables the preferred softphone and ringtone entries. Set
            // to true, with ENABLE_HEADSET_RINGTONE_FOR_SOFTPHONE not protected and no password,
            // both become editable.
            if (id == enableSoftphoneIntegrationGuid)
            {
                Setting softphoneIntegrationSetting = deviceSettings[enableSoftphoneIntegrationGuid];
                // The integration entry's own Enabled depends only on protection of
                // SOFTPHONE_INTEGRATION or a password, not on the new value.
                bool lyncSupportEnabled = !IsParameterProtected(SOFTPHONE_INTEGRATION);
                enableSoftphoneIntegrationSettingEnabled = lyncSupportEnabled;
                deviceSettings[enableSoftphoneIntegrationGuid] = new Setting(softphoneIntegrationSetting.Id, softphoneIntegrationSetting.Name, softphoneIntegrationSetting.HelpText, enableSoftphoneIntegrationSettingEnabled, softphoneIntegrationSetting.IsProtected, softphoneIntegrationSetting.CanInvoke, softphoneIntegrationSetting.IncludeInConfigurationFile, softphoneIntegrationSetting.Value);

                bool enableSoftphone = (deviceSettings[enableSoftphoneIntegrationGuid].Value as BoolSettingValue).Value;
                Setting preferredSoftphoneSetting = deviceSettings[preferredSoftphoneGuid];
                preferredSoftphoneSettingEnabled = enableSoftphone;
                deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneSetting.Id, preferredSoftphoneSetting.Name, preferredSoftphoneSetting.HelpText, preferredSoftphoneSettingEnabled, preferredSoftphoneSetting.IsProtected, preferredSoftphoneSetting.CanInvoke, preferredSoftphoneSetting.IncludeInConfigurationFile, preferredSoftphoneSetting.Value);

                Setting enableSoftphoneRingtoneSetting = deviceSettings[localRingtoneGuid];
                localRingtoneSettingEnabled = enableSoftphone && !IsParameterProtected(ENABLE_HEADSET_RINGTONE_FOR_SOFTPHONE);
                deviceSettings[localRingtoneGuid] = new Setting(enableSoftphoneRingtoneSetting.Id, enableSoftphoneRingtoneSetting.Name,
                    enableSoftphoneRingtoneSetting.HelpText, localRingtoneSettingEnabled, enableSoftphoneRingtoneSetting.IsProtected,
                    enableSoftphoneRingtoneSetting.CanInvoke, enableSoftphoneRingtoneSetting.IncludeInConfigurationFile, enableSoftphoneRingtoneSetting.Value);
            }
            // The groups are rebuilt so SettingsGroups shows the new value and Enabled flags at
            // once.
            UpdateSettingsGroups();
        }

        public void CheckForPassword()
        {
            // The flag is reset first; a failed read sets it back to true, so the device is treated
            // as password protected. The exception is logged and not rethrown.
            isPasswordProtected = false;
            try
            {
                // Example: password bytes [0, 0, 0] leave protection off, while any single nonzero
                // byte turns it on.
                foreach (byte passw in GnpConfigLoginPassword.Read(GnProtocol, GnpDestinationAddress))
                {
                    if (passw != 0)
                    {
                        this.isPasswordProtected = true;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Write("EVOVLE 30 II: CheckforPassword exception:" + e.Message);
                isPasswordProtected = true;
            }

        }

        /// <summary>
        /// Discards queued changes, then reads every setting from the device and rebuilds each
        /// entry with Enabled set to the negation of protection and IsProtected set to protection.
        /// An exception is logged and rethrown. In that case the groups are not rebuilt, and
        /// entries read before the failure keep their new values.
        /// </summary>
        public void UpdateSettingsFromDevice()
        {
            logger.Write("EVOLVE 30 II: UpdateSettingsFromDevice");

            // During read of settings there is no changed settings
            unwrittenSettingsId.Clear();

            // CheckForPassword must run first, because IsParameterProtected, which is called for
            // every setting below, reads isPasswordProtected.
            try
            {
                // Check for password
                CheckForPassword();

                // Sound mode
                byte soundMode = GnpConfigSoundMode.Read(GnProtocol, GnpDestinationAddress);
                // Despite its name, enabled holds the protection result. Its negation becomes
                // Enabled and it is passed as IsProtected; the variable is reused for each
                // setting.
                bool enabled = IsParameterProtected(SOUND_MODE);
                toneSettingEnabled = !enabled;
                // The sound mode byte is used directly as an index into toneSettingValueNames, so
                // the device must report 0, 1 or 2.
                this.deviceSettings[toneSettingGuid] = new Setting(
                    toneSettingGuid,
                    toneSettingName,
                    toneSettingHelp,
                    toneSettingEnabled,
                    enabled,
                    false,
                    true,
                    new ListSettingValue(new List<string>(toneSettingValueNames), toneSettingValueNames[soundMode]));

                // Button sound
                byte buttonSoundValue = GnpConfigButtonSounds.Read(this.GnProtocol, this.GnpDestinationAddress);
                enabled = IsParameterProtected(ENABLE_BUTTON_SOUNDS);
                buttonSoundSettingEnabled = !enabled;
                this.deviceSettings[buttonSoundGuid] = new Setting(
                    buttonSoundGuid,
                    buttonSoundSettingName,
                    buttonSoundSettingHelp,
                    buttonSoundSettingEnabled,
                    enabled,
                    false,
                    true,
                    new BoolSettingValue((buttonSoundValue > 0) ? true : false));

                // Mute reminder tone
                byte mrtValue = GnpConfigMuteReminderInterval.Read(this.GnProtocol, this.GnpDestinationAddress);
                enabled = IsParameterProtected(MUTE_REMINDER_INTERVAL);
                enableMrtSettingEnabled = !enabled;
                this.deviceSettings[enableMrtGuid] = new Setting(
                    enableMrtGuid,
                    enableMrtSettingName,
                    enableMrtSettingHelp,
                    enableMrtSettingEnabled,
                    enabled,
                    false,
                    true,
                    new BoolSettingValue((mrtValue > 0) ? true : false));

                // Music mode
                byte musicModeValue = GNPConfigMusicMode.Read(this.GnProtocol, this.GnpDestinationAddress);
                enabled = IsParameterProtected(OPTIMIZE_AUDIO_FOR_MUSIC);
                enableMusicSettingEnabled = !enabled;
                this.deviceSettings[enableMusicGuid] = new Setting(
                    enableMusicGuid,
                    enableMusicSettingName,
                    enableMusicSettingHelp,
                    enableMusicSettingEnabled,
                    enabled,
                    false,
                    true,
                    new BoolSettingValue((musicModeValue > 0) ? true : false));

                // SafeTone is read only from firmware 2.0.0; below that, the table keeps its
                // previous SafeTone entry.
                if (this.firmwareVersion.CompareTo(firmwareVersionVP1) >= 0)
                {
                    // SafeTone
                    byte audioProtectionValue = GnpConfigIntellitoneLevel.Read(this.GnProtocol, this.GnpDestinationAddress);
                    // Example: a read of 3 becomes index 1 and a read of 5 becomes index 2, while
                    // 0 stays index 0. Any other value is used unchanged as the index.
                    if (audioProtectionValue == 3)
                    {
                        audioProtectionValue = 1;
                    }
                    else if (audioProtectionValue == 5)
                    {
                        audioProtectionValue = 2;
                    }

                    // Audio protection
                    enabled = IsParameterProtected(AUDIO_PROTECTION_LEVEL);
                    safeToneSettingEnabled = !enabled;
                    this.deviceSettings[safeToneGuid] = new Setting(
                        safeToneGuid,
                        safeToneSettingName,
                        safeToneSettingHelp,
                        safeToneSettingEnabled,
                        enabled,
                        false,
                        true,
                        new ListSettingValue(new List<string>(this.safeToneSettingsValue), this.safeToneSettingsValue[audioProtectionValue]));
                }

                // Softphone integration
                bool softphoneIntegrationValue = GnpConfigSoftphoneIntegration.Read(this.GnProtocol, this.GnpDestinationAddress) != 0;
                // Integration is locked when SOFTPHONE_INTEGRATION is protected or a password is
                // set.
                enabled = IsParameterProtected(SOFTPHONE_INTEGRATION);
                enableSoftphoneIntegrationSettingEnabled = !enabled;
                this.deviceSettings[enableSoftphoneIntegrationGuid] = new Setting(
                    enableSoftphoneIntegrationGuid,
                    enableSoftphoneIntegrationSettingName,
                    enableSoftphoneIntegrationSettingHelp,
                    enableSoftphoneIntegrationSettingEnabled,
                    enabled,
                    false,
                    true,
                    new BoolSettingValue(softphoneIntegrationValue));

                // Only element 1 of the returned array is used; a nonzero value means the headset
                // ringtone is on.
                bool enableSoftphoneRingtone = GnpConfigHsRinger.Read(GnProtocol, GnpDestinationAddress, 0x0)[1] != 0;
                enabled = IsParameterProtected(ENABLE_HEADSET_RINGTONE_FOR_SOFTPHONE);
                // The ringtone is editable only when integration is on and its parameter is not
                // protected, the same rule SetSetting applies.
                localRingtoneSettingEnabled = softphoneIntegrationValue && !enabled;
                this.deviceSettings[localRingtoneGuid] = new Setting(
                    localRingtoneGuid,
                    localRingtoneSettingName,
                    localRingtoneSettingHelp,
                    localRingtoneSettingEnabled,
                    enabled,
                    false,
                    true,
                    new BoolSettingValue(enableSoftphoneRingtone));

                // Accept plugin to use softphone based on softphone integration mode but update the target softphone.
                string settingsFile = SettingsFileName();
                // The stored id defaults to the standard softphone's id. Stored text that is not a
                // GUID makes the Guid constructor throw, which is logged and rethrown like any
                // read failure.
                var presistentSettings = IocContainer.Container.Resolve<ISettingsPersister>(new TypedParameter(typeof(string), settingsFile));
                var softphoneGuid = presistentSettings.GetValue(new List<string> { "preferredSoftphone" }, availableSoftphoneInfos[0].Id.ToString());
                Guid spGuid = new Guid(softphoneGuid);
                // The preferred softphone is never marked protected; its Enabled follows the
                // integration value only.
                enabled = false;
                preferredSoftphoneSettingEnabled = softphoneIntegrationValue;
                List<String> softphoneNames = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();

                var dstName = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                // A stored id missing from the list shows the standard name, while
                // SoftphoneInFocus still receives the stored id.
                var dstValue = dstName != null ? dstName.Name : availableSoftphoneInfos[0].Name;
                this.deviceSettings[preferredSoftphoneGuid] = new Setting(
                    preferredSoftphoneGuid,
                    preferredSoftphoneSettingName,
                    preferredSoftphoneSettingHelp,
                    preferredSoftphoneSettingEnabled,
                    enabled,
                    false,
                    true,
                    new ListSettingValue(softphoneNames, dstValue));
                // SoftphoneInFocus comes from the file, not the device. Unlike the
                // AvailableSoftphones setter, this path neither switches telephony control nor
                // rewrites the file.
                SoftphoneInFocus = spGuid;
            }
            catch (Exception e)
            {
                logger.Write("EVOLVE 30 II: UpdateSettingsFromDevice exception:" + e.Message);
                throw;
            }
            // Reached only after every read succeeded.
            UpdateSettingsGroups();
        }

        /// <summary>
        /// Written by UpdateSettingsFromDevice and by ApplySettings when the preferred softphone
        /// changes; the AvailableSoftphones setter leaves it unchanged.
        /// </summary>
        public Guid SoftphoneInFocus { get; set; }

        /// <summary>
        /// Replaces the four read-only product entries and stores the firmware version that gates
        /// SafeTone. UsbHidDevice must be set first, because the certified flag reads its
        /// ProductId.
        /// </summary>
        public void SetStaticProductInformation(string audioName, string skuId, Version fwVersion)
        {
            deviceSettings[audioDeviceNameGuid] = new Setting(
                audioDeviceNameGuid,
                audioDeviceName,
                audioDeviceNameHelp,
                true,
                false,
                false,
                false,
                new StaticTextSettingValue(audioName));

            deviceSettings[fwVersionGuid] = new Setting(
                fwVersionGuid,
                fwVersionName,
                fwVersionHelp,
                true,
                false,
                false,
                false,
                new StaticTextSettingValue(fwVersion.ToString(3)));

            // Shows "Yes" only for MONO_MS_PID or DUO_MS_PID.
            deviceSettings[lyncCompliantGuid] = new Setting(
                lyncCompliantGuid,
                lyncCompliantName,
                lyncCompliantHelp,
                true,
                false,
                false,
                false,
                new StaticTextSettingValue((usbHidDevice.ProductId == MONO_MS_PID || usbHidDevice.ProductId == DUO_MS_PID) ? "Yes" : "No"));

            deviceSettings[skuNoGuid] = new Setting(
                skuNoGuid,
                skuNoName,
                skuNoHelp,
                true,
                false,
                false,
                false,
                new StaticTextSettingValue(skuId));

            // Stored before the rebuild, so UpdateSettingsGroups shows or hides SafeTone according
            // to this version.
            this.firmwareVersion = fwVersion;

            UpdateSettingsGroups();
        }

        /// <summary>
        /// Get or set the USB HID device
        /// </summary>

        UsbHidDeviceInterface.IUsbHidDevice usbHidDevice;

        /// <summary>
        /// Picks the first collection whose main usage page is 0xFF00; failing that the first
        /// Telephony collection; failing that the first Consumer collection. If none exists it
        /// throws ArgumentException. Setting null clears the collection.
        /// </summary>
        public IUsbHidDevice UsbHidDevice
        {
            get
            {
                return usbHidDevice;
            }
            set
            {
                // The device is assigned before the search, so when the setter throws,
                // usbHidDevice stays set while topLevelCollection is null.
                usbHidDevice = value;
                if (value != null)
                {
                    topLevelCollection = value.TopLevelCollections.FirstOrDefault(x => x.MainUsagePage == 0xFF00);
                    if (topLevelCollection == null)
                    {
                        topLevelCollection = value.TopLevelCollections.FirstOrDefault(x => x.MainUsagePage == (int)HidUsagePage.Telephony);
                        if (topLevelCollection == null)
                        {
                            topLevelCollection = value.TopLevelCollections.FirstOrDefault(x => x.MainUsagePage == (int)HidUsagePage.Consumer);
                            if (topLevelCollection == null)
                            {
                                throw new ArgumentException("The HID device has no telephony support");
                            }
                        }
                    }
                }
                else
                {
                    topLevelCollection = null;
                }
            }
        }

        /// <summary>
        /// Gets the GN protocol. The GN protocol object is communicating with a HID device.
        /// </summary>
        /// <value>
        /// The GN protocol.
        /// </value>
        public IGnProtocol GnProtocol { get; set; }

        /// <summary>
        /// Gets or sets the GN protocol destination address.
        /// </summary>
        /// <value>
        /// The 8 bit GNP destination address.
        /// </value>
        public byte GnpDestinationAddress { get; set; }

        /// <summary>
        /// Update setting groups
        /// </summary>
        private void UpdateSettingsGroups()
        {
            // Headset setting group and unique id
            List<Setting> headset = new List<Setting>
            {
                deviceSettings[this.toneSettingGuid],
                deviceSettings[this.buttonSoundGuid],
                deviceSettings[this.enableMrtGuid],
                deviceSettings[this.enableMusicGuid]
            };
            // Inserting at index 2 gives the order tone, button sounds, SafeTone, mute reminder,
            // music.
            if (this.firmwareVersion.CompareTo(firmwareVersionVP1) >= 0)
            {
                // The SafeTone feature is available from version VP1.
                headset.Insert(2, deviceSettings[this.safeToneGuid]);
            }

            // New group objects are built from the current table entries each time. Only the
            // headset group passes true as the fourth argument; the other two pass false.
            this.headsetGroup = new SettingsGroup(SettingsGroup.SharedGroupId0, headsetGroupName, null, true, headset);

            // Softphone setting group and unique id
            List<Setting> softphone = new List<Setting>();

            // The softphone group always lists integration, preferred softphone and ringtone, in
            // that order.
            softphone.Add(deviceSettings[enableSoftphoneIntegrationGuid]);
            softphone.Add(deviceSettings[preferredSoftphoneGuid]);
            softphone.Add(deviceSettings[localRingtoneGuid]);

            this.softphoneGroup = new SettingsGroup(SettingsGroup.SharedGroupId1, softphoneGroupName, null, false, softphone);

            // Product Information settings group and unique id
            List<Setting> productInfo = new List<Setting>();

            productInfo.Add(deviceSettings[audioDeviceNameGuid]);
            productInfo.Add(deviceSettings[fwVersionGuid]);
            productInfo.Add(deviceSettings[lyncCompliantGuid]);
            productInfo.Add(deviceSettings[skuNoGuid]);

            this.productInfoGroup = new SettingsGroup(SettingsGroup.SharedGroupId2, productInfoGroupName, null, false, productInfo);
        }

        /// <summary>
        /// Get information if a parameter is protected or the device is password protected
        /// </summary>
        /// <returns>True if protected</returns>
        private bool IsParameterProtected(int parameterId)
        {
            // Password protection overrides the per-parameter list: once a password is set, every
            // id returns true.
            return (this.protectedParameterIds.Contains(parameterId) || isPasswordProtected);
        }

        /// <summary>
        /// Gets the fully qualified path to the settings XML file used to store device settings.
        /// </summary>
        /// <returns>Fully qualified path tho settings file</returns>
        private static string SettingsFileName()
        {
            // The relative path in EVOLVE30_II_SETTINGS_FILE is resolved under the current user's
            // roaming ApplicationData folder, so each Windows user keeps their own preferred
            // softphone.
            return
                Path.Combine(
                    Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                    EVOLVE30_II_SETTINGS_FILE);
        }

        /// <summary>
        /// Writes only when the collection has this output feature usage; otherwise it does
        /// nothing. It needs UsbHidDevice to have been set, since it reads topLevelCollection.
        /// </summary>
        private void SetTelephonyControl(bool proprietary)
        {
            //Set selected interface to proprierary or true HID according to selected default softphone
            if (topLevelCollection.HasUsage(USAGE_PAGE_GN_TELEPHONY, USAGE_GN_TELEPHONY_CONTROL, UsageType.Output, ReportType.Feature))
            {
                topLevelCollection.SetHidButtonFeature(USAGE_PAGE_GN_TELEPHONY, USAGE_GN_TELEPHONY_CONTROL, proprietary);
            }
        }

        private bool ConvertSoftphoneGuidToProprietaryTelephonyControl(Guid spGuid)
        {
            var lyncSoftphone = this.availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
            // Example: the standard softphone or the IsLyncSoftphone entry returns false, meaning
            // standard HID control; any other softphone, such as an SDK one, returns true for
            // proprietary control.
            if (spGuid.Equals(standardSoftphoneGuid) || (lyncSoftphone != null && spGuid.Equals(lyncSoftphone.Id)))
            {
                return false;
            }

            return true;
        }
    }
}
