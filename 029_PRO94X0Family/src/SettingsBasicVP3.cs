/*
 * Presents a headset-and-base device's configuration as GUI settings and moves values between that
 * GUI model and the device's parameters. The constructor reads identity data, the firmware
 * package, the hook lifter protocols and the supported softphone ids. It then fills deviceSettings
 * with placeholder entries so UpdateSettingsGroups can build the five groups.
 * UpdateSettingsFromDevice replaces every entry with the device's current value and protection
 * state, SetSetting stores GUI edits and queues their ids in unwrittenSettingIds, and
 * ApplySettings writes the queued ids back, using configuration mode for a few of them. Invoke
 * plays previews, AvailableSoftphones rebuilds the preferred softphone list, and
 * ResetSettingsToDefaultValues triggers a factory reset.
 */
#region using

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DevicePluginInterface;
using DeviceApi;
using DevicePluginInterface.Settings;
using Microsoft.Practices.EnterpriseLibrary.Logging;

#endregion

namespace PRO94X0Family
{
    class SettingsBasicVP3 : SettingsBase
    {
        #region Private

        /// <summary>
        /// Product ids of two sibling variants. When the connected device reports one of them,
        /// writes of the shared softphone parameters are also passed to SetLocalParameter for the
        /// other id.
        /// </summary>
        private const int DOLPHIN_BASIC_UC_PID = 0x1021;
        private const int DOLPHIN_BASIC_MS_PID = 0x1022;
        
        /// <summary>
        /// Target of every parameter read, write and command in this class.
        /// UpdateSettingsFromDevice, ApplySettings and AvailableSoftphones hold pluginWrapper's
        /// deviceAccessLock while using it, and the wrapper also receives SoftphoneInFocus and
        /// ShowCommunicationLinkControl updates.
        /// </summary>
        private readonly IDevice device;
        private readonly IPluginWrapper pluginWrapper;
        /// <summary>
        /// Current GUI model keyed by setting GUID. Entries are replaced rather than changed in
        /// place: each change builds a new Setting, so UpdateSettingsGroups must run afterwards for
        /// the groups to hold the new objects.
        /// </summary>
        private readonly Dictionary<Guid, Setting> deviceSettings;
        /// <summary>
        /// Write queue of setting GUIDs edited through SetSetting but not yet written. Each id
        /// appears at most once. ApplySettings and Invoke remove an id after handling it, and
        /// UpdateSettingsFromDevice drops all of them.
        /// </summary>
        private readonly List<Guid> unwrittenSettingIds;

        /// <summary>
        /// Preferred softphone ids the firmware accepts, read from a count-prefixed byte array.
        /// ConvertSoftphoneGuidToPreferredSoftphoneId turns any id outside this list into 7. The
        /// list stays empty if the read fails.
        /// </summary>
        private readonly List<int> supportedSoftphoneIds = new List<int>();

        /// <summary>
        /// Set in the constructor when the hook lifter protocol list contains GNP_EHOOK_TYPE_AUTO,
        /// and decides whether the automatic detection setting is created and grouped.
        /// GNP_EHOOK_TYPE_AUTO is also the HOOK_LIFTER_TYPE value written to turn detection on, and
        /// the value read back while detection is on.
        /// </summary>
        private readonly bool supportsAutoEhookDetection;
        private const int GNP_EHOOK_TYPE_AUTO = 0x08;
        /// <summary>
        /// Byte 1 of the MCU application package status. Values above 3 unlock call merging, call
        /// priority, the conferencing switch and comfort noise, both when reading and when
        /// grouping. It stays 0 if the read fails.
        /// </summary>
        private readonly int servicePackLevel;

        #region Settings Group Guids

        /// <summary>
        /// Id of the "None (Audio only)" entry. It is kept last in availableSoftphoneInfos and
        /// converts to preferred softphone id 8.
        /// </summary>
        private readonly Guid noneSoftphoneGuid = new Guid("0DF82E80-5035-49C8-93C1-6FC74661CAEE");

        #region Product Info

        private const string productInfoGroupName = "Product Information";
        private readonly Guid productInfoGroupGuid = new Guid("655B029F-8788-4C4A-9A1D-3E71DF4D879F");

        /// <summary>
        /// This entry's text comes from the PA_OEM_SERIAL_NUMBER string parameter read in the
        /// constructor, or "N/A" if that read failed.
        /// </summary>
        private const string audioNameName = "Windows audio device name";
        private const string audioNameHelp = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";
        private readonly Guid audioNameGuid = new Guid("EE01DEDB-CDC4-4409-B15A-682915F24445");

        private const string fwVersionName = "Firmware version";
        private const string fwVersionHelp = "The current firmware version in this device.";
        private readonly Guid fwVersionGuid = new Guid("F3578EE4-8154-40E1-8F6F-9F93036946C8");

        private const string lyncCompliantName = "Optimized for Microsoft Lync";
        private const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";
        private readonly Guid lyncCompliantGuid = new Guid("94A388C9-8508-46C3-B060-36CD9F2DB507");

        private const string skuNoName = "Part number";
        private const string skuNoHelp = "Stock keeping unit number.";
        private readonly Guid skuNoGuid = new Guid("D403FC93-3A3C-49E6-87F6-847350B985EC");

        private const string dectRegionName = "DECT region";
        private const string dectRegionHelp = "The DECT region this product is approved for. Do not use the product outside of this region.";
        private readonly Guid dectRegionGuid = new Guid("643AAA4F-7896-44B4-B8B7-777F307918D2");

        #endregion

        #region Headset Group

        private const string headsetGroupName = "Headset";

        private const string toneSettingName = "Tone setting";
        private const string toneSettingHelp = "Select an audio preference for all sounds.";
        private readonly Guid toneSettingGuid = new Guid("855BABC3-C19C-4DF4-9A13-2D3293645A54");
        /// <summary>
        /// List names map to device values by position: TONE_SETTING 0, 1 and 2 select these
        /// entries in order, and ApplySettings writes the index of the selected entry back.
        /// </summary>
        private readonly String[] toneSettingValueNames = new[] { "Normal", "Bass", "Treble" };

        private const string voiceAnnouncementsSettingName = "Voice announcements";
        private const string voiceAnnouncementsSettingHelp = "Select which type of sound prompt you will hear when changing target phone (e.g. when you change from talking on your desk phone to talking on your softphone). 'English voice' will announce which phone has been selected. 'Tone signal' will play a melody (high-pitched melody for desk phone, and low-pitched melody for softphone).";
        private readonly Guid voiceAnnouncementsGuid = new Guid("14ED7C4D-0AA4-4FBD-9753-C975FEFC5B7A");
        /// <summary>
        /// Index 0 stands for VOICE_ANNOUNCEMENTS true and index 1 for false, in both reading and
        /// writing.
        /// </summary>
        private readonly String[] voiceAnnouncementsSettingValueNames = new[] { "English voice", "Tone signal" };

        private const string intelliToneSettingName = "Audio protection (IntelliTone)";
        private const string intelliToneSettingHelp = "Select a hearing protection level that matches the number of hours you spend using the headset each day. Northwind headsets provide these levels of hearing protection through a system called IntelliTone. All IntelliTone levels additionally provide PeakStop protection, which automatically suppresses sudden loud sounds, protecting your ears from acoustic shock.";
        private readonly Guid intelliToneGuid = new Guid("BE86655B-E2E2-4756-B521-561D30FDD247");
        /// <summary>
        /// MONO_PEAK_STOP_RDA is used directly as an index into these names, so a device value of 3
        /// selects the fourth entry.
        /// </summary>
        private readonly String[] intelliToneSettingValueNames = new[] { "Basic protection against sound spikes", "Level 1: Less than 4 hours talk time a day", "Level 2: 4 to 8 hours talk time a day", "Level 3: More than 8 hours talk time a day", "Level 4: Australian TT4 standard" };
 
        private const string enableRingtoneInHeadsetSettingName = "Ringtone in headset";
        private const string enableRingtoneInHeadsetSettingHelp = "When enabled, a ringtone will be played by the headset for incoming calls.";
        private readonly Guid enableRingtoneInHeadsetGuid = new Guid("9C21D83E-A22D-4378-A371-32AD52E848AB");

        private const string enableMuteReminderSettingName = "Mute reminder tone";
        private const string enableMuteReminderSettingHelp = "When enabled, a reminder tone will be played periodically when the microphone is muted.";
        private readonly Guid enableMuteReminderGuid = new Guid("05229980-0D06-4477-B96D-D71C771A8DF7");

        private const string enableTouchMuteControlSettingName = "Headset mute touch control";
        private const string enableTouchMuteControlSettingHelp = "Enable or disable mute touch control on the headset.";
        private readonly Guid enableTouchMuteControlSettingGuid = new Guid("3BB66CF4-1F43-4E0C-93A0-D678BECE521B");

        #endregion
        
        #region Base Group

        private const string baseGroupName = "Base";
        private readonly Guid baseGroupGuid = new Guid("63ED11EF-C60A-442A-B0D5-AA24273842EB");

        private const string clickToneLevelSettingName = "Keypad click tone volume";
        private const string clickToneLevelSettingHelp = "Select the volume level for the sound made when you tap on the keypad.";
        private readonly Guid clickToneLevelGuid = new Guid("8342C509-374D-4D06-9496-381C5BA81E11");
        /// <summary>
        /// MULTI_ONE_NOTE_WAV is the index into these names. Entry 0, "Off", is the only level at
        /// which the setting is marked as not invokable, so no preview can be played.
        /// </summary>
        private readonly String[] clickToneLevelSettingValueNames = new[] { "Off", "Low", "Medium", "High" };

        private const string wirelessRangeSettingName = "Wireless range";
        private const string wirelessRangeSettingHelp = "Select the wireless signal strength generated by the headset and the base. The default setting is 'Normal'. If you have issues with too many wireless devices interefering with one another, select 'Low' or 'Very low'.";
        /// <summary>
        /// Used instead of the shorter help text when HasUltraLowWirelessRange is true, together
        /// with the four-entry value list.
        /// </summary>
        private const string wirelessRangeWithUltraLowSettingHelp = "Select the wireless signal strength generated by the headset and the base. The default setting is 'Normal'. If you have issues with too many wireless devices interefering with one another, select 'Low', 'Very low' or 'Ultra low'.";

        private readonly Guid wirelessRangeGuid = new Guid("946C09C1-05D7-4D54-96AB-F3735C4E017D");
        /// <summary>
        /// CODEC_LEVEL is one-based against these lists: device value 1 selects "Normal" and 3
        /// selects "Very low", and ApplySettings writes the selected index plus one.
        /// </summary>
        private readonly String[] wirelessRangeSettingValueNames = new[] { "Normal", "Low", "Very low" };
        private readonly String[] wirelessRangeWithUltraLowSettingValueNames = new[] { "Normal", "Low", "Very low", "Ultra low" };

        private const string enableRecordingSettingName = "Call recording";
        private const string enableRecordingSettingHelp = "When enabled, audio from calls on desk phones will be forwarded to PC. Additional software is required to handle the recording; the recording is not done by Northwind Hub. You can, for example, use the Sound Recorder application in Windows.";
        private readonly Guid enableRecordingGuid = new Guid("E2B459C3-7D0C-4462-A462-B3E9A23BB2E2");
        
        private const string enableCallMergingSettingName = "Call merging";
        private const string enableCallMergingSettingHelp = "Select if the product shall support call merging. If call merging is supported, ongoing calls can be merged so all participants in the calls can hear each other. Calls are merged by holding down the desk phone button and softphone button at the same time.";
        private readonly Guid enableCallMergingGuid = new Guid("3F1FF68C-CFB7-4E0C-AE5C-58C356F05063");
        
        private const string callPrioritySettingName = "Call priority";
        private const string callPrioritySettingHelp = "Select a call priority when you have an incoming call and you are already on a call. 'Active call priority' continues the active call and place the new call on hold. 'New call priority' continues the new call and place the active call on hold. This feature only works when the new call is initiated or answered on the phone, and not on the headset.";
        private readonly Guid callPriorityGuid = new Guid("46872331-D21F-4FA8-ACA5-146859FA3C91");
        /// <summary>
        /// Index 0 corresponds to ACTIVE_CALL_PRIORITY_FLAG true and index 1 to false.
        /// </summary>
        private readonly String[] callPrioritySettingValueNames = new[] { "Active call priority", "New call priority" };
        
        private const string enableHeadsetConferencingSettingName = "Headset conferencing";
        private const string enableHeadsetConferencingSettingHelp = "Enable or disable headset conferencing mode (connecting multiple headsets to the same call). The new headset will need to be docked in the cradle. After docking, a tone will be heard in the primary headset. Tap the Multi-function button on the primary headset to accept the new headset into the conference call.";
        private readonly Guid enableHeadsetConferencingGuid = new Guid("3B9BFABA-1C37-45A2-83C0-A3E56D85CAD0");
        
        private const string headsetConferencingSettingName = "Headset conference mode";
        private const string headsetConferencingSettingHelp = "Select a headset conference mode. The default mode will end a headset conference when the call ends. In permanent mode, the conference is not terminated when a call ends; only docking the primary headset or disconnection from all secondary headsets will end the conference.";
        private readonly Guid headsetConferencingGuid = new Guid("4E0912E5-EB51-4172-AB5A-72D2F575D001");
        /// <summary>
        /// Index 0 corresponds to CONFIGURE_BLE true and index 1 to false.
        /// </summary>
        private readonly String[] headsetConferencingSettingValueNames = { "End headset conference after each call", "End headset conference when primary headset is docked" };
        
        #endregion
        
        #region Base for Softphone Group

        private const string softphoneGroupName = "Softphone (PC)";
        private readonly Guid softphoneGroupGuid = new Guid("0ABDB071-145E-44AE-8974-35A38C649C0B");

