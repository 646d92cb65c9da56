/*
 * Exposes one headset base device's configuration as grouped, typed settings that a settings UI
 * can read, edit and write back. The constructor reads cached device parameters once to fill value
 * lists and capability flags, and it creates placeholder entries in deviceSettings.
 * UpdateSettingsFromDevice then reads live values under pluginWrapper.deviceAccessLock, works out
 * which entries are editable or locked, and rebuilds the groups. SetSetting only records edits in
 * deviceSettings and unwrittenSettingIds, adjusting the entries that depend on them, and
 * ApplySettings later writes the pending edits to the device, inside a configuration-update
 * session for those that need one. Invoke plays preview sounds, the AvailableSoftphones setter
 * reconciles the preferred-softphone choice with the softphones found on the PC, and
 * ResetSettingsToDefaultValues asks the device to restore its defaults.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using DeviceApi;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using System.Linq;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading;

namespace PRO94X0Family
{
    /// <summary>
    /// All state is held per instance, so one object serves one connected device. A change never
    /// edits a Setting in place: the dictionary entry is replaced by a new Setting built from the
    /// old one's fields, and the groups are then rebuilt from the dictionary.
    /// </summary>
    class SettingsPerformanceAdvancedVP3 : SettingsBase
    {
        #region Private Fields

        /// <summary>
        /// Every parameter read and write goes through this captured reference.
        /// UpdateSettingsFromDevice and ApplySettings first check pluginWrapper.device for null,
        /// but they still call through this field.
        /// </summary>
        private readonly IDevice device;

        /// <summary>
        /// Supplies deviceAccessLock, which serializes device access between
        /// UpdateSettingsFromDevice, ApplySettings and the AvailableSoftphones setter. It also
        /// receives SoftphoneInFocus and ShowCommunicationLinkControl updates, followed by
        /// NotifyPropertyChanged calls.
        /// </summary>
        private readonly IPluginWrapper pluginWrapper;

        /// <summary>
        /// These parameters become read-only only while CheckForPassword reports a password.
        /// IsParameterProtected combines this fixed set with the externally supplied
        /// protectedParameterIds, so a parameter missing from this array, such as TONE, is locked
        /// only when it was passed in through ProtectedParameterIds.
        /// </summary>
        private readonly int[] passwordProtectedIds = new[] { ParameterIds.INTELLITONE, ParameterIds.WIRELESS_RANGE, ParameterIds.RECORDING_ENABLED, ParameterIds.HEADSET_CONFERENCING_SUPPORTED, ParameterIds.SOFTPHONE_CONNECTION_ENABLE, ParameterIds.WIDEBAND_AUDIO_ON_PC_APP_ENABLED, ParameterIds.CORD_MODE_ENABLED, ParameterIds.EHOOK_STANDARD, ParameterIds.WIDEBAND_AUDIO_ON_DESK_PHONE_ENABLED, ParameterIds.HOOK_LIFTER_TYPE, ParameterIds.MIC_LEVEL, ParameterIds.RING_TONE_IN_HEADSET_ENABLED, ParameterIds.SOFTPHONE_AUDIO_CONTROL_ENABLED };
        /// <summary>
        /// These are the product ids of three sibling variants. When the connected device's
        /// ProductId is one of them, selected parameters are also stored with SetLocalParameter
        /// under the other two ids, so all three hold the same value. A ProductId matching none of
        /// them gets no copies.
        /// </summary>
        private readonly int ADVANCED_PERFORMANCE_UC_PID = 0x1041;
        private readonly int ADVANCED_PERFORMANCE_MS_PID = 0x1042;
        private readonly int ADVANCED_PERFORMANCE_NO_AUDIO_PID = 0x1043;

        /// <summary>
        /// This raw parameter id is read in the constructor for the audio device name, and only if
        /// the device reports it as supported. Otherwise the default text set at the start of the
        /// constructor is shown.
        /// </summary>
        private const int AUDIO_DEVICE_NAME_PARAMETER = 4;
        /// <summary>
        /// The marker appears in two places. As an entry in the EHOOK_TYPE_SUPPORTED list it sets
        /// supportsAutoEhookDetection and does not become a selectable type. As the
        /// HOOK_LIFTER_TYPE value it means automatic detection is on, and ApplySettings writes it
        /// when that switch is turned on.
        /// </summary>
        private const int GNP_EHOOK_TYPE_AUTO = 8;
        /// <summary>
        /// These are the display names of the two built-in softphone entries, and they also act as
        /// lookup keys. ApplySettings maps the selected list text back to a GUID by Name equality
        /// and takes the first match, so a PC softphone reported under the same name could be
        /// resolved to a built-in entry.
        /// </summary>
        private const string standardSoftphoneName = "Standard softphone";
        private const string noneSoftphoneName = "None (Audio only)";


        #region Product Information Group Settings
        // Product Information group
        private const string productInfoGroupName = "Product Information";

        // Audio name setting
        private const string audioNameName = "Windows audio device name";
        private const string audioNameHelp = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";

        // Firmware version 
        private const string fwVersionName = "Firmware version";
        private const string fwVersionHelp = "The current firmware version in this device.";

        // Lync compliance setting
        private const string lyncCompliantName = "Optimized for Microsoft Lync";
        private const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";

        // SKU number 
        private const string skuNoName = "Part number";
        private const string skuNoHelp = "Stock keeping unit number.";

        // DECT region
        private const string dectRegionName = "DECT region";
        private const string dectRegionHelp = "The DECT region this product is approved for. Do not use the product outside of this region.";
        #endregion

        #region Headset Group Settings
        // Headset group
        private const string headsetGroupName = "Headset";

        // Tone setting
        private const string toneSettingName = "Tone setting";
        private const string toneSettingHelp = "Select an audio preference for all sounds.";

        // Voice announcements
        private const string voiceAnnouncementsSettingName = "Voice announcements";
        private const string voiceAnnouncementsSettingHelp = "Select which type of sound prompt you will hear when changing target phone (e.g. when you change from talking on your desk phone to talking on your softphone). 'English voice' will announce which phone has been selected. 'Tone signal' will play a melody (high-pitched melody for desk phone, and low-pitched melody for softphone).";

        // Intelli Tone
        private const string intelliToneSettingName = "Audio protection (IntelliTone)";
        private const string intelliToneSettingHelp = "Select a hearing protection level that matches the number of hours you spend using the headset each day. Fenlario headsets provide these levels of hearing protection through a system called IntelliTone. All IntelliTone levels additionally provide PeakStop protection, which automatically suppresses sudden loud sounds, protecting your ears from acoustic shock.";

        // Ringtone in headset
        private const string enableRingtoneInHeadsetSettingName = "Ringtone in headset";
        private const string enableRingtoneInHeadsetSettingHelp = "When enabled, a ringtone will be played by the headset for incoming calls.";

        // Mute reminder
        private const string enableMuteReminderSettingName = "Mute reminder tone";
        private const string enableMuteReminderSettingHelp = "When enabled, a reminder tone will be played periodically when the microphone is muted.";

        // Headset touch controls
        private const string enableTouchVolumeControlSettingName = "Headset volume touch control";
        private const string enableTouchVolumeControlSettingHelp = "Enable or disable volume touch control on the headset.";
        private const string enableTouchMuteControlSettingName = "Headset mute touch control";
        private const string enableTouchMuteControlSettingHelp = "Enable or disable mute touch control on the headset.";
        #endregion

        #region Base Group Settings
        // Base group
        private const string baseGroupName = "Base";

        // Click tone level
        private const string clickToneLevelSettingName = "Touch screen click tone volume";
        private const string clickToneLevelSettingHelp = "Select the volume level for the sound made when you tap on the touch screen.";

        // Backlight level
        private const string backlightLevelSettingName = "Touch screen backlight level";
        private const string backlightLevelSettingHelp = "Select the brightness level for the touch screen.";

        // Dim delay
        private const string dimDelaySettingName = "Touch screen dimmer delay";
        private const string dimDelaySettingHelp = "Select the dimming (in seconds) delay for the touch screen (after a period of inactivity). The touch screen will brighten when touched or when there is an incoming call.";

        // Language pack
        private const string langPackName = "Touch screen language pack";
        private const string langPackHelp = "Language pack. NOTE: The language pack can only be changed by a firmware update.";

        // Language
        private const string languageSettingName = "Touch screen language";
        private const string languageSettingHelp = "Select which language is displayed on the touch screen.";

        // Wireless range
        private const string wirelessRangeSettingName = "Wireless range";
        private const string wirelessRangeSettingHelp = "Select the wireless signal strength generated by the headset and the base. The default setting is 'Normal'. If you have issues with too many wireless devices interefering with one another, select 'Low' or 'Very low'.";
        /// <summary>
        /// This help text is used instead of the plain one whenever HasUltraLowWirelessRange is
        /// true, always together with the four-entry value list, so the text and the list shown
        /// stay consistent.
        /// </summary>
        private const string wirelessRangeWithUltraLowSettingHelp = "Select the wireless signal strength generated by the headset and the base. The default setting is 'Normal'. If you have issues with too many wireless devices interefering with one another, select 'Low', 'Very low' or 'Ultra low'.";

        // Call recording
        private const string enableRecordingSettingName = "Call recording";
        private const string enableRecordingSettingHelp = "When enabled, audio from calls on mobile phones or desk phones will be forwarded to PC. Additional software is required to handle the recording; the recording is not done by Fenlario Direct. You can, for example, use the Sound Recorder application in Windows.";

        // Call merging
        private const string enableCallMergingSettingName = "Call merging";
        private const string enableCallMergingSettingHelp = "Select if the product shall support call merging. If call merging is supported, ongoing calls can be merged so all participants in the calls can hear each other. A button will appear on the touch screen when calls are ready to be merged.";

        // Call priority
        private const string callPrioritySettingName = "Call priority";
        private const string callPrioritySettingHelp = "Select a call priority when you have an incoming call and you are already on a call. 'Active call priority' continues the active call and place the new call on hold. 'New call priority' continues the new call and place the active call on hold. This feature only works when the new call is initiated or answered on the phone, and not on the headset.";

        // Headset conferencing 
        private const string enableHeadsetConferencingSettingName = "Headset conferencing";
        private const string enableHeadsetConferencingSettingHelp = "Enable or disable headset conferencing mode (connecting multiple headsets to the same call). The new headset will need to be docked in the cradle. After docking, a tone will be heard in the primary headset. Tap the Multi-function button on the primary headset to accept the new headset into the conference call.";
        private const string headsetConferencingSettingName = "Headset conference mode";
        private const string headsetConferencingSettingHelp = "Select a headset conference mode. The default mode will end a headset conference when the call ends. In permanent mode, the conference is not terminated when a call ends; only docking the primary headset or disconnection from all secondary headsets will end the conference.";
        #endregion

        #region Softphone Group Settings
        // Softphone group
        private const string softphoneGroupName = "Softphone (PC)";

        // Softphone connection
        private const string enableSoftphoneSettingName = "Connect to softphone (PC)";
        private const string enableSoftphoneSettingHelp = "Enable or disable softphone support. When disabled the device cannot play audio from the PC.";

        // Ringtone in softphone
        private const string softphoneRingtoneVolumeSettingName = "Base ringtone volume";
        private const string softphoneRingtoneVolumeSettingHelp = "Select the ringtone level on the base for incoming calls from a softphone (PC).";

        // Open phone line on undock
        private const string openPhoneLineOnUndockSettingName = "Open phone line when headset is undocked";
        private const string openPhoneLineOnUndockSettingHelp = "Enable or disable an audio link to the softphone when the headset is lifted from the docking cradle. This is similar to pressing the green handset button on the touch screen or tapping the Multi-function button on the headset. This setting applies only when the phone target is set to softphone on the touch screen.";

        // PC wideband audio
        private const string enableWidebandAudioSettingName = "PC wideband audio";
        private const string enableWidebandAudioSettingHelp = "Enable or disable PC wideband audio. Wideband audio makes it easier for other people to hear you on a call, and makes music sound better. However, it may also introduce extra noise. It is recommended to find which setting works best for you.";

        // Comfort noise in softphone
        private const string enableComfortNoiseSettingName = "Comfort noise";
        private const string enableComfortNoiseSettingHelp = "Enable or disable a comfort noise that is added to a call. This will make it possible to hear that call is still active even when nobody is speaking.";

        // Preferred Softphone
        private const string preferredSoftphoneSettingName = "Preferred softphone";
        private const string preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.";

        // PC Audio
        private const string pcAudioControlSettingName = "PC audio";
        private const string pcAudioControlSettingHelp = "When enabled, audio played on the PC will automatically play in the headset. There will be a short delay before the audio starts playing in the headset.";

        // Communication link
        private const string enableCommunicationLinkControlSettingName = "Manual control of PC audio from Direct Dashboard";
        private const string enableCommunicationLinkControlSettingHelp = "Add a button to Direct Dashboard that enables manual control of audio from the PC. The button will allow you to open an audio link between the PC and the device that will not be interrupted when an incoming call from another connected phone is received.";

        #endregion

        #region Desk Phone Group Settings
        // DeskPhone group
        private const string deskphoneGroupName = "Desk Phone";

        // Desk phone connection
        private const string connectToDeskPhoneSettingName = "Connect to desk phone";
        private const string connectToDeskPhoneSettingHelp = "Enable or disable connections to a desk phone.";

        // Ringtone in desk phone
        private const string deskphoneRingtoneVolumeSettingName = "Base ringtone volume";
        private const string deskphoneRingtoneVolumeSettingHelp = "Select the ringtone level on the base for incoming calls from a desk phone.";

        // Open phone line on undock
        private const string deskphoneOpenPhoneOnUndockSettingName = "Open phone line when headset is undocked";
        private const string deskphoneOpenPhoneOnUndockSettingHelp = "When enabled, a link to the desk phone is automatically opened when the headset is lifted up from the cradle. This setting applies only when the phone target is set to desk phone on the touch screen. The moment the headset is undocked your desk phone will go off-hook and you will hear a dial-tone in the headset.";

        // DeskPhone wideband audio
        private const string deskphoneEnableWidebandAudioSettingName = "Desk phone wideband audio";
        private const string deskphoneEnableWidebandAudioSettingHelp = "Enable or disable desk phone wideband audio. Wideband audio makes it easier for other people to hear you on a call, and makes music sound better. However, it may also introduce extra noise. It is recommended to find which setting works best for you.";

        // EHook lifter type
        private const string autoHookLifterDetectionSettingName = "Automatic detection of hook lifter type";
        private const string autoHookLifterDetectionSettingHelp = "When enabled the device will attempt to automatically detect the hook lifter type of the attached desk phone. Note that it may require an incoming desk phone call before the hook lifter type can be automatically determined.";
        private const string hookLifterSettingName = "Hook lifter type";
        private const string hookLifterSettingHelp = "Select which electronic hook lifter is used by your desk phone.";

        // Microphone level
        private const string micLevelSettingName = "Microphone level";
        private const string micLevelSettingHelp = "Select the volume of the headset microphone. It is recommended to adjust the microphone volume to ensure it is not too quiet or too loud for your desk phone.";
        #endregion

        #region Desk Phone Advance Group Settings
        // Advance Desk phone group
        private const string clearDialToneSwitchSettingName = "Clear dial-tone switch";
        private const string clearDialToneSwitchSettingHelp = "Select a desk phone audio connection standard. The default setting is 'A'.";
        #endregion

        #region Mobile Phone Group Settings
        // Mobile Phone group
        private const string mobilephoneGroupName = "Mobile Phone";

        // Mobile Phone connection
        private const string connectToMobilePhoneSettingName = "Connect to mobile phone";
        private const string connectToMobilePhoneSettingHelp = "Enable or disable connections to a mobile phone.";

        // Ringtone in mobile phone
        private const string mobileRingtoneVolumeSettingName = "Base ringtone volume";
        private const string mobileRingtoneVolumeSettingHelp = "Select the ringtone level on the base for incoming calls from a mobile phone.";

        // Paired mobile phone
        private const string pairedMobilePhoneSettingName = "Connected mobile phone";
        private const string pairedMobilePhoneSettingHelp = "Shows the name of the connected mobile phone, if available.";
        #endregion

        ////// GNP GUIDs
        #region Product Information Group Settings GUIDs
        // Product Information group GUIDs
        private readonly Guid productInfoGroupGuid = new Guid("655B029F-8788-4C4A-9A1D-3E71DF4D879F");

        // Audio name GUIDs
        private readonly Guid audioNameGuid = new Guid("EE01DEDB-CDC4-4409-B15A-682915F24445");

        // Firmware version GUIDs
        private readonly Guid fwVersionGuid = new Guid("F3578EE4-8154-40E1-8F6F-9F93036946C8");

        // Lync compliance GUIDs
        private readonly Guid lyncCompliantGuid = new Guid("94A388C9-8508-46C3-B060-36CD9F2DB507");

        // SKU number
        private readonly Guid skuNoGuid = new Guid("D403FC93-3A3C-49E6-87F6-847350B985EC");

        // DECT region
        private readonly Guid dectRegionGuid = new Guid("643AAA4F-7896-44B4-B8B7-777F307918D2");
        #endregion

        #region Headset Group Settings GUIDs
        // Tone setting GUIDs
        private readonly Guid toneSettingGuid = new Guid("855BABC3-C19C-4DF4-9A13-2D3293645A54");
        /// <summary>
        /// The index equals the TONE parameter value: 0 Normal, 1 Bass, 2 Treble.
        /// UpdateSettingsFromDevice indexes this array directly with the raw value, so it expects 0
        /// to 2. ApplySettings writes the position of the selected text back.
        /// </summary>
        private readonly string[] toneSettingValueNames = new string[] { "Normal", "Bass", "Treble" };

        // Voice announcements GUIDs
        private readonly Guid voiceAnnouncementsGuid = new Guid("14ED7C4D-0AA4-4FBD-9753-C975FEFC5B7A");
        /// <summary>
        /// Index 0 stands for VOICE_ANNOUNCEMENTS true and index 1 for false. The boolean is
        /// converted to and from the list position, never stored as text.
        /// </summary>
        private readonly string[] voiceAnnouncementsSettingValueNames = new string[] { "English voice", "Tone signal" };

        // IntelliTone GUIDs
        private readonly Guid intelliToneGuid = new Guid("BE86655B-E2E2-4756-B521-561D30FDD247");
        /// <summary>
        /// The index equals the INTELLITONE parameter value, 0 to 4, and it is read and written
        /// without any offset.
        /// </summary>
        private readonly string[] intelliToneSettingValueNames = new string[] { "Basic protection against sound spikes", "Level 1: Less than 4 hours talk time a day", "Level 2: 4 to 8 hours talk time a day", "Level 3: More than 8 hours talk time a day", "Level 4: Australian TT4 standard" };

        // Ringtone in headset setting GUIDs
        private readonly Guid enableRingtoneInHeadsetGuid = new Guid("9C21D83E-A22D-4378-A371-32AD52E848AB");

        // Mute reminder GUIDs
        private readonly Guid enableMuteReminderGuid = new Guid("05229980-0D06-4477-B96D-D71C771A8DF7");

        // Headset touch controls GUIDs
        private readonly Guid enableTouchVolumeGuid = new Guid("018E20E5-94DC-4A10-BB83-5A489E2D0F67");
        private readonly Guid enableTouchMuteControlGuid = new Guid("3BB66CF4-1F43-4E0C-93A0-D678BECE521B");
        #endregion

        #region Base Group Settings GUIDs
        // Base group guids
        private readonly Guid baseGroupGuid = new Guid("63ED11EF-C60A-442A-B0D5-AA24273842EB");

        // Click tone level guids
        private readonly Guid clickToneLevelGuid = new Guid("8342C509-374D-4D06-9496-381C5BA81E11");
        /// <summary>
        /// The index equals TACTILE_FEEDBACK_LEVEL, 0 to 3. SetSetting disables the Invoke preview
        /// only when the selected text is "Off", which is the entry at index 0.
        /// </summary>
        private readonly string[] clickToneLevelSettingValueNames = new string[] { "Off", "Low", "Medium", "High" };

        // Backlight level guids
        private readonly Guid backlightLevelGuid = new Guid("9AA63BED-B18E-432D-BA30-4D0C56968794");
        /// <summary>
        /// BACKLIGHT_INTENSITY is 1-based. A device value of 1 shows index 0, "1 (Darkest)", and
        /// ApplySettings writes index + 1, so choosing "10 (Brightest)" at index 9 writes 10.
        /// </summary>
        private readonly string[] backlightLevelSettingValueNames = new string[] { "1 (Darkest)", "2", "3", "4", "5", "6", "7", "8", "9", "10 (Brightest)" };

        // Dim delay guids
        private readonly Guid dimDelayGuid = new Guid("F7BE12CE-E76A-424F-A941-BF97669E3A64");
        /// <summary>
        /// This list runs parallel to dimDelaySettingValues: the names are what the list shows, and
        /// the seconds at the same index are what gets written. Both arrays must keep the same
        /// length and order.
        /// </summary>
        private readonly string[] dimDelaySettingValueNames = new string[] { "Never dim", "10", "30", "60", "90", "120" };
        /// <summary>
        /// These are the seconds for AUTO_DIM_DELAY, in ascending order. UpdateSettingsFromDevice
        /// snaps any device value to the nearest entry, and it treats index 0 as the only value
        /// meaning "never".
        /// </summary>
        private readonly int[] dimDelaySettingValues = new int[] { 0, 10, 30, 60, 90, 120 };

        // Language pack guids
        private readonly Guid langPackGuid = new Guid("6C121ED6-0351-43F9-B2E3-D8B661513852");

        // Language guids
        private readonly Guid languageGuid = new Guid("666FBF2D-EFDC-476D-8A72-49DB229D77B7");
        /// <summary>
        /// The constructor fills these from LANG_SUPPORTED: display names here, and the numeric
        /// language ids at the same positions in languageSettingValues. Both stay empty if the
        /// parameter is missing or the read fails, and the language setting then shows an empty
        /// string.
        /// </summary>
        private string[] languageSettingValueNames = new string[0];
        private int[] languageSettingValues = new int[0];

        // Wireless range guids
        private readonly Guid wirelessRangeGuid = new Guid("946C09C1-05D7-4D54-96AB-F3735C4E017D");
        /// <summary>
        /// WIRELESS_RANGE is 1-based: device value 1 is Normal and 3 is Very low. The four-entry
        /// list is used only when HasUltraLowWirelessRange is true. The first three entries match
        /// between the lists, so the positions mean the same thing in both.
        /// </summary>
        private readonly string[] wirelessRangeSettingValueNames = new string[] { "Normal", "Low", "Very low" };
        private readonly string[] wirelessRangeWithUltraLowSettingValueNames = new string[] { "Normal", "Low", "Very low", "Ultra low" };

        // Recording guids
        private readonly Guid enableRecordingGuid = new Guid("E2B459C3-7D0C-4462-A462-B3E9A23BB2E2");

        // Call merging guids
        private readonly Guid enableCallMergingGuid = new Guid("3F1FF68C-CFB7-4E0C-AE5C-58C356F05063");

        // Call priority guids
        private readonly Guid callPriorityGuid = new Guid("46872331-D21F-4FA8-ACA5-146859FA3C91");
        /// <summary>
        /// Index 0 stands for ACTIVE_CALL_IS_PRIORITY true and index 1 for false, both when reading
        /// and when writing.
        /// </summary>
        private readonly string[] callPrioritySettingValueNames = new string[] { "Active call priority", "New call priority" };

        // Headset conferencing guids
        private readonly Guid enableHeadsetConferencingGuid = new Guid("3B9BFABA-1C37-45A2-83C0-A3E56D85CAD0");
        private readonly Guid headsetConferencingGuid = new Guid("4E0912E5-EB51-4172-AB5A-72D2F575D001");
        /// <summary>
        /// Index 0 stands for HEADSET_CONFERENCING_MODE true and index 1 for false, both when
        /// reading and when writing.
        /// </summary>
        private readonly string[] headsetConferencingSettingValueNames = new string[] { "End headset conference after each call", "End headset conference when primary headset is docked" };
        #endregion

        #region Softphone Group Settings GUIDs
        // Softphone group guids
        private readonly Guid softphoneGroupGuid = new Guid("0ABDB071-145E-44AE-8974-35A38C649C0B");

        // Softphone connection
        private readonly Guid enableSoftphoneGuid = new Guid("DDD43640-1DC5-4EB6-B32B-18941FE4B833");

        // Ringtone volume in softphone
        private readonly Guid softphoneRingtoneVolumeGuid = new Guid("7E6D6D34-A4FF-4B12-BA3C-D716D825C3C5");
        /// <summary>
        /// The index equals SOFTPHONE_RINGTONE_VOLUME, 0 to 3. "Off" at index 0 is the only choice
        /// that disables the preview.
        /// </summary>
        private readonly string[] softphoneRingtoneVolumeSettingValueNames = new string[] { "Off", "Low", "Medium", "High" };

        // Open phone line on undock
        private readonly Guid openPhoneLineOnUndockGuid = new Guid("B3D63D25-6ACE-40B2-ACC5-3AC4724A3ED7");

        // PC wideband audio
        private readonly Guid enableWidebandAudioGuid = new Guid("14056611-5F27-4402-9F9D-50EE46C3B573");

        // Comfort noise in softphone
        private readonly Guid enableComfortNoiseGuid = new Guid("73D20FD7-7B0D-450E-AB3D-EF6063A92DF8");

        // Preferred Softphone
        private readonly Guid preferredSoftphoneGuid = new Guid("50AA4897-61E9-4360-A28F-4E8B87560B23");

        // PC Audio
        private readonly Guid pcAudioControlGuid = new Guid("8CE896B5-11F8-48BE-82C4-78C12E2FA131");

        // Communication link
        private readonly Guid enableCommunicationLinkControlGuid = new Guid("255E4384-C43C-46B2-A45A-26C63631E3E3");
        #endregion

        #region Desk Phone Group Settings GUIDs
        // DeskPhone group guids
        private readonly Guid deskphoneGroupGuid = new Guid("B7620B06-78CB-41E7-990F-99E9D0319F14");

        // Desk phone connection
        private readonly Guid connectToDeskPhoneGuid = new Guid("5F203EA0-B6B0-41C8-AC1F-876C431B6F0A");

        // Ringtone volume in desk phone
        private readonly Guid deskphoneRingtoneVolumeGuid = new Guid("55DE4D3B-71EA-4C76-8C8D-244E3D52F900");
        /// <summary>
        /// The index equals RING_TONE_IN_CORDLESS_VOLUME, 0 to 3. "Off" at index 0 disables the
        /// preview.
        /// </summary>
        private readonly string[] deskphoneRingtoneVolumeSettingValueNames = new string[] { "Off", "Low", "Medium", "High" };

        // Open phone line on undock
        private readonly Guid deskphoneOpenPhoneOnUndockGuid = new Guid("DF31FCA9-2875-4C95-B6E1-892095821915");

        // DeskPhone wideband audio
        private readonly Guid deskphoneEnableWidebandAudioGuid = new Guid("4399B0EE-C098-4991-9B9C-2961E3A7EC9A");

        // Auto Hook lifter
        private readonly Guid autoHookLifterDetectionGuid = new Guid("77E2AAC6-BAE4-4E13-AA2D-2FFF7E485CAA");

        // Hook lifter GUIDs
        private readonly Guid hookLifterGuid = new Guid("0F35402C-425F-4BD9-8F52-4A7C7B6BA79C");
        /// <summary>
        /// This placeholder gives the hook-lifter setting one entry before the constructor reads
        /// EHOOK_TYPE_SUPPORTED. When that parameter is present, both this array and
        /// hookLifterSettingValues are replaced by the device's supported types, leaving out the
        /// auto marker.
        /// </summary>
        private readonly string[] hookLifterSettingValueNames = new string[] { "None" };
        /// <summary>
        /// This array runs parallel to hookLifterSettingValueNames and holds the protocol value
        /// written to HOOK_LIFTER_TYPE for each shown name. It starts as a single 0 to match the
        /// "None" placeholder.
        /// </summary>
        private readonly int[] hookLifterSettingValues = new int[1];
        /// <summary>
        /// This flag is true when the device lists GNP_EHOOK_TYPE_AUTO among its supported types.
        /// It decides whether the constructor creates the auto-detection setting and whether
        /// UpdateSettingsGroups shows it.
        /// </summary>
        private bool supportsAutoEhookDetection;

        // Microphone level
        private readonly Guid micLevelGuid = new Guid("C0AA3CA5-8675-4B46-941F-E60C45AE3F42");
        /// <summary>
        /// The index equals MIC_LEVEL, 0 to 12, with no offset.
        /// </summary>
        private readonly string[] micLevelSettingValueNames = new string[] { "1 (Lowest)", "2", "3", "4", "5", "6", "7 (Medium)", "8", "9", "10", "11", "12", "13 (Loudest)" };
        #endregion

        #region Desk Phone Advance Group Settings GUIDs
        // Desk Phone Advance setting GUIDs
        private readonly Guid clearDialToneSwitchGuid = new Guid("13C3085B-981B-4DDB-9644-CAB3570326D6");
        /// <summary>
        /// EHOOK_STANDARD is 1-based. A device value of 1 shows "A", and choosing "G" at index 6
        /// writes 7.
        /// </summary>
        private readonly string[] clearDialToneSwitchSettingValueNames = new string[] { "A", "B", "C", "D", "E", "F", "G" };
        /// <summary>
        /// The constructor sets this from an exact two-byte PULSESE_DEVICE_PID value. When it is
        /// true, the clear dial-tone switch and the whole mobile phone group exist. When it is
        /// false, those GUIDs are never added to deviceSettings.
        /// </summary>
        private bool isDolphinAdvancedVariant;
        #endregion

        #region Mobile Phone Group Settings GUIDs
        // Mobile Phone group guids
        private readonly Guid mobilephoneGroupGuid = new Guid("7B802768-F328-4733-90B3-69FEB0DE3177");

        // Mobile Phone connection
        private readonly Guid connectToMobilePhoneGuid = new Guid("209257D2-5E87-4F1E-9218-2F9BC924932D");

        // Ringtone volume in mobile phone
        private readonly Guid mobileRingtoneVolumeGuid = new Guid("045241AD-40A2-4CD7-AEE3-C4524CAD0209");
        /// <summary>
        /// The index equals RING_TONE_IN_DT_VOLUME, 0 to 3. "Off" at index 0 disables the preview.
        /// </summary>
        private readonly string[] mobileRingtoneVolumeSettingValueNames = new string[] { "Off", "Low", "Medium", "High" };

        // Paired mobile phone
        private readonly Guid pairedMobilePhoneGuid = new Guid("5FAA519B-8B3F-4139-8631-9A27BF11BDE4");
        #endregion

        /// <summary>
        /// These are the ids of settings changed through SetSetting that have not yet been written.
        /// ApplySettings and Invoke remove each id only after its write succeeds, so ids whose
        /// write failed stay pending. UpdateSettingsFromDevice clears the whole list and discards
        /// any unapplied edits.
        /// </summary>
        private readonly List<Guid> unwrittenSettingIds;
        /// <summary>
        /// This dictionary holds the current Setting for each GUID and is the only source the
        /// groups are built from. A change in value, enabled state or invoke state replaces the
        /// entry with a new Setting.
        /// </summary>
        private readonly Dictionary<Guid, Setting> deviceSettings;
        /// <summary>
        /// These are the preferred-softphone ids the device accepts, read from
        /// PREFERRED_SOFTPHONE_LIST. ConvertSoftphoneGuidToPreferredSoftphoneId replaces any id not
        /// in this list with 7, so an empty list makes every conversion return 7.
        /// </summary>
        private readonly List<int> supportedSoftphoneIds = new List<int>();

        /// <summary>
        /// This is the second byte of APPLICATION_REVISION_NUMBER. Values above 3 turn on reading
        /// and showing call merging, call priority, the headset conferencing switch and comfort
        /// noise. It stays 0 when the read fails, which hides those settings.
        /// </summary>
        private int servicePackLevel;
        /// <summary>
        /// These are the fixed ids of the two built-in entries.
        /// ConvertSoftphoneGuidToPreferredSoftphoneId maps them to 0xFF and 0x08 directly instead
        /// of looking them up in availableSoftphoneInfos.
        /// </summary>
        private Guid standardSoftphoneGuid = new Guid("2496C9C6-E2DC-4585-9916-B30C9AC9505A");
        private Guid noneSoftphoneGuid = new Guid("0DF82E80-5035-49C8-93C1-6FC74661CAEE");
        
        /// <summary>
        /// This holds the desk-phone open-on-undock state last read from or written to the device.
        /// ApplySettings writes OPEN_LINK_TO_CORDLESS_ON_UNDOCK_ENABLED only when the chosen value
        /// differs from it, and then updates it.
        /// </summary>
        private bool deskphoneOpenLinkOnUndockInitialState;

        /// <summary>
        /// This is true when the SETUP_WIZARD_STATE read by UpdateSettingsFromDevice is anything
        /// other than 2. It forces ApplySettings into configuration mode and makes it write 2. Only
        /// the next UpdateSettingsFromDevice recomputes it.
        /// </summary>
        private bool isSetupWizardShownOnTouchScreen;

        /// <summary>
        /// CheckForPassword sets this flag. Besides widening IsParameterProtected, it also switches
        /// off SupportsResetSettingsToDefaultValues.
        /// </summary>
        private bool isPasswordProtected;
        /// <summary>
        /// These parameter ids are locked whether or not a password is set. The
        /// ProtectedParameterIds setter adds to the list and nothing removes from it.
        /// </summary>
        private List<int> protectedParameterIds;

        /// <summary>
        /// These are the choices for the preferred softphone: the standard entry first, then any PC
        /// softphones, then the none entry last. Index 0 is the fallback selection whenever the
        /// device's target GUID matches no entry.
        /// </summary>
        private List<SoftphoneInfo> availableSoftphoneInfos;

        // Groups
        private SettingsGroup productInfoGroup;
        /// <summary>
        /// UpdateSettingsGroups rebuilds all of these groups after every change. mobilephoneGroup
        /// stays null unless isDolphinAdvancedVariant is true.
        /// </summary>
        private SettingsGroup headsetGroup;
        private SettingsGroup baseGroup;
        private SettingsGroup softphoneGroup;
        private SettingsGroup deskphoneGroup;
        private SettingsGroup mobilephoneGroup;

        // Setting Enabled Variables
        // Headset group
        private bool toneSettingEnabled;
        /// <summary>
        /// Each flag holds the last computed editable state for one setting and is passed into the
        /// next Setting built for it. All of them are still false when the constructor runs, so
        /// every editable entry starts disabled until UpdateSettingsFromDevice sets them.
        /// </summary>
        private bool voiceAnnouncementsSettingEnabled;
        private bool intelliToneSettingEnabled;
        private bool enableRingtoneInHeadsetSettingEnabled;
        private bool enableMuteReminderSettingEnabled;
        private bool enableTouchVolumeControlSettingEnabled;
        private bool enableTouchMuteControlSettingEnabled;

        // Base group
        private bool clickToneLevelSettingEnabled;
        /// <summary>
        /// The CanInvoke flags decide whether a preview is offered for a volume-like setting. Each
        /// is false while the selected level is 0, or "Off", and true otherwise.
        /// </summary>
        private bool clickToneLevelSettingCanInvoke;
        private bool backlightLevelSettingEnabled;
        private bool dimDelaySettingEnabled;
        private bool languageSettingEnabled;
        private bool wirelessRangeSettingEnabled;
        private bool enableRecordingSettingEnabled;
        private bool enableCallMergingSettingEnabled;
        private bool callPrioritySettingEnabled;
        private bool enableHeadsetConferencingSettingEnabled;
        private bool headsetConferencingSettingEnabled;

        // Softphone group
        private bool enableSoftphoneSettingEnabled;
        private bool softphoneRingtoneVolumeSettingEnabled;
        private bool softphoneRingtoneVolumeCanInvoke;
        private bool openPhoneLineOnUndockSettingEnabled;
        private bool enableWidebandAudioSettingEnabled;
        private bool enableComfortNoiseSettingEnabled;
        private bool preferredSoftphoneSettingEnabled;
        private bool pcAudioControlSettingEnabled;
        private bool enableCommunicationLinkControlSettingEnabled;

        // Desk phone group
        private bool connectToDeskPhoneSettingEnabled;
        private bool deskphoneRingtoneVolumeSettingEnabled;
        private bool deskphoneRingtoneVolumeCanInvoke;
        private bool deskphoneOpenPhoneOnUndockSettingEnabled;
        private bool deskphoneEnableWidebandAudioSettingEnabled;
        private bool autoHookLifterDetectionSettingEnabled;
        private bool hookLifterSettingEnabled;
        private bool micLevelSettingEnabled;
        private bool clearDialToneSwitchSettingEnabled;

        // Mobile Phone group
        private bool connectToMobilePhoneSettingEnabled;
        private bool mobileRingtoneVolumeSettingEnabled;
        private bool mobileRingtoneVolumeCanInvoke;
        private bool pairedMobilePhoneSettingEnabled;
        #endregion

        /// <summary>
        /// The constructor reads capability and identity data once. It then creates a placeholder
        /// Setting for every GUID that UpdateSettingsGroups will look up, so the groups can be
        /// built before the first live device read.
        /// </summary>
        public SettingsPerformanceAdvancedVP3(IDevice device, IPluginWrapper pluginWrapper)
        {
            // These defaults are shown when the matching read fails or returns nothing. Because
            // one exception ends the whole read block, a failure early on also leaves every later
            // value at its default.
            var prodNo = "N/A";
            var libraryVersion = string.Empty;
            var dectRegionVersion = string.Empty;
            var langPackVersion = string.Empty;
            var audioName = "No audio (softphone disabled)";

            this.device = device;
            this.pluginWrapper = pluginWrapper;

            deviceSettings = new Dictionary<Guid, Setting>();
            unwrittenSettingIds = new List<Guid>();
            protectedParameterIds = new List<int>();

            // The list starts with only the two built-in entries. The AvailableSoftphones setter
            // later places PC softphones between them.
            availableSoftphoneInfos = new List<SoftphoneInfo>()
            {
                new SoftphoneInfo() { Id = standardSoftphoneGuid, Name = standardSoftphoneName },
                new SoftphoneInfo() { Id = noneSoftphoneGuid, Name = noneSoftphoneName }
            };

            // All device reads share one try. A failure in one read leaves the later fields, such
            // as the language, hook-lifter and softphone-id lists, at their initial values, and it
            // is only logged so that construction still completes.
            try
            {
                // Read settings from family GNP cached data
                if (device.IsParameterSupported(AUDIO_DEVICE_NAME_PARAMETER))
                {
                    audioName = device.GetStringParameter(AUDIO_DEVICE_NAME_PARAMETER);
                }

                // The variant is recognised only by an exact two-byte value. Any other length or
                // content leaves isDolphinAdvancedVariant false, which hides the variant-only
                // settings for the rest of the object's life.
                var pidBytes = device.GetByteArrayParameter(ParameterIds.PULSESE_DEVICE_PID);
                if (pidBytes.Length == 2 && pidBytes[0] == 0x00 && pidBytes[1] == 0x0C)
                {
                    isDolphinAdvancedVariant = true;
                }

                var orderingCode = device.GetStringParameter(ParameterIds.ORDERING_CODE);
                if (!String.IsNullOrEmpty(orderingCode))
                {
                    prodNo = orderingCode;
                }

                // The language-pack region and the DECT region are read as integers and turned
                // into display text by Utilities. Both are shown as static text and never written
                // back.
                var langPackRevision = device.GetIntegerParameter(ParameterIds.SELECTED_REGION_PARAMETER);
                langPackVersion = Utilities.GetRegionName(langPackRevision);
                var dectRegionRevision = device.GetIntegerParameter(ParameterIds.DECT_REGION_PARAMETER);
                dectRegionVersion = Utilities.GetDectRegionName(dectRegionRevision);

                // servicePackLevel comes from the second byte, and Utilities formats the whole
                // array as the library version shown after the firmware version.
                var libValues = device.GetByteArrayParameter(ParameterIds.APPLICATION_REVISION_NUMBER);
                if (libValues != null && libValues.Length > 0)
                {
                    servicePackLevel = libValues[1];
                    libraryVersion = Utilities.GetValueAndServicePackString(libValues);
                }

                // LANG_SUPPORTED is laid out as a count in byte 0, followed by one 16-bit id per
                // language starting at byte 1. For example, a count of 2 takes the ids from bytes
                // 1–2 and 3–4. BitConverter reads each pair in the machine's byte order.
                var langSupported = device.GetByteArrayParameter(ParameterIds.LANG_SUPPORTED);
                if (langSupported != null && langSupported.Length > 0)
                {
                    var numLanguages = langSupported[0];
                    languageSettingValues = new int[numLanguages];
                    languageSettingValueNames = new string[numLanguages];

                    // The offset 1 + i*2 walks the pairs. If the count byte claims more pairs than
                    // the array holds, BitConverter throws, and the outer catch ends the
                    // constructor's reads.
                    for (int i = 0; i < numLanguages; i++)
                    {
                        var langId = BitConverter.ToInt16(langSupported, 1 + (i * 2));
                        languageSettingValues[i] = langId;
                        languageSettingValueNames[i] = Utilities.GetLanguageName(langId);
                    }
                }

                // EHOOK_TYPE_SUPPORTED is laid out as a count in byte 0, followed by one type byte
                // each. The auto marker is pulled out into supportsAutoEhookDetection and the
                // other bytes become choices. For example, {3, 1, 8, 2} yields values [1, 2],
                // their protocol names, and the auto flag.
                var ehSupported = device.GetByteArrayParameter(ParameterIds.EHOOK_TYPE_SUPPORTED);
                if (ehSupported != null && ehSupported.Length > 0)
                {
                    int numEhTypes = ehSupported[0];

                    var hookLifterValues = new List<int>();
                    var hookLifterValueNames = new List<string>();

                    for (int i = 1; i <= numEhTypes; i++)
                    {
                        if (ehSupported[i] == GNP_EHOOK_TYPE_AUTO)
                        {
                            supportsAutoEhookDetection = true;
                        }
                        else
                        {
                            hookLifterValues.Add(ehSupported[i]);
                            hookLifterValueNames.Add(Utilities.GetEhookProtocolName(ehSupported[i]));
                        }
                    }
                    // The single-entry placeholders are replaced only when the parameter was
                    // present, so the names and values arrays always stay the same length and
                    // parallel.
                    hookLifterSettingValues = hookLifterValues.ToArray();
                    hookLifterSettingValueNames = hookLifterValueNames.ToArray();
                }

                // The list starts empty so that no stale ids remain. PREFERRED_SOFTPHONE_LIST uses
                // the same layout as the other lists: a count byte, then one byte per id.
                supportedSoftphoneIds = new List<int>();

                var preferredSoftphones = device.GetByteArrayParameter(ParameterIds.PREFERRED_SOFTPHONE_LIST);
                if (preferredSoftphones != null && preferredSoftphones.Length > 0)
                {
                    int numSoftphones = preferredSoftphones[0];
                    for (int i = 1; i <= numSoftphones; i++)
                    {
                        supportedSoftphoneIds.Add(preferredSoftphones[i]);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("PRO 94X0: SettingsPerformanceAdvancedVP3 constructor exception: " + e);
            }

            // These read-only information entries are enabled, not invokable and excluded from the
            // configuration file, and they carry StaticTextSettingValue. Only text is shown, and
            // ApplySettings never writes them.
            deviceSettings[audioNameGuid] = new Setting(audioNameGuid, audioNameName, audioNameHelp, true, false, false, false, new StaticTextSettingValue(audioName));
            // The text shows the first three parts of the firmware version followed by the library
            // version in parentheses. For example, firmware 3.19.2 with library text "x" becomes
            // "3.19.2 (x)".
            deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false, new StaticTextSettingValue(string.Format("{0} ({1})", device.FirmwareVersion.ToString(3), libraryVersion)));
            deviceSettings[lyncCompliantGuid] = new Setting(lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp, true, false, false, false, new StaticTextSettingValue(device.IsLyncCompliant ? "Yes" : "No"));
            deviceSettings[dectRegionGuid] = new Setting(dectRegionGuid, dectRegionName, dectRegionHelp, true, false, false, false, new StaticTextSettingValue(dectRegionVersion));
            deviceSettings[skuNoGuid] = new Setting(skuNoGuid, skuNoName, skuNoHelp, true, false, false, false, new StaticTextSettingValue(prodNo));

            // Editable entries get placeholder values, either the first list item or false,
            // together with the Enabled fields, which are all false at this point.
            // UpdateSettingsFromDevice replaces every one of them with device values.
            deviceSettings[toneSettingGuid] = new Setting(toneSettingGuid, toneSettingName, toneSettingHelp, toneSettingEnabled, false, false, true, new ListSettingValue(new List<string>(toneSettingValueNames), toneSettingValueNames[0]));
            deviceSettings[voiceAnnouncementsGuid] = new Setting(voiceAnnouncementsGuid, voiceAnnouncementsSettingName, voiceAnnouncementsSettingHelp, voiceAnnouncementsSettingEnabled, false, false, true, new ListSettingValue(new List<string>(voiceAnnouncementsSettingValueNames), voiceAnnouncementsSettingValueNames[0]));
            deviceSettings[intelliToneGuid] = new Setting(intelliToneGuid, intelliToneSettingName, intelliToneSettingHelp, intelliToneSettingEnabled, false, false, true, new ListSettingValue(new List<string>(intelliToneSettingValueNames), intelliToneSettingValueNames[0]));
            deviceSettings[enableRingtoneInHeadsetGuid] = new Setting(enableRingtoneInHeadsetGuid, enableRingtoneInHeadsetSettingName, enableRingtoneInHeadsetSettingHelp, enableRingtoneInHeadsetSettingEnabled, false, false, true, new BoolSettingValue(false));
            deviceSettings[enableMuteReminderGuid] = new Setting(enableMuteReminderGuid, enableMuteReminderSettingName, enableMuteReminderSettingHelp, enableMuteReminderSettingEnabled, false, false, true, new BoolSettingValue(false));
            deviceSettings[enableTouchVolumeGuid] = new Setting(enableTouchVolumeGuid, enableTouchVolumeControlSettingName, enableTouchVolumeControlSettingHelp, enableTouchVolumeControlSettingEnabled, false, false, true, new BoolSettingValue(false));
            deviceSettings[enableTouchMuteControlGuid] = new Setting(enableTouchMuteControlGuid, enableTouchMuteControlSettingName, enableTouchMuteControlSettingHelp, enableTouchMuteControlSettingEnabled, false, false, true, new BoolSettingValue(false));

            deviceSettings[clickToneLevelGuid] = new Setting(clickToneLevelGuid, clickToneLevelSettingName, clickToneLevelSettingHelp, clickToneLevelSettingEnabled, false, true, clickToneLevelSettingCanInvoke, new ListSettingValue(new List<string>(clickToneLevelSettingValueNames), clickToneLevelSettingValueNames[0]));
            deviceSettings[backlightLevelGuid] = new Setting(backlightLevelGuid, backlightLevelSettingName, backlightLevelSettingHelp, backlightLevelSettingEnabled, false, false, true, new ListSettingValue(new List<string>(backlightLevelSettingValueNames), backlightLevelSettingValueNames[0]));
            deviceSettings[dimDelayGuid] = new Setting(dimDelayGuid, dimDelaySettingName, dimDelaySettingHelp, dimDelaySettingEnabled, false, false, true, new ListSettingValue(new List<string>(dimDelaySettingValueNames), dimDelaySettingValueNames[0]));
            deviceSettings[langPackGuid] = new Setting(langPackGuid, langPackName, langPackHelp, true, false, false, false, new StaticTextSettingValue(langPackVersion));
            // If no languages were read, the list is empty and an empty string is used as the
            // selection instead of indexing into the empty array.
            deviceSettings[languageGuid] = new Setting(languageGuid, languageSettingName, languageSettingHelp, languageSettingEnabled, false, false, true, new ListSettingValue(new List<string>(languageSettingValueNames), languageSettingValueNames.Length > 0 ? languageSettingValueNames[0] : string.Empty));

            // The firmware version chooses between the three-entry and four-entry lists.
            // UpdateSettingsFromDevice makes the same choice, so the list shape does not change
            // between the placeholder and the live entry.
            var wirelessRangeHelp = wirelessRangeSettingHelp;
            var wirelessValues = wirelessRangeSettingValueNames;
            if (HasUltraLowWirelessRange())
            {
                wirelessRangeHelp = wirelessRangeWithUltraLowSettingHelp;
                wirelessValues = wirelessRangeWithUltraLowSettingValueNames;
            }
            // The placeholder selects "Normal", the first entry of whichever list was chosen.
            deviceSettings[wirelessRangeGuid] = new Setting(wirelessRangeGuid, wirelessRangeSettingName, wirelessRangeHelp, wirelessRangeSettingEnabled, false, false, true, new ListSettingValue(new List<string>(wirelessValues), wirelessValues[0]));
            
            deviceSettings[enableRecordingGuid] = new Setting(enableRecordingGuid, enableRecordingSettingName, enableRecordingSettingHelp, enableRecordingSettingEnabled, false, false, true, new BoolSettingValue(false));
            deviceSettings[enableCallMergingGuid] = new Setting(enableCallMergingGuid, enableCallMergingSettingName, enableCallMergingSettingHelp, enableCallMergingSettingEnabled, false, false, true, new BoolSettingValue(false));
            deviceSettings[callPriorityGuid] = new Setting(callPriorityGuid, callPrioritySettingName, callPrioritySettingHelp, callPrioritySettingEnabled, false, false, true, new ListSettingValue(new List<string>(callPrioritySettingValueNames), callPrioritySettingValueNames[0]));
            deviceSettings[enableHeadsetConferencingGuid] = new Setting(enableHeadsetConferencingGuid, enableHeadsetConferencingSettingName, enableHeadsetConferencingSettingHelp, enableHeadsetConferencingSettingEnabled, false, false, true, new BoolSettingValue(false));
            deviceSettings[headsetConferencingGuid] = new Setting(headsetConferencingGuid, headsetConferencingSettingName, headsetConferencingSettingHelp, headsetConferencingSettingEnabled, false, false, true, new ListSettingValue(new List<string>(headsetConferencingSettingValueNames), headsetConferencingSettingValueNames[0]));
            
            deviceSettings[enableSoftphoneGuid] = new Setting(enableSoftphoneGuid, enableSoftphoneSettingName, enableSoftphoneSettingHelp, enableSoftphoneSettingEnabled, false, false, true, new BoolSettingValue(false));
            deviceSettings[softphoneRingtoneVolumeGuid] = new Setting(softphoneRingtoneVolumeGuid, softphoneRingtoneVolumeSettingName, softphoneRingtoneVolumeSettingHelp, softphoneRingtoneVolumeSettingEnabled, false, softphoneRingtoneVolumeCanInvoke, true, new ListSettingValue(new List<string>(softphoneRingtoneVolumeSettingValueNames), softphoneRingtoneVolumeSettingValueNames[0]));
            deviceSettings[openPhoneLineOnUndockGuid] = new Setting(openPhoneLineOnUndockGuid, openPhoneLineOnUndockSettingName, openPhoneLineOnUndockSettingHelp, openPhoneLineOnUndockSettingEnabled, false, false, true, new BoolSettingValue(false));
            deviceSettings[enableWidebandAudioGuid] = new Setting(enableWidebandAudioGuid, enableWidebandAudioSettingName, enableWidebandAudioSettingHelp, enableWidebandAudioSettingEnabled, false, false, true, new BoolSettingValue(false));
            deviceSettings[enableComfortNoiseGuid] = new Setting(enableComfortNoiseGuid, enableComfortNoiseSettingName, enableComfortNoiseSettingHelp, enableComfortNoiseSettingEnabled, false, false, true, new BoolSettingValue(false));
            // availableSoftphoneInfos holds only the two built-in entries here, so the list has
            // two names and "Standard softphone" is selected.
            var availableSoftphoneNames = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
            deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(availableSoftphoneNames, availableSoftphoneNames[0]));
            deviceSettings[pcAudioControlGuid] = new Setting(pcAudioControlGuid, pcAudioControlSettingName, pcAudioControlSettingHelp, pcAudioControlSettingEnabled, false, false, true, new BoolSettingValue(false));
            deviceSettings[enableCommunicationLinkControlGuid] = new Setting(enableCommunicationLinkControlGuid, enableCommunicationLinkControlSettingName, enableCommunicationLinkControlSettingHelp, enableCommunicationLinkControlSettingEnabled, false, false, true, new BoolSettingValue(false));

            deviceSettings[connectToDeskPhoneGuid] = new Setting(connectToDeskPhoneGuid, connectToDeskPhoneSettingName, connectToDeskPhoneSettingHelp, connectToDeskPhoneSettingEnabled, false, false, true, new BoolSettingValue(false));
            deviceSettings[deskphoneRingtoneVolumeGuid] = new Setting(deskphoneRingtoneVolumeGuid, deskphoneRingtoneVolumeSettingName, deskphoneRingtoneVolumeSettingHelp, deskphoneRingtoneVolumeSettingEnabled, false, deskphoneRingtoneVolumeCanInvoke, true, new ListSettingValue(new List<string>(deskphoneRingtoneVolumeSettingValueNames), deskphoneRingtoneVolumeSettingValueNames[0]));
            deviceSettings[deskphoneOpenPhoneOnUndockGuid] = new Setting(deskphoneOpenPhoneOnUndockGuid, deskphoneOpenPhoneOnUndockSettingName, deskphoneOpenPhoneOnUndockSettingHelp, deskphoneOpenPhoneOnUndockSettingEnabled, false, false, true, new BoolSettingValue(false));
            deviceSettings[deskphoneEnableWidebandAudioGuid] = new Setting(deskphoneEnableWidebandAudioGuid, deskphoneEnableWidebandAudioSettingName, deskphoneEnableWidebandAudioSettingHelp, deskphoneEnableWidebandAudioSettingEnabled, false, false, true, new BoolSettingValue(false));
            // The auto-detection entry is created only when the device lists the auto marker.
            // UpdateSettingsGroups uses the same condition before looking the entry up.
            if (supportsAutoEhookDetection)
            {
                deviceSettings[autoHookLifterDetectionGuid] = new Setting(autoHookLifterDetectionGuid, autoHookLifterDetectionSettingName, autoHookLifterDetectionSettingHelp, autoHookLifterDetectionSettingEnabled, false, false, true, new BoolSettingValue(false));
            }
            deviceSettings[hookLifterGuid] = new Setting(hookLifterGuid, hookLifterSettingName, hookLifterSettingHelp, hookLifterSettingEnabled, false, false, true, new ListSettingValue(new List<string>(hookLifterSettingValueNames), hookLifterSettingValueNames[0]));
            deviceSettings[micLevelGuid] = new Setting(micLevelGuid, micLevelSettingName, micLevelSettingHelp, micLevelSettingEnabled, false, false, true, new ListSettingValue(new List<string>(micLevelSettingValueNames), micLevelSettingValueNames[0]));
            
            // These entries exist only on the variant. On other devices their GUIDs are missing
            // from deviceSettings, and SetSetting logs and ignores them as unknown.
            if (isDolphinAdvancedVariant)
            {
                deviceSettings[clearDialToneSwitchGuid] = new Setting(clearDialToneSwitchGuid, clearDialToneSwitchSettingName, clearDialToneSwitchSettingHelp, clearDialToneSwitchSettingEnabled, false, false, true, new ListSettingValue(new List<string>(clearDialToneSwitchSettingValueNames), clearDialToneSwitchSettingValueNames[0]));
            }

            if (isDolphinAdvancedVariant)
            {
                deviceSettings[connectToMobilePhoneGuid] = new Setting(connectToMobilePhoneGuid, connectToMobilePhoneSettingName, connectToMobilePhoneSettingHelp, connectToMobilePhoneSettingEnabled, false, false, true, new BoolSettingValue(false));
                deviceSettings[mobileRingtoneVolumeGuid] = new Setting(mobileRingtoneVolumeGuid, mobileRingtoneVolumeSettingName, mobileRingtoneVolumeSettingHelp, mobileRingtoneVolumeSettingEnabled, false, mobileRingtoneVolumeCanInvoke, true, new ListSettingValue(new List<string>(mobileRingtoneVolumeSettingValueNames), mobileRingtoneVolumeSettingValueNames[0]));
                // The connected-phone entry starts as static text "None". UpdateSettingsFromDevice
                // replaces it once the mobile parameters have been read.
                deviceSettings[pairedMobilePhoneGuid] = new Setting(pairedMobilePhoneGuid, pairedMobilePhoneSettingName, pairedMobilePhoneSettingHelp, true, false, false, false, new StaticTextSettingValue("None"));
            }

            // The groups are built once here so that SettingsGroups returns non-null groups even
            // before any device read.
            UpdateSettingsGroups();
        }

        #region ISettingsProvider members

        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get
            {
                // Ignore FW version - will wait for GNP answer for settings support
                return true;
            }
        }

        public override bool HasSettings
        {
            get
            {
                // Ignore FW version - will wait for GNP answer
                return true;
            }
        }

        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                // A new read-only list is built on every call from the current group fields. The
                // mobile group is added only for the variant, because mobilephoneGroup is never
                // created otherwise. Product information always comes last.
                if (!isDolphinAdvancedVariant)
                {
                    return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>
                    {                        
                        headsetGroup,
                        baseGroup,
                        softphoneGroup,
                        deskphoneGroup,
                        productInfoGroup,
                    });
                }
                else
                {
                    return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>
                    {
                        headsetGroup,
                        baseGroup,
                        softphoneGroup,
                        deskphoneGroup,
                        mobilephoneGroup,
                        productInfoGroup,   
                    });
                }
            }
        }

        /// <summary>
        /// Replaces every editable entry with the device's current value and recomputes Enabled and
        /// IsProtected. Each entry follows the same pattern: read the parameter, check protection,
        /// derive the enabled flag (often also requiring a master switch such as the softphone or
        /// desk-phone connection to be on), and store a new Setting. Errors are logged and
        /// rethrown.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("PRO 94X0: UpdateSettingsFromDevice");

            // Pending edits are dropped before reading, even when the read later fails, so the
            // next ApplySettings cannot overwrite freshly read values with old edits.
            unwrittenSettingIds.Clear();

            try
            {
                // All reads below happen while holding deviceAccessLock. ApplySettings and the
                // AvailableSoftphones setter take the same lock.
                lock (pluginWrapper.deviceAccessLock)
                {
                    if (pluginWrapper.device == null)
                    {
                        // This is a minor security to prevent unwanted device writes in case this
                        // method is called by accident after plugin has been unloaded.
                        return;
                    }

                    // CheckForPassword runs first so that every IsParameterProtected call below
                    // sees the current password state.
                    CheckForPassword();

                    var tone = device.GetIntegerParameter(ParameterIds.TONE);
                    var isProtected = IsParameterProtected(ParameterIds.TONE);
                    toneSettingEnabled = !isProtected;
                    // The raw TONE value indexes the names directly and is expected to be 0 to 2.
                    // The protection result both locks the entry and is passed on as IsProtected.
                    deviceSettings[toneSettingGuid] = new Setting(toneSettingGuid, toneSettingName, toneSettingHelp, toneSettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(toneSettingValueNames.ToArray()), toneSettingValueNames[tone]));

                    var voice = device.GetBooleanParameter(ParameterIds.VOICE_ANNOUNCEMENTS);
                    isProtected = IsParameterProtected(ParameterIds.VOICE_ANNOUNCEMENTS);
                    voiceAnnouncementsSettingEnabled = !isProtected;
                    // A true value selects index 0, "English voice", and false selects "Tone
                    // signal".
                    deviceSettings[voiceAnnouncementsGuid] = new Setting(voiceAnnouncementsGuid, voiceAnnouncementsSettingName, voiceAnnouncementsSettingHelp, voiceAnnouncementsSettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(voiceAnnouncementsSettingValueNames.ToArray()), voiceAnnouncementsSettingValueNames[voice ? 0 : 1]));
                    
                    var intelliTone = device.GetIntegerParameter(ParameterIds.INTELLITONE);
                    isProtected = IsParameterProtected(ParameterIds.INTELLITONE);
                    intelliToneSettingEnabled = !isProtected;
                    deviceSettings[intelliToneGuid] = new Setting(intelliToneGuid, intelliToneSettingName, intelliToneSettingHelp, intelliToneSettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(intelliToneSettingValueNames.ToArray()), intelliToneSettingValueNames[intelliTone]));

                    var ringtoneInHeadset = device.GetBooleanParameter(ParameterIds.RING_TONE_IN_HEADSET_ENABLED);
                    isProtected = IsParameterProtected(ParameterIds.RING_TONE_IN_HEADSET_ENABLED);
                    enableRingtoneInHeadsetSettingEnabled = !isProtected;
                    deviceSettings[enableRingtoneInHeadsetGuid] = new Setting(enableRingtoneInHeadsetGuid, enableRingtoneInHeadsetSettingName, enableRingtoneInHeadsetSettingHelp, enableRingtoneInHeadsetSettingEnabled, isProtected, false, true, new BoolSettingValue(ringtoneInHeadset));

                    // Any positive MUTE_REMINDER_STATE counts as on. ApplySettings writes 20 for
                    // on, so a different positive value read from the device is shown as on, and
                    // it is rewritten only if the user changes this setting.
                    var muteReminder = device.GetIntegerParameter(ParameterIds.MUTE_REMINDER_STATE);
                    isProtected = IsParameterProtected(ParameterIds.MUTE_REMINDER_STATE);
                    enableMuteReminderSettingEnabled = !isProtected;
                    deviceSettings[enableMuteReminderGuid] = new Setting(enableMuteReminderGuid, enableMuteReminderSettingName, enableMuteReminderSettingHelp, enableMuteReminderSettingEnabled, isProtected, false, true, new BoolSettingValue(muteReminder > 0 ? true : false));

                    // One bitmask feeds two settings: bit 1 (value 2) is volume touch and bit 0
                    // (value 1) is mute touch. For example, a value of 3 shows both as enabled and
                    // 2 shows only volume. Because both live in one parameter, they share a single
                    // protection check and one enabled value.
                    var touchControls = device.GetIntegerParameter(ParameterIds.HEADSET_TOUCH_CONTROLS_MUTE_ENABLED_BITMASK);
                    isProtected = IsParameterProtected(ParameterIds.HEADSET_TOUCH_CONTROLS_MUTE_ENABLED_BITMASK);
                    enableTouchVolumeControlSettingEnabled = enableTouchMuteControlSettingEnabled = !isProtected;
                    deviceSettings[enableTouchVolumeGuid] = new Setting(enableTouchVolumeGuid, enableTouchVolumeControlSettingName, enableTouchVolumeControlSettingHelp, enableTouchVolumeControlSettingEnabled, isProtected, false, true, new BoolSettingValue((touchControls & 2) != 0 ? true : false));
                    deviceSettings[enableTouchMuteControlGuid] = new Setting(enableTouchMuteControlGuid, enableTouchMuteControlSettingName, enableTouchMuteControlSettingHelp, enableTouchMuteControlSettingEnabled, isProtected, false, true, new BoolSettingValue((touchControls & 1) != 0 ? true : false));

                    var clickToneLevel = device.GetIntegerParameter(ParameterIds.TACTILE_FEEDBACK_LEVEL);
                    isProtected = IsParameterProtected(ParameterIds.TACTILE_FEEDBACK_LEVEL);
                    clickToneLevelSettingEnabled = !isProtected;
                    // A preview is offered only when the current level is not 0, and the same
                    // level indexes the names directly.
                    clickToneLevelSettingCanInvoke = (clickToneLevel == 0) ? false : true;
                    deviceSettings[clickToneLevelGuid] = new Setting(clickToneLevelGuid, clickToneLevelSettingName, clickToneLevelSettingHelp, clickToneLevelSettingEnabled, isProtected, clickToneLevelSettingCanInvoke, true, new ListSettingValue(new List<string>(clickToneLevelSettingValueNames.ToArray()), clickToneLevelSettingValueNames[clickToneLevel]));

                    var backlightLevel = device.GetIntegerParameter(ParameterIds.BACKLIGHT_INTENSITY);
                    isProtected = IsParameterProtected(ParameterIds.BACKLIGHT_INTENSITY);
                    backlightLevelSettingEnabled = !isProtected;
                    // The device reports 1 to 10, and subtracting 1 gives the list index. For
                    // example, 10 shows "10 (Brightest)".
                    deviceSettings[backlightLevelGuid] = new Setting(backlightLevelGuid, backlightLevelSettingName, backlightLevelSettingHelp, backlightLevelSettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(backlightLevelSettingValueNames.ToArray()), backlightLevelSettingValueNames[backlightLevel - 1]));

                    var dimDelay = device.GetIntegerParameter(ParameterIds.AUTO_DIM_DELAY);
                    isProtected = IsParameterProtected(ParameterIds.AUTO_DIM_DELAY);
                    // The device's seconds are snapped to the nearest listed value, and ties keep
                    // the earlier index because the comparison is strict. For 45 the distances are
                    // 45, 35, 15, 15, 45 and 75, so index 2, "30", wins over "60".
                    int delayIndex = 0;
                    for (int i = 0; i < dimDelaySettingValues.Length; i++)
                    {
                        if (Math.Abs(dimDelaySettingValues[i] - dimDelay) < Math.Abs(dimDelaySettingValues[delayIndex] - dimDelay))
                        {
                            delayIndex = i;
                        }
                    }
                    // A small non-zero delay must not appear as "Never dim". For 3 seconds, index
                    // 0 wins the search (a distance of 3 against 7), and this rule moves the
                    // selection to index 1, "10".
                    if (dimDelay != 0 && delayIndex == 0)
                    {
                        delayIndex = 1;
                    }

                    dimDelaySettingEnabled = !isProtected;
                    deviceSettings[dimDelayGuid] = new Setting(dimDelayGuid, dimDelaySettingName, dimDelaySettingHelp, dimDelaySettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(dimDelaySettingValueNames.ToArray()), dimDelaySettingValueNames[delayIndex]));

                    var language = device.GetIntegerParameter(ParameterIds.CURRENT_LANGUAGE);
                    isProtected = IsParameterProtected(ParameterIds.CURRENT_LANGUAGE);
                    languageSettingEnabled = !isProtected;
                    // The language id is matched to its position in the supported list. An id that
                    // is not in the list falls back to the first language instead of failing.
                    var languageIndex = Array.IndexOf(languageSettingValues, language);
                    if (languageIndex < 0)
                    {
                        languageIndex = 0;
                    }
                    // With an empty language list, an empty string is selected instead of indexing
                    // the array.
                    deviceSettings[languageGuid] = new Setting(languageGuid, languageSettingName, languageSettingHelp, languageSettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(languageSettingValueNames.ToArray()), languageSettingValueNames.Length > 0 ? languageSettingValueNames[languageIndex] : string.Empty));

                    var wirelessRange = device.GetIntegerParameter(ParameterIds.WIRELESS_RANGE);
                    isProtected = IsParameterProtected(ParameterIds.WIRELESS_RANGE);
                    wirelessRangeSettingEnabled = !isProtected;
                    var wirelessRangeHelp = wirelessRangeSettingHelp;
                    var wirelessValues = wirelessRangeSettingValueNames;
                    if (HasUltraLowWirelessRange())
                    {
                        wirelessRangeHelp = wirelessRangeWithUltraLowSettingHelp;
                        wirelessValues = wirelessRangeWithUltraLowSettingValueNames;
                    }
                    // The device value minus 1 gives the index into whichever list was chosen. For
                    // example, 3 shows "Very low".
                    deviceSettings[wirelessRangeGuid] = new Setting(wirelessRangeGuid, wirelessRangeSettingName, wirelessRangeHelp, wirelessRangeSettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(wirelessValues), wirelessValues[wirelessRange - 1]));

                    var recording = device.GetBooleanParameter(ParameterIds.RECORDING_ENABLED);
                    isProtected = IsParameterProtected(ParameterIds.RECORDING_ENABLED);
                    enableRecordingSettingEnabled = !isProtected;
                    deviceSettings[enableRecordingGuid] = new Setting(enableRecordingGuid, enableRecordingSettingName, enableRecordingSettingHelp, enableRecordingSettingEnabled, isProtected, false, true, new BoolSettingValue(recording));

                    // Increase compatibility with modified Dolphin firmware. Those will not respond to newly introduced parameters.
                    var headsetConferencingEnabled = false;

                    // With service pack 3 or lower, these three parameters are not read. Their
                    // entries keep the constructor placeholders, UpdateSettingsGroups does not
                    // show them, and headsetConferencingEnabled stays false.
                    if (servicePackLevel > 3)
                    {
                        headsetConferencingEnabled = device.GetBooleanParameter(ParameterIds.HEADSET_CONFERENCING_SUPPORTED);
                        isProtected = IsParameterProtected(ParameterIds.HEADSET_CONFERENCING_SUPPORTED);
                        enableHeadsetConferencingSettingEnabled = !isProtected;
                        deviceSettings[enableHeadsetConferencingGuid] = new Setting(enableHeadsetConferencingGuid, enableHeadsetConferencingSettingName, enableHeadsetConferencingSettingHelp, enableHeadsetConferencingSettingEnabled, isProtected, false, true, new BoolSettingValue(headsetConferencingEnabled));

                        var conferenceCalls = device.GetBooleanParameter(ParameterIds.CALL_MERGING_SUPPORTED);
                        isProtected = IsParameterProtected(ParameterIds.CALL_MERGING_SUPPORTED);
                        enableCallMergingSettingEnabled = !isProtected;
                        deviceSettings[enableCallMergingGuid] = new Setting(enableCallMergingGuid, enableCallMergingSettingName, enableCallMergingSettingHelp, enableCallMergingSettingEnabled, isProtected, false, true, new BoolSettingValue(conferenceCalls));

                        var callPriority = device.GetBooleanParameter(ParameterIds.ACTIVE_CALL_IS_PRIORITY);
                        isProtected = IsParameterProtected(ParameterIds.ACTIVE_CALL_IS_PRIORITY);
                        callPrioritySettingEnabled = !isProtected;
                        deviceSettings[callPriorityGuid] = new Setting(callPriorityGuid, callPrioritySettingName, callPrioritySettingHelp, callPrioritySettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(callPrioritySettingValueNames.ToArray()), callPrioritySettingValueNames[callPriority ? 0 : 1]));
                    }

                    var headsetConferencing = device.GetBooleanParameter(ParameterIds.HEADSET_CONFERENCING_MODE);
                    isProtected = IsParameterProtected(ParameterIds.HEADSET_CONFERENCING_MODE);
                    // && binds tighter than ||. With service pack 3 or lower, the mode is editable
                    // unless it is protected. Above that, the conferencing switch must also be
                    // editable and currently on. For example, service pack 4 with conferencing on
                    // but HEADSET_CONFERENCING_SUPPORTED protected gives false.
                    headsetConferencingSettingEnabled = (servicePackLevel <= 3 || enableHeadsetConferencingSettingEnabled && headsetConferencingEnabled) && !isProtected;  
                    deviceSettings[headsetConferencingGuid] = new Setting(headsetConferencingGuid, headsetConferencingSettingName, headsetConferencingSettingHelp, headsetConferencingSettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(headsetConferencingSettingValueNames.ToArray()), headsetConferencingSettingValueNames[headsetConferencing ? 0 : 1]));

                    // SOFTPHONE_CONNECTION_ENABLE is the softphone master switch. Every softphone
                    // entry read below is editable only while it is on.
                    var enableSoftphone = device.GetBooleanParameter(ParameterIds.SOFTPHONE_CONNECTION_ENABLE);
                    isProtected = IsParameterProtected(ParameterIds.SOFTPHONE_CONNECTION_ENABLE);
                    enableSoftphoneSettingEnabled = !isProtected;
                    deviceSettings[enableSoftphoneGuid] = new Setting(enableSoftphoneGuid, enableSoftphoneSettingName, enableSoftphoneSettingHelp, enableSoftphoneSettingEnabled, isProtected, false, true, new BoolSettingValue(enableSoftphone));

                    var softphoneRingtoneVolume = device.GetIntegerParameter(ParameterIds.SOFTPHONE_RINGTONE_VOLUME);
                    isProtected = IsParameterProtected(ParameterIds.SOFTPHONE_RINGTONE_VOLUME);
                    // Each softphone-dependent entry combines enableSoftphone with its own
                    // protection check. SetSetting repeats this combination when the switch is
                    // changed.
                    softphoneRingtoneVolumeSettingEnabled = enableSoftphone && !isProtected;
                    softphoneRingtoneVolumeCanInvoke = (softphoneRingtoneVolume == 0) ? false : true;
                    // The raw volume, 0 to 3, indexes the names directly, and 0 turns the preview
                    // off.
                    deviceSettings[softphoneRingtoneVolumeGuid] = new Setting(softphoneRingtoneVolumeGuid, softphoneRingtoneVolumeSettingName, softphoneRingtoneVolumeSettingHelp, softphoneRingtoneVolumeSettingEnabled, isProtected, softphoneRingtoneVolumeCanInvoke, true, new ListSettingValue(new List<string>(softphoneRingtoneVolumeSettingValueNames.ToArray()), softphoneRingtoneVolumeSettingValueNames[softphoneRingtoneVolume]));

                    var softphoneOpenPhoneLineOnUndock = device.GetBooleanParameter(ParameterIds.SOFTPHONE_OPEN_LINK_ON_UNDOCK_ENABLED);
                    isProtected = IsParameterProtected(ParameterIds.SOFTPHONE_OPEN_LINK_ON_UNDOCK_ENABLED);
                    openPhoneLineOnUndockSettingEnabled = enableSoftphone && !isProtected;
                    deviceSettings[openPhoneLineOnUndockGuid] = new Setting(openPhoneLineOnUndockGuid, openPhoneLineOnUndockSettingName, openPhoneLineOnUndockSettingHelp, openPhoneLineOnUndockSettingEnabled, isProtected, false, true, new BoolSettingValue(softphoneOpenPhoneLineOnUndock));

                    var softphoneWidebandOnPC = device.GetBooleanParameter(ParameterIds.WIDEBAND_AUDIO_ON_PC_APP_ENABLED);
                    isProtected = IsParameterProtected(ParameterIds.WIDEBAND_AUDIO_ON_PC_APP_ENABLED);
                    enableWidebandAudioSettingEnabled = enableSoftphone && !isProtected;
                    deviceSettings[enableWidebandAudioGuid] = new Setting(enableWidebandAudioGuid, enableWidebandAudioSettingName, enableWidebandAudioSettingHelp, enableWidebandAudioSettingEnabled, isProtected, false, true, new BoolSettingValue(softphoneWidebandOnPC));

                    // Increase backwards compatibility of changes in setting for Snowline BT_SdkFirmwareRevision 3.13.5509
                    if (servicePackLevel > 3)
                    {
                        // Any non-zero COMFORT_NOISE_TYPE counts as on. ApplySettings writes 5 for
                        // on and 0 for off, so other non-zero device values are shown as on.
                        var comfortNoiseType = device.GetIntegerParameter(ParameterIds.COMFORT_NOISE_TYPE);
                        isProtected = IsParameterProtected(ParameterIds.COMFORT_NOISE_TYPE);
                        enableComfortNoiseSettingEnabled = enableSoftphone && !isProtected;
                        deviceSettings[enableComfortNoiseGuid] = new Setting(enableComfortNoiseGuid, enableComfortNoiseSettingName, enableComfortNoiseSettingHelp, enableComfortNoiseSettingEnabled, isProtected, false, true, new BoolSettingValue(comfortNoiseType != 0));
                    }

                    // Preferred Softphone
                    // Sends the SoftphoneGuid through the preferred softphone parameter and available softphone list.
                    var targetSoftphoneGuidString = device.GetStringParameter(ParameterIds.TARGET_SOFTPHONE_GUID);
                    // If the stored text is not a valid GUID, the Guid constructor throws, the
                    // failure is logged, and Guid.Empty is kept. No entry then matches, and index
                    // 0 is shown.
                    var targetSoftphoneGuid = Guid.Empty;
                    try
                    {
                        targetSoftphoneGuid = new Guid(targetSoftphoneGuidString);
                    }
                    catch (Exception exc)
                    {
                        Logger.Write("PRO 94X0: Invalid TARGET_SOFTPHONE_GUID value - exception: " + exc);
                    }

                    // The preferred softphone gets no protection check: isProtected is reset to
                    // false, so only the softphone switch decides whether it is editable.
                    isProtected = false;
                    preferredSoftphoneSettingEnabled = enableSoftphone && !isProtected;
                                                                                                                    
                    var availableSoftphoneNames = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                    // The entry whose Id equals the device's target GUID is found here. If there
                    // is no match, the standard entry at index 0 is shown.
                    var curSetting = availableSoftphoneInfos.Where(softphoneInfo => { return (targetSoftphoneGuid.Equals(softphoneInfo.Id)); }).FirstOrDefault();
                    var selectedSoftphoneName = curSetting != null ? curSetting.Name : availableSoftphoneInfos[0].Name;

                    deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled, isProtected, false, true, new ListSettingValue(availableSoftphoneNames, selectedSoftphoneName));

                    // The device's target is pushed into the wrapper only when it differs, so the
                    // change notification fires only on a real change.
                    if (pluginWrapper.SoftphoneInFocus != targetSoftphoneGuid)
                    {
                        pluginWrapper.SoftphoneInFocus = targetSoftphoneGuid;
                        pluginWrapper.NotifyPropertyChanged("SoftphoneInFocus");
                    }

                    var softphoneAudioControl = device.GetBooleanParameter(ParameterIds.SOFTPHONE_AUDIO_CONTROL_ENABLED);
                    isProtected = IsParameterProtected(ParameterIds.SOFTPHONE_AUDIO_CONTROL_ENABLED);
                    pcAudioControlSettingEnabled = enableSoftphone && !isProtected;
                    deviceSettings[pcAudioControlGuid] = new Setting(pcAudioControlGuid, pcAudioControlSettingName, pcAudioControlSettingHelp, pcAudioControlSettingEnabled, isProtected, false, true, new BoolSettingValue(softphoneAudioControl));
                    // Communication-link control is read only when the device supports the
                    // parameter. Otherwise its placeholder stays and UpdateSettingsGroups leaves
                    // it out. Its enabled state follows the softphone switch alone, without a
                    // protection check.
                    if (device.IsParameterSupported(ParameterIds.COMMUNICATION_LINK_ENABLED))
                    {
                        var communicationLink = device.GetBooleanParameter(ParameterIds.COMMUNICATION_LINK_ENABLED);
                        enableCommunicationLinkControlSettingEnabled = enableSoftphone;
                        deviceSettings[enableCommunicationLinkControlGuid] = new Setting(enableCommunicationLinkControlGuid, enableCommunicationLinkControlSettingName, enableCommunicationLinkControlSettingHelp, enableCommunicationLinkControlSettingEnabled, false, false, true, new BoolSettingValue(communicationLink));
                    }

                    // The value read into ringToneInDesk is CORD_MODE_ENABLED, the desk-phone
                    // master switch. It gates every desk-phone entry below, including the
                    // variant-only dial-tone switch.
                    var ringToneInDesk = device.GetBooleanParameter(ParameterIds.CORD_MODE_ENABLED);
                    isProtected = IsParameterProtected(ParameterIds.CORD_MODE_ENABLED);
                    connectToDeskPhoneSettingEnabled = !isProtected;
                    deviceSettings[connectToDeskPhoneGuid] = new Setting(connectToDeskPhoneGuid, connectToDeskPhoneSettingName, connectToDeskPhoneSettingHelp, connectToDeskPhoneSettingEnabled, isProtected, false, true, new BoolSettingValue(ringToneInDesk));

                    var deskphoneRingtoneVolume = device.GetIntegerParameter(ParameterIds.RING_TONE_IN_CORDLESS_VOLUME);
                    isProtected = IsParameterProtected(ParameterIds.RING_TONE_IN_CORDLESS_VOLUME);
                    // Ringtone volume, open-on-undock, wideband, hook lifter, mic level and the
                    // dial-tone switch are each editable only while the desk phone is connected
                    // and their own parameter is not protected.
                    deskphoneRingtoneVolumeSettingEnabled = ringToneInDesk && !isProtected;
                    deskphoneRingtoneVolumeCanInvoke = (deskphoneRingtoneVolume == 0) ? false : true;
                    deviceSettings[deskphoneRingtoneVolumeGuid] = new Setting(deskphoneRingtoneVolumeGuid, deskphoneRingtoneVolumeSettingName, deskphoneRingtoneVolumeSettingHelp, deskphoneRingtoneVolumeSettingEnabled, isProtected, deskphoneRingtoneVolumeCanInvoke, true, new ListSettingValue(new List<string>(deskphoneRingtoneVolumeSettingValueNames.ToArray()), deskphoneRingtoneVolumeSettingValueNames[deskphoneRingtoneVolume]));

                    var deskphoneOpenPhoneLineOnUndock = device.GetIntegerParameter(ParameterIds.OPEN_LINK_TO_CORDLESS_ON_UNDOCK_ENABLED);
                    isProtected = IsParameterProtected(ParameterIds.OPEN_LINK_TO_CORDLESS_ON_UNDOCK_ENABLED);
                    deskphoneOpenPhoneOnUndockSettingEnabled = ringToneInDesk && !isProtected;
                    // The device state is stored so that ApplySettings can skip rewriting the
                    // parameter when the user ends up at the same value. Any non-zero value counts
                    // as on.
                    deskphoneOpenLinkOnUndockInitialState = (deskphoneOpenPhoneLineOnUndock == 0) ? false : true;
                    deviceSettings[deskphoneOpenPhoneOnUndockGuid] = new Setting(deskphoneOpenPhoneOnUndockGuid, deskphoneOpenPhoneOnUndockSettingName, deskphoneOpenPhoneOnUndockSettingHelp, deskphoneOpenPhoneOnUndockSettingEnabled, isProtected, false, true, new BoolSettingValue(deskphoneOpenPhoneLineOnUndock == 0 ? false : true));

                    var deskPhoneWidebandOnPC = device.GetBooleanParameter(ParameterIds.WIDEBAND_AUDIO_ON_DESK_PHONE_ENABLED);
                    isProtected = IsParameterProtected(ParameterIds.WIDEBAND_AUDIO_ON_DESK_PHONE_ENABLED);
                    deskphoneEnableWidebandAudioSettingEnabled = ringToneInDesk && !isProtected;
                    deviceSettings[deskphoneEnableWidebandAudioGuid] = new Setting(deskphoneEnableWidebandAudioGuid, deskphoneEnableWidebandAudioSettingName, deskphoneEnableWidebandAudioSettingHelp, deskphoneEnableWidebandAudioSettingEnabled, isProtected, false, true, new BoolSettingValue(deskPhoneWidebandOnPC));

                    // When HOOK_LIFTER_TYPE holds the auto marker, the type actually in use is
                    // read from ACTIVATED_HOOK_LIFTER_TYPE for display, and manual selection is
                    // disabled. For example, a HOOK_LIFTER_TYPE of 8 with activated type 2 shows
                    // the entry for 2, greyed out, with auto detection switched on.
                    var hookLifter = device.GetIntegerParameter(ParameterIds.HOOK_LIFTER_TYPE);
                    var autoHookLifterDetection = (hookLifter == GNP_EHOOK_TYPE_AUTO);
                    if (autoHookLifterDetection)
                    {
                        hookLifter = device.GetIntegerParameter(ParameterIds.ACTIVATED_HOOK_LIFTER_TYPE);
                    }

                    isProtected = IsParameterProtected(ParameterIds.HOOK_LIFTER_TYPE);
                    // The manual type is editable only when the desk phone is connected,
                    // HOOK_LIFTER_TYPE is not protected, and auto detection is off.
                    hookLifterSettingEnabled = ringToneInDesk && !isProtected && !autoHookLifterDetection;
                    // A type that is not in the supported list, which includes every type while
                    // only the placeholder exists, falls back to index 0.
                    var hookLifterIndex = Array.IndexOf(hookLifterSettingValues, hookLifter);
                    if (hookLifterIndex < 0)
                    {
                        hookLifterIndex = 0;
                    }
                    deviceSettings[hookLifterGuid] = new Setting(hookLifterGuid, hookLifterSettingName, hookLifterSettingHelp, hookLifterSettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(hookLifterSettingValueNames.ToArray()), hookLifterSettingValueNames[hookLifterIndex]));

                    // The auto-detection entry is stored on every update, even on devices that do
                    // not support it, but it is displayed only when supportsAutoEhookDetection is
                    // true. It uses HOOK_LIFTER_TYPE's protection and does not depend on auto
                    // detection itself.
                    autoHookLifterDetectionSettingEnabled = ringToneInDesk && !isProtected;
                    deviceSettings[autoHookLifterDetectionGuid] = new Setting(autoHookLifterDetectionGuid, autoHookLifterDetectionSettingName, autoHookLifterDetectionSettingHelp, autoHookLifterDetectionSettingEnabled, isProtected, false, true, new BoolSettingValue(autoHookLifterDetection));

                    var micLevel = device.GetIntegerParameter(ParameterIds.MIC_LEVEL);
                    isProtected = IsParameterProtected(ParameterIds.MIC_LEVEL);
                    micLevelSettingEnabled = ringToneInDesk && !isProtected;
                    // MIC_LEVEL, 0 to 12, indexes the names directly.
                    deviceSettings[micLevelGuid] = new Setting(micLevelGuid, micLevelSettingName, micLevelSettingHelp, micLevelSettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(micLevelSettingValueNames.ToArray()), micLevelSettingValueNames[micLevel]));

                    // These reads happen only on the variant. On other devices, EHOOK_STANDARD and
                    // the mobile parameters are never requested.
                    if (isDolphinAdvancedVariant)
                    {
                        var dialToneSwitch = device.GetIntegerParameter(ParameterIds.EHOOK_STANDARD);
                        isProtected = IsParameterProtected(ParameterIds.EHOOK_STANDARD);
                        clearDialToneSwitchSettingEnabled = ringToneInDesk && !isProtected;
                        // EHOOK_STANDARD is 1-based, so the value minus 1 indexes "A" to "G". For
                        // example, 1 shows "A".
                        deviceSettings[clearDialToneSwitchGuid] = new Setting(clearDialToneSwitchGuid, clearDialToneSwitchSettingName, clearDialToneSwitchSettingHelp, clearDialToneSwitchSettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(clearDialToneSwitchSettingValueNames.ToArray()), clearDialToneSwitchSettingValueNames[dialToneSwitch - 1]));
                    }
                    
                    if (isDolphinAdvancedVariant)
                    {
                        // MOBILE_MODE_ENABLED is the mobile master switch for the ringtone volume
                        // and the connected-phone text below.
                        var connectToMobilePhone = device.GetBooleanParameter(ParameterIds.MOBILE_MODE_ENABLED);
                        isProtected = IsParameterProtected(ParameterIds.MOBILE_MODE_ENABLED);
                        connectToMobilePhoneSettingEnabled = !isProtected;
                        deviceSettings[connectToMobilePhoneGuid] = new Setting(connectToMobilePhoneGuid, connectToMobilePhoneSettingName, connectToMobilePhoneSettingHelp, connectToMobilePhoneSettingEnabled, isProtected, false, true, new BoolSettingValue(connectToMobilePhone));

                        var mobileRingtoneVolume = device.GetIntegerParameter(ParameterIds.RING_TONE_IN_DT_VOLUME);
                        isProtected = IsParameterProtected(ParameterIds.RING_TONE_IN_DT_VOLUME);
                        mobileRingtoneVolumeSettingEnabled = connectToMobilePhone && !isProtected;
                        mobileRingtoneVolumeCanInvoke = (mobileRingtoneVolume == 0) ? false : true;
                        deviceSettings[mobileRingtoneVolumeGuid] = new Setting(mobileRingtoneVolumeGuid, mobileRingtoneVolumeSettingName, mobileRingtoneVolumeSettingHelp, mobileRingtoneVolumeSettingEnabled, isProtected, mobileRingtoneVolumeCanInvoke, true, new ListSettingValue(new List<string>(mobileRingtoneVolumeSettingValueNames.ToArray()), mobileRingtoneVolumeSettingValueNames[mobileRingtoneVolume]));
                        
                        // The shown text is "None" when mobile is off or no device is stored, the
                        // decoded name when one exists, or "Yes" when the first byte marks a
                        // device but the name is empty.
                        var BTAddress = "None";
                        pairedMobilePhoneSettingEnabled = connectToMobilePhone;
                        if (connectToMobilePhone)
                        {
                            // In BT_DEVICE_NAME, a non-zero first byte means a device is present,
                            // and the name follows, ended by a zero byte or by the end of the
                            // array. For example, {1, 0x41, 0x62, 0} stops with j = 2 and gives
                            // the name "Ab".
                            var BTPairedDevice = device.GetByteArrayParameter(ParameterIds.BT_DEVICE_NAME);
                            if (BTPairedDevice != null && BTPairedDevice.Length > 0 && BTPairedDevice[0] != 0)
                            {
                                var nameStringLength = BTPairedDevice.Length - 1;
                                int j;
                                for (j = 0; j < nameStringLength && BTPairedDevice[j + 1] != 0; j++)
                                {
                                    // Find end of string
                                }
                                // Only the j bytes before the terminator are decoded as UTF-8. A
                                // name that fills the array without a terminator uses every byte
                                // after the first.
                                var BTDeviceName = Encoding.UTF8.GetString(BTPairedDevice, 1, j);
                                BTAddress = BTDeviceName.Length != 0 ? BTDeviceName : "Yes";
                            }
                        }

                        // The entry is static text excluded from the configuration file, so it is
                        // shown but never written.
                        deviceSettings[pairedMobilePhoneGuid] = new Setting(pairedMobilePhoneGuid, pairedMobilePhoneSettingName, pairedMobilePhoneSettingHelp, pairedMobilePhoneSettingEnabled, false, false, false, new StaticTextSettingValue(BTAddress));
                    }

                    // The groups are rebuilt so that they are made from the entries just replaced.
                    // This line is skipped when any read above throws.
                    UpdateSettingsGroups();

                    // Call the touch screen wizard if it was requested and not done before
                    isSetupWizardShownOnTouchScreen = device.GetIntegerParameter(ParameterIds.SETUP_WIZARD_STATE) != 2;

                    Logger.Write("PRO 94X0: UpdateSettingsFromDevice done");
                }
            }
            catch (Exception e)
            {
                Logger.Write(String.Format("PRO 94X0: UpdateSettingsFromDevice exception: {0}", e));

                // The exception is rethrown after logging. Entries replaced before the failure
                // keep their new values, later ones keep their previous values, and the groups are
                // not rebuilt.
                throw;
            }
        }

        /// <summary>
        /// This is true while any SetSetting change is still pending. ApplySettings returns at once
        /// when it is false.
        /// </summary>
        public override bool HasUnsavedChanges()
        {
            return unwrittenSettingIds.Count > 0;
        }

        /// <summary>
        /// Plays a preview sound for one of the four volume-like settings; any other id does
        /// nothing. If that setting has a pending change, the change is written first and removed
        /// from the pending list, so the sound uses the new level and ApplySettings does not write
        /// it again.
        /// </summary>
        public override void Invoke(Guid id)
        {
            try
            {
                if (id == clickToneLevelGuid)
                {
                    // Only update if changed to avoid long click tone replays
                    if (unwrittenSettingIds.Contains(clickToneLevelGuid))
                    {
                        var value = deviceSettings[clickToneLevelGuid].Value as ListSettingValue;
                        // The selected text is mapped back to its position in the names array, and
                        // that position is the level written.
                        var level = Array.IndexOf(clickToneLevelSettingValueNames, value.Value);
                        device.SetParameter(ParameterIds.TACTILE_FEEDBACK_LEVEL, level);
                        unwrittenSettingIds.Remove(clickToneLevelGuid);
                    }
                    // The sound command is sent every time, whether or not a change was pending.
                    device.SendCommand(CommandIds.SND_CLICK_TONE);
                }
                else if (id == softphoneRingtoneVolumeGuid)
                {
                    // Only update if changed to avoid long ring tone replays
                    if (unwrittenSettingIds.Contains(softphoneRingtoneVolumeGuid))
                    {
                        var value = deviceSettings[softphoneRingtoneVolumeGuid].Value as ListSettingValue;
                        var level = Array.IndexOf(softphoneRingtoneVolumeSettingValueNames, value.Value);
                        device.SetParameter(ParameterIds.SOFTPHONE_RINGTONE_VOLUME, level);
                        unwrittenSettingIds.Remove(softphoneRingtoneVolumeGuid);
                    }
                    device.SendCommand(CommandIds.SND_SOFTPHONE_RING_TONE);
                }
                else if (id == deskphoneRingtoneVolumeGuid)
                {
                    // Only update if changed to avoid long ring tone replays
                    if (unwrittenSettingIds.Contains(deskphoneRingtoneVolumeGuid))
                    {
                        var value = deviceSettings[deskphoneRingtoneVolumeGuid].Value as ListSettingValue;
                        var level = Array.IndexOf(deskphoneRingtoneVolumeSettingValueNames, value.Value);
                        device.SetParameter(ParameterIds.RING_TONE_IN_CORDLESS_VOLUME, level);
                        unwrittenSettingIds.Remove(deskphoneRingtoneVolumeGuid);
                    }
                    device.SendCommand(CommandIds.SND_CORDLESS_RING_TONE);
                }
                else if (id == mobileRingtoneVolumeGuid)
                {
                    // Only update if changed to avoid long ring tone replays
                    if (unwrittenSettingIds.Contains(mobileRingtoneVolumeGuid))
                    {
                        var value = deviceSettings[mobileRingtoneVolumeGuid].Value as ListSettingValue;
                        // The text is looked up in the setting's own value list, and the position
                        // found is the level written to RING_TONE_IN_DT_VOLUME.
                        var level = Array.FindIndex(value.Values.ToArray(), i => i == value.Value);
                        device.SetParameter(ParameterIds.RING_TONE_IN_DT_VOLUME, level);
                        unwrittenSettingIds.Remove(mobileRingtoneVolumeGuid);
                    }
                    device.SendCommand(CommandIds.SND_MOBILE_RING_TONE);
                }
            }
            catch (Exception e)
            {
                Logger.Write(String.Format("PRO 94X0: Invoke exception: {0}", e));
                // Errors from the write or the sound command are logged and rethrown. A failed
                // write leaves the id pending.
                throw;
            }
        }

        /// <summary>
        /// Writes every pending change to the device and removes each id only after its write
        /// succeeds. Settings that take effect directly are written first. Those named in the
        /// configuration-mode condition are written afterwards, inside a session that opens only if
        /// ALLOW_CONFIGURATION_CHANGE is true and is closed by TERMINATE_CONFIGURATION_UPDATE in
        /// the finally block. Any exception is held until that cleanup has run and is then
        /// rethrown.
        /// </summary>
        public override void ApplySettings()
        {
            Logger.Write(String.Format("PRO 94X0: ApplySettings - {0} changed settings", unwrittenSettingIds.Count));

            // The method returns before taking the lock when nothing is pending. So the
            // setup-wizard write further down happens only together with some other change.
            if (!HasUnsavedChanges()) return;

            // deviceAccessLock is held for the whole apply, including the cleanup in finally.
            lock (pluginWrapper.deviceAccessLock)
            {
                if (pluginWrapper.device == null)
                {
                    // This is a minor security to prevent unwanted device writes in case this
                    // method is called by accident after plugin has been unloaded.
                    return;
                }

                // This records whether the configuration session was opened, so the finally block
                // knows whether to terminate it or to refresh the groups.
                bool configModeActive = false;
                Exception caughtException = null;

                try
                {
                    if (unwrittenSettingIds.Contains(toneSettingGuid))
                    {
                        var setting = deviceSettings[toneSettingGuid].Value as ListSettingValue;
                        // The position of the selected text in the setting's value list is the
                        // TONE value written.
                        var tone = Array.FindIndex(setting.Values.ToArray(), i => i == setting.Value);
                        device.SetParameter(ParameterIds.TONE, tone);
                        unwrittenSettingIds.Remove(toneSettingGuid);
                    }

                    if (unwrittenSettingIds.Contains(voiceAnnouncementsGuid))
                    {
                        var setting = deviceSettings[voiceAnnouncementsGuid].Value as ListSettingValue;
                        // Index 0, "English voice", is written as true, and any other position as
                        // false.
                        var voice = (Array.FindIndex(setting.Values.ToArray(), i => i == setting.Value) == 0) ? true : false;
                        device.SetParameter(ParameterIds.VOICE_ANNOUNCEMENTS, voice);
                        unwrittenSettingIds.Remove(voiceAnnouncementsGuid);
                    }

                    if (unwrittenSettingIds.Contains(intelliToneGuid))
                    {
                        var setting = deviceSettings[intelliToneGuid].Value as ListSettingValue;
                        var intelliTone = Array.FindIndex(setting.Values.ToArray(), i => i == setting.Value);
                        device.SetParameter(ParameterIds.INTELLITONE, intelliTone);
                        unwrittenSettingIds.Remove(intelliToneGuid);
                    }

                    // One switch drives three parameters, and all three are written with the same
                    // value, so they cannot diverge through this setting.
                    if (unwrittenSettingIds.Contains(enableRingtoneInHeadsetGuid))
                    {
                        var setting = deviceSettings[enableRingtoneInHeadsetGuid].Value as BoolSettingValue;
                        device.SetParameter(ParameterIds.RING_TONE_IN_HEADSET_ENABLED, setting.Value);
                        device.SetParameter(ParameterIds.CORDLESS_TONE_IN_HEADSET_ENABLED, setting.Value);
                        device.SetParameter(ParameterIds.RING_TONE_IN_HEADSET_IN_CALL_ENABLED, setting.Value);
                        unwrittenSettingIds.Remove(enableRingtoneInHeadsetGuid);
                    }

                    if (unwrittenSettingIds.Contains(enableMuteReminderGuid))
                    {
                        var setting = deviceSettings[enableMuteReminderGuid].Value as BoolSettingValue;
                        // On is written as 20 and off as 0. UpdateSettingsFromDevice reads any
                        // positive value back as on.
                        device.SetParameter(ParameterIds.MUTE_REMINDER_STATE, setting.Value ? 20 : 0);
                        unwrittenSettingIds.Remove(enableMuteReminderGuid);
                    }

                    // Both touch settings share one bitmask parameter, so a change to either one
                    // rewrites both bits. The current mask is read first, and bits 0 and 1 are
                    // cleared with 0xfc so the other bits are kept. For example, device value 7
                    // with mute on and volume off gives 7 & 0xfc = 4, then 4 | 1 = 5.
                    if (unwrittenSettingIds.Contains(enableTouchVolumeGuid) || unwrittenSettingIds.Contains(enableTouchMuteControlGuid))
                    {
                        var volumeTouch = deviceSettings[enableTouchVolumeGuid].Value as BoolSettingValue;
                        var muteTouch = deviceSettings[enableTouchMuteControlGuid].Value as BoolSettingValue;
                        var touchControls = device.GetIntegerParameter(ParameterIds.HEADSET_TOUCH_CONTROLS_MUTE_ENABLED_BITMASK);
                        touchControls = touchControls & 0xfc;
                        if (muteTouch.Value)
                        {
                            touchControls = touchControls | 0x01;
                        }
                        if (volumeTouch.Value)
                        {
                            touchControls = touchControls | 0x02;
                        }
                        device.SetParameter(ParameterIds.HEADSET_TOUCH_CONTROLS_MUTE_ENABLED_BITMASK, touchControls);

                        // Both ids are cleared because the single write covered both settings.
                        if (unwrittenSettingIds.Contains(enableTouchVolumeGuid))
                        {
                            unwrittenSettingIds.Remove(enableTouchVolumeGuid);
                        }
                        if (unwrittenSettingIds.Contains(enableTouchMuteControlGuid))
                        {
                            unwrittenSettingIds.Remove(enableTouchMuteControlGuid);
                        }
                    }

                    if (unwrittenSettingIds.Contains(clickToneLevelGuid))
                    {
                        var value = deviceSettings[clickToneLevelGuid].Value as ListSettingValue;
                        // The position in the value list is the level. A click-tone change already
                        // written by Invoke's preview is no longer pending, so it is skipped here.
                        var level = value.Values.IndexOf(value.Value);
                        device.SetParameter(ParameterIds.TACTILE_FEEDBACK_LEVEL, level);
                        unwrittenSettingIds.Remove(clickToneLevelGuid);
                    }

                    if (unwrittenSettingIds.Contains(backlightLevelGuid))
                    {
                        var value = deviceSettings[backlightLevelGuid].Value as ListSettingValue;
                        var level = value.Values.IndexOf(value.Value);
                        // The list index is 0-based and BACKLIGHT_INTENSITY is 1-based, which is
                        // why 1 is added.
                        device.SetParameter(ParameterIds.BACKLIGHT_INTENSITY, level + 1);
                        unwrittenSettingIds.Remove(backlightLevelGuid);
                    }

                    if (unwrittenSettingIds.Contains(dimDelayGuid))
                    {
                        var value = deviceSettings[dimDelayGuid].Value as ListSettingValue;
                        var dim = value.Values.IndexOf(value.Value);
                        // The chosen position picks the seconds from dimDelaySettingValues. For
                        // example, "60" at index 3 writes 60, and "Never dim" writes 0.
                        device.SetParameter(ParameterIds.AUTO_DIM_DELAY, dimDelaySettingValues[dim]);
                        unwrittenSettingIds.Remove(dimDelayGuid);
                    }

                    if (unwrittenSettingIds.Contains(enableRecordingGuid))
                    {
                        var setting = deviceSettings[enableRecordingGuid].Value as BoolSettingValue;
                        device.SetParameter(ParameterIds.RECORDING_ENABLED, setting.Value);
                        unwrittenSettingIds.Remove(enableRecordingGuid);
                    }

                    if (unwrittenSettingIds.Contains(enableCallMergingGuid))
                    {
                        var setting = deviceSettings[enableCallMergingGuid].Value as BoolSettingValue;
                        device.SetParameter(ParameterIds.CALL_MERGING_SUPPORTED, setting.Value);
                        unwrittenSettingIds.Remove(enableCallMergingGuid);
                    }

                    if (unwrittenSettingIds.Contains(callPriorityGuid))
                    {
                        var setting = deviceSettings[callPriorityGuid].Value as ListSettingValue;
                        var callPriority = setting.Values.IndexOf(setting.Value);
                        // Index 0, "Active call priority", is written as true, and index 1 as
                        // false.
                        device.SetParameter(ParameterIds.ACTIVE_CALL_IS_PRIORITY, callPriority == 0);
                        unwrittenSettingIds.Remove(callPriorityGuid);
                    }

                    if (unwrittenSettingIds.Contains(enableHeadsetConferencingGuid))
                    {
                        var setting = deviceSettings[enableHeadsetConferencingGuid].Value as BoolSettingValue;
                        device.SetParameter(ParameterIds.HEADSET_CONFERENCING_SUPPORTED, setting.Value);
                        unwrittenSettingIds.Remove(enableHeadsetConferencingGuid);
                    }

                    if (unwrittenSettingIds.Contains(headsetConferencingGuid))
                    {
                        var setting = deviceSettings[headsetConferencingGuid].Value as ListSettingValue;
                        var headsetConferencing = setting.Values.IndexOf(setting.Value);
                        // Index 0, ending the conference after each call, is written as true, and
                        // index 1 as false.
                        device.SetParameter(ParameterIds.HEADSET_CONFERENCING_MODE, headsetConferencing == 0);
                        unwrittenSettingIds.Remove(headsetConferencingGuid);
                    }

                    if (unwrittenSettingIds.Contains(softphoneRingtoneVolumeGuid))
                    {
                        var value = deviceSettings[softphoneRingtoneVolumeGuid].Value as ListSettingValue;
                        var level = value.Values.IndexOf(value.Value);
                        // The position is the volume, 0 to 3. A change already written by Invoke's
                        // preview is skipped here because it is no longer pending.
                        device.SetParameter(ParameterIds.SOFTPHONE_RINGTONE_VOLUME, level);
                        unwrittenSettingIds.Remove(softphoneRingtoneVolumeGuid);
                    }

                    if (unwrittenSettingIds.Contains(openPhoneLineOnUndockGuid))
                    {
                        var setting = deviceSettings[openPhoneLineOnUndockGuid].Value as BoolSettingValue;
                        device.SetParameter(ParameterIds.SOFTPHONE_OPEN_LINK_ON_UNDOCK_ENABLED, setting.Value);
                        unwrittenSettingIds.Remove(openPhoneLineOnUndockGuid);
                    }

                    if (unwrittenSettingIds.Contains(enableWidebandAudioGuid))
                    {
                        var setting = deviceSettings[enableWidebandAudioGuid].Value as BoolSettingValue;
                        device.SetParameter(ParameterIds.WIDEBAND_AUDIO_ON_PC_APP_ENABLED, setting.Value);
                        unwrittenSettingIds.Remove(enableWidebandAudioGuid);
                    }
                    
                    if (unwrittenSettingIds.Contains(enableComfortNoiseGuid))
                    {
                        var setting = deviceSettings[enableComfortNoiseGuid].Value as BoolSettingValue;
                        // On is written as 5 and off as 0. UpdateSettingsFromDevice shows any
                        // non-zero value as on.
                        device.SetParameter(ParameterIds.COMFORT_NOISE_TYPE, setting.Value ? 5 : 0);
                        unwrittenSettingIds.Remove(enableComfortNoiseGuid);
                    }

                    if (unwrittenSettingIds.Contains(pcAudioControlGuid))
                    {
                        var setting = deviceSettings[pcAudioControlGuid].Value as BoolSettingValue;
                        device.SetParameter(ParameterIds.SOFTPHONE_AUDIO_CONTROL_ENABLED, setting.Value);
                        unwrittenSettingIds.Remove(pcAudioControlGuid);
                    }

                    // After the device write and the copies, the wrapper's
                    // ShowCommunicationLinkControl is set and announced. This happens only after
                    // every write succeeded, because an exception skips the rest of the block.
                    if (unwrittenSettingIds.Contains(enableCommunicationLinkControlGuid))
                    {
                        var setting = deviceSettings[enableCommunicationLinkControlGuid].Value as BoolSettingValue;
                        device.SetParameter(ParameterIds.COMMUNICATION_LINK_ENABLED, setting.Value);
                        // Copy the value to the other product ids so GNP uses the correct settings for any target.
                        if (device.ProductId == ADVANCED_PERFORMANCE_UC_PID)
                        {
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_MS_PID, ParameterIds.COMMUNICATION_LINK_ENABLED, setting.Value);
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_NO_AUDIO_PID, ParameterIds.COMMUNICATION_LINK_ENABLED, setting.Value);
                        }
                        else if (device.ProductId == ADVANCED_PERFORMANCE_MS_PID)
                        {
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_UC_PID, ParameterIds.COMMUNICATION_LINK_ENABLED, setting.Value);
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_NO_AUDIO_PID, ParameterIds.COMMUNICATION_LINK_ENABLED, setting.Value);
                        }
                        else if (device.ProductId == ADVANCED_PERFORMANCE_NO_AUDIO_PID)
                        {
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_UC_PID, ParameterIds.COMMUNICATION_LINK_ENABLED, setting.Value);
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_MS_PID, ParameterIds.COMMUNICATION_LINK_ENABLED, setting.Value);
                        }
                        unwrittenSettingIds.Remove(enableCommunicationLinkControlGuid);
                        pluginWrapper.ShowCommunicationLinkControl = setting.Value;
                        pluginWrapper.NotifyPropertyChanged("ShowCommunicationLinkControl");
                    }

                    if (unwrittenSettingIds.Contains(deskphoneRingtoneVolumeGuid))
                    {
                        var value = deviceSettings[deskphoneRingtoneVolumeGuid].Value as ListSettingValue;
                        var level = value.Values.IndexOf(value.Value);
                        device.SetParameter(ParameterIds.RING_TONE_IN_CORDLESS_VOLUME, level);
                        unwrittenSettingIds.Remove(deskphoneRingtoneVolumeGuid);
                    }

                    if (unwrittenSettingIds.Contains(deskphoneOpenPhoneOnUndockGuid))
                    {
                        var setting = deviceSettings[deskphoneOpenPhoneOnUndockGuid].Value as BoolSettingValue;
                        // The write happens only when the choice differs from the state last read
                        // or written, and that state is then updated. Either way the id is
                        // cleared. On is written as 63 and off as 0.
                        if (setting.Value != deskphoneOpenLinkOnUndockInitialState)
                        {
                            // Don't bother with the devices supporting '3' bonds. Test shows where only 2 are supported the active bonds is used (a=1, f=2).
                            device.SetParameter(ParameterIds.OPEN_LINK_TO_CORDLESS_ON_UNDOCK_ENABLED, setting.Value ? 63 : 0);
                            deskphoneOpenLinkOnUndockInitialState = setting.Value;
                        }
                        unwrittenSettingIds.Remove(deskphoneOpenPhoneOnUndockGuid);
                    }

                    if (unwrittenSettingIds.Contains(deskphoneEnableWidebandAudioGuid))
                    {
                        var setting = deviceSettings[deskphoneEnableWidebandAudioGuid].Value as BoolSettingValue;
                        device.SetParameter(ParameterIds.WIDEBAND_AUDIO_ON_DESK_PHONE_ENABLED, setting.Value);
                        unwrittenSettingIds.Remove(deskphoneEnableWidebandAudioGuid);
                    }

                    if (unwrittenSettingIds.Contains(micLevelGuid))
                    {
                        var value = deviceSettings[micLevelGuid].Value as ListSettingValue;
                        var level = value.Values.IndexOf(value.Value);
                        device.SetParameter(ParameterIds.MIC_LEVEL, level);
                        unwrittenSettingIds.Remove(micLevelGuid);
                    }

                    if (unwrittenSettingIds.Contains(clearDialToneSwitchGuid))
                    {
                        var setting = deviceSettings[clearDialToneSwitchGuid].Value as ListSettingValue;
                        var dialSwitch = setting.Values.IndexOf(setting.Value);
                        // List index 0, "A", is written as 1, so each choice writes its position
                        // plus one.
                        device.SetParameter(ParameterIds.EHOOK_STANDARD, dialSwitch + 1);
                        unwrittenSettingIds.Remove(clearDialToneSwitchGuid);
                    }

                    if (unwrittenSettingIds.Contains(mobileRingtoneVolumeGuid))
                    {
                        var value = deviceSettings[mobileRingtoneVolumeGuid].Value as ListSettingValue;
                        var level = value.Values.IndexOf(value.Value);
                        device.SetParameter(ParameterIds.RING_TONE_IN_DT_VOLUME, level);
                        unwrittenSettingIds.Remove(mobileRingtoneVolumeGuid);
                    }

                    // Use configuration mode for setting parameters requiring it 
                    if (unwrittenSettingIds.Contains(languageGuid) ||
                        unwrittenSettingIds.Contains(wirelessRangeGuid) ||
                        unwrittenSettingIds.Contains(enableSoftphoneGuid) ||
                        unwrittenSettingIds.Contains(connectToDeskPhoneGuid) ||
                        unwrittenSettingIds.Contains(connectToMobilePhoneGuid) ||
                        unwrittenSettingIds.Contains(preferredSoftphoneGuid) ||
                        unwrittenSettingIds.Contains(autoHookLifterDetectionGuid) ||
                        unwrittenSettingIds.Contains(hookLifterGuid) ||
                        isSetupWizardShownOnTouchScreen)
                    {
                        // This block runs if any configuration-mode setting is pending or the
                        // setup-wizard flag is set. Without permission, the exception below stops
                        // all remaining writes: the direct writes above have already happened, and
                        // the configuration-mode ids stay pending.
                        Logger.Write("PRO 94X0: Entering configuration update mode");
                        if (!device.GetBooleanParameter(ParameterIds.ALLOW_CONFIGURATION_CHANGE))
                        {
                            throw new Exception("The device is not in a state where all settings can be applied. " +
                                "Make sure device is idle and try to apply settings again.");
                        }
                        else
                        {
                            configModeActive = true;
                        }

                        // The softphone connection is written before the preferred softphone. When
                        // the connection is being turned off, a pending preferred-softphone change
                        // is dropped instead of being written below.
                        if (unwrittenSettingIds.Contains(enableSoftphoneGuid))
                        {
                            var setting = deviceSettings[enableSoftphoneGuid].Value as BoolSettingValue;
                            var enabled = setting.Value;
                            device.SetParameter(ParameterIds.SOFTPHONE_CONNECTION_ENABLE, enabled);
                            unwrittenSettingIds.Remove(enableSoftphoneGuid);

                            if (!enabled && unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                            {
                                // Don't try setting preferred softphone when disabling connection to softphone
                                unwrittenSettingIds.Remove(preferredSoftphoneGuid);
                            }
                        }

                        // In the same way, turning the desk phone connection off drops pending
                        // hook-lifter and auto-detection changes before they are reached below.
                        if (unwrittenSettingIds.Contains(connectToDeskPhoneGuid))
                        {
                            var setting = deviceSettings[connectToDeskPhoneGuid].Value as BoolSettingValue;
                            var enabled = setting.Value;
                            device.SetParameter(ParameterIds.CORD_MODE_ENABLED, enabled);
                            unwrittenSettingIds.Remove(connectToDeskPhoneGuid);

                            if (!enabled)
                            {
                                // Don't try setting ehook settings when disabling connection to cord phone
                                if (unwrittenSettingIds.Contains(autoHookLifterDetectionGuid))
                                {
                                    unwrittenSettingIds.Remove(autoHookLifterDetectionGuid);
                                }
                                if (unwrittenSettingIds.Contains(hookLifterGuid))
                                {
                                    unwrittenSettingIds.Remove(hookLifterGuid);
                                }
                            }
                        }

                        // MOBILE_MODE_ENABLED is written in configuration mode. Unlike the other
                        // connection switches, turning it off drops no dependent change.
                        if (unwrittenSettingIds.Contains(connectToMobilePhoneGuid))
                        {
                            var setting = deviceSettings[connectToMobilePhoneGuid].Value as BoolSettingValue;
                            device.SetParameter(ParameterIds.MOBILE_MODE_ENABLED, setting.Value);
                            unwrittenSettingIds.Remove(connectToMobilePhoneGuid);
                        }

                        if (unwrittenSettingIds.Contains(languageGuid))
                        {
                            var setting = deviceSettings[languageGuid].Value as ListSettingValue;
                            var language = setting.Values.IndexOf(setting.Value);
                            // The list position selects the numeric language id to write from
                            // languageSettingValues; the position itself is not written.
                            device.SetParameter(ParameterIds.CURRENT_LANGUAGE, languageSettingValues[language]);
                            unwrittenSettingIds.Remove(languageGuid);
                        }

                        if (unwrittenSettingIds.Contains(wirelessRangeGuid))
                        {
                            var setting = deviceSettings[wirelessRangeGuid].Value as ListSettingValue;
                            var wirelessRange = setting.Values.IndexOf(setting.Value);
                            // The list index plus 1 gives the 1-based WIRELESS_RANGE. For example,
                            // "Low" at index 1 writes 2.
                            device.SetParameter(ParameterIds.WIRELESS_RANGE, wirelessRange + 1);
                            unwrittenSettingIds.Remove(wirelessRangeGuid);
                        }

                        // Auto detection is handled before the manual type. Turning it on writes
                        // the auto marker, and isAutoEhook then stops the manual write below.
                        // Turning it off queues the manual type, so HOOK_LIFTER_TYPE receives a
                        // concrete protocol value in this same pass.
                        var isAutoEhook = false;
                        if (unwrittenSettingIds.Contains(autoHookLifterDetectionGuid))
                        {
                            var setting = deviceSettings[autoHookLifterDetectionGuid].Value as BoolSettingValue;
                            isAutoEhook = setting.Value;
                            if (isAutoEhook)
                            {
                                device.SetParameter(ParameterIds.HOOK_LIFTER_TYPE, GNP_EHOOK_TYPE_AUTO);
                            }
                            else
                            {
                                if (!unwrittenSettingIds.Contains(hookLifterGuid))
                                {
                                    // If going from actived autoEhook to not-autoEhook settings GUI must reset EHook value immediately (plugin will not be called again and the ehook setting will not be changed otherwise)
                                    unwrittenSettingIds.Add(hookLifterGuid);
                                }
                            }
                            unwrittenSettingIds.Remove(autoHookLifterDetectionGuid);
                        }

                        if (unwrittenSettingIds.Contains(hookLifterGuid))
                        {
                            if (!isAutoEhook)
                            {
                                // Dont change setting if auto EHook has been enabled
                                var setting = deviceSettings[hookLifterGuid].Value as ListSettingValue;
                                // The list position selects the protocol value from
                                // hookLifterSettingValues, which runs parallel to the shown names.
                                var hookLifter = setting.Values.IndexOf(setting.Value);
                                device.SetParameter(ParameterIds.HOOK_LIFTER_TYPE, hookLifterSettingValues[hookLifter]);
                            }
                            unwrittenSettingIds.Remove(hookLifterGuid);
                        }

                        if (unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                        {
                            var setting = deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;

                            // The shown name is mapped back to its GUID through the first entry
                            // with that Name. The GUID is then written twice: once as a
                            // preferred-softphone id through
                            // ConvertSoftphoneGuidToPreferredSoftphoneId, and once as text in
                            // TARGET_SOFTPHONE_GUID, which is also mirrored to the sibling product
                            // ids.
                            var etargetSoftphoneGuid = availableSoftphoneInfos.Where(softphoneInfo => { return softphoneInfo.Name == setting.Value; }).FirstOrDefault().Id;
                            device.SetParameter(ParameterIds.PREFERRED_SOFTPHONE, ConvertSoftphoneGuidToPreferredSoftphoneId(etargetSoftphoneGuid));
                            device.SetParameter(ParameterIds.TARGET_SOFTPHONE_GUID, etargetSoftphoneGuid.ToString());
                            if (device.ProductId == ADVANCED_PERFORMANCE_UC_PID)
                            {
                                device.SetLocalParameter(ADVANCED_PERFORMANCE_MS_PID, ParameterIds.TARGET_SOFTPHONE_GUID, etargetSoftphoneGuid.ToString());
                                device.SetLocalParameter(ADVANCED_PERFORMANCE_NO_AUDIO_PID, ParameterIds.TARGET_SOFTPHONE_GUID, etargetSoftphoneGuid.ToString());
                            }
                            else if (device.ProductId == ADVANCED_PERFORMANCE_MS_PID)
                            {
                                device.SetLocalParameter(ADVANCED_PERFORMANCE_UC_PID, ParameterIds.TARGET_SOFTPHONE_GUID, etargetSoftphoneGuid.ToString());
                                device.SetLocalParameter(ADVANCED_PERFORMANCE_NO_AUDIO_PID, ParameterIds.TARGET_SOFTPHONE_GUID, etargetSoftphoneGuid.ToString());
                            }
                            else if (device.ProductId == ADVANCED_PERFORMANCE_NO_AUDIO_PID)
                            {
                                device.SetLocalParameter(ADVANCED_PERFORMANCE_UC_PID, ParameterIds.TARGET_SOFTPHONE_GUID, etargetSoftphoneGuid.ToString());
                                device.SetLocalParameter(ADVANCED_PERFORMANCE_MS_PID, ParameterIds.TARGET_SOFTPHONE_GUID, etargetSoftphoneGuid.ToString());
                            }

                            // The wrapper's focus follows the newly saved target, and a
                            // notification is sent.
                            pluginWrapper.SoftphoneInFocus = etargetSoftphoneGuid;
                            pluginWrapper.NotifyPropertyChanged("SoftphoneInFocus");
                            unwrittenSettingIds.Remove(preferredSoftphoneGuid);
                        }

                        // Remove show wizard state when wizard is shown on touch screen
                        if (isSetupWizardShownOnTouchScreen)
                        {
                            Logger.Write("PRO 94X0: Turn off touch screen setup wizard");
                            // Writing 2 makes the next UpdateSettingsFromDevice read
                            // isSetupWizardShownOnTouchScreen as false.
                            device.SetParameter(ParameterIds.SETUP_WIZARD_STATE, 2);
                        }
                    }
                    Logger.Write("PRO 94X0: ApplySettings done");
                }
                catch (Exception e)
                {
                    // The exception is stored instead of thrown so that the finally block can
                    // still close the configuration session or refresh the groups first.
                    caughtException = e;
                    Logger.Write(String.Format("PRO 94X0: ApplySettings exception: {0}", e));
                }
                finally
                {
                    try
                    {
                        // An open configuration session is terminated even after an error. Without
                        // a session, the groups are rebuilt and a "Settings" property change is
                        // announced on the wrapper. A failure here replaces any exception stored
                        // earlier.
                        if (configModeActive)
                        {
                            Logger.Write("PRO 94X0: Leaving configuration update mode");
                            device.SendCommand(CommandIds.TERMINATE_CONFIGURATION_UPDATE);
                        }
                        else
                        {
                            UpdateSettingsGroups();
                            pluginWrapper.NotifyPropertyChanged("Settings");
                        }
                    }
                    catch (Exception e)
                    {
                        caughtException = e;
                    }
                }      

                if (caughtException != null)
                {
                    // The caller receives the stored exception once cleanup is done. If the
                    // cleanup also failed, only the cleanup exception is reported.
                    throw caughtException;
                }
            }
        }

        /// <summary>
        /// Records an edit without touching the device: the entry is replaced with the new value,
        /// its id is marked pending, and dependent entries are adjusted. Volume-like settings
        /// recompute CanInvoke from whether the new text is "Off". Master switches re-evaluate the
        /// Enabled flag of the entries they govern without marking those entries pending, and the
        /// auto hook-lifter switch toggles manual selection. The groups are rebuilt at the end.
        /// </summary>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write(String.Format("PRO 94X0: Change setting {0}", id));

            // Ids with no entry, such as variant-only settings on other devices, are logged and
            // ignored, so nothing is marked pending for them.
            if (!deviceSettings.ContainsKey(id))
            {
                Logger.Write(String.Format("PRO 94X0: Setting '{0}' does not exist in the plugin", id));
                return;
            }

            // Each id is queued once, however many times it changes. Only the latest value in
            // deviceSettings is written later.
            if (!unwrittenSettingIds.Contains(id))
            {
                unwrittenSettingIds.Add(id);
            }

            var setting = deviceSettings[id];
            // Name, help, enabled state, protection, invoke state and configuration-file inclusion
            // are kept; only the value is swapped.
            deviceSettings[id] = new Setting(setting.Id, setting.Name, setting.HelpText, setting.Enabled, setting.IsProtected, setting.CanInvoke, setting.IncludeInConfigurationFile, newValue);

            if (id == clickToneLevelGuid)
            {
                var enumSetting = deviceSettings[clickToneLevelGuid].Value as ListSettingValue;
                // The preview stays available for every level except "Off". The comparison is on
                // the displayed text, so it relies on the names arrays using exactly "Off".
                clickToneLevelSettingCanInvoke = (enumSetting.Value.Equals("Off")) ? false : true;
                deviceSettings[clickToneLevelGuid] = new Setting(setting.Id, setting.Name, setting.HelpText, setting.Enabled, setting.IsProtected, clickToneLevelSettingCanInvoke, setting.IncludeInConfigurationFile, newValue);
            }
            else if (id == softphoneRingtoneVolumeGuid)
            {
                var enumSetting = deviceSettings[softphoneRingtoneVolumeGuid].Value as ListSettingValue;
                softphoneRingtoneVolumeCanInvoke = (enumSetting.Value.Equals("Off")) ? false : true;
                deviceSettings[softphoneRingtoneVolumeGuid] = new Setting(setting.Id, setting.Name, setting.HelpText, setting.Enabled, setting.IsProtected, softphoneRingtoneVolumeCanInvoke, setting.IncludeInConfigurationFile, newValue);
            }
            else if (id == deskphoneRingtoneVolumeGuid)
            {
                var enumSetting = deviceSettings[deskphoneRingtoneVolumeGuid].Value as ListSettingValue;
                deskphoneRingtoneVolumeCanInvoke = (enumSetting.Value.Equals("Off")) ? false : true;
                deviceSettings[deskphoneRingtoneVolumeGuid] = new Setting(setting.Id, setting.Name, setting.HelpText, setting.Enabled, setting.IsProtected, deskphoneRingtoneVolumeCanInvoke, setting.IncludeInConfigurationFile, newValue);
            }
            else if (id == mobileRingtoneVolumeGuid)
            {
                var enumSetting = deviceSettings[mobileRingtoneVolumeGuid].Value as ListSettingValue;
                mobileRingtoneVolumeCanInvoke = (enumSetting.Value.Equals("Off")) ? false : true;
                deviceSettings[mobileRingtoneVolumeGuid] = new Setting(setting.Id, setting.Name, setting.HelpText, setting.Enabled, setting.IsProtected, mobileRingtoneVolumeCanInvoke, setting.IncludeInConfigurationFile, newValue);
            }
            else if (id == enableSoftphoneGuid)
            {
                // Turning the softphone connection off disables every softphone entry, and turning
                // it on re-enables each one unless its parameter is protected. Their values and
                // pending state are left as they are.
                var enumSetting = deviceSettings[enableSoftphoneGuid].Value as BoolSettingValue;
                var enabled = enumSetting.Value;

                var cursetting = deviceSettings[softphoneRingtoneVolumeGuid];
                softphoneRingtoneVolumeSettingEnabled = enabled && !IsParameterProtected(ParameterIds.SOFTPHONE_RINGTONE_VOLUME);
                // Each dependent entry is rebuilt with its stored value, protection and invoke
                // state, and only Enabled changes.
                deviceSettings[softphoneRingtoneVolumeGuid] = new Setting(cursetting.Id, cursetting.Name, cursetting.HelpText, softphoneRingtoneVolumeSettingEnabled, cursetting.IsProtected, cursetting.CanInvoke, cursetting.IncludeInConfigurationFile, cursetting.Value);

                cursetting = deviceSettings[openPhoneLineOnUndockGuid];
                openPhoneLineOnUndockSettingEnabled = enabled && !IsParameterProtected(ParameterIds.SOFTPHONE_OPEN_LINK_ON_UNDOCK_ENABLED);
                deviceSettings[openPhoneLineOnUndockGuid] = new Setting(cursetting.Id, cursetting.Name, cursetting.HelpText, openPhoneLineOnUndockSettingEnabled, cursetting.IsProtected, cursetting.CanInvoke, cursetting.IncludeInConfigurationFile, cursetting.Value);

                cursetting = deviceSettings[enableWidebandAudioGuid];
                enableWidebandAudioSettingEnabled = enabled && !IsParameterProtected(ParameterIds.WIDEBAND_AUDIO_ON_PC_APP_ENABLED);
                deviceSettings[enableWidebandAudioGuid] = new Setting(cursetting.Id, cursetting.Name, cursetting.HelpText, enableWidebandAudioSettingEnabled, cursetting.IsProtected, cursetting.CanInvoke, cursetting.IncludeInConfigurationFile, cursetting.Value);

                cursetting = deviceSettings[enableComfortNoiseGuid];
                enableComfortNoiseSettingEnabled = enabled && !IsParameterProtected(ParameterIds.COMFORT_NOISE_TYPE);
                deviceSettings[enableComfortNoiseGuid] = new Setting(cursetting.Id, cursetting.Name, cursetting.HelpText, enableComfortNoiseSettingEnabled, cursetting.IsProtected, cursetting.CanInvoke, cursetting.IncludeInConfigurationFile, cursetting.Value);

                cursetting = deviceSettings[preferredSoftphoneGuid];
                preferredSoftphoneSettingEnabled = enabled && !IsParameterProtected(ParameterIds.PREFERRED_SOFTPHONE);
                deviceSettings[preferredSoftphoneGuid] = new Setting(cursetting.Id, cursetting.Name, cursetting.HelpText, preferredSoftphoneSettingEnabled, cursetting.IsProtected, cursetting.CanInvoke, cursetting.IncludeInConfigurationFile, cursetting.Value);

                cursetting = deviceSettings[pcAudioControlGuid];
                pcAudioControlSettingEnabled = enabled && !IsParameterProtected(ParameterIds.SOFTPHONE_AUDIO_CONTROL_ENABLED);
                deviceSettings[pcAudioControlGuid] = new Setting(cursetting.Id, cursetting.Name, cursetting.HelpText, pcAudioControlSettingEnabled, cursetting.IsProtected, cursetting.CanInvoke, cursetting.IncludeInConfigurationFile, cursetting.Value);

                cursetting = deviceSettings[enableCommunicationLinkControlGuid];
                // The communication-link entry follows the switch alone, without a protection
                // check, as in UpdateSettingsFromDevice.
                enableCommunicationLinkControlSettingEnabled = enabled;
                deviceSettings[enableCommunicationLinkControlGuid] = new Setting(cursetting.Id, cursetting.Name, cursetting.HelpText, enableCommunicationLinkControlSettingEnabled, cursetting.IsProtected, cursetting.CanInvoke, cursetting.IncludeInConfigurationFile, cursetting.Value);
            }
            else if (id == connectToDeskPhoneGuid)
            {
                // The desk-phone switch gates the same entries that UpdateSettingsFromDevice ties
                // to CORD_MODE_ENABLED, including the variant-only dial-tone switch. Here the
                // manual hook-lifter entry is re-enabled from the switch and protection only.
                var enumSetting = deviceSettings[connectToDeskPhoneGuid].Value as BoolSettingValue;
                var enabled = enumSetting.Value;

                var cursetting = deviceSettings[deskphoneRingtoneVolumeGuid];
                deskphoneRingtoneVolumeSettingEnabled = enabled && !IsParameterProtected(ParameterIds.RING_TONE_IN_CORDLESS_VOLUME);
                deviceSettings[deskphoneRingtoneVolumeGuid] = new Setting(cursetting.Id, cursetting.Name, cursetting.HelpText, deskphoneRingtoneVolumeSettingEnabled, cursetting.IsProtected, cursetting.CanInvoke, cursetting.IncludeInConfigurationFile, cursetting.Value);

                cursetting = deviceSettings[deskphoneOpenPhoneOnUndockGuid];
                deskphoneOpenPhoneOnUndockSettingEnabled = enabled && !IsParameterProtected(ParameterIds.OPEN_LINK_TO_CORDLESS_ON_UNDOCK_ENABLED);
                deviceSettings[deskphoneOpenPhoneOnUndockGuid] = new Setting(cursetting.Id, cursetting.Name, cursetting.HelpText, deskphoneOpenPhoneOnUndockSettingEnabled, cursetting.IsProtected, cursetting.CanInvoke, cursetting.IncludeInConfigurationFile, cursetting.Value);

                cursetting = deviceSettings[deskphoneEnableWidebandAudioGuid];
                deskphoneEnableWidebandAudioSettingEnabled = enabled && !IsParameterProtected(ParameterIds.WIDEBAND_AUDIO_ON_DESK_PHONE_ENABLED);
                deviceSettings[deskphoneEnableWidebandAudioGuid] = new Setting(cursetting.Id, cursetting.Name, cursetting.HelpText, deskphoneEnableWidebandAudioSettingEnabled, cursetting.IsProtected, cursetting.CanInvoke, cursetting.IncludeInConfigurationFile, cursetting.Value);

                cursetting = deviceSettings[autoHookLifterDetectionGuid];
                autoHookLifterDetectionSettingEnabled = enabled && !IsParameterProtected(ParameterIds.HOOK_LIFTER_TYPE);
                deviceSettings[autoHookLifterDetectionGuid] = new Setting(cursetting.Id, cursetting.Name, cursetting.HelpText, autoHookLifterDetectionSettingEnabled, cursetting.IsProtected, cursetting.CanInvoke, cursetting.IncludeInConfigurationFile, cursetting.Value);

                cursetting = deviceSettings[hookLifterGuid];
                hookLifterSettingEnabled = enabled && !IsParameterProtected(ParameterIds.HOOK_LIFTER_TYPE);
                deviceSettings[hookLifterGuid] = new Setting(cursetting.Id, cursetting.Name, cursetting.HelpText, hookLifterSettingEnabled, cursetting.IsProtected, cursetting.CanInvoke, cursetting.IncludeInConfigurationFile, cursetting.Value);
                
                cursetting = deviceSettings[micLevelGuid];
                micLevelSettingEnabled = enabled && !IsParameterProtected(ParameterIds.MIC_LEVEL);
                deviceSettings[micLevelGuid] = new Setting(cursetting.Id, cursetting.Name, cursetting.HelpText, micLevelSettingEnabled, cursetting.IsProtected, cursetting.CanInvoke, cursetting.IncludeInConfigurationFile, cursetting.Value);
                
                if (isDolphinAdvancedVariant)
                {
                    cursetting = deviceSettings[clearDialToneSwitchGuid];
                    clearDialToneSwitchSettingEnabled = enabled && !IsParameterProtected(ParameterIds.EHOOK_STANDARD);
                    deviceSettings[clearDialToneSwitchGuid] = new Setting(cursetting.Id, cursetting.Name, cursetting.HelpText, clearDialToneSwitchSettingEnabled, cursetting.IsProtected, cursetting.CanInvoke, cursetting.IncludeInConfigurationFile, cursetting.Value);
                }
            }
            else if (id == connectToMobilePhoneGuid)
            {
                // The mobile switch gates the ringtone volume and the connected-phone text.
                var enumSetting = deviceSettings[connectToMobilePhoneGuid].Value as BoolSettingValue;
                var enabled = enumSetting.Value;

                mobileRingtoneVolumeSettingEnabled = enabled && !IsParameterProtected(ParameterIds.RING_TONE_IN_DT_VOLUME);
                var cursetting = deviceSettings[mobileRingtoneVolumeGuid];
                deviceSettings[mobileRingtoneVolumeGuid] = new Setting(cursetting.Id, cursetting.Name, cursetting.HelpText, mobileRingtoneVolumeSettingEnabled, cursetting.IsProtected, cursetting.CanInvoke, cursetting.IncludeInConfigurationFile, cursetting.Value);

                cursetting = deviceSettings[pairedMobilePhoneGuid];
                // Protection for the connected-phone text is checked against BT_DEVICE_NAME.
                pairedMobilePhoneSettingEnabled = enabled && !IsParameterProtected(ParameterIds.BT_DEVICE_NAME);
                deviceSettings[pairedMobilePhoneGuid] = new Setting(cursetting.Id, cursetting.Name, cursetting.HelpText, pairedMobilePhoneSettingEnabled, cursetting.IsProtected, cursetting.CanInvoke, cursetting.IncludeInConfigurationFile, cursetting.Value);
            }
            else if (id == enableHeadsetConferencingGuid)
            {
                var enumSetting = deviceSettings[enableHeadsetConferencingGuid].Value as BoolSettingValue;
                var enabled = enumSetting.Value;

                // The conference mode is editable only while headset conferencing is switched on
                // and HEADSET_CONFERENCING_MODE is not protected.
                headsetConferencingSettingEnabled = enabled && !IsParameterProtected(ParameterIds.HEADSET_CONFERENCING_MODE);
                var cursetting = deviceSettings[headsetConferencingGuid];
                deviceSettings[headsetConferencingGuid] = new Setting(cursetting.Id, cursetting.Name, cursetting.HelpText, headsetConferencingSettingEnabled, cursetting.IsProtected, cursetting.CanInvoke, cursetting.IncludeInConfigurationFile, cursetting.Value);
            }
            else if (id == autoHookLifterDetectionGuid)
            {
                // Manual hook-lifter selection is editable only while auto detection is off and
                // HOOK_LIFTER_TYPE is not protected. The hook-lifter value itself is left
                // unchanged.
                var autoEhook = newValue as BoolSettingValue;

                var protection = IsParameterProtected(ParameterIds.HOOK_LIFTER_TYPE);

                hookLifterSettingEnabled = !autoEhook.Value && !protection;

                var cursetting = deviceSettings[hookLifterGuid];
                deviceSettings[hookLifterGuid] = new Setting(cursetting.Id, cursetting.Name, cursetting.HelpText, hookLifterSettingEnabled, cursetting.IsProtected, cursetting.CanInvoke, cursetting.IncludeInConfigurationFile, cursetting.Value);
            }

            UpdateSettingsGroups();
        }

        /// <summary>
        /// Merges the given ids into the locked set and skips duplicates. Ids are never removed, so
        /// a later, shorter list unlocks nothing. The new locks take effect the next time
        /// IsParameterProtected runs, for example in UpdateSettingsFromDevice or SetSetting.
        /// </summary>
        public override List<int> ProtectedParameterIds
        {
            set
            {
                foreach (var pid in value)
                {
                    if (!protectedParameterIds.Contains(pid))
                        protectedParameterIds.Add(pid);
                }
            }
        }

        /// <summary>
        /// Reset is offered only while the last CheckForPassword found no password. Before the
        /// first UpdateSettingsFromDevice the flag is false, so reset is offered.
        /// </summary>
        public override bool SupportsResetSettingsToDefaultValues { get { return !isPasswordProtected; } }

        /// <summary>
        /// Restores device defaults inside a configuration session. It first clears the
        /// communication link and the target softphone on the device and on the two sibling product
        /// ids, then requests the reset, waits for it, and always terminates the session. Without
        /// permission it throws before writing anything. Errors are logged and rethrown.
        /// </summary>
        public override void ResetSettingsToDefaultValues()
        {
            Logger.Write("PRO 94X0: Resetting settings to default values");
            try
            {
                // ALLOW_CONFIGURATION_CHANGE is the only gate. The sibling copies below are made
                // only when ProductId is one of the three known ids.
                if (device.GetBooleanParameter(ParameterIds.ALLOW_CONFIGURATION_CHANGE))
                {
                    // NB Language pack and EHook settings are preferrably reset by the device
                    
                    if (device.IsParameterSupported(ParameterIds.COMMUNICATION_LINK_ENABLED))
                    {
                        device.SetParameter(ParameterIds.COMMUNICATION_LINK_ENABLED, false);
                    }
                    // Reset Preferred sofphone via Target Softphone for UC,MS and No Audio variants.
                    device.SetParameter(ParameterIds.TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000");

                    if (device.ProductId == ADVANCED_PERFORMANCE_UC_PID)
                    {
                        device.SetLocalParameter(ADVANCED_PERFORMANCE_MS_PID, ParameterIds.TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000");
                        device.SetLocalParameter(ADVANCED_PERFORMANCE_NO_AUDIO_PID, ParameterIds.TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000");
                        if (device.IsParameterSupported(ParameterIds.COMMUNICATION_LINK_ENABLED))
                        {
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_MS_PID, ParameterIds.COMMUNICATION_LINK_ENABLED, false);
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_NO_AUDIO_PID, ParameterIds.COMMUNICATION_LINK_ENABLED, false);
                        }
                    }
                    else if (device.ProductId == ADVANCED_PERFORMANCE_MS_PID)
                    {
                        device.SetLocalParameter(ADVANCED_PERFORMANCE_UC_PID, ParameterIds.TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000");
                        device.SetLocalParameter(ADVANCED_PERFORMANCE_NO_AUDIO_PID, ParameterIds.TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000");
                        if (device.IsParameterSupported(ParameterIds.COMMUNICATION_LINK_ENABLED))
                        {
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_UC_PID, ParameterIds.COMMUNICATION_LINK_ENABLED, false);
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_NO_AUDIO_PID, ParameterIds.COMMUNICATION_LINK_ENABLED, false);
                        }
                    }
                    else if (device.ProductId == ADVANCED_PERFORMANCE_NO_AUDIO_PID)
                    {
                        device.SetLocalParameter(ADVANCED_PERFORMANCE_UC_PID, ParameterIds.TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000");
                        device.SetLocalParameter(ADVANCED_PERFORMANCE_MS_PID, ParameterIds.TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000");
                        if (device.IsParameterSupported(ParameterIds.COMMUNICATION_LINK_ENABLED))
                        {
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_UC_PID, ParameterIds.COMMUNICATION_LINK_ENABLED, false);
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_MS_PID, ParameterIds.COMMUNICATION_LINK_ENABLED, false);
                        }
                    }
                    
                    try
                    {                                      
                        try
                        {
                            // The reset is requested, and the loop then polls every 500 ms until
                            // RESET_SETTINGS_TO_DEFAULT_VALUES reads non-zero. A read that throws
                            // also ends the wait, and a failed write is swallowed as well, so
                            // execution reaches the finally block in every case.
                            device.SetParameter(ParameterIds.RESET_SETTINGS_TO_DEFAULT_VALUES, 1);
                            // Make sure the device has performed the reset before using configuration mode closed to restart the device
                            try
                            {
                                do
                                {
                                    Thread.Sleep(500);
                                } while (device.GetIntegerParameter(ParameterIds.RESET_SETTINGS_TO_DEFAULT_VALUES) == 0);
                            }
                            catch (Exception)
                            {
                                // Ignored, device will not answer during memory write
                            }
                        }
                        catch (Exception)
                        {
                            // Ignored, device will not answer
                        }
                    }
                    finally
                    {                        
                        // This runs whether or not the reset or the polling threw, so the session
                        // entered after the ALLOW_CONFIGURATION_CHANGE check is always terminated.
                        device.SendCommand(CommandIds.TERMINATE_CONFIGURATION_UPDATE);                        
                    }
                }
                else
                {
                    Logger.Write("PRO 94X0: ResetSettingsToDefaultValues: Configuration mode permission denied");
                    throw new Exception("The device is not in a state where settings can be reset. Make sure device is idle and try again.");
                }                
            }
            catch (Exception e)
            {
                Logger.Write("PRO 94X0: ResetSettingsToDefaultValues exception: " + e.Message);
                // Rethrow to let Compass UI present error to user
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Receives the softphones found on the PC and rebuilds the choice list around them. If the
        /// device's target softphone is not among the choices, a new target is chosen and written.
        /// The preferred-softphone entry is then rebuilt, and when the derived preferred-softphone
        /// id differs from the device's PREFERRED_SOFTPHONE, it is written inside a short
        /// configuration session. Errors after the list rebuild are logged and not rethrown.
        /// </summary>
        public override List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                var info = value;
                lock (pluginWrapper.deviceAccessLock)
                {
                    // The list is rebuilt under deviceAccessLock so that UpdateSettingsFromDevice
                    // never reads it half-filled. The built-in entries keep their places at the
                    // start and the end.
                    availableSoftphoneInfos.Clear();
                    availableSoftphoneInfos.Add(new SoftphoneInfo() { Id = standardSoftphoneGuid, Name = standardSoftphoneName });
                    foreach (var item in info)
                    {
                        availableSoftphoneInfos.Add(item);
                    }
                    availableSoftphoneInfos.Add(new SoftphoneInfo() { Id = noneSoftphoneGuid, Name = noneSoftphoneName });
                }


                try
                {
                    var targetSoftphoneGuidString = device.GetStringParameter(ParameterIds.TARGET_SOFTPHONE_GUID);
                    // PREFERRED_SOFTPHONE is read at the start, so the later comparison uses the
                    // device's value from before any write in this method.
                    var preferredSoftphoneId = device.GetIntegerParameter(ParameterIds.PREFERRED_SOFTPHONE);

                    Guid targetSoftphoneGuid = Guid.Empty;
                    try
                    {
                        targetSoftphoneGuid = new Guid(targetSoftphoneGuidString);
                    }
                    catch (Exception exc)
                    {
                        Logger.Write("PRO 94X0: Invalid TARGET_SOFTPHONE_GUID value - exception: " + exc);
                    }


                    // A target GUID that is already in the list is kept as it is. Only a target
                    // that is missing or could not be parsed triggers the selection below.
                    var softphoneListPass = availableSoftphoneInfos.Any(softphoneInfo => { return softphoneInfo.Id == targetSoftphoneGuid; });

                    if(!softphoneListPass)
                    {
                        // Here standardSoftphone is the first entry flagged IsLyncSoftphone, or
                        // null when there is none.
                        var standardSoftphone = availableSoftphoneInfos.Where(softphone => { return softphone.IsLyncSoftphone; }).FirstOrDefault();

                        // When IsLyncCompliant is true, that entry is chosen, or the built-in
                        // standard GUID if it is null. Otherwise the order is: the first
                        // IsSdkSoftphone entry; then the IsLyncSoftphone entry when exactly one PC
                        // softphone was reported; then the first reported softphone not flagged
                        // IsLyncSoftphone; then the IsLyncSoftphone entry or the standard GUID. If
                        // no PC softphones were reported, the standard GUID is chosen.
                        if (device.IsLyncCompliant)
                        {
                            if (standardSoftphone != null)
                                targetSoftphoneGuid = standardSoftphone.Id;
                            // using vp3 
                            else
                                targetSoftphoneGuid = this.standardSoftphoneGuid;
                        }
                        else
                        {
                            // Select Sdk Softphone if any
                            var sdkSoftphone = availableSoftphoneInfos.Where(softphone => { return softphone.IsSdkSoftphone; }).FirstOrDefault();

                            if (sdkSoftphone != null)
                                targetSoftphoneGuid = sdkSoftphone.Id;
                            // If no sdk softphone but autosearch only gets UC and it is distributed with our SDK - select UC
                            else if (standardSoftphone != null && info.Count == 1)
                                targetSoftphoneGuid = standardSoftphone.Id;
                            // Select first non Lync softphone ('first' is somewhat arbitrary as this might be any softphone available to the user)
                            else if (info.Count > 0) 
                            {
                                targetSoftphoneGuid = Guid.Empty;
                                foreach (var curInfo in info)
                                {
                                    if (!curInfo.IsLyncSoftphone)
                                    {
                                        targetSoftphoneGuid = curInfo.Id;
                                        break;
                                    }
                                }
                                // All found (if any) were Lync soft phones
                                if (targetSoftphoneGuid.Equals(Guid.Empty))
                                {
                                    if (standardSoftphone != null)
                                        targetSoftphoneGuid = standardSoftphone.Id;
                                    else
                                        targetSoftphoneGuid = this.standardSoftphoneGuid;
                                }
                            }
                            else
                            {
                                // Defaults to VP3 if no softphones attached
                                targetSoftphoneGuid = this.standardSoftphoneGuid;
                            }
                        }
                        // Force DEVICE to allow new target value
                        device.SetParameter(ParameterIds.TARGET_SOFTPHONE_GUID, targetSoftphoneGuid.ToString());

                        // The newly chosen target is mirrored to the two sibling product ids, just
                        // as ApplySettings does for a user choice.
                        if (device.ProductId == ADVANCED_PERFORMANCE_UC_PID)
                        {
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_MS_PID, ParameterIds.TARGET_SOFTPHONE_GUID, targetSoftphoneGuid.ToString());
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_NO_AUDIO_PID, ParameterIds.TARGET_SOFTPHONE_GUID, targetSoftphoneGuid.ToString());
                        }
                        else if (device.ProductId == ADVANCED_PERFORMANCE_MS_PID)
                        {
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_UC_PID, ParameterIds.TARGET_SOFTPHONE_GUID, targetSoftphoneGuid.ToString());
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_NO_AUDIO_PID, ParameterIds.TARGET_SOFTPHONE_GUID, targetSoftphoneGuid.ToString());
                        }
                        else if (device.ProductId == ADVANCED_PERFORMANCE_NO_AUDIO_PID)
                        {
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_UC_PID, ParameterIds.TARGET_SOFTPHONE_GUID, targetSoftphoneGuid.ToString());
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_MS_PID, ParameterIds.TARGET_SOFTPHONE_GUID, targetSoftphoneGuid.ToString());
                        }
                    }
                    // The entry is rebuilt with the same matching as UpdateSettingsFromDevice,
                    // keeping the current preferredSoftphoneSettingEnabled and marking it
                    // unprotected.
                    var availableSoftphoneNames = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                    var curSetting = availableSoftphoneInfos.Where(softphoneInfo => { return (targetSoftphoneGuid.Equals(softphoneInfo.Id)) ; }).FirstOrDefault();
                    var selectedSoftphoneName = (curSetting != null) ? curSetting.Name : availableSoftphoneInfos[0].Name;

                    deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(availableSoftphoneNames, selectedSoftphoneName));

                    // The groups are rebuilt before the device write below, so the new list is
                    // visible even if that write fails.
                    UpdateSettingsGroups();

                    // The preferred-softphone id derived from the target is compared with the one
                    // stored on the device. For example, a target whose GnpPreferredSoftphoneId is
                    // 3, when the device does not list 3, becomes 7, and it is written only if the
                    // device does not already hold 7.
                    var availableSettingVal = ConvertSoftphoneGuidToPreferredSoftphoneId(targetSoftphoneGuid);

                    if (availableSettingVal != preferredSoftphoneId)
                    {
                        Logger.Write("PRO 94X0: AvailableSoftphones: Changing PREFERRED_SOFTPHONE from " + preferredSoftphoneId + " to " + availableSettingVal);

                        // Enter config mode in case it is not set directly (device is incompatible). Should probably override such settings anyway.
                        if (device.GetBooleanParameter(ParameterIds.ALLOW_CONFIGURATION_CHANGE))
                        {
                            try
                            {
                                // A failed write is only logged, so the configuration session is
                                // still terminated on the next line.
                                device.SetParameter(ParameterIds.PREFERRED_SOFTPHONE, availableSettingVal);
                            }
                            catch (Exception exc)
                            {
                                Logger.Write("PRO 94X0: Exception setting PREFERRED_SOFTPHONE: " + exc);
                            }
                            device.SendCommand(CommandIds.TERMINATE_CONFIGURATION_UPDATE);
                        }
                        else
                        {
                            Logger.Write("PRO 94X0: AvailableSoftphones: Configuration mode permission denied");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure in the reconciliation is logged only. The choice list rebuilt at
                    // the start stays in place.
                    Logger.Write("PRO 94X0: Exception during initialization of preferred softphone: " + e);
                }
            }
        }        

        #region Private Methods

        /// <summary>
        /// Rebuilds every group object from the current deviceSettings entries. Membership depends
        /// on capability state fixed at construction: servicePackLevel, supportsAutoEhookDetection,
        /// isDolphinAdvancedVariant and communication-link support. Each GUID looked up here must
        /// therefore have been added under the same condition, or the dictionary indexer throws
        /// KeyNotFoundException.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            // Headset group
            var headset = new List<Setting>()
            {
                deviceSettings[toneSettingGuid],
                deviceSettings[voiceAnnouncementsGuid],
                deviceSettings[intelliToneGuid],
                deviceSettings[enableMuteReminderGuid],
                deviceSettings[enableTouchVolumeGuid],
                deviceSettings[enableTouchMuteControlGuid],
                deviceSettings[enableRingtoneInHeadsetGuid],
            };
            // The headset group uses the shared id SettingsGroup.SharedGroupId0 and passes true
            // where every other group passes false.
            headsetGroup = new SettingsGroup(SettingsGroup.SharedGroupId0, headsetGroupName, null, true, headset);

            // Base group
            var @base = new List<Setting>()
            {
                deviceSettings[clickToneLevelGuid],
                deviceSettings[backlightLevelGuid],
                deviceSettings[dimDelayGuid],
                deviceSettings[langPackGuid],
                deviceSettings[languageGuid],
                deviceSettings[wirelessRangeGuid],
                deviceSettings[enableRecordingGuid],
            };
            // Above service pack 3, the base group shows call merging, call priority and the
            // conferencing switch before the conference mode. Otherwise only the mode is shown.
            if (servicePackLevel > 3)
            {
                @base.Add(deviceSettings[enableCallMergingGuid]);
                @base.Add(deviceSettings[callPriorityGuid]);
                @base.Add(deviceSettings[enableHeadsetConferencingGuid]);
                @base.Add(deviceSettings[headsetConferencingGuid]);
            }
            else
            {
                @base.Add(deviceSettings[headsetConferencingGuid]);
            }
            baseGroup = new SettingsGroup(baseGroupGuid, baseGroupName, null, false, @base);

            // Softphone group
            var softphone = new List<Setting>()
            {
                deviceSettings[enableSoftphoneGuid],
                deviceSettings[preferredSoftphoneGuid],
                deviceSettings[openPhoneLineOnUndockGuid],
                deviceSettings[enableWidebandAudioGuid],
                deviceSettings[softphoneRingtoneVolumeGuid],
            };
            if (servicePackLevel > 3)
            {
                softphone.Add(deviceSettings[enableComfortNoiseGuid]);
            }
            softphone.Add(deviceSettings[pcAudioControlGuid]);
            // Support for COMMUNICATION_LINK_ENABLED is asked of the device on every rebuild
            // rather than cached.
            if (device.IsParameterSupported(ParameterIds.COMMUNICATION_LINK_ENABLED))
            {
                softphone.Add(deviceSettings[enableCommunicationLinkControlGuid]);
            }
            softphoneGroup = new SettingsGroup(softphoneGroupGuid, softphoneGroupName, null, false, softphone);

            // Desk phone group
            var deskphone = new List<Setting>()
            {
                deviceSettings[connectToDeskPhoneGuid],
                deviceSettings[deskphoneEnableWidebandAudioGuid],
                deviceSettings[deskphoneRingtoneVolumeGuid],
            };
            // When auto detection is supported, its switch is listed directly before the manual
            // hook-lifter type.
            if (supportsAutoEhookDetection)
            {
                deskphone.Add(deviceSettings[autoHookLifterDetectionGuid]);
                deskphone.Add(deviceSettings[hookLifterGuid]);
            }
            else
            {
                deskphone.Add(deviceSettings[hookLifterGuid]);
            }
            if (isDolphinAdvancedVariant)
            {
                deskphone.Add(deviceSettings[clearDialToneSwitchGuid]);
            }
            deskphone.Add(deviceSettings[micLevelGuid]);
            deskphone.Add(deviceSettings[deskphoneOpenPhoneOnUndockGuid]);
            deskphoneGroup = new SettingsGroup(deskphoneGroupGuid, deskphoneGroupName, null, false, deskphone);

            // Mobile Phone group
            if (isDolphinAdvancedVariant)
            {
                // Only the variant creates this group. Elsewhere it stays null, and SettingsGroups
                // leaves it out.
                mobilephoneGroup = new SettingsGroup(mobilephoneGroupGuid, mobilephoneGroupName, null, false, new List<Setting>()
                {
                    deviceSettings[connectToMobilePhoneGuid],
                    deviceSettings[mobileRingtoneVolumeGuid],
                    deviceSettings[pairedMobilePhoneGuid],
                });
            }

            // Product Information group
            productInfoGroup = new SettingsGroup(productInfoGroupGuid, productInfoGroupName, null, false, new List<Setting>()
            {
                deviceSettings[audioNameGuid],
                deviceSettings[fwVersionGuid],
                deviceSettings[lyncCompliantGuid],
                deviceSettings[skuNoGuid],
                deviceSettings[dectRegionGuid],
            });
        }

        /// <summary>
        /// Converts a softphone GUID into a preferred-softphone id: 0xFF for the built-in standard
        /// entry, 0x08 for the none entry, the entry's GnpPreferredSoftphoneId for a listed PC
        /// softphone, and 0xFF for an unknown GUID. The result is then checked against
        /// supportedSoftphoneIds. For example, with a supported list of {7, 8}, the standard GUID
        /// gives 0xFF, which is not listed, so 7 is returned.
        /// </summary>
        private int ConvertSoftphoneGuidToPreferredSoftphoneId(Guid spGuid)
        {
            var availableSoftphone = availableSoftphoneInfos.Where(softphoneInfo => { return softphoneInfo.Id.Equals(spGuid); }).FirstOrDefault();

            var availableSetting = 0xFF;

            if (spGuid.Equals(standardSoftphoneGuid))
            {
                availableSetting = 0xFF;
            }
            else if (spGuid.Equals(noneSoftphoneGuid))
            {
                availableSetting = 0x08;
            }
            else if(availableSoftphone != null)
            {
                availableSetting = availableSoftphone.GnpPreferredSoftphoneId;
            }
            // Any id the device did not report in PREFERRED_SOFTPHONE_LIST is replaced with 7,
            // including the standard entry's 0xFF when that value is not listed.
            if (!supportedSoftphoneIds.Contains(availableSetting))
            {
                availableSetting = 0x07; // If setting is out of bounds - default to VP3 (generic)
            }

            return availableSetting;
        }

        /// <summary>
        /// Any non-zero byte in PASSWORD marks the device as password protected. A failed read also
        /// counts as protected, including a null array, on which foreach throws and the catch sets
        /// the flag.
        /// </summary>
        private void CheckForPassword()
        {
            // The flag is reset first, so a password removed since the last check is no longer
            // reported.
            isPasswordProtected = false;
            try
            {
                var authenticationToken = device.GetByteArrayParameter(ParameterIds.PASSWORD);
                foreach (var b in authenticationToken)
                {
                    if (b != 0)
                    {
                        isPasswordProtected = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                isPasswordProtected = true;
            }
        }

        /// <summary>
        /// A parameter is locked if it was passed in through ProtectedParameterIds, or if a
        /// password is set and the parameter is in passwordProtectedIds. For example, TONE is
        /// locked only through the first route, while INTELLITONE is also locked whenever a
        /// password is set.
        /// </summary>
        private bool IsParameterProtected(int parameterId)
        {
            return protectedParameterIds.Contains(parameterId) || (isPasswordProtected && passwordProtectedIds.Contains(parameterId));
        }

        /// <summary>
        /// Compares the full firmware Version with 3.19.2 using Version ordering, so 3.19.1 gives
        /// false and 3.20.0 gives true.
        /// </summary>
        private bool HasUltraLowWirelessRange()
        {
            return device.FirmwareVersion >= new Version("3.19.2");
        }

        #endregion
    }
}
