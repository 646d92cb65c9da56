/*
 * Lists the result codes reported with DFU notifications: 0 is success, 1 is an abort, and every
 * other value is a failure. The failures are numbered in blocks by source, so a range check can
 * tell where an error arose. The blocks run general 2 to 8, file 9 to 16, reply 17 to 18, DFU 19
 * to 34, USB 35 to 43, HCI 44 to 80, mode 81 to 85, COM 86 to 97, BCCMD 98 to 107 and BTW 108 to
 * 117.
 */
namespace DfuEngineWrapper
{
    /// <summary>
    /// Defines the DfuResultCode type.
    /// </summary>
    public enum DfuResultCode : int
    {
        /// <summary>
        /// 117 is the highest named value; casting a larger int still yields a DfuResultCode with
        /// no name, for which Enum.IsDefined returns false and ToString gives the digits.
        /// </summary>
        fail_btw_status_long = 117,
        
        fail_btw_status_short = 116,
        
        fail_btw_start_dfu = 115,
        
        fail_btw_vendor = 114,
        
        fail_btw_system = 113,
        
        fail_btw_download = 112,
        
        fail_btw_file = 111,
        
        fail_btw_busy = 110,
        
        fail_btw_not_suppored = 109,
        
        fail_btw_error = 108,
        
        fail_bccmd_unknown = 107,
        
        fail_bccmd_permission_denied = 106,
        
        fail_bccmd_error = 105,
        
        fail_bccmd_write_only = 104,
        
        fail_bccmd_read_only = 103,
        
        fail_bccmd_no_access = 102,
        
        fail_bccmd_bad_req = 101,
        
        fail_bccmd_no_value = 100,
        
        fail_bccmd_too_big = 99,
        
        fail_bccmd_no_such_varid = 98,
        
        fail_com_mismatched = 97,
        
        fail_com_buffer = 96,
        
        fail_com_long = 95,
        
        fail_com_short = 94,
        
        fail_com_timeout_rx = 93,
        
        fail_com_timeout_tx = 92,
        
        fail_com_timeout = 91,
        
        fail_com_fail = 90,
        
        fail_com_none = 89,
        
        fail_com_connect = 88,
        
        fail_com_start = 87,
        
        fail_com_open = 86,
        
        fail_mode_not_manifest = 85,
        
        fail_mode_not_dnload_idle = 84,
        
        fail_mode_not_dnload_busy = 83,
        
        fail_mode_not_idle = 82,
        
        fail_mode_no_dfu = 81,
        
        /// <summary>
        /// The HCI block is the largest, with 37 codes from fail_hci_unknown_cmd at 44 up to
        /// fail_hci_unknown at 80. Its top value is an unknown catch-all, as in the BCCMD block,
        /// where fail_bccmd_unknown is 107.
        /// </summary>
        fail_hci_unknown = 80,
        
        fail_hci_lmp_not_allowed = 79,
        
        fail_hci_lmp_error = 78,
        
        fail_hci_lmp_timeout = 77,
        
        fail_hci_role_change = 76,
        
        fail_hci_lmp_unsupported = 75,
        
        fail_hci_unspecified = 74,
        
        fail_hci_lmp_invalid = 73,
        
        fail_hci_sco_air_mode = 72,
        
        fail_hci_sco_interval = 71,
        
        fail_hci_sco_offset = 70,
        
        fail_hci_unsupported_rem = 69,
        
        fail_hci_lmp_unknown = 68,
        
        fail_hci_no_pairing = 67,
        
        fail_hci_repeated = 66,
        
        fail_hci_term_local = 65,
        
        fail_hci_term_off = 64,
        
        fail_hci_term_resource = 63,
        
        fail_hci_term_user = 62,
        
        fail_hci_invalid_params = 61,
        
        fail_hci_unsupported = 60,
        
        fail_hci_host_timeout = 59,
        
        fail_hci_host_rej_personal = 58,
        
        fail_hci_host_rej_security = 57,
        
        fail_hci_host_rej_resource = 56,
        
        fail_hci_cmd_disallowed = 55,
        
        fail_hci_acl_exists = 54,
        
        fail_hci_max_sco = 53,
        
        fail_hci_max_connect = 52,
        
        fail_hci_connect_timeout = 51,
        
        fail_hci_memory_full = 50,
        
        fail_hci_err_key_missing = 49,
        
        fail_hci_auth_fail = 48,
        
        fail_hci_page_timeout = 47,

        fail_hci_hardware_fail = 46,

        fail_hci_no_connection = 45,

        fail_hci_unknown_cmd = 44,

        fail_usb_buffer = 43,

        fail_usb_ps_read = 42,

        fail_usb_none = 41,

        fail_usb_no_dfu = 40,

        fail_usb_desc_bad = 39,

        fail_usb_desc_long = 38,

        fail_usb_desc_short = 37,

        fail_usb_id = 36,

        fail_usb_open = 35,

        /// <summary>
        /// The DFU block has its own catch-all, fail_dfu_unknown at 33, one below
        /// fail_dfu_stalledpkt at 34, so here the block's top value is not its generic code.
        /// </summary>
        fail_dfu_stalledpkt = 34,

        fail_dfu_unknown = 33,

        fail_dfu_por = 32,

        fail_dfu_usbr = 31,
        
        fail_dfu_vendor_str = 30,
        
        fail_dfu_vendor_num = 29,
        
        fail_dfu_firmware = 28,
        
        fail_dfu_not_done = 27,
        
        fail_dfu_address = 26,
        
        fail_dfu_verify = 25,
        
        fail_dfu_prog = 24,
        
        fail_dfu_check_erased = 23,
        
        fail_dfu_erase = 22,
        
        fail_dfu_write = 21,
        
        fail_dfu_file = 20,
        
        fail_dfu_target = 19,
        
        fail_reply_long = 18,
        
        fail_reply_short = 17,
        
        fail_file_product = 16,
        
        fail_file_vendor = 15,
        
        fail_file_crc = 14,
        
        fail_file_read = 13,
        
        fail_file_suffix = 12,
        
        fail_file_short = 11,
        
        fail_file_open = 10,
        
        fail_file_create = 9,
        
        fail_no_download = 8,
        
        fail_no_upload = 7,
        
        fail_no_transport = 6,
        
        fail_exception = 5,
        
        fail_os = 4,
        
        fail_unimplemented = 3,
        
        fail_unknown = 2,
        
        /// <summary>
        /// aborted is the only nonzero code without the fail_ prefix, so a failure test written as
        /// result != success also counts an abort.
        /// </summary>
        aborted = 1,
        
        /// <summary>
        /// Zero is the enum's default value, so an uninitialized DfuResultCode field reads as
        /// success.
        /// </summary>
        success = 0,

        // The names the updaters use.
        Success = success,
        /// <summary>
        /// Success and DeviceResultSuccess are aliases for 0 and compare equal to success; ToString
        /// on 0 may return any of the three names.
        /// </summary>
        DeviceResultSuccess = success,
    }
}