        private const string softphoneRingtoneVolumeSettingName = "Base ringtone volume";
        private const string softphoneRingtoneVolumeSettingHelp = "Select the ringtone level on the base for incoming calls from a softphone (PC).";
        private readonly Guid softphoneRingtoneVolumeGuid = new Guid("7E6D6D34-A4FF-4B12-BA3C-D716D825C3C5");
        private readonly String[] softphoneRingtoneVolumeSettingValueNames = new[] { "Off", "Low", "Medium", "High" };
  
        private const string openPhoneLineOnUndockSettingName = "Open phone line when headset is undocked";
        private const string openPhoneLineOnUndockSettingHelp = "Enable or disable an audio link to the softphone when the headset is lifted from the docking cradle. This is similar to pressing the softphone button on the keypad or tapping the multi-function button on the headset. This setting applies only when the phone target is set to softphone on the keypad.";
        private readonly Guid openPhoneLineOnUndockGuid = new Guid("B3D63D25-6ACE-40B2-ACC5-3AC4724A3ED7");

        private const string enableWidebandAudioSettingName = "PC wideband audio";
        private const string enableWidebandAudioSettingHelp = "Enable or disable PC wideband audio. Wideband audio makes it easier for other people to hear you on a call, and makes music sound better. However, it may also introduce extra noise. It is recommended to find which setting works best for you.";
        private readonly Guid enableWidebandAudioGuid = new Guid("14056611-5F27-4402-9F9D-50EE46C3B573");

        private const string enableComfortNoiseSettingName = "Comfort noise";
        private const string enableComfortNoiseSettingHelp = "Enable or disable a comfort noise that is added to a call. This will make it possible to hear that call is still active even when nobody is speaking.";
        private readonly Guid enableComfortNoiseGuid = new Guid("73D20FD7-7B0D-450E-AB3D-EF6063A92DF8");

        private const string standardSoftphoneName = "Standard softphone";
        /// <summary>
        /// Internal and static, so it is visible across the assembly without an instance. The
        /// standard entry is always placed first in availableSoftphoneInfos and converts to
        /// preferred softphone id 255.
        /// </summary>
        internal static readonly Guid standardSoftphoneGuid = new Guid("2496C9C6-E2DC-4585-9916-B30C9AC9505A");

        private const string noneSoftphoneName = "None (Audio only)";

        private const string preferredSoftphoneSettingName = "Preferred softphone";
        private const string preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.";
        private readonly Guid preferredSoftphoneGuid = new Guid("50AA4897-61E9-4360-A28F-4E8B87560B23");
        /// <summary>
        /// Ordered choices for the preferred softphone list: the standard entry first, then any
        /// softphones given through AvailableSoftphones, then the none entry. The Name values form
        /// the ListSettingValue entries, and ApplySettings maps a chosen name back to its Id.
        /// </summary>
        private List<SoftphoneInfo> availableSoftphoneInfos;

        private const string pcAudioControlSettingName = "PC audio";
        private const string pcAudioControlSettingHelp = "When enabled, audio played on the PC will automatically play in the headset. There will be a short delay before the audio starts playing in the headset.";
        private readonly Guid pcAudioControlGuid = new Guid("8CE896B5-11F8-48BE-82C4-78C12E2FA131");

        private const string enableCommunicationLinkControlSettingName = "Manual control of PC audio from Direct Dashboard";
        private const string enableCommunicationLinkControlSettingHelp = "Add a button to Direct Dashboard that enables manual control of audio from the PC. The button will allow you to open an audio link between the PC and the device that will not be interrupted when an incoming call from another connected phone is received.";
        private readonly Guid enableCommunicationLinkControlGuid = new Guid("255E4384-C43C-46B2-A45A-26C63631E3E3");

        #endregion

        #region Desk Phone Group

        private const string deskphoneGroupName = "Desk Phone";
        private readonly Guid deskphoneGroupGuid = new Guid("B7620B06-78CB-41E7-990F-99E9D0319F14");

        private const string deskphoneRingtoneVolumeSettingName = "Base ringtone volume";
        private const string deskphoneRingtoneVolumeSettingHelp = "Select the ringtone level on the base for incoming calls from a desk phone.";
        private readonly Guid deskphoneRingtoneVolumeGuid = new Guid("55DE4D3B-71EA-4C76-8C8D-244E3D52F900");
        private readonly String[] deskphoneRingtoneVolumeSettingValueNames = new[] { "Off", "Low", "Medium", "High" };

        private const string deskphoneOpenPhoneOnUndockSettingName = "Open phone line when headset is undocked";
        private const string deskphoneOpenPhoneOnUndockSettingHelp = "When enabled, a link to the desk phone is automatically opened when the headset is lifted up from the cradle. This setting applies only when the phone target is set to desk phone on the keypad. The moment the headset is undocked your desk phone will go off-hook and you will hear a dial-tone in the headset.";
        private readonly Guid deskphoneOpenPhoneOnUndockGuid = new Guid("DF31FCA9-2875-4C95-B6E1-892095821915");

        private const string deskphoneEnableWidebandAudioSettingName = "Desk phone wideband audio";
        private const string deskphoneEnableWidebandAudioSettingHelp = "Enable or disable desk phone wideband audio. Wideband audio makes it easier for other people to hear you on a call, and makes music sound better. However, it may also introduce extra noise. It is recommended to find which setting works best for you.";
        private readonly Guid deskphoneEnableWidebandAudioGuid = new Guid("4399B0EE-C098-4991-9B9C-2961E3A7EC9A");
        
        private const string autoHookLifterDetectionSettingName = "Automatic detection of hook lifter type";
        private const string autoHookLifterDetectionSettingHelp = "When enabled the device will attempt to automatically detect the hook lifter type of the attached desk phone. Note that it may require an incoming desk phone call before the hook lifter type can be automatically determined.";
        private readonly Guid autoHookLifterDetectionGuid = new Guid("77E2AAC6-BAE4-4E13-AA2D-2FFF7E485CAA");

        private const string hookLifterSettingName = "Hook lifter type";
        private const string hookLifterSettingHelp = "Select which electronic hook lifter is used by your desk phone.";
        private readonly Guid hookLifterGuid = new Guid("0F35402C-425F-4BD9-8F52-4A7C7B6BA79C");
        /// <summary>
        /// Parallel arrays: hookLifterSettingValues[i] is the HOOK_LIFTER_TYPE code shown as
        /// hookLifterSettingValueNames[i]. Until the constructor reads a protocol list they hold
        /// one pair, "None" with code 0.
        /// </summary>
        private String[] hookLifterSettingValueNames = {"None"};
        private Int32[] hookLifterSettingValues = new int[1];

        private const string micLevelSettingName = "Microphone level";
        private const string micLevelSettingHelp = "Select the volume of the headset microphone. It is recommended to adjust the microphone volume to ensure it is not too quiet or too loud for your desk phone.";
        private readonly Guid micLevelGuid = new Guid("C0AA3CA5-8675-4B46-941F-E60C45AE3F42");
        /// <summary>
        /// MIC_VOLUME_ID_SILENCE values 0 to 12 index these 13 names, so a device value of 6 shows
        /// "7 (Medium)".
        /// </summary>
        private readonly String[] micLevelSettingValueNames = new[] {
            "1 (Lowest)", "2", "3", "4", "5", "6", "7 (Medium)",
            "8", "9", "10", "11", "12", "13 (Loudest)"};

        #endregion

        #endregion
        
        #region Password protected parameters

        /// <summary>
        /// Parameter ids that count as protected only while CheckForPassword finds a password set;
        /// see IsParameterProtected.
        /// </summary>
        private readonly int[] passwordProtectedIds = new int[] { 5004, 5035, 5094, 5019, 5021, 5006, 5008 };

        #endregion

        #region Protected parameters (channel)

        /// <summary>
        /// Ids merged in through the ProtectedParameterIds setter. These count as protected
        /// whatever the password state is.
        /// </summary>
        private readonly List<int> protectedParameterIds;

        #endregion

        /// <summary>
        /// Whether OPEN_DESKPHONE_LINE_ON_UNDOCK was non-zero at the last read or write.
        /// ApplySettings compares the new value against it, so the parameter is only written when
        /// the on/off state changes.
        /// </summary>
        private bool deskphoneOpenLinkOnUndockInitialState;

        /// <summary>
        /// Result of the last CheckForPassword call, read by IsParameterProtected and
        /// SupportsResetSettingsToDefaultValues. It is false until UpdateSettingsFromDevice first
        /// runs.
        /// </summary>
        private bool isPasswordProtected;

        #region Setting Values

        #region Headset

        /// <summary>
        /// Each Enabled flag holds the inverse of IsParameterProtected for its setting as of the
        /// last UpdateSettingsFromDevice. All of them are still false when the constructor builds
        /// the placeholder entries, so those entries start disabled.
        /// </summary>
        private Boolean toneSettingEnabled;
        private Boolean voiceAnnouncementsSettingEnabled;
        private Boolean intelliToneSettingEnabled;
        private Boolean enableRingtoneInHeadsetSettingEnabled;
        private Boolean enableMuteReminderSettingEnabled;
        private Boolean enableTouchMuteControlSettingEnabled;

        #endregion

        #region Base

        private Boolean clickToneLevelSettingEnabled;
        /// <summary>
        /// CanInvoke flags are true when the level is not "Off" (device value not 0). This lets
        /// Invoke play a preview.
        /// </summary>
        private Boolean clickToneLevelSettingCanInvoke;

        private Boolean wirelessRangeSettingEnabled;

        private Boolean enableRecordingSettingEnabled;

        private Boolean enableCallMergingSettingEnabled;

        private Boolean callPrioritySettingEnabled;

        private Boolean enableHeadsetConferencingSettingEnabled;
        /// <summary>
        /// Also depends on the conferencing switch: above service pack 3 the conference mode list
        /// is only enabled while conferencing is switched on.
        /// </summary>
        private Boolean headsetConferencingSettingEnabled;

        #endregion

        #region Softphone

        private Boolean softphoneRingtoneVolumeSettingEnabled;
        private Boolean softphoneRingtoneVolumeCanInvoke;

        private Boolean openPhoneLineOnUndockSettingEnabled;

        private Boolean enableWidebandAudioSettingEnabled;

        private Boolean enableComfortNoiseSettingEnabled;

        private Boolean preferredSoftphoneSettingEnabled;

        private Boolean pcAudioControlSettingEnabled;

        private Boolean enableCommunicationLinkControlSettingEnabled;

        #endregion

        #region Desk Phone

        private Boolean deskphoneRingtoneVolumeSettingEnabled;
        private Boolean deskphoneRingtoneVolumeCanInvoke;

        private Boolean deskphoneOpenPhoneOnUndockSettingEnabled;

        private Boolean deskphoneEnableWidebandAudioSettingEnabled;

        private Boolean autoHookLifterDetectionSettingEnabled;
        private bool hookLifterSettingEnabled;

        private Boolean micLevelSettingEnabled;

        #endregion

        #endregion

        #region Setting Groups

        /// <summary>
        /// Rebuilt from deviceSettings by UpdateSettingsGroups and returned by SettingsGroups. They
        /// are null only until the constructor's final call.
        /// </summary>
        private SettingsGroup productInfoGroup;
        private SettingsGroup headsetGroup;
        private SettingsGroup baseGroup;
        private SettingsGroup softphoneGroup;
        private SettingsGroup deskphoneGroup;

        #endregion

        #endregion

        #region Constructor

