/*
 * Holds one softphone integration's state: its chosen call-control, audio input and output devices
 * with flags for which of them the softphone supports, its current state, and its grouped
 * settings.
 */
using System;
using Shell.Domain.Types;
using Shell.Domain.Types.SoftphoneSettings;

namespace Shell.Domain.Model.SoftphoneIntegrationService {
    [Serializable()]
    public class SoftphoneIntegrationDataModel {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string SoftphoneName { get; set; }
        public bool SupportsCallControlDevice { get; set; }
        public string CallControlDevice { get; set; }
        public bool SupportsAudioInputDevice { get; set; }
        public string AudioInputDevice { get; set; }
        public bool SupportsAudioOutputDevice { get; set; }
        public string AudioOutputDevice { get; set; }
        /// <summary>
        /// Guid of the softphone in focus, kept apart from this integration's own Id.
        /// </summary>
        public Guid SoftphoneInFocus { get; set; }
        public SoftphoneIntegrationState State { get; set; }
        public SoftphoneSettingsGroup[] SoftphoneSettingGroups { get; set; }

    }
}
