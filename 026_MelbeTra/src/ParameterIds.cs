/*
 * Names the integer ids passed to the IFenlarioHidDevice get, set and command methods and reported
 * in ParameterAttributes.id. Ids sit in numeric blocks by name prefix, with gaps inside blocks, so
 * no code should loop over a range expecting every number to have a name. Each value is const, so
 * it is copied into callers at compile time, and changing a number means rebuilding every caller.
 * A named id says nothing about support: IsParameterSupported decides that for each device.
 */
namespace MelbeTra
{
	public static class ParameterIds
	{
		/// <summary>
		/// Ids 1 to 15 form the lowest block, and 11 is unnamed. USB_PRODUCT_ID (1) and
		/// GET_REAL_USB_PRODUCT_ID (12) are separate ids.
		/// </summary>
		public const int USB_PRODUCT_ID = 1;
		public const int FIRMWARE_UPDATE_MODE_USB_PID = 2;
		public const int FIRMWARE_UPDATE_PROTOCOL = 3;
		public const int AUDIO_DEVICE_NAME = 4;
		public const int CALL_STATE_FLAGS = 5;
		public const int FIRMWARE_UPDATE_CHECK_URL = 6;
		public const int FIRE_ALARM_NUMBER = 7;
		public const int FIRMWARE_UPDATE_HID_USAGE_PAGE = 8;
		public const int CONFIGURATION_TIMESTAMP = 9;
		public const int PRODUCT_VARIANT = 10;
		public const int GET_REAL_USB_PRODUCT_ID = 12;
		public const int IS_SELF_POWERED = 13;
		public const int FIRMWARE_UPDATE_DURATION_SECS = 14;
		public const int FIRMWARE_UPDATE_PROTOCOL_ID = 15;
		/// <summary>
		/// LED_ ids run from 101 to 109. Because 106 has no name, LED_RING is 107, not LED_ON_LINE
		/// + 1 = 106.
		/// </summary>
		public const int LED_OFF_HOOK = 101;
		public const int LED_MICROPHONE_MUTE = 102;
		public const int LED_MUTE_SPEAKER = 103;
		public const int LED_HOLD = 104;
		public const int LED_ON_LINE = 105;
		public const int LED_RING = 107;
		public const int LED_SPEAKER = 108;
		public const int LED_PSEUDO_OFF_HOOK = 109;
		/// <summary>
		/// TEL_ ids start at 201 but are sparse. 203, 211 to 220 and 223 to 250 are unnamed, and
		/// TEL_PSEUDO_HOOK_SWITCH sits alone at 251.
		/// </summary>
		public const int TEL_HOOK_SWITCH = 201;
		public const int TEL_PHONE_MUTE = 202;
		public const int TEL_REDIAL = 204;
		public const int TEL_VOICE_MAIL = 205;
		public const int TEL_FLASH = 206;
		public const int TEL_SPEAKER_PHONE = 207;
		public const int TEL_REJECT_CALL = 208;
		public const int TEL_ON_LINE = 209;
		public const int TEL_LINE_BUSY = 210;
		public const int TEL_RINGER = 221;
		public const int TEL_OUT_OF_RANGE = 222;
		public const int TEL_PSEUDO_HOOK_SWITCH = 251;
		/// <summary>
		/// 303 and 304 stand alone between the TEL_ and FWU_BC_OTA_ blocks.
		/// </summary>
		public const int FIRE_ALARM = 303;
		public const int SPEAKER_MUTE = 304;
		/// <summary>
		/// FWU_BC_OTA_ ids run without gaps from 400 to 407.
		/// </summary>
		public const int FWU_BC_OTA_START = 400;
		public const int FWU_BC_OTA_FLASH_ERASE_DONE = 401;
		public const int FWU_BC_OTA_WRITE_CRC = 402;
		public const int FWU_BC_OTA_WRITE_BLOCK = 403;
		public const int FWU_BC_OTA_WRITE_BLOCK_PRELOAD = 404;
		public const int FWU_BC_OTA_VERIFY_STATUS = 405;
		public const int FWU_BC_OTA_SOFTWARE_VERSION = 406;
		public const int FWU_BC_OTA_DFU_FROM_SQIF = 407;
		/// <summary>
		/// The 24xx block names only 2402, 2404, 2405, 2406 and 2408.
		/// </summary>
		public const int SIDE_TONE = 2402;
		public const int PROPRIETARY_TELEPHONY_CONTROL = 2404;
		public const int CLEAR_PAIRING_LIST = 2405;
		public const int SET_IN_PAIRING_MODE = 2406;
		public const int ENABLE_SOFTPHONE_INTEGRATION = 2408;
		/// <summary>
		/// Ids 3500 to 3513 have no gaps except 3503.
		/// </summary>
		public const int EXTENDED_FIRMWARE_VERSION = 3500;
		public const int SERIAL_NUMBER = 3501;
		public const int FIRMWARE_VERSION = 3502;
		public const int CONNECTED_HEADSET_NAME = 3504;
		public const int CONNECT_HEADSET = 3505;
		public const int DISCONNECT_HEADSET = 3506;
		public const int WIDEBAND_AUDIO = 3507;
		public const int DEVICE_TYPE = 3508;
		public const int CONNECTED_AG_NAME = 3509;
		public const int DOCKED_HEADSET_DEVICE_TYPE = 3510;
		public const int DOCKED_HEADSET_SERIAL_NUMBER = 3511;
		public const int HW_AND_CONFIG_VERSION_REQUIREMENT = 3512;
		public const int IS_HEADSET_DOCKED = 3513;
		/// <summary>
		/// Button ids do not always follow base plus button index. TAP works, since 3650 + 3 = 3653
		/// is BUTTON3_TAP_FUNCTION. PRESS does not: BUTTON0_PRESS_FUNCTION + 3 = 3673 is
		/// BUTTON0_DOWN_FUNCTION, and BUTTON3_PRESS_FUNCTION is 3677, after RESET_BUTTON_FUNCTIONS
		/// at 3676. There is no BUTTON3_DOWN_FUNCTION.
		/// </summary>
		public const int BUTTON0_TAP_FUNCTION = 3650;
		public const int BUTTON1_TAP_FUNCTION = 3651;
		public const int BUTTON2_TAP_FUNCTION = 3652;
		public const int BUTTON3_TAP_FUNCTION = 3653;
		public const int BUTTON0_PRESS_FUNCTION = 3670;
		public const int BUTTON1_PRESS_FUNCTION = 3671;
		public const int BUTTON2_PRESS_FUNCTION = 3672;
		public const int BUTTON0_DOWN_FUNCTION = 3673;
		public const int BUTTON1_DOWN_FUNCTION = 3674;
		public const int BUTTON2_DOWN_FUNCTION = 3675;
		public const int RESET_BUTTON_FUNCTIONS = 3676;
		public const int BUTTON3_PRESS_FUNCTION = 3677;
		/// <summary>
		/// Soft button ids run from 3701 to 3705, with SOFT_BUTTON_FUNCTIONS at 3703 between RIGHT_
		/// and TOP_.
		/// </summary>
		public const int LEFT_SOFT_BUTTON = 3701;
		public const int RIGHT_SOFT_BUTTON = 3702;
		public const int SOFT_BUTTON_FUNCTIONS = 3703;
		public const int TOP_SOFT_BUTTON = 3704;
		public const int BOTTOM_SOFT_BUTTON = 3705;
		/// <summary>
		/// Panic trace ids pair CLEAR with GET one apart. The pairs 3710/3711, 3712/3713 and
		/// 3714/3715 put CLEAR first, but the child address 4 pair is reversed, with GET at 3716
		/// and CLEAR at 3717. So GET = CLEAR + 1 does not hold for every pair, and in source order
		/// 3715 follows 3717.
		/// </summary>
		public const int CLEAR_PANIC_TRACE = 3710;
		public const int GET_PANIC_TRACE = 3711;
		public const int CLEAR_DOCKED_HEADSET_PANIC_TRACE = 3712;
		public const int GET_DOCKED_HEADSET_PANIC_TRACE = 3713;
		public const int CLEAR_CHILD_ADDRESS_2_PANIC_TRACE = 3714;
		public const int GET_CHILD_ADDRESS_4_PANIC_TRACE = 3716;
		public const int CLEAR_CHILD_ADDRESS_4_PANIC_TRACE = 3717;
		public const int GET_CHILD_ADDRESS_2_PANIC_TRACE = 3715;
		/// <summary>
		/// Ids 3802 to 3814 mix CHILD_ADDRESS_2, CHILD_ADDRESS_4 and DOCKED_HEADSET names. 3810 and
		/// 3811 are DOCKED_HEADSET ids lying between CHILD_ADDRESS_4 ids, and 3803, 3812 and 3813
		/// are unnamed.
		/// </summary>
		public const int CHILD_ADDRESS_2_FIRMWARE_VERSION = 3802;
		public const int CHILD_ADDRESS_4_FIRMWARE_VERSION = 3804;
		public const int CHILD_ADDRESS_4_SERIAL_NUMBER = 3805;
		public const int CHILD_ADDRESS_4_DEVICE_TYPE = 3806;
		public const int CHILD_ADDRESS_4_FIRMWARE_UPDATE_MODE_PID = 3807;
		public const int CHILD_ADDRESS_4_FIRMWARE_UPDATE_PROTOCOL_ID = 3808;
		public const int CHILD_ADDRESS_4_LANGUAGE_CODE = 3809;
		public const int DOCKED_HEADSET_FIRMWARE_VERSION = 3810;
		public const int DOCKED_HEADSET_LANGUAGE_CODE = 3811;
		public const int CHILD_ADDRESS_4_DEVICE_NAME = 3814;
		/// <summary>
		/// The 40xx block covers 4000 to 4022, with 4001, 4002, 4004 and 4005 unnamed.
		/// </summary>
		public const int HEADSET_DOCKED_EVENT = 4000;
		public const int ENTER_FIRMWARE_UPDATE_MODE = 4003;
		public const int AUTO_AUDIO_LINK = 4006;
		public const int BLUETOOTH_NAME = 4007;
		public const int BUSY_LIGHT_INDICATOR = 4008;
		public const int VOICE_PROMPTS = 4009;
		public const int ANSWER_CALL_BY_MOTION_SENSOR = 4010;
		public const int MOTION_SENSOR_ECO_MODE = 4011;
		public const int MOTION_SENSOR_ENVIRONMENTAL_MODE = 4012;
		public const int AUTO_REJECT_MOBILE_CALL = 4013;
		public const int CONTROLLER_BUSY_LIGHT_INDICATOR = 4014;
		public const int BUSY_LIGHT_STATE = 4015;
		public const int G616_SOUND_LEVEL = 4016;
		/// <summary>
		/// These three go softphone, desk phone, mobile phone. BASE_*_RINGER_VOLUME 5013 to 5015,
		/// TEST_*_RINGTONE 5039 to 5041 and ENABLE_HEADSET_RINGTONE_FOR_* 5061 to 5063 use the same
		/// order. SOFTPHONE_RINGTONE_TYPE (5071) and DESK_PHONE_RINGTONE_TYPE (5072) are separate
		/// ids from 4017 and 4018.
		/// </summary>
		public const int CURRENT_SOFTPHONE_RINGTONE_TYPE = 4017;
		public const int CURRENT_DESK_PHONE_RINGTONE_TYPE = 4018;
		public const int CURRENT_MOBILE_PHONE_RINGTONE_TYPE = 4019;
		public const int AUDIO_STREAMING = 4020;
		public const int ASSET_TAG = 4021;
		public const int ENABLE_BLUETOOTH_RADIO = 4022;
		/// <summary>
		/// BATTERY_STATUS is 4999, one below the 50xx block, so a test for ids of 5000 and up
		/// misses it.
		/// </summary>
		public const int BATTERY_STATUS = 4999;
		/// <summary>
		/// The 50xx block runs from 5000 to 5101, with 5005, 5065, 5067, 5073, 5078, 5081, 5084,
		/// 5085 and 5090 unnamed.
		/// </summary>
		public const int BATTERY_LEVEL_PCT = 5000;
		public const int BATTERY_LOW = 5001;
		public const int BATTERY_CHARGING = 5002;
		public const int BATTERY_STATE_CHANGED = 5003;
		public const int AUDIO_PROTECTION_LEVEL = 5004;
		public const int PC_WIDEBAND_AUDIO = 5006;
		public const int MOBILE_PHONE_WIDEBAND_AUDIO = 5007;
		public const int DESK_PHONE_WIDEBAND_AUDIO = 5008;
		public const int SOUND_MODE = 5009;
		public const int TOUCH_PANEL_CLICK_VOLUME = 5010;
		public const int TOUCH_PANEL_DIMMER_DELAY = 5011;
		public const int TOUCH_PANEL_BACKLIGHT_LEVEL = 5012;
		public const int BASE_SOFTPHONE_RINGER_VOLUME = 5013;
		public const int BASE_DESK_PHONE_RINGER_VOLUME = 5014;
		public const int BASE_MOBILE_PHONE_RINGER_VOLUME = 5015;
		public const int LOGIN_PASSWORD = 5016;
		public const int SOFTPHONE_PRESENT = 5017;
		public const int DESK_PHONE_PRESENT = 5018;
		public const int EHOOK_PROTOCOL = 5019;
		public const int TERMINATION_SWITCH_POSITION = 5020;
		public const int MICROPHONE_TX_GAIN = 5021;
		public const int FOCUS_CHANGE_VOICE_TAGS = 5022;
		public const int LANGUAGE_CODE = 5023;
		public const int REGION_CODE = 5024;
		public const int LANGUAGE_PACK_VERSION = 5025;
		public const int GRAPHICS_VERSION = 5026;
		public const int AVAILABLE_LANGUAGES = 5027;
		/// <summary>
		/// Each PERMISSION id at 5028 and 5030 has a COMPLETED id one above it, while 5032 to 5034
		/// have none.
		/// </summary>
		public const int CONFIGURATION_UPDATE_PERMISSION = 5028;
		public const int CONFIGURATION_UPDATE_COMPLETED = 5029;
		public const int SYSTEM_FIRMWARE_UPDATE_PERMISSION = 5030;
		public const int SYSTEM_FIRMWARE_UPDATE_COMPLETED = 5031;
		public const int BASE_STM32_FIRMWARE_UPDATE_PERMISSION = 5032;
		public const int DOCKED_HEADSET_FIRMWARE_UPDATE_PERMISSION = 5033;
		public const int BASE_BLUECORE_FIRMWARE_UPDATE_PERMISSION = 5034;
		public const int DECT_RF_POWER = 5035;
		public const int AVAILABLE_EHOOK_PROTOCOLS = 5036;
		public const int MOBILE_PHONE_PRESENT = 5037;
		public const int SETUP_WIZARD_SCOPE = 5038;
		public const int TEST_SOFTPHONE_RINGTONE = 5039;
		public const int TEST_DESK_PHONE_RINGTONE = 5040;
		public const int TEST_MOBILE_PHONE_RINGTONE = 5041;
		public const int TEST_TOUCHSCREEN_CLICK_TONE = 5042;
		public const int FWU_DETACH_BUS_REQUEST = 5043;
		public const int ENABLED_FEATURES = 5044;
		public const int AVAILABLE_FEATURES = 5045;
		public const int DECT_REGION = 5046;
		public const int RECORD_CONVERSATION = 5047;
		public const int FACTORY_DEFAULT = 5048;
		public const int ENABLE_EDR = 5049;
		public const int SKU_ID = 5050;
		public const int MUTE_REMINDER_INTERVAL = 5051;
		public const int TEST_SEQUENCE_COUNTER = 5052;
		public const int HEADSET_TEST_SEQUENCE_COUNTER = 5053;
		public const int DESK_PHONE_OFFHOOK_ON_UNDOCK = 5054;
		public const int SOFTPHONE_OFFHOOK_ON_UNDOCK = 5055;
		public const int LAST_FIRMWARE_VERSION = 5056;
		public const int PREFERRED_SOFTPHONE = 5057;
		public const int AUTO_DETECTED_EHOOK_PROTOCOL = 5058;
		public const int GET_AVAILABLE_SOFTPHONES = 5059;
		public const int SINGLE_CALL_CONFERENCE = 5060;
		public const int ENABLE_HEADSET_RINGTONE_FOR_SOFTPHONE = 5061;
		public const int ENABLE_HEADSET_RINGTONE_FOR_DESKPHONE = 5062;
		public const int ENABLE_HEADSET_RINGTONE_FOR_MOBILE = 5063;
		public const int POWER_SAVE_IDLE_TIME = 5064;
		public const int HEADSET_TOUCH_SENSOR_CONTROL = 5066;
		public const int ANC_GAIN = 5068;
		public const int CONFIG_EQUALIZER = 5069;
		public const int GET_AVAILABLE_RINGTONES = 5070;
		public const int SOFTPHONE_RINGTONE_TYPE = 5071;
		public const int DESK_PHONE_RINGTONE_TYPE = 5072;
		public const int ANNOUNCE_SECOND_INCOMING_CALL = 5074;
		/// <summary>
		/// PLAY_RINGTONE_AT_VOLUME_n is 5074 + n, so volume 3 is 5077, and 5078 is unnamed.
		/// </summary>
		public const int PLAY_RINGTONE_AT_VOLUME_1 = 5075;
		public const int PLAY_RINGTONE_AT_VOLUME_2 = 5076;
		public const int PLAY_RINGTONE_AT_VOLUME_3 = 5077;
		public const int MUSIC_MODE = 5079;
		public const int INTELLITONE_SOUND_LEVEL = 5080;
		public const int VOICE_MAIL_NUMBER = 5082;
		public const int SPEED_DIAL_NUMBER = 5083;
		public const int ENABLE_BUTTON_SOUNDS = 5086;
		public const int ENABLE_AUTO_PAIRING = 5087;
		public const int ENABLE_AUTOMATIC_RECONNECTION = 5088;
		public const int ACCEPT_INCOMING_CALL_ON_UNDOCK = 5089;
		public const int SOFTPHONE_WHITE_NOISE_LEVEL = 5091;
		public const int AUTO_ACTIVATED_CALL_ACTION = 5092;
		public const int ENABLE_BRIDGING = 5093;
		public const int ENABLE_HEADSET_CONFERENCE = 5094;
		public const int UNDOCK_OPEN_AUDIO_LINK = 5095;
		/// <summary>
		/// PLAY_FEEDBACK_TONE_AT_VOLUME_n is 5095 + n: volume 1 is 5096 and volume 3 is 5098.
		/// </summary>
		public const int PLAY_FEEDBACK_TONE_AT_VOLUME_1 = 5096;
		public const int PLAY_FEEDBACK_TONE_AT_VOLUME_2 = 5097;
		public const int PLAY_FEEDBACK_TONE_AT_VOLUME_3 = 5098;
		public const int REMOTE_NAME_UPDATE = 5099;
		/// <summary>
		/// FEATURE_KEY_0 and FEATURE_KEY_1 close the 50xx block at 5100 and 5101.
		/// </summary>
		public const int FEATURE_KEY_0 = 5100;
		public const int FEATURE_KEY_1 = 5101;
		/// <summary>
		/// Ids from 10000 to 10005 form a separate block, with 10001 unnamed.
		/// </summary>
		public const int USE_IN_BAND_RINGER = 10000;
		public const int ENABLE_CONFIGURATION_LOAD_SAVE = 10002;
		public const int IS_CALL_MANAGER_SUPPORTED = 10003;
		public const int ENABLE_LED_PSEUDO_OFF_HOOK_CONTROL = 10004;
		public const int TARGET_SOFTPHONE_GUID = 10005;
	}
}