        /// <summary>
        /// Identity and capability reads share one try block. A failure is logged, and the fields
        /// not yet read keep their defaults: "N/A" text, empty strings, the "None" hook lifter list
        /// and service pack 0. Every setting then gets a placeholder entry so UpdateSettingsGroups
        /// can look it up; real values arrive with UpdateSettingsFromDevice.
        /// </summary>
        public SettingsBasicVP3(IDevice device, IPluginWrapper pluginWrapper)
        {
            string sku = "N/A";
            string fwVersionString = string.Empty;
            string dectRegion = string.Empty;
            string hardwareVersion = "N/A";
            this.device = device;
            this.pluginWrapper = pluginWrapper;
            this.deviceSettings = new Dictionary<Guid, Setting>();
            this.unwrittenSettingIds = new List<Guid>();
            this.protectedParameterIds = new List<int>();

            this.availableSoftphoneInfos = new List<SoftphoneInfo> { new SoftphoneInfo { Id = standardSoftphoneGuid, Name = standardSoftphoneName }, new SoftphoneInfo { Id = noneSoftphoneGuid, Name = noneSoftphoneName } };
            
            try
            {
                hardwareVersion = device.GetStringParameter(IDParameters.PA_OEM_SERIAL_NUMBER);
                // A null or empty MODEL_ID keeps the "N/A" part number.
                var modelId = device.GetStringParameter(IDParameters.MODEL_ID, -1);
                if (!String.IsNullOrEmpty(modelId)) {
                    sku = modelId;
                }

                dectRegion = Utilities.GetDectRegionName(device.GetIntegerParameter(IDParameters.PA_DECT_REGION, -1));
 
                // Byte 1 of the package status becomes the service pack level that gates features.
                // The whole array is also formatted into the text shown after the firmware
                // version.
                var fwPackage = device.GetByteArrayParameter(IDParameters.MCU_APP_PACK_STATUS, -1);
                if (fwPackage != null && fwPackage.Length > 0) {
                    servicePackLevel = fwPackage[1];
                    fwVersionString = Utilities.GetValueAndServicePackString(fwPackage);
                }

                // The protocol list is count-prefixed: byte 0 is the number of entries and bytes 1
                // to count are codes. The auto code is not offered as a list choice; it only turns
                // on supportsAutoEhookDetection. For example, {3, 1, 8, 2} yields codes {1, 2}
                // with their names, and auto detection is supported.
                byte[] protocols = device.GetByteArrayParameter(GNP.ID_GNP_E_HOOK_PROTOCOLS_SUPPORTED, -1);
                if (protocols != null && protocols.Length > 0) {
                    int nrProtocols = protocols[0];
                    var values = new List<int>();
                    var names = new List<string>();
                    for (int i = 1; i <= nrProtocols; ++i) {
                        if (protocols[i] != GNP_EHOOK_TYPE_AUTO) {
                            values.Add(protocols[i]);
                            names.Add(Utilities.GetEhookProtocolName(protocols[i]));
                        } else {
                            supportsAutoEhookDetection = true;
                        }
                    }
                    // The arrays are replaced only when the device returns a non-empty list.
                    // Otherwise the single "None" entry is kept.
                    hookLifterSettingValues = values.ToArray();
                    hookLifterSettingValueNames = names.ToArray();
                }
		
                // Same count-prefixed layout as the protocol list: byte 0 gives how many softphone
                // ids follow.
                supportedSoftphoneIds = new List<int>(); 
                byte[] softphonesSupported = device.GetByteArrayParameter(GNP.ID_GNP_SUPPORTED_SOFTPHONES, -1);
                if (softphonesSupported != null && softphonesSupported.Length > 0)
                {
                    int nrSupported = softphonesSupported[0];
                    for (int i = 1; i <= nrSupported; ++i) {
                        supportedSoftphoneIds.Add(softphonesSupported[i]);
                    }
                }
            }
            catch (Exception e)
            {
                // Failures in this block are logged and not rethrown. Construction continues with
                // whatever was read before the exception.
                Logger.Write("PRO 94X0: SettingsBasicVP3 constructor exception: " + e);
            }

            #region Product Info

            // Product information entries are enabled, not protected, not invokable and excluded
            // from the configuration file. Their text is fixed here and is not refreshed by
            // UpdateSettingsFromDevice.
            this.deviceSettings[audioNameGuid] = new Setting(audioNameGuid, audioNameName, audioNameHelp, true, false, false, false, new StaticTextSettingValue(hardwareVersion));
            // Shows the first three components of device.FirmwareVersion followed by the package
            // string in parentheses. The parentheses are empty if the package read failed.
            this.deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false, new StaticTextSettingValue(string.Format("{0} ({1})", device.FirmwareVersion.ToString(3), fwVersionString)));
            this.deviceSettings[lyncCompliantGuid] = new Setting(lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp, true, false, false, false, new StaticTextSettingValue(device.IsLyncCompliant ? "Yes" : "No"));
            this.deviceSettings[dectRegionGuid] = new Setting(dectRegionGuid, dectRegionName, dectRegionHelp, true, false, false, false, new StaticTextSettingValue(dectRegion));
            this.deviceSettings[skuNoGuid] = new Setting(skuNoGuid, skuNoName, skuNoHelp, true, false, false, false, new StaticTextSettingValue(sku));

            #endregion

            #region Headset

            // Headset placeholders default to the first list entry or to false. The first
            // UpdateSettingsFromDevice overwrites them.
            this.deviceSettings[toneSettingGuid] = new Setting(toneSettingGuid, toneSettingName, toneSettingHelp, toneSettingEnabled, false, false, true, new ListSettingValue(new List<string>(toneSettingValueNames), toneSettingValueNames[0]));
            this.deviceSettings[voiceAnnouncementsGuid] = new Setting(voiceAnnouncementsGuid, voiceAnnouncementsSettingName, voiceAnnouncementsSettingHelp, voiceAnnouncementsSettingEnabled, false, false, true, new ListSettingValue(new List<string>(voiceAnnouncementsSettingValueNames), voiceAnnouncementsSettingValueNames[0]));
            this.deviceSettings[intelliToneGuid] = new Setting(intelliToneGuid, intelliToneSettingName, intelliToneSettingHelp, intelliToneSettingEnabled, false, false, true, new ListSettingValue(new List<string>(intelliToneSettingValueNames), intelliToneSettingValueNames[0]));
            this.deviceSettings[enableRingtoneInHeadsetGuid] = new Setting(enableRingtoneInHeadsetGuid, enableRingtoneInHeadsetSettingName, enableRingtoneInHeadsetSettingHelp, enableRingtoneInHeadsetSettingEnabled, false, false, true, new BoolSettingValue(false));
            this.deviceSettings[enableMuteReminderGuid] = new Setting(enableMuteReminderGuid, enableMuteReminderSettingName, enableMuteReminderSettingHelp, enableMuteReminderSettingEnabled, false, false, true, new BoolSettingValue(false));
            this.deviceSettings[enableTouchMuteControlSettingGuid] = new Setting(enableTouchMuteControlSettingGuid, enableTouchMuteControlSettingName, enableTouchMuteControlSettingHelp, enableTouchMuteControlSettingEnabled, false, false, true, new BoolSettingValue(false));

            #endregion

            #region Base

            this.deviceSettings[clickToneLevelGuid] = new Setting(clickToneLevelGuid, clickToneLevelSettingName, clickToneLevelSettingHelp, clickToneLevelSettingEnabled, false, true, clickToneLevelSettingCanInvoke, new ListSettingValue(new List<string>(clickToneLevelSettingValueNames), clickToneLevelSettingValueNames[0]));

            // The firmware check chooses the help text and the value list together, so the names
            // shown and the CODEC_LEVEL range stay in step.
            string wirelessRangeHelp = HasUltraLowWirelessRange() ? wirelessRangeWithUltraLowSettingHelp : wirelessRangeSettingHelp;
            string[] wirelessRangeValueNames = HasUltraLowWirelessRange() ? wirelessRangeWithUltraLowSettingValueNames : wirelessRangeSettingValueNames;
            this.deviceSettings[wirelessRangeGuid] = new Setting(wirelessRangeGuid, wirelessRangeSettingName, wirelessRangeHelp, wirelessRangeSettingEnabled, false, false, true, new ListSettingValue(new List<string>(wirelessRangeValueNames), wirelessRangeValueNames[0]));

            this.deviceSettings[enableRecordingGuid] = new Setting(enableRecordingGuid, enableRecordingSettingName, enableRecordingSettingHelp, enableRecordingSettingEnabled, false, false, true, new BoolSettingValue(false));
            
            this.deviceSettings[enableCallMergingGuid] = new Setting(enableCallMergingGuid, enableCallMergingSettingName, enableCallMergingSettingHelp, enableCallMergingSettingEnabled, false, false, true, new BoolSettingValue(false));
            
            this.deviceSettings[callPriorityGuid] = new Setting(callPriorityGuid, callPrioritySettingName, callPrioritySettingHelp, callPrioritySettingEnabled, false, false, true, new ListSettingValue(new List<string>(callPrioritySettingValueNames), callPrioritySettingValueNames[0]));

            this.deviceSettings[enableHeadsetConferencingGuid] = new Setting(enableHeadsetConferencingGuid, enableHeadsetConferencingSettingName, enableHeadsetConferencingSettingHelp, enableHeadsetConferencingSettingEnabled, false, false, true, new BoolSettingValue(false));
            
            this.deviceSettings[headsetConferencingGuid] = new Setting(headsetConferencingGuid, headsetConferencingSettingName, headsetConferencingSettingHelp, headsetConferencingSettingEnabled, false, false, true, new ListSettingValue(new List<string>(headsetConferencingSettingValueNames), headsetConferencingSettingValueNames[0]));

            #endregion

            #region Softphone

            this.deviceSettings[softphoneRingtoneVolumeGuid] = new Setting(softphoneRingtoneVolumeGuid, softphoneRingtoneVolumeSettingName, softphoneRingtoneVolumeSettingHelp, softphoneRingtoneVolumeSettingEnabled, false, softphoneRingtoneVolumeCanInvoke, true, new ListSettingValue(new List<string>(softphoneRingtoneVolumeSettingValueNames), softphoneRingtoneVolumeSettingValueNames[0]));
            
            this.deviceSettings[openPhoneLineOnUndockGuid] = new Setting(openPhoneLineOnUndockGuid, openPhoneLineOnUndockSettingName, openPhoneLineOnUndockSettingHelp, openPhoneLineOnUndockSettingEnabled, false, false, true, new BoolSettingValue(false));

            this.deviceSettings[enableWidebandAudioGuid] = new Setting(enableWidebandAudioGuid, enableWidebandAudioSettingName, enableWidebandAudioSettingHelp, enableWidebandAudioSettingEnabled, false, false, true, new BoolSettingValue(false));

            this.deviceSettings[enableComfortNoiseGuid] = new Setting(enableComfortNoiseGuid, enableComfortNoiseSettingName, enableComfortNoiseSettingHelp, enableComfortNoiseSettingEnabled, false, false, true, new BoolSettingValue(false));

            // At construction the list holds only the standard and none entries, so the default
            // selection is the standard softphone.
            List<String> softphoneNamesList = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
            this.deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(new List<string>(softphoneNamesList), softphoneNamesList[0]));

            this.deviceSettings[pcAudioControlGuid] = new Setting(pcAudioControlGuid, pcAudioControlSettingName, pcAudioControlSettingHelp, pcAudioControlSettingEnabled, false, false, true, new BoolSettingValue(false));
            
            this.deviceSettings[enableCommunicationLinkControlGuid] = new Setting(enableCommunicationLinkControlGuid, enableCommunicationLinkControlSettingName, enableCommunicationLinkControlSettingHelp, enableCommunicationLinkControlSettingEnabled, false, false, true, new BoolSettingValue(false));

            #endregion

            #region Desk Phone

            this.deviceSettings[deskphoneRingtoneVolumeGuid] = new Setting(deskphoneRingtoneVolumeGuid, deskphoneRingtoneVolumeSettingName, deskphoneRingtoneVolumeSettingHelp, deskphoneRingtoneVolumeSettingEnabled, false, deskphoneRingtoneVolumeCanInvoke, true, new ListSettingValue(new List<string>(deskphoneRingtoneVolumeSettingValueNames), deskphoneRingtoneVolumeSettingValueNames[0]));
            
            this.deviceSettings[deskphoneOpenPhoneOnUndockGuid] = new Setting(deskphoneOpenPhoneOnUndockGuid, deskphoneOpenPhoneOnUndockSettingName, deskphoneOpenPhoneOnUndockSettingHelp, deskphoneOpenPhoneOnUndockSettingEnabled, false, false, true, new BoolSettingValue(false));
            
            this.deviceSettings[deskphoneEnableWidebandAudioGuid] = new Setting(deskphoneEnableWidebandAudioGuid, deskphoneEnableWidebandAudioSettingName, deskphoneEnableWidebandAudioSettingHelp, deskphoneEnableWidebandAudioSettingEnabled, false, false, true, new BoolSettingValue(false));

            // The automatic detection entry is created only when the device reported the auto
            // protocol. UpdateSettingsGroups adds it to the desk phone group under the same
            // condition, so the lookup there finds it.
            if (supportsAutoEhookDetection) {
                this.deviceSettings[autoHookLifterDetectionGuid] = new Setting(autoHookLifterDetectionGuid, autoHookLifterDetectionSettingName, autoHookLifterDetectionSettingHelp, autoHookLifterDetectionSettingEnabled, false, false, true, new BoolSettingValue(false));
            }
            // Defaults to the first hook lifter name, which is "None" if no protocol list was
            // read.
            this.deviceSettings[hookLifterGuid] = new Setting(hookLifterGuid, hookLifterSettingName, hookLifterSettingHelp, hookLifterSettingEnabled, false, false, true, new ListSettingValue(new List<String>(hookLifterSettingValueNames), hookLifterSettingValueNames[0]));
            this.deviceSettings[micLevelGuid] = new Setting(micLevelGuid, micLevelSettingName, micLevelSettingHelp, micLevelSettingEnabled, false, false, true, new ListSettingValue(new List<string>(micLevelSettingValueNames), micLevelSettingValueNames[0]));
           
            #endregion

            // Must run last: it looks up each deviceSettings entry it groups, so all of the
            // entries above have to exist first.
            this.UpdateSettingsGroups();
        }

        #endregion

        #region Interface

        #region Settings

        /// <summary>
        /// Every firmware version is treated as supported, and settings are always offered.
        /// </summary>
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get
            {
                return true;
            }
        }

        public override bool HasSettings
        {
            get
            {
                return true;
            }
        }

        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                // Each call builds a new collection from the current group objects, in the display
                // order headset, base, softphone, desk phone, product information.
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>() { headsetGroup, baseGroup, softphoneGroup, deskphoneGroup, productInfoGroup });
            }
        }

        /// <summary>
        /// Discards pending edits. Then, under the device lock, it re-reads each parameter and
        /// rebuilds its Setting with the device value and its protection state, where enabled means
        /// not protected. Errors are logged and rethrown, which can leave some entries refreshed
        /// and others not.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("PRO 94X0: UpdateSettingsFromDevice");
            // Pending edits are dropped before reading, so after a refresh HasUnsavedChanges is
            // false and no stale value is written later.
            this.unwrittenSettingIds.Clear();

            try
            {
                lock (pluginWrapper.deviceAccessLock)
                {
                    // Without a device it returns without reading or regrouping, so the previous
                    // entries stay as they were.
                    if (pluginWrapper.device == null) return;

                    // Must come before any IsParameterProtected call, because that check uses the
                    // password state this sets.
                    this.CheckForPassword();

                    #region Headset

                    // TONE_SETTING
                    int toneSetting = this.device.GetIntegerParameter(IDParameters.TONE_SETTING);
                    bool protectedTone = this.IsParameterProtected(IDParameters.TONE_SETTING);
                    this.toneSettingEnabled = !protectedTone;
                    // TONE_SETTING is used directly as the list index; for example, 2 shows
                    // "Treble".
                    this.deviceSettings[this.toneSettingGuid] = new Setting(this.toneSettingGuid, toneSettingName, toneSettingHelp, this.toneSettingEnabled, protectedTone, false, true, new ListSettingValue(new List<string>(this.toneSettingValueNames), this.toneSettingValueNames[toneSetting]));

                    // VOICE_ANNOUNCEMENTS
                    bool voiceAnnouncementsValue = this.device.GetBooleanParameter(IDParameters.VOICE_ANNOUNCEMENTS);
                    bool protectedVoiceAnnouncements = this.IsParameterProtected(IDParameters.VOICE_ANNOUNCEMENTS);
                    this.voiceAnnouncementsSettingEnabled = !protectedVoiceAnnouncements;
                    this.deviceSettings[this.voiceAnnouncementsGuid] = new Setting(this.voiceAnnouncementsGuid, voiceAnnouncementsSettingName, voiceAnnouncementsSettingHelp, this.voiceAnnouncementsSettingEnabled, protectedVoiceAnnouncements, false, true, new ListSettingValue(new List<string>(this.voiceAnnouncementsSettingValueNames), this.voiceAnnouncementsSettingValueNames[voiceAnnouncementsValue ? 0 : 1]));

                    // MONO_PEAK_STOP_RDA
                    int intelliToneValue = this.device.GetIntegerParameter(IDParameters.MONO_PEAK_STOP_RDA);
                    bool protectedIntelliTone = this.IsParameterProtected(IDParameters.MONO_PEAK_STOP_RDA);
                    this.intelliToneSettingEnabled = !protectedIntelliTone;
                    this.deviceSettings[this.intelliToneGuid] = new Setting(this.intelliToneGuid, intelliToneSettingName, intelliToneSettingHelp, this.intelliToneSettingEnabled, protectedIntelliTone, false, true, new ListSettingValue(new List<string>(this.intelliToneSettingValueNames), this.intelliToneSettingValueNames[intelliToneValue]));

                    // ALERT_RING_TONE_ON_HEADSET
                    bool enableRingtoneInHeadsetValue = this.device.GetBooleanParameter(IDParameters.ALERT_RING_TONE_ON_HEADSET);
                    bool protectedEnableRingtoneInHeadset = this.IsParameterProtected(IDParameters.ALERT_RING_TONE_ON_HEADSET);
                    this.enableRingtoneInHeadsetSettingEnabled = !protectedEnableRingtoneInHeadset;
                    this.deviceSettings[this.enableRingtoneInHeadsetGuid] = new Setting(this.enableRingtoneInHeadsetGuid, enableRingtoneInHeadsetSettingName, enableRingtoneInHeadsetSettingHelp, this.enableRingtoneInHeadsetSettingEnabled, protectedEnableRingtoneInHeadset, false, true, new BoolSettingValue(enableRingtoneInHeadsetValue));

                    // HEARING_REMINDER_INTERVAL
                    int muteReminderValue = this.device.GetIntegerParameter(IDParameters.HEARING_REMINDER_INTERVAL);
                    bool protectedEnableMuteReminder = this.IsParameterProtected(IDParameters.HEARING_REMINDER_INTERVAL);
                    this.enableMuteReminderSettingEnabled = !protectedEnableMuteReminder;
                    // Any non-zero reminder interval shows as enabled. ApplySettings writes 20 for
                    // on and 0 for off, so another non-zero device value is replaced on the next
                    // write.
                    this.deviceSettings[this.enableMuteReminderGuid] = new Setting(this.enableMuteReminderGuid, enableMuteReminderSettingName, enableMuteReminderSettingHelp, this.enableMuteReminderSettingEnabled, protectedEnableMuteReminder, false, true, new BoolSettingValue(muteReminderValue > 0));

                    // HEADSET_MUTE_TOUCH_CONTROL
                    int touchMuteControlValue = this.device.GetIntegerParameter(IDParameters.HEADSET_MUTE_TOUCH_CONTROL);
                    bool protectedEnableTouchMuteControl = this.IsParameterProtected(IDParameters.HEADSET_MUTE_TOUCH_CONTROL);
                    this.enableTouchMuteControlSettingEnabled = !protectedEnableTouchMuteControl;
                    // Only bit 0 of HEADSET_MUTE_TOUCH_CONTROL drives this switch; for example,
                    // 0x05 reads as enabled and 0x04 as disabled.
                    this.deviceSettings[enableTouchMuteControlSettingGuid] = new Setting(enableTouchMuteControlSettingGuid, enableTouchMuteControlSettingName, enableTouchMuteControlSettingHelp, this.enableTouchMuteControlSettingEnabled, protectedEnableTouchMuteControl, false, true, new BoolSettingValue((touchMuteControlValue & 0x01) != 0));
                    #endregion

                    #region Base

                    // MULTI_ONE_NOTE_WAV
                    int clickToneLevelValue = this.device.GetIntegerParameter(IDParameters.MULTI_ONE_NOTE_WAV);
                    bool protectedClickToneLevel = this.IsParameterProtected(IDParameters.MULTI_ONE_NOTE_WAV);
                    this.clickToneLevelSettingEnabled = !protectedClickToneLevel;
                    // Level 0 is "Off". A preview is only allowed at an audible level, which
                    // matches the "Off" check in SetSetting.
                    this.clickToneLevelSettingCanInvoke = clickToneLevelValue != 0;
                    this.deviceSettings[this.clickToneLevelGuid] = new Setting(this.clickToneLevelGuid, clickToneLevelSettingName, clickToneLevelSettingHelp, this.clickToneLevelSettingEnabled, protectedClickToneLevel, this.clickToneLevelSettingCanInvoke, true, new ListSettingValue(new List<string>(this.clickToneLevelSettingValueNames), this.clickToneLevelSettingValueNames[clickToneLevelValue]));

                    // CODEC_LEVEL
                    int wirelessRangeValue = this.device.GetIntegerParameter(IDParameters.CODEC_LEVEL);
                    bool protectedWirelessRange = this.IsParameterProtected(IDParameters.CODEC_LEVEL);
                    this.wirelessRangeSettingEnabled = !protectedWirelessRange;
                    string wirelessRangeHelp = HasUltraLowWirelessRange() ? wirelessRangeWithUltraLowSettingHelp : wirelessRangeSettingHelp;
                    string[] wirelessRangeValueNames = HasUltraLowWirelessRange() ? wirelessRangeWithUltraLowSettingValueNames : wirelessRangeSettingValueNames;
                    // The device value is one-based: CODEC_LEVEL 2 selects index 1, "Low". The
                    // list depends on the firmware version, so level 4, "Ultra low", is only in
                    // the list on firmware 3.19.2 or later.
                    this.deviceSettings[this.wirelessRangeGuid] = new Setting(this.wirelessRangeGuid, wirelessRangeSettingName, wirelessRangeHelp, this.wirelessRangeSettingEnabled, protectedWirelessRange, false, true, new ListSettingValue(new List<string>(wirelessRangeValueNames), wirelessRangeValueNames[wirelessRangeValue - 1]));
                   
                    // RECORDING
                    Boolean enableRecordingValue = this.device.GetBooleanParameter(IDParameters.RECORDING);
                    bool protectedEnableRecording = this.IsParameterProtected(IDParameters.RECORDING);
                    this.enableRecordingSettingEnabled = !protectedEnableRecording;
                    this.deviceSettings[this.enableRecordingGuid] = new Setting(this.enableRecordingGuid, enableRecordingSettingName, enableRecordingSettingHelp, this.enableRecordingSettingEnabled, protectedEnableRecording, false, true, new BoolSettingValue(enableRecordingValue));

                    // Stays false when the service pack is 3 or lower. The three settings in this
                    // block are then not read and keep their placeholder values, and
                    // UpdateSettingsGroups leaves them out of the base group.
                    bool enableHeadsetConferencingValue = false;
                    if (servicePackLevel > 3) {
                        // ENABLE_HEADSET_CONFERING
                        enableHeadsetConferencingValue = this.device.GetBooleanParameter(IDParameters.ENABLE_HEADSET_CONFERING);
                        bool protectedEnableHeadsetConferencing = this.IsParameterProtected(IDParameters.ENABLE_HEADSET_CONFERING);
                        this.enableHeadsetConferencingSettingEnabled = !protectedEnableHeadsetConferencing;
                        this.deviceSettings[this.enableHeadsetConferencingGuid] = new Setting(this.enableHeadsetConferencingGuid, enableHeadsetConferencingSettingName, enableHeadsetConferencingSettingHelp, this.enableHeadsetConferencingSettingEnabled, protectedEnableHeadsetConferencing, false, true, new BoolSettingValue(enableHeadsetConferencingValue));

                        // ENABLE_MERGING
                        Boolean enableMergingValue = this.device.GetBooleanParameter(IDParameters.ENABLE_MERGING);
                        bool protectedEnableMerging = this.IsParameterProtected(IDParameters.ENABLE_MERGING);
                        this.enableCallMergingSettingEnabled = !protectedEnableMerging;
                        this.deviceSettings[this.enableCallMergingGuid] = new Setting(this.enableCallMergingGuid, enableCallMergingSettingName, enableCallMergingSettingHelp, this.enableCallMergingSettingEnabled, protectedEnableMerging, false, true, new BoolSettingValue(enableMergingValue));

                        // ACTIVE_CALL_PRIORITY_FLAG
                        bool callPriorityValue = this.device.GetBooleanParameter(IDParameters.ACTIVE_CALL_PRIORITY_FLAG);
                        bool protectedCallPriority = this.IsParameterProtected(IDParameters.ACTIVE_CALL_PRIORITY_FLAG);
                        this.callPrioritySettingEnabled = !protectedCallPriority;
                        this.deviceSettings[this.callPriorityGuid] = new Setting(this.callPriorityGuid, callPrioritySettingName, callPrioritySettingHelp, this.callPrioritySettingEnabled, protectedCallPriority, false, true, new ListSettingValue(new List<string>(this.callPrioritySettingValueNames), this.callPrioritySettingValueNames[callPriorityValue ? 0 : 1]));
                    }
                    
                    // CONFIGURE_BLE
                    bool headsetConferencingValue = this.device.GetBooleanParameter(IDParameters.CONFIGURE_BLE);
                    bool protectedHeadsetConferencing = this.IsParameterProtected(IDParameters.CONFIGURE_BLE);
                    // At service pack 3 or lower, the conference mode is enabled unless it is
                    // protected. Above 3 it also needs the conferencing switch to be enabled and
                    // on. For example, ENABLE_HEADSET_CONFERING false disables the mode list even
                    // when CONFIGURE_BLE is unprotected.
                    this.headsetConferencingSettingEnabled = (servicePackLevel <= 3 || (this.enableHeadsetConferencingSettingEnabled && enableHeadsetConferencingValue)) && !protectedHeadsetConferencing;
                    this.deviceSettings[this.headsetConferencingGuid] = new Setting(this.headsetConferencingGuid, headsetConferencingSettingName, headsetConferencingSettingHelp, this.headsetConferencingSettingEnabled, protectedHeadsetConferencing, false, true, new ListSettingValue(new List<string>(this.headsetConferencingSettingValueNames), this.headsetConferencingSettingValueNames[headsetConferencingValue ? 0 : 1]));

                    #endregion

                    #region Softphone

                    // SOFTPHONE_RINGTONE_LEVEL
                    int softphoneRingtoneVolumeValue = this.device.GetIntegerParameter(IDParameters.SOFTPHONE_RINGTONE_LEVEL);
                    bool protectedSoftphoneRingtoneVolume = this.IsParameterProtected(IDParameters.SOFTPHONE_RINGTONE_LEVEL);
                    this.softphoneRingtoneVolumeSettingEnabled = !protectedSoftphoneRingtoneVolume;
                    // As with the click tone, a ringtone level of 0 ("Off") disables the preview.
                    this.softphoneRingtoneVolumeCanInvoke = softphoneRingtoneVolumeValue != 0;
                    this.deviceSettings[this.softphoneRingtoneVolumeGuid] = new Setting(this.softphoneRingtoneVolumeGuid, softphoneRingtoneVolumeSettingName, softphoneRingtoneVolumeSettingHelp, this.softphoneRingtoneVolumeSettingEnabled, protectedSoftphoneRingtoneVolume, this.softphoneRingtoneVolumeCanInvoke, true, new ListSettingValue(new List<string>(this.softphoneRingtoneVolumeSettingValueNames), this.softphoneRingtoneVolumeSettingValueNames[softphoneRingtoneVolumeValue]));

                    // OPEN_SOFTPHONE_LINE_ON_UNDOCK
                    bool openPhoneLineOnUndockValue = this.device.GetBooleanParameter(IDParameters.OPEN_SOFTPHONE_LINE_ON_UNDOCK);
                    bool protectedOpenPhoneLineOnUndock = this.IsParameterProtected(IDParameters.OPEN_SOFTPHONE_LINE_ON_UNDOCK);
                    this.openPhoneLineOnUndockSettingEnabled = !protectedOpenPhoneLineOnUndock;
                    this.deviceSettings[this.openPhoneLineOnUndockGuid] = new Setting(this.openPhoneLineOnUndockGuid, openPhoneLineOnUndockSettingName, openPhoneLineOnUndockSettingHelp, this.openPhoneLineOnUndockSettingEnabled, protectedOpenPhoneLineOnUndock, false, true, new BoolSettingValue(openPhoneLineOnUndockValue));

                    // SOFTPHONE_WIDEBAND_AUDIO
                    bool enableWidebandAudioValue = this.device.GetBooleanParameter(IDParameters.SOFTPHONE_WIDEBAND_AUDIO);
                    bool protectedEnableWidebandAudio = this.IsParameterProtected(IDParameters.SOFTPHONE_WIDEBAND_AUDIO);
                    this.enableWidebandAudioSettingEnabled = !protectedEnableWidebandAudio;
                    this.deviceSettings[this.enableWidebandAudioGuid] = new Setting(this.enableWidebandAudioGuid, enableWidebandAudioSettingName, enableWidebandAudioSettingHelp, this.enableWidebandAudioSettingEnabled, protectedEnableWidebandAudio, false, true, new BoolSettingValue(enableWidebandAudioValue));

                    // Comfort noise is only read above service pack 3. Any non-zero level shows as
                    // enabled.
                    if (servicePackLevel > 3) {
                        // COMFORT_NOISE_LEVEL
                        int comfortNoiseValue = this.device.GetIntegerParameter(IDParameters.COMFORT_NOISE_LEVEL);
                        bool protectedEnableComfortNoise = this.IsParameterProtected(IDParameters.COMFORT_NOISE_LEVEL);
                        this.enableComfortNoiseSettingEnabled = !protectedEnableComfortNoise;
                        this.deviceSettings[this.enableComfortNoiseGuid] = new Setting(this.enableComfortNoiseGuid, enableComfortNoiseSettingName, enableComfortNoiseSettingHelp, this.enableComfortNoiseSettingEnabled, protectedEnableComfortNoise, false, true, new BoolSettingValue(comfortNoiseValue != 0));
                    }

                    // TARGET_SOFTPHONE_GUID is stored as a string. If it does not parse, the
                    // failure is logged and spGuid stays Guid.Empty.
                    string spGuidStr = device.GetStringParameter(IDParameters.TARGET_SOFTPHONE_GUID);
                    var spGuid = Guid.Empty;
                    try {
                        spGuid = new Guid(spGuidStr);
                    }
                    catch (Exception e) {
                        Logger.Write("PRO 94X0: Invalid TARGET_SOFTPHONE_GUID value - exception: " + e);
                    }

                    // The preferred softphone is never reported as protected, so it is always
                    // enabled.
                    bool protectedSoftphoneId = false;

                    this.preferredSoftphoneSettingEnabled = !protectedSoftphoneId;
                    List<string> averageSoftphoneNames = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();

                    // If no available softphone has the stored id, the first entry's name is shown
                    // instead; that entry is the standard softphone.
                    SoftphoneInfo currentSoftphoneInfo = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                    string currentItemName = currentSoftphoneInfo != null ? currentSoftphoneInfo.Name : availableSoftphoneInfos[0].Name;
                    this.deviceSettings[this.preferredSoftphoneGuid] = new Setting(this.preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, this.preferredSoftphoneSettingEnabled, protectedSoftphoneId, false, true, new ListSettingValue(averageSoftphoneNames, currentItemName));

                    // The wrapper is only updated and notified when the focus actually changes, so
                    // repeated refreshes raise no extra notifications.
                    if (pluginWrapper.SoftphoneInFocus != spGuid)
                    {
                        pluginWrapper.SoftphoneInFocus = spGuid;
                        pluginWrapper.NotifyPropertyChanged("SoftphoneInFocus");
                    }

                    bool pcAudioControlValue = this.device.GetBooleanParameter(IDParameters.SOFTPHONE_AUDIO_CONTROL_ENABLE);
                    bool protectedPcAudioControl = this.IsParameterProtected(IDParameters.SOFTPHONE_AUDIO_CONTROL_ENABLE);
                    this.pcAudioControlSettingEnabled = !protectedPcAudioControl;
                    this.deviceSettings[this.pcAudioControlGuid] = new Setting(this.pcAudioControlGuid, pcAudioControlSettingName, pcAudioControlSettingHelp, this.pcAudioControlSettingEnabled, protectedPcAudioControl, false, true, new BoolSettingValue(pcAudioControlValue));
                    
                    // The manual audio link setting is refreshed only when the device supports its
                    // parameter, and it is then always enabled and unprotected. Otherwise the
                    // placeholder stays and UpdateSettingsGroups leaves the setting out of the
                    // softphone group.
                    if (this.device.IsParameterSupported(IDParameters.FORCED_SOFTPHONE_AUDIO_AVAILABEL))
                    {
                        bool value = this.device.GetBooleanParameter(IDParameters.FORCED_SOFTPHONE_AUDIO_AVAILABEL);
                        this.enableCommunicationLinkControlSettingEnabled = true;

                        this.deviceSettings[this.enableCommunicationLinkControlGuid] = new Setting(this.enableCommunicationLinkControlGuid, enableCommunicationLinkControlSettingName, enableCommunicationLinkControlSettingHelp, this.enableCommunicationLinkControlSettingEnabled, false, false, true, new BoolSettingValue(value));
                    }

                    #endregion

                    #region Desk Phone

                    // DESKPHONE_RINGTONE_LEVEL
                    int deskphoneRingtoneVolumeValue = this.device.GetIntegerParameter(IDParameters.DESKPHONE_RINGTONE_LEVEL);
                    bool protectedDeskphoneRingtoneVolume = this.IsParameterProtected(IDParameters.DESKPHONE_RINGTONE_LEVEL);
                    this.deskphoneRingtoneVolumeSettingEnabled = !protectedDeskphoneRingtoneVolume;
                    this.deskphoneRingtoneVolumeCanInvoke = deskphoneRingtoneVolumeValue != 0;
                    this.deviceSettings[this.deskphoneRingtoneVolumeGuid] = new Setting(this.deskphoneRingtoneVolumeGuid, deskphoneRingtoneVolumeSettingName, deskphoneRingtoneVolumeSettingHelp, this.deskphoneRingtoneVolumeSettingEnabled, protectedDeskphoneRingtoneVolume, this.deskphoneRingtoneVolumeCanInvoke, true, new ListSettingValue(new List<string>(this.deskphoneRingtoneVolumeSettingValueNames), this.deskphoneRingtoneVolumeSettingValueNames[deskphoneRingtoneVolumeValue]));

                    // OPEN_DESKPHONE_LINE_ON_UNDOCK
                    int openPhoneLineOnUndockSettingValue = this.device.GetIntegerParameter(IDParameters.OPEN_DESKPHONE_LINE_ON_UNDOCK);
                    bool protectedDeskphoneOpenPhoneLineOnUndock = this.IsParameterProtected(IDParameters.OPEN_DESKPHONE_LINE_ON_UNDOCK);
                    this.deskphoneOpenPhoneOnUndockSettingEnabled = !protectedDeskphoneOpenPhoneLineOnUndock;
                    this.deskphoneOpenLinkOnUndockInitialState = openPhoneLineOnUndockSettingValue != 0; // All non-zero values are the same to plugin
                    this.deviceSettings[this.deskphoneOpenPhoneOnUndockGuid] = new Setting(this.deskphoneOpenPhoneOnUndockGuid, deskphoneOpenPhoneOnUndockSettingName, deskphoneOpenPhoneOnUndockSettingHelp, this.deskphoneOpenPhoneOnUndockSettingEnabled, protectedDeskphoneOpenPhoneLineOnUndock, false, true, new BoolSettingValue(openPhoneLineOnUndockSettingValue != 0));

                    // DESKPHONE_WIDEBAND_AUDIO
                    bool deskphoneEnableWidebandAudioValue = this.device.GetBooleanParameter(IDParameters.DESKPHONE_WIDEBAND_AUDIO);
                    bool protectedDeskphoneEnableWidebandAudio = this.IsParameterProtected(IDParameters.DESKPHONE_WIDEBAND_AUDIO);
                    this.deskphoneEnableWidebandAudioSettingEnabled = !protectedDeskphoneEnableWidebandAudio;
                    this.deviceSettings[this.deskphoneEnableWidebandAudioGuid] = new Setting(this.deskphoneEnableWidebandAudioGuid, deskphoneEnableWidebandAudioSettingName, deskphoneEnableWidebandAudioSettingHelp, this.deskphoneEnableWidebandAudioSettingEnabled, protectedDeskphoneEnableWidebandAudio, false, true, new BoolSettingValue(deskphoneEnableWidebandAudioValue));

                    // HOOK_LIFTER_TYPE
                    int hookLifterTypeValue = this.device.GetIntegerParameter(IDParameters.HOOK_LIFTER_TYPE);
                    // When the stored type is the auto marker, the detected type is shown instead.
                    // The manual list is disabled while detection is on.
                    bool hookLifterAuto = hookLifterTypeValue == GNP_EHOOK_TYPE_AUTO;
                    if (hookLifterAuto) {
                        hookLifterTypeValue = device.GetIntegerParameter(IDParameters.DETECTED_HOOK_LIFTER_TYPE);
                    }
                    bool protectedHookLifterType = this.IsParameterProtected(IDParameters.HOOK_LIFTER_TYPE);
                    this.hookLifterSettingEnabled = !protectedHookLifterType && !hookLifterAuto;
                    // Maps the device code to its position in hookLifterSettingValues and shows
                    // the name at that position. For example, with codes {1, 2} a stored 2 shows
                    // the second name.
                    int hookLifterValueIndex = Array.IndexOf(hookLifterSettingValues, hookLifterTypeValue);
                    this.deviceSettings[this.hookLifterGuid] = new Setting(this.hookLifterGuid, hookLifterSettingName, hookLifterSettingHelp, this.hookLifterSettingEnabled, protectedHookLifterType, false, true, new ListSettingValue(new List<string>(hookLifterSettingValueNames), hookLifterSettingValueNames[hookLifterValueIndex]));

                    // The detection switch shares HOOK_LIFTER_TYPE's protection and is on exactly
                    // when the stored type is the auto marker. This entry is written even when
                    // detection is unsupported, but it is then not grouped.
                    this.autoHookLifterDetectionSettingEnabled = !protectedHookLifterType;
                    this.deviceSettings[this.autoHookLifterDetectionGuid] = new Setting(this.autoHookLifterDetectionGuid, autoHookLifterDetectionSettingName, autoHookLifterDetectionSettingHelp, this.autoHookLifterDetectionSettingEnabled, protectedHookLifterType, false, true, new BoolSettingValue(hookLifterAuto));

                    // MIC_VOLUME_ID_SILENCE
                    int micLevelValue = this.device.GetIntegerParameter(IDParameters.MIC_VOLUME_ID_SILENCE);
                    bool protectedMicLevel = this.IsParameterProtected(IDParameters.MIC_VOLUME_ID_SILENCE);
                    this.micLevelSettingEnabled = !protectedMicLevel;
                    // MIC_VOLUME_ID_SILENCE is the list index directly, 0 to 12.
                    this.deviceSettings[this.micLevelGuid] = new Setting(this.micLevelGuid, micLevelSettingName, micLevelSettingHelp, this.micLevelSettingEnabled, protectedMicLevel, false, true, new ListSettingValue(new List<string>(this.micLevelSettingValueNames), this.micLevelSettingValueNames[micLevelValue]));
                    
                    #endregion

                    // Regroup so that SettingsGroups exposes the Setting objects just created.
                    UpdateSettingsGroups();
                    Logger.Write("PRO 94X0: UpdateSettingsFromDevice done");
                }
            }
            catch (Exception e)
            {
                Logger.Write(string.Format("PRO 94X0: UpdateSettingsFromDevice exception: {0}", e));
                // Rethrown after logging so the caller sees the failure; the lock statement
                // releases the lock on the way out.
                throw;
            }
        }

        public override Boolean HasUnsavedChanges()
        {
            // True while any edit from SetSetting is still queued.
            return this.unwrittenSettingIds.Count > 0;
        }

        /// <summary>
        /// Plays a sample sound for the click tone or one of the two base ringtones. If the GUI
        /// changed that level and it has not been applied yet, the level is written first and
        /// dequeued, so the preview uses the chosen volume. Other ids do nothing. The device lock
        /// is not taken here, and exceptions are logged and rethrown.
        /// </summary>
        public override void Invoke(Guid id)
        {
            try
            {
                // Click tone
                if (id == this.clickToneLevelGuid)
                {
                    if (unwrittenSettingIds.Contains(clickToneLevelGuid))
                    {
                        ListSettingValue listValue = (ListSettingValue)this.deviceSettings[this.clickToneLevelGuid].Value;
                        // The selected name becomes its index in the fixed name array; for
                        // example, "Medium" becomes 2.
                        int setting = Array.IndexOf(this.clickToneLevelSettingValueNames, listValue.Value);
                        this.device.SetParameter(IDParameters.MULTI_ONE_NOTE_WAV, setting);
                        unwrittenSettingIds.Remove(clickToneLevelGuid);
                    }
                    // The play command is sent whether or not a write was needed.
                    this.device.SendCommand(IDParameters.MULTI_PLAY_ONENOTE);
                }

                // Base softphone ringtone
                if (id == this.softphoneRingtoneVolumeGuid)
                {
                    if (unwrittenSettingIds.Contains(softphoneRingtoneVolumeGuid))
                    {
                        ListSettingValue listValue = (ListSettingValue)this.deviceSettings[this.softphoneRingtoneVolumeGuid].Value;
                        int setting = Array.IndexOf(this.softphoneRingtoneVolumeSettingValueNames, listValue.Value);
                        this.device.SetParameter(IDParameters.SOFTPHONE_RINGTONE_LEVEL, setting);
                        unwrittenSettingIds.Remove(softphoneRingtoneVolumeGuid);
                    }
                    this.device.SendCommand(IDParameters.PLAY_SOFTPHONE_RELATED_RING);
                }

                // Base desk phone ringtone
                if (id == this.deskphoneRingtoneVolumeGuid)
                {
                    if (unwrittenSettingIds.Contains(deskphoneRingtoneVolumeGuid))
                    {
                        ListSettingValue listValue = (ListSettingValue)this.deviceSettings[this.deskphoneRingtoneVolumeGuid].Value;
                        int setting = Array.IndexOf(this.deskphoneRingtoneVolumeSettingValueNames, listValue.Value);
                        this.device.SetParameter(IDParameters.DESKPHONE_RINGTONE_LEVEL, setting);
                        unwrittenSettingIds.Remove(deskphoneRingtoneVolumeGuid);
                    }
                    this.device.SendCommand(IDParameters.PLAY_DESKPHONE_RELATED_RING);
                }
            }
            catch (Exception e)
            {
                Logger.Write(string.Format("PRO 94X0: Invoke exception: {0}", e));
                throw;
            }
        }

        /// <summary>
        /// Writes the queued edits back under the device lock in two phases. The first phase writes
        /// parameters directly; the second handles the settings that need the device idle: wireless
        /// range, hook lifter, automatic detection and preferred softphone. Most ids are dequeued
        /// right after their write, so a failure leaves that id and later ones queued. An exception
        /// is held until the cleanup in finally has run and is then rethrown; an exception raised
        /// during that cleanup replaces it.
        /// </summary>
        public override void ApplySettings()
        {
            Logger.Write(string.Format("PRO 94X0: ApplySettings - {0} changed settings", unwrittenSettingIds.Count));

            // Nothing is queued, so it returns before taking the lock.
            if (!this.HasUnsavedChanges()) return;

            lock (pluginWrapper.deviceAccessLock)
            {
                if (pluginWrapper.device == null) return;

                // Set once the idle check passes. It decides in finally whether to send
                // LEAVE_DFU_MODE or to regroup and notify.
                bool isInConfigMode = false;
                Exception savedException = null;

                try
                {
                    #region Headset

                    if (unwrittenSettingIds.Contains(toneSettingGuid))
                    {
                        var toneSetting = this.deviceSettings[this.toneSettingGuid].Value as ListSettingValue;
                        // Written as the index of the selected name in the setting's own value
                        // list; for example, "Bass" writes 1.
                        int newSetting = Array.FindIndex(toneSetting.Values.ToArray(), i => i == toneSetting.Value);
                        this.device.SetParameter(IDParameters.TONE_SETTING, newSetting);
                        unwrittenSettingIds.Remove(toneSettingGuid);
                    }

                    if (unwrittenSettingIds.Contains(voiceAnnouncementsGuid))
                    {
                        var voiceSetting = this.deviceSettings[this.voiceAnnouncementsGuid].Value as ListSettingValue;
                        // Index 0 ("English voice") writes true, and any other entry writes false.
                        bool newSetting = Array.FindIndex(voiceSetting.Values.ToArray(), i => i == voiceSetting.Value) == 0;
                        this.device.SetParameter(IDParameters.VOICE_ANNOUNCEMENTS, newSetting);
                        unwrittenSettingIds.Remove(voiceAnnouncementsGuid);
                    }

                    if (unwrittenSettingIds.Contains(intelliToneGuid))
                    {
                        var intelliToneSetting = this.deviceSettings[this.intelliToneGuid].Value as ListSettingValue;
                        int newSetting = Array.FindIndex(intelliToneSetting.Values.ToArray(), i => i == intelliToneSetting.Value);
                        this.device.SetParameter(IDParameters.MONO_PEAK_STOP_RDA, newSetting);
                        unwrittenSettingIds.Remove(intelliToneGuid);
                    }

                    if (unwrittenSettingIds.Contains(enableRingtoneInHeadsetGuid))
                    {
                        BoolSettingValue boolValue = this.deviceSettings[this.enableRingtoneInHeadsetGuid].Value as BoolSettingValue;
                        this.device.SetParameter(IDParameters.ALERT_RING_TONE_ON_HEADSET, boolValue.Value);
                        // The ring tone flag and the headset ringtone level both receive the same
                        // boolean.
                        this.device.SetParameter(IDParameters.HEADSET_RINGTONE_LEVEL, boolValue.Value);
                        unwrittenSettingIds.Remove(enableRingtoneInHeadsetGuid);
                    }

                    if (unwrittenSettingIds.Contains(enableMuteReminderGuid))
                    {
                        BoolSettingValue boolValue = this.deviceSettings[this.enableMuteReminderGuid].Value as BoolSettingValue;
                        // Enabled writes an interval of 20, and disabled writes 0.
                        this.device.SetParameter(IDParameters.HEARING_REMINDER_INTERVAL, boolValue.Value ? 20 : 0);
                        unwrittenSettingIds.Remove(enableMuteReminderGuid);
                    }

                    if (unwrittenSettingIds.Contains(enableTouchMuteControlSettingGuid))
                    {
                        BoolSettingValue value = this.deviceSettings[this.enableTouchMuteControlSettingGuid].Value as BoolSettingValue;
                        // A read-modify-write keeps the other bits of the parameter. 0xFC clears
                        // bits 0 and 1, and bit 0 is then set when enabled. For example, device
                        // value 0x07 becomes 0x04 when off and 0x05 when on.
                        int touchMuteControlValue = this.device.GetIntegerParameter(IDParameters.HEADSET_MUTE_TOUCH_CONTROL);
                        touchMuteControlValue &= 0xFC;
                        if (value.Value)
                        {
                            touchMuteControlValue |= 0x01;
                        }
                        this.device.SetParameter(IDParameters.HEADSET_MUTE_TOUCH_CONTROL, touchMuteControlValue);
                        if (this.unwrittenSettingIds.Contains(this.enableTouchMuteControlSettingGuid))
                        {
                            this.unwrittenSettingIds.Remove(this.enableTouchMuteControlSettingGuid);
                        }
                    }
                    #endregion

                    #region Base

                    // Click tone level
                    if (unwrittenSettingIds.Contains(clickToneLevelGuid))
                    {
                        ListSettingValue listValue = this.deviceSettings[this.clickToneLevelGuid].Value as ListSettingValue;
                        // Same index rule as in Invoke, but using the value list stored in the
                        // setting.
                        int newIndex = listValue.Values.IndexOf(listValue.Value);
                        this.device.SetParameter(IDParameters.MULTI_ONE_NOTE_WAV, newIndex);
                        unwrittenSettingIds.Remove(clickToneLevelGuid);
                    }
                    
                    if (unwrittenSettingIds.Contains(enableRecordingGuid))
                    {
                        BoolSettingValue boolValue = this.deviceSettings[this.enableRecordingGuid].Value as BoolSettingValue;
                        this.device.SetParameter(IDParameters.RECORDING, boolValue.Value);
                        unwrittenSettingIds.Remove(enableRecordingGuid);
                    }

                    if (unwrittenSettingIds.Contains(enableCallMergingGuid))
                    {
                        BoolSettingValue boolValue = this.deviceSettings[this.enableCallMergingGuid].Value as BoolSettingValue;
                        this.device.SetParameter(IDParameters.ENABLE_MERGING, boolValue.Value);
                        unwrittenSettingIds.Remove(enableCallMergingGuid);
                    }

                    if (unwrittenSettingIds.Contains(callPriorityGuid))
                    {
                        var listValue = this.deviceSettings[this.callPriorityGuid].Value as ListSettingValue;
                        int newIndex = listValue.Values.IndexOf(listValue.Value);
                        // Index 0, "Active call priority", writes true.
                        this.device.SetParameter(IDParameters.ACTIVE_CALL_PRIORITY_FLAG, newIndex == 0);
                        unwrittenSettingIds.Remove(callPriorityGuid);
                    }
                    
                    if (unwrittenSettingIds.Contains(enableHeadsetConferencingGuid))
                    {
                        BoolSettingValue boolValue = this.deviceSettings[this.enableHeadsetConferencingGuid].Value as BoolSettingValue;
                        this.device.SetParameter(IDParameters.ENABLE_HEADSET_CONFERING, boolValue.Value);
                        unwrittenSettingIds.Remove(enableHeadsetConferencingGuid);
                    }

                    if (unwrittenSettingIds.Contains(headsetConferencingGuid))
                    {
                        var listValue = this.deviceSettings[this.headsetConferencingGuid].Value as ListSettingValue;
                        int newIndex = listValue.Values.IndexOf(listValue.Value);
                        // Index 0, ending the conference after each call, writes true.
                        this.device.SetParameter(IDParameters.CONFIGURE_BLE, newIndex == 0);
                        unwrittenSettingIds.Remove(headsetConferencingGuid);
                    }
                    #endregion

                    #region Softphone

                    // Base softphone ringtone
                    if (unwrittenSettingIds.Contains(softphoneRingtoneVolumeGuid))
                    {
                        ListSettingValue listValue = this.deviceSettings[this.softphoneRingtoneVolumeGuid].Value as ListSettingValue;
                        int newIndex = listValue.Values.IndexOf(listValue.Value);
                        this.device.SetParameter(IDParameters.SOFTPHONE_RINGTONE_LEVEL, newIndex);
                        unwrittenSettingIds.Remove(softphoneRingtoneVolumeGuid);
                    }

                    // Open softphone line on undock
                    if (unwrittenSettingIds.Contains(openPhoneLineOnUndockGuid))
                    {
                        BoolSettingValue boolValue = this.deviceSettings[this.openPhoneLineOnUndockGuid].Value as BoolSettingValue;
                        this.device.SetParameter(IDParameters.OPEN_SOFTPHONE_LINE_ON_UNDOCK, boolValue.Value);
                        unwrittenSettingIds.Remove(openPhoneLineOnUndockGuid);
                    }

                    // Softphone wideband audio
                    if (unwrittenSettingIds.Contains(enableWidebandAudioGuid))
                    {
                        BoolSettingValue boolValue = this.deviceSettings[this.enableWidebandAudioGuid].Value as BoolSettingValue;
                        this.device.SetParameter(IDParameters.SOFTPHONE_WIDEBAND_AUDIO, boolValue.Value);
                        unwrittenSettingIds.Remove(enableWidebandAudioGuid);
                    }

                    // Comfort noise
                    if (unwrittenSettingIds.Contains(enableComfortNoiseGuid))
                    {
                        BoolSettingValue boolValue = this.deviceSettings[this.enableComfortNoiseGuid].Value as BoolSettingValue;
                        // On writes level 5 and off writes 0. Reading treats any non-zero level as
                        // on.
                        this.device.SetParameter(IDParameters.COMFORT_NOISE_LEVEL, boolValue.Value ? 5 : 0);
                        unwrittenSettingIds.Remove(enableComfortNoiseGuid);
                    }
                    
                    // PC audio control
                    if (unwrittenSettingIds.Contains(pcAudioControlGuid))
                    {
                        BoolSettingValue boolValue = this.deviceSettings[this.pcAudioControlGuid].Value as BoolSettingValue;
                        this.device.SetParameter(IDParameters.SOFTPHONE_AUDIO_CONTROL_ENABLE, boolValue.Value);
                        unwrittenSettingIds.Remove(pcAudioControlGuid);
                    }

                    // Manual PC audio control from Direct Dashboard
                    if (unwrittenSettingIds.Contains(enableCommunicationLinkControlGuid))
                    {
                        BoolSettingValue boolValue = this.deviceSettings[this.enableCommunicationLinkControlGuid].Value as BoolSettingValue;
                        this.device.SetParameter(IDParameters.FORCED_SOFTPHONE_AUDIO_AVAILABEL, boolValue.Value);
                        // The same value is also passed to SetLocalParameter for the sibling
                        // product id when the device is one of the pair.
                        if (device.ProductId == DOLPHIN_BASIC_UC_PID)
                        {
                            device.SetLocalParameter(DOLPHIN_BASIC_MS_PID, IDParameters.FORCED_SOFTPHONE_AUDIO_AVAILABEL, boolValue.Value);
                        }
                        else if (device.ProductId == DOLPHIN_BASIC_MS_PID)
                        {
                            device.SetLocalParameter(DOLPHIN_BASIC_UC_PID, IDParameters.FORCED_SOFTPHONE_AUDIO_AVAILABEL, boolValue.Value);
                        }

                        unwrittenSettingIds.Remove(enableCommunicationLinkControlGuid);
                        // The wrapper is told to show or hide the manual control to match the new
                        // value, and a change notification is raised.
                        this.pluginWrapper.ShowCommunicationLinkControl = boolValue.Value;
                        this.pluginWrapper.NotifyPropertyChanged("ShowCommunicationLinkControl");
                    }
                    #endregion

                    #region Desk Phone

                    // Base desk phone ringtone
                    if (unwrittenSettingIds.Contains(deskphoneRingtoneVolumeGuid))
                    {
                        ListSettingValue listValue = this.deviceSettings[this.deskphoneRingtoneVolumeGuid].Value as ListSettingValue;
                        int newIndex = listValue.Values.IndexOf(listValue.Value);
                        this.device.SetParameter(IDParameters.DESKPHONE_RINGTONE_LEVEL, newIndex);
                        unwrittenSettingIds.Remove(deskphoneRingtoneVolumeGuid);
                    }

                    // Open desk phone line on undock
                    if (unwrittenSettingIds.Contains(deskphoneOpenPhoneOnUndockGuid))
                    {
                        BoolSettingValue boolValue = this.deviceSettings[this.deskphoneOpenPhoneOnUndockGuid].Value as BoolSettingValue;
                        // Any non-zero device value counts as on, so the parameter is only written
                        // when the on/off state changes; this leaves an existing non-zero value
                        // untouched. On writes 0x3f. The id is dequeued in both cases.
                        if (boolValue.Value != this.deskphoneOpenLinkOnUndockInitialState)
                        {
                            // Set new value to parameter if it differs from the one we initially read from device.
                            this.device.SetParameter(IDParameters.OPEN_DESKPHONE_LINE_ON_UNDOCK, boolValue.Value ? 0x3f : 0);
                            this.deskphoneOpenLinkOnUndockInitialState = boolValue.Value;
                        }
                        unwrittenSettingIds.Remove(deskphoneOpenPhoneOnUndockGuid);
                    }

                    // Desk phone wideband audio
                    if (unwrittenSettingIds.Contains(deskphoneEnableWidebandAudioGuid))
                    {
                        BoolSettingValue boolValue = this.deviceSettings[this.deskphoneEnableWidebandAudioGuid].Value as BoolSettingValue;
                        this.device.SetParameter(IDParameters.DESKPHONE_WIDEBAND_AUDIO, boolValue.Value);
                        unwrittenSettingIds.Remove(deskphoneEnableWidebandAudioGuid);
                    }

                    // Mic level
                    if (unwrittenSettingIds.Contains(micLevelGuid))
                    {
                        ListSettingValue listValue = this.deviceSettings[this.micLevelGuid].Value as ListSettingValue;
                        int newIndex = listValue.Values.IndexOf(listValue.Value);
                        this.device.SetParameter(IDParameters.MIC_VOLUME_ID_SILENCE, newIndex);
                        unwrittenSettingIds.Remove(micLevelGuid);
                    }
                    #endregion

                    // These four settings need configuration mode. This phase is entered only if
                    // at least one of them is queued.
                    if (
                            unwrittenSettingIds.Contains(wirelessRangeGuid) ||
                            unwrittenSettingIds.Contains(preferredSoftphoneGuid) ||
                            unwrittenSettingIds.Contains(autoHookLifterDetectionGuid) ||
                            unwrittenSettingIds.Contains(hookLifterGuid)
                       )
                    {
                        // Part of settings have changed, enter configuration mode
                        Logger.Write("PRO 94X0: Entering configuration update mode");
                        // Requires DSP_IDLE. Otherwise it throws before anything in this phase is
                        // written, and these ids stay queued.
                        if (!this.device.GetBooleanParameter(IDParameters.DSP_IDLE))
                        {
                            throw new Exception("The device is not in a state where all settings can be applied. Make sure device is idle and try to apply settings again.");
                        }

                        isInConfigMode = true;
                        #region Base

                        // RF mode
                        if (unwrittenSettingIds.Contains(wirelessRangeGuid))
                        {
                            ListSettingValue listValue = (ListSettingValue)this.deviceSettings[this.wirelessRangeGuid].Value;
                            int newIndex = listValue.Values.IndexOf(listValue.Value);
                            // Stored one-based, so index 1 ("Low") writes 2.
                            this.device.SetParameter(IDParameters.CODEC_LEVEL, newIndex + 1);
                            unwrittenSettingIds.Remove(wirelessRangeGuid);
                        }

                        bool autoEhookConfigMode = false;
                        // Turning detection on writes the auto marker to HOOK_LIFTER_TYPE. Turning
                        // it off queues the hook lifter setting if it is not queued already, so
                        // the selected manual type is written below in place of the marker.
                        if (unwrittenSettingIds.Contains(autoHookLifterDetectionGuid)) {
                            var autoEhookSettingValue = this.deviceSettings[this.autoHookLifterDetectionGuid].Value as BoolSettingValue;
                            autoEhookConfigMode = autoEhookSettingValue.Value;
                            if (autoEhookConfigMode) {
                                device.SetParameter(IDParameters.HOOK_LIFTER_TYPE, GNP_EHOOK_TYPE_AUTO);
                            } else if (!unwrittenSettingIds.Contains(hookLifterGuid))
                            {
                                // We have just turned off auto eHook. Trigger a refresh to actual value
                                unwrittenSettingIds.Add(hookLifterGuid);
                            }
                            unwrittenSettingIds.Remove(autoHookLifterDetectionGuid);
                        }

                        if (unwrittenSettingIds.Contains(hookLifterGuid))
                        {
                            // Skipped when detection was just turned on, so the auto marker
                            // written above is not overwritten with a manual type.
                            if (!autoEhookConfigMode) {
                                var hookLifterTypeSetting = this.deviceSettings[this.hookLifterGuid].Value as ListSettingValue;
                                int hookLifterTypeValueIndex = hookLifterTypeSetting.Values.IndexOf(hookLifterTypeSetting.Value);
                                // The selected name's index picks the code from the parallel
                                // array; for example, the second name writes
                                // hookLifterSettingValues[1].
                                device.SetParameter(IDParameters.HOOK_LIFTER_TYPE, hookLifterSettingValues[hookLifterTypeValueIndex]);
                            }
                            unwrittenSettingIds.Remove(hookLifterGuid);
                        }

                        // Preferred softphone, must be done in configuration mode
                        if (unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                        {
                            var setting = this.deviceSettings[this.preferredSoftphoneGuid].Value as ListSettingValue;
                            // The chosen list name is mapped back to its softphone id. If two
                            // entries share a name, the first one is used.
                            var spGuid = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == setting.Value).FirstOrDefault().Id;
                            // Both the numeric preferred id and the GUID string are written. The
                            // numeric id is limited by the device's supported list, and the GUID
                            // is also passed to the sibling product id.
                            device.SetParameter(IDParameters.PREFERRED_SOFTPHONE_ID, ConvertSoftphoneGuidToPreferredSoftphoneId(spGuid, device.FirmwareVersion));
                            device.SetParameter(IDParameters.TARGET_SOFTPHONE_GUID, spGuid.ToString());
                            if (device.ProductId == DOLPHIN_BASIC_UC_PID) {
                                device.SetLocalParameter(DOLPHIN_BASIC_MS_PID, IDParameters.TARGET_SOFTPHONE_GUID, spGuid.ToString());
                            } else if (device.ProductId == DOLPHIN_BASIC_MS_PID) {
                                device.SetLocalParameter(DOLPHIN_BASIC_UC_PID, IDParameters.TARGET_SOFTPHONE_GUID, spGuid.ToString());
                            }

                            // The wrapper's focus is set to the new softphone and a change
                            // notification is raised after the writes.
                            pluginWrapper.SoftphoneInFocus = spGuid;
                            pluginWrapper.NotifyPropertyChanged("SoftphoneInFocus");
                            
                            unwrittenSettingIds.Remove(preferredSoftphoneGuid);
                        }

                        #endregion
                    }
                    Logger.Write("PRO 94X0: ApplySettings done");
                }
                catch (Exception e)
                {
                    savedException = e;
                    Logger.Write(string.Format("PRO 94X0: ApplySettings exception: {0}", e));
                }
                finally
                {
                    try
                    {
                        // After configuration mode, LEAVE_DFU_MODE is sent and the groups are not
                        // rebuilt here. Otherwise the groups are rebuilt and a Settings change is
                        // announced.
                        if (isInConfigMode)
                        {
                            Logger.Write("PRO 94X0: Leaving configuration update mode");
                            this.device.SendCommand(IDParameters.LEAVE_DFU_MODE);
                        }
                        else
                        {
                            UpdateSettingsGroups();
                            pluginWrapper.NotifyPropertyChanged("Settings");
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure during cleanup replaces any exception saved from the writes.
                        savedException = e;
                    }
                }

                // Rethrow any saved exception
                if (savedException != null)
                    throw savedException;
            }
        }

        /// <summary>
        /// For the specified setting the GUI has requested a new value.
        /// The new value is stored and the setting is queued for writing to the device.
        /// For some settings dependent settings are updated as well.
        /// </summary>
        /// <param name="id">The specified setting id</param>
        /// <param name="newValue">The new value to assign</param>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write(string.Format("PRO 94X0: Change setting {0}", id));

            // Unknown ids are logged and ignored, and they are never queued.
            if (!this.deviceSettings.ContainsKey(id))
            {
                Logger.Write(string.Format("PRO 94X0: Setting '{0}' does not exist in the plugin", id));
                return;
            }

            // Add the setting to the write queue
            if (!unwrittenSettingIds.Contains(id))
            {
                unwrittenSettingIds.Add(id);
            }

            // Always assign the new setting value
            Setting temp = this.deviceSettings[id];
            // Enabled, IsProtected, CanInvoke and the other metadata are copied from the previous
            // entry; only the value changes.
            this.deviceSettings[id] = new Setting(temp.Id, temp.Name, temp.HelpText, temp.Enabled, temp.IsProtected, temp.CanInvoke, temp.IncludeInConfigurationFile, newValue);

            if (id == this.clickToneLevelGuid)
            {
                ListSettingValue value = this.deviceSettings[this.clickToneLevelGuid].Value as ListSettingValue;
                // The new level decides whether a preview is possible: "Off" disables it and any
                // other name enables it. The entry is then rebuilt again with the new CanInvoke.
                this.clickToneLevelSettingCanInvoke = !value.Value.Equals("Off");
                this.deviceSettings[this.clickToneLevelGuid] = new Setting(temp.Id, temp.Name, temp.HelpText, temp.Enabled, temp.IsProtected, this.clickToneLevelSettingCanInvoke, temp.IncludeInConfigurationFile, newValue);
            }

            if (id == this.softphoneRingtoneVolumeGuid)
            {
                ListSettingValue value = this.deviceSettings[this.softphoneRingtoneVolumeGuid].Value as ListSettingValue;
                this.softphoneRingtoneVolumeCanInvoke = !value.Value.Equals("Off");
                this.deviceSettings[this.softphoneRingtoneVolumeGuid] = new Setting(temp.Id, temp.Name, temp.HelpText, temp.Enabled, temp.IsProtected, this.softphoneRingtoneVolumeCanInvoke, temp.IncludeInConfigurationFile, newValue);
            }

            if (id == this.deskphoneRingtoneVolumeGuid)
            {
                ListSettingValue value = this.deviceSettings[this.deskphoneRingtoneVolumeGuid].Value as ListSettingValue;
                this.deskphoneRingtoneVolumeCanInvoke = !value.Value.Equals("Off");
                this.deviceSettings[this.deskphoneRingtoneVolumeGuid] = new Setting(temp.Id, temp.Name, temp.HelpText, temp.Enabled, temp.IsProtected, this.deskphoneRingtoneVolumeCanInvoke, temp.IncludeInConfigurationFile, newValue);
            }

            if (id == this.enableHeadsetConferencingGuid)
            {
                BoolSettingValue value = this.deviceSettings[enableHeadsetConferencingGuid].Value as BoolSettingValue;
                // Switching conferencing on enables the conference mode list unless CONFIGURE_BLE
                // is protected, and switching it off disables the list. The mode's selected value
                // is kept.
                this.headsetConferencingSettingEnabled = value.Value && !IsParameterProtected(IDParameters.CONFIGURE_BLE);
                Setting setting = this.deviceSettings[this.headsetConferencingGuid];
                this.deviceSettings[this.headsetConferencingGuid] = new Setting(setting.Id, setting.Name, setting.HelpText, this.headsetConferencingSettingEnabled, setting.IsProtected, setting.CanInvoke, setting.IncludeInConfigurationFile, setting.Value);
            }

            if (id == this.autoHookLifterDetectionGuid)
            {
                BoolSettingValue value = newValue as BoolSettingValue;
                bool protectedHookLifterType = this.IsParameterProtected(IDParameters.HOOK_LIFTER_TYPE);
                // Turning automatic detection on disables the manual hook lifter list. Turning it
                // off enables the list again unless HOOK_LIFTER_TYPE is protected.
                this.hookLifterSettingEnabled = !value.Value && !protectedHookLifterType;
                Setting setting = this.deviceSettings[this.hookLifterGuid];
                this.deviceSettings[this.hookLifterGuid] = new Setting(setting.Id, setting.Name, setting.HelpText, this.hookLifterSettingEnabled, setting.IsProtected, setting.CanInvoke, setting.IncludeInConfigurationFile, setting.Value);
            }

            // Rebuild the groups so the GUI sees the replaced entries.
            this.UpdateSettingsGroups();
        }

        /// <summary>
        /// Adds ids to the channel protection list and skips duplicates; existing ids are never
        /// removed. The entries' Enabled and IsProtected flags change only on the next
        /// UpdateSettingsFromDevice.
        /// </summary>
        public override List<Int32> ProtectedParameterIds
        {
            set
            {
                foreach (Int32 parameterId in value)
                {
                    if (!this.protectedParameterIds.Contains(parameterId))
                    {
                        this.protectedParameterIds.Add(parameterId);
                    }
                }
            }
        }

        public override Boolean SupportsResetSettingsToDefaultValues
        {
            get
            {
                // Reset is offered only while the last CheckForPassword found no password.
                return !this.isPasswordProtected;
            }
        }

        /// <summary>
        /// Requires DSP_IDLE; otherwise it logs and throws. Before the factory reset it clears the
        /// manual audio link flag and the target softphone GUID, on the device and for the sibling
        /// product id. The outer catch logs only the message and rethrows.
        /// </summary>
        public override void ResetSettingsToDefaultValues()
        {
            Logger.Write("PRO 94X0: Resetting settings to default values");

            try
            {
                if (this.device.GetBooleanParameter(IDParameters.DSP_IDLE))
                {
                    device.SetParameter(IDParameters.FORCED_SOFTPHONE_AUDIO_AVAILABEL, false);
                    device.SetParameter(IDParameters.TARGET_SOFTPHONE_GUID, Guid.Empty.ToString());
                    if (device.ProductId == DOLPHIN_BASIC_UC_PID) {
                        device.SetLocalParameter(DOLPHIN_BASIC_MS_PID, IDParameters.TARGET_SOFTPHONE_GUID, Guid.Empty.ToString());
                        device.SetLocalParameter(DOLPHIN_BASIC_MS_PID, IDParameters.FORCED_SOFTPHONE_AUDIO_AVAILABEL, false);
                    }
                    else if (device.ProductId == DOLPHIN_BASIC_MS_PID) {
                        device.SetLocalParameter(DOLPHIN_BASIC_UC_PID, IDParameters.TARGET_SOFTPHONE_GUID, Guid.Empty.ToString());
                        device.SetLocalParameter(DOLPHIN_BASIC_UC_PID, IDParameters.FORCED_SOFTPHONE_AUDIO_AVAILABEL, false);
                    }

                    try
                    {
                        try {
                            // Starts the reset, then polls every 500 ms until RESET_TO_FACTORY
                            // reads non-zero. Exceptions from the write or the polling are
                            // swallowed, so a failed read ends the wait without an error.
                            this.device.SetParameter(IDParameters.RESET_TO_FACTORY, 1);
                            try {
                                do {
                                    System.Threading.Thread.Sleep(500);
                                } while (this.device.GetIntegerParameter(IDParameters.RESET_TO_FACTORY) == 0);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    finally
                    {
                        // LEAVE_DFU_MODE is sent from finally, whether or not the reset and
                        // polling succeeded.
                        this.device.SendCommand(IDParameters.LEAVE_DFU_MODE);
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
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the softphone list under the device lock, then makes sure the device's target
        /// softphone is one of the listed entries and chooses a replacement if it is not. It then
        /// rebuilds the preferred softphone setting and, if the device is idle, brings
        /// PREFERRED_SOFTPHONE_ID in line. Device errors are logged and not rethrown.
        /// </summary>
        public override List<SoftphoneInfo> AvailableSoftphones { set
        {
            lock (this.pluginWrapper.deviceAccessLock)
            {
                var receivedSoftphones = value;
                // The list is cleared and refilled in place, so the standard entry is index 0 and
                // the none entry is last, whatever the input.
                this.availableSoftphoneInfos.Clear();
                this.availableSoftphoneInfos.Add(new SoftphoneInfo { Id = standardSoftphoneGuid, Name = standardSoftphoneName });
                foreach (SoftphoneInfo softphone in receivedSoftphones)
                {
                    this.availableSoftphoneInfos.Add(softphone);
                }
                this.availableSoftphoneInfos.Add(new SoftphoneInfo { Id = noneSoftphoneGuid, Name = noneSoftphoneName });

                try
                {
                    // Both the stored GUID and the stored numeric preferred id are read; the
                    // numeric id decides later whether a write is needed.
                    string spGuidStr = device.GetStringParameter(IDParameters.TARGET_SOFTPHONE_GUID);
                    int preferredSoftphoneIdHex = device.GetIntegerParameter(IDParameters.PREFERRED_SOFTPHONE_ID);

                    // Ensure a valid selection is present
                    Guid spGuid = Guid.Empty;
                    try {
                        spGuid = new Guid(spGuidStr);
                    }
                    catch (Exception e) {
                        Logger.Write("PRO 94X0: Invalid TARGET_SOFTPHONE_GUID value - exception: " + e);
                    }
                    bool currentSoftphoneFoundInAvailableSoftphones = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).Any();
                    // Fallback order when the stored target is not listed. On an IsLyncCompliant
                    // device: the first IsLyncSoftphone entry, else standard. Otherwise: the first
                    // IsSdkSoftphone entry; else, if exactly one softphone was received and an
                    // IsLyncSoftphone entry exists, that entry; else the first received softphone
                    // that is not IsLyncSoftphone; else the IsLyncSoftphone entry or standard.
                    // With nothing received, standard. For example, received [A (IsLyncSoftphone),
                    // B] with neither marked IsSdkSoftphone on a non-compliant device yields B.
                    if (!currentSoftphoneFoundInAvailableSoftphones) {
                        var sdkSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
                        if (device.IsLyncCompliant) {
                            if (sdkSoftphone != null) {
                                spGuid = sdkSoftphone.Id;
                            } else {
                                spGuid = standardSoftphoneGuid;
                            }
                        }
                        else {
                            var pureSdkSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();
                            if (pureSdkSoftphone != null) {
                                spGuid = pureSdkSoftphone.Id;
                            }
                            else if (sdkSoftphone != null && value.Count == 1) {
                                spGuid = sdkSoftphone.Id;
                            } else if (value.Count > 0) {
                                spGuid = Guid.Empty;
                                foreach (var nextSoftphoneInfo in value) {
                                    if (!nextSoftphoneInfo.IsLyncSoftphone) {
                                        spGuid = nextSoftphoneInfo.Id;
                                        break;
                                    }
                                }
                                if (spGuid.Equals(Guid.Empty)) {
                                    if (sdkSoftphone != null) {
                                        spGuid = sdkSoftphone.Id;
                                    }
                                    else {
                                        spGuid = standardSoftphoneGuid;
                                    }
                                }
                            }
                            else {
                                spGuid = standardSoftphoneGuid;
                            }
                        }
                        // The replacement is written, and passed to the sibling product id, only
                        // in this fallback case.
                        device.SetParameter(IDParameters.TARGET_SOFTPHONE_GUID, spGuid.ToString());
                        if (device.ProductId == DOLPHIN_BASIC_UC_PID) {
                            device.SetLocalParameter(DOLPHIN_BASIC_MS_PID, IDParameters.TARGET_SOFTPHONE_GUID, spGuid.ToString());
                        }
                        else if (device.ProductId == DOLPHIN_BASIC_MS_PID) {
                            device.SetLocalParameter(DOLPHIN_BASIC_UC_PID, IDParameters.TARGET_SOFTPHONE_GUID, spGuid.ToString());
                        }
                    }
                    List<String> averageSoftphoneNames = this.availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                    SoftphoneInfo currentSoftphoneInfo = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                    string currentItemName = currentSoftphoneInfo != null ? currentSoftphoneInfo.Name : availableSoftphoneInfos[0].Name;
                    // The preferred softphone entry is rebuilt with the new list and the selected
                    // name. If the id is not listed, the first entry's name is used.
                    this.deviceSettings[this.preferredSoftphoneGuid] = new Setting(this.preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, this.preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(averageSoftphoneNames, currentItemName));
                    this.UpdateSettingsGroups();

                    int preferredSoftphoneId = ConvertSoftphoneGuidToPreferredSoftphoneId(spGuid, device.FirmwareVersion);
                    // Written only when the converted id differs from the device's and only while
                    // DSP_IDLE. LEAVE_DFU_MODE is sent after the attempt even if the write failed.
                    // When the device is busy, the difference is only logged.
                    if (preferredSoftphoneId != preferredSoftphoneIdHex) {
                        Logger.Write(string.Format("PRO 94X0: AvailableSoftphones: Changing PREFERRED_SOFTPHONE from {0} to {1}", preferredSoftphoneIdHex, preferredSoftphoneId));
                        if (device.GetBooleanParameter(IDParameters.DSP_IDLE)) {
                            try {
                                device.SetParameter(IDParameters.PREFERRED_SOFTPHONE_ID, preferredSoftphoneId);
                            }
                            catch (Exception e) {
                                Logger.Write("PRO 94X0: Exception setting PREFERRED_SOFTPHONE: " + e);
                            }
                            device.SendCommand(IDParameters.LEAVE_DFU_MODE);
                        }
                        else {
                            Logger.Write("PRO 94X0: AvailableSoftphones: Configuration mode permission denied");
                        }
                    }
                }
                catch (Exception e) {
                    Logger.Write("PRO 94X0: Exception during initialization of preferred softphone: " + e);
                }
            }
        } }

        #endregion

        #endregion

        /// <summary>
        /// Builds new SettingsGroup objects from the current deviceSettings entries, so it must run
        /// after any entry is replaced, and every key it looks up must exist. Which entries appear
        /// depends on servicePackLevel, support for FORCED_SOFTPHONE_AUDIO_AVAILABEL and
        /// supportsAutoEhookDetection. The headset ringtone switch is placed in the desk phone
        /// group, not the headset group.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            // Headset
            List<Setting> headsetSettings = new List<Setting>() {
                deviceSettings[toneSettingGuid],
                deviceSettings[voiceAnnouncementsGuid],
                deviceSettings[intelliToneGuid],
                deviceSettings[enableMuteReminderGuid],
                deviceSettings[enableTouchMuteControlSettingGuid],
            };
            // The headset group is built with SettingsGroup.SharedGroupId0 as its id rather than a
            // GUID from this class.
            this.headsetGroup = new SettingsGroup(SettingsGroup.SharedGroupId0, headsetGroupName, null, true,
                headsetSettings
                );

            // Base
            List<Setting> baseSettings = new List<Setting>() {
                deviceSettings[clickToneLevelGuid],
                deviceSettings[wirelessRangeGuid],
                deviceSettings[enableRecordingGuid]
            };

            // Above service pack 3 the base group gains merging, call priority and the
            // conferencing switch. The conference mode list is added in both branches.
            if (servicePackLevel > 3) {
                baseSettings.Add(deviceSettings[enableCallMergingGuid]);
                baseSettings.Add(deviceSettings[callPriorityGuid]);
                baseSettings.Add(deviceSettings[enableHeadsetConferencingGuid]);
                baseSettings.Add(deviceSettings[headsetConferencingGuid]);
            } else {
                baseSettings.Add(deviceSettings[headsetConferencingGuid]);
            }
            this.baseGroup = new SettingsGroup(this.baseGroupGuid, baseGroupName, null, false, baseSettings);

            // Softphone
            List<Setting> softphoneSettings = new List<Setting>() {
                deviceSettings[preferredSoftphoneGuid],
                deviceSettings[openPhoneLineOnUndockGuid],
                deviceSettings[enableWidebandAudioGuid],
                deviceSettings[softphoneRingtoneVolumeGuid]
            };
            if (servicePackLevel > 3) {
                softphoneSettings.Add(deviceSettings[enableComfortNoiseGuid]);
            }
            softphoneSettings.Add(deviceSettings[pcAudioControlGuid]);
            // Support is queried from the device each time the groups are built.
            if (device.IsParameterSupported(IDParameters.FORCED_SOFTPHONE_AUDIO_AVAILABEL))
            {
                softphoneSettings.Add(deviceSettings[enableCommunicationLinkControlGuid]);
            }
            this.softphoneGroup = new SettingsGroup(this.softphoneGroupGuid, softphoneGroupName, null, false, softphoneSettings);

            // Desk phone
            List<Setting> deskphoneSettings = new List<Setting>() { 
                deviceSettings[deskphoneEnableWidebandAudioGuid],
                deviceSettings[deskphoneRingtoneVolumeGuid]
            };
            // The detection switch is placed before the manual list only when the device reported
            // the auto protocol.
            if (supportsAutoEhookDetection) {
                deskphoneSettings.Add(deviceSettings[autoHookLifterDetectionGuid]);
                deskphoneSettings.Add(deviceSettings[hookLifterGuid]);
            } else {
                deskphoneSettings.Add(deviceSettings[hookLifterGuid]);
            }

            deskphoneSettings.Add(deviceSettings[micLevelGuid]);
            deskphoneSettings.Add(deviceSettings[enableRingtoneInHeadsetGuid]);
            deskphoneSettings.Add(deviceSettings[deskphoneOpenPhoneOnUndockGuid]);
            deskphoneGroup = new SettingsGroup(this.deskphoneGroupGuid, deskphoneGroupName, null, false, deskphoneSettings);

            // Information
            this.productInfoGroup = new SettingsGroup(this.productInfoGroupGuid, productInfoGroupName, null, false, new List<Setting>() {
                deviceSettings[audioNameGuid],
                deviceSettings[fwVersionGuid],
                deviceSettings[lyncCompliantGuid],
                deviceSettings[skuNoGuid],
                deviceSettings[dectRegionGuid],
            });
        }

        /// <summary>
        /// Maps a softphone GUID to the numeric preferred softphone id. Standard gives 255, none
        /// gives 8, a listed softphone gives its GnpPreferredSoftphoneId, and an unlisted GUID
        /// keeps 255. Any result the device did not report in supportedSoftphoneIds becomes 7. For
        /// example, with supported ids {8, 255}, a softphone whose id is 3 yields 7; with an empty
        /// list, every call yields 7.
        /// </summary>
        private int ConvertSoftphoneGuidToPreferredSoftphoneId(Guid spGuid, Version fwVersion)
        {
            var softphoneInfo = availableSoftphoneInfos.Where(si => si.Id.Equals(spGuid)).FirstOrDefault();

            int softphoneIdInt = 255;
            if (spGuid.Equals(standardSoftphoneGuid)) { // standard softphone GUID
                softphoneIdInt = 255;
            }
            else if (spGuid.Equals(noneSoftphoneGuid)) {
                softphoneIdInt = 8;
            }
            else if (softphoneInfo != null) {
                softphoneIdInt = softphoneInfo.GnpPreferredSoftphoneId;
            }

            if (!supportedSoftphoneIds.Contains(softphoneIdInt)) {
                softphoneIdInt = 7;
            }
            return softphoneIdInt;
        }

        /// <summary>
        /// A password counts as set when any byte of MCU_PASSWORD_STATUS is non-zero. If the read
        /// throws, or returns null so that the foreach throws, the device is treated as password
        /// protected and the listed parameters are disabled.
        /// </summary>
        private void CheckForPassword()
        {
            this.isPasswordProtected = false;
            try
            {
                byte[] protectedParametersBytes = this.device.GetByteArrayParameter(IDParameters.MCU_PASSWORD_STATUS);
                foreach (byte protectedParameter in protectedParametersBytes)
                {
                    if (protectedParameter != 0)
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
        /// A parameter is protected if it was given through ProtectedParameterIds, or if a password
        /// is set and it is in passwordProtectedIds. For example, 5004 counts as protected only
        /// while a password is set.
        /// </summary>
        private bool IsParameterProtected(int parameterId)
        {
            return this.protectedParameterIds.Contains(parameterId) || (this.isPasswordProtected && this.passwordProtectedIds.Contains(parameterId));
        }

        /// <summary>
        /// The comparison with 3.19.2 is inclusive: 3.19.1 gets three range levels, and 3.19.2 and
        /// later get four.
        /// </summary>
        private bool HasUltraLowWirelessRange()
        {
            return (device.FirmwareVersion >= new Version("3.19.2"));
        }


    }
}
