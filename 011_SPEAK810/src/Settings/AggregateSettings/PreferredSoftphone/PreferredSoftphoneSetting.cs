/*
 * The preferred softphone of a speakerphone on USB, as a list setting of the softphones the Shell
 * runs, after the standard one. The choice is kept on the PC by the settings persister, and the
 * device learns it through its proprietary-telephony flag: on for a softphone that integrates
 * through the SDK, off for the standard or the Lync softphone. When the kept choice is not among
 * the softphones offered, one is chosen: on the Lync-optimized speakerphone the Lync softphone, else
 * an SDK softphone, a lone Lync softphone, or the first other one; the standard one otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using PluginHelpers;
using SettingsPersister;
using SPEAK810.Settings.HidSettings.ProprietaryTelephony;
using SPEAK810.Settings.PluginSettingFramework;
using UsbHidDeviceInterface;

namespace SPEAK810.Settings.AggregateSettings.PreferredSoftphone
{
    /// <summary>
    /// SetValue marks the setting unwritten by comparing the new name with lastReadOrWrittenValue.
    /// Read and Write clear that mark, and SetAvailableSoftphones picks a value and writes it
    /// straight away.
    /// </summary>
    internal class PreferredSoftphoneSetting : PcSetting, IPreferredSoftphoneSetting
    {
        private const string PreferredSoftphoneKey = "preferredSoftphone";
        private const string StandardSoftphoneName = "Standard softphone";

        /// <summary>The product id of the speakerphone optimized for Lync (as LyncCompliantSetting tells it).</summary>
        private const int LyncProductId = 0x2456;

        private readonly Guid defaultSoftphoneGuid = Guid.Empty;
        /// <summary>
        /// Id of the entry that the constructor and SetAvailableSoftphones always put first in
        /// availableSoftphoneInfos, so index 0 is always the standard softphone.
        /// </summary>
        private readonly Guid standardSoftphoneGuid = new Guid("BEBC2C6D-9BC7-41B8-9BFF-21E7D4298AE5");
        private readonly List<SoftphoneInfo> availableSoftphoneInfos;
        private readonly IPluginSetting proprietaryTelephonySetting;
        private readonly int productId;
        private readonly ILogger logger;
        /// <summary>
        /// Name last loaded by Read or stored by Write. It is null after ResetToDefaultValue, so
        /// the next SetValue with any name counts as unwritten.
        /// </summary>
        private string lastReadOrWrittenValue;

        public PreferredSoftphoneSetting(ISettingsPersister settingsPersister, IProprietaryTelephonySetting proprietaryTelephonySetting, IUsbHidDevice usbHidDevice)
            : base(settingsPersister)
        {
            this.proprietaryTelephonySetting = proprietaryTelephonySetting;
            productId = usbHidDevice.ProductId;
            SupportsResetSetting = true;
            logger = IocContainer.Container.Resolve<ILogger>();

            availableSoftphoneInfos = new List<SoftphoneInfo> { new SoftphoneInfo { Id = standardSoftphoneGuid, Name = StandardSoftphoneName } };
            DevicePluginSetting = new Setting(
                new Guid("876C3B74-DBEE-4EB1-886E-26BAC546624F"),
                "Preferred softphone (USB)",
                "The preferred softphone will be automatically used when a call is initiated using the Fenlario speakerphone. The speakerphone will still be usable with other softphones, and audio applications.",
                true,
                false,
                false,
                true,
                new ListSettingValue(Names(), StandardSoftphoneName));
        }

        public override IBaseSettingValue Read()
        {
            // Falls back to the standard Guid when nothing is stored. Matching compares
            // Guid.ToString text, which is also the form Write stores, and a stored id that
            // matches no entry shows as the first entry.
            var persisted = SettingsPersister.GetValue(new List<string> { PreferredSoftphoneKey }, standardSoftphoneGuid.ToString());
            var softphone = availableSoftphoneInfos.FirstOrDefault(s => s.Id.ToString() == persisted);
            lastReadOrWrittenValue = softphone == null ? availableSoftphoneInfos[0].Name : softphone.Name;
            // base.SetValue skips the override's dirty check, and the flag is cleared next because
            // the value came from storage.
            base.SetValue(new ListSettingValue(Names(), lastReadOrWrittenValue));
            HasUnwrittenValue = false;
            return DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            // Any value that is not a ListSettingValue throws InvalidCastException here. Choosing
            // the name already read or written leaves nothing to write.
            HasUnwrittenValue = lastReadOrWrittenValue != ((ListSettingValue)newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var name = ((ListSettingValue)DevicePluginSetting.Value).Value;
            // A name is matched to the first entry that carries it. A name no longer offered makes
            // Write return without persisting, notifying or clearing HasUnwrittenValue.
            var softphone = availableSoftphoneInfos.FirstOrDefault(s => s.Name == name);
            if (softphone == null)
            {
                return;
            }

            SettingsPersister.SetValue(new List<string> { PreferredSoftphoneKey }, softphone.Id.ToString());
            SettingsPersister.Save();
            lastReadOrWrittenValue = name;

            // Pushes the derived flag to the device only after the PC copy is saved. For example,
            // the standard softphone writes false and any non-Lync entry writes true.
            proprietaryTelephonySetting.SetValue(new BoolSettingValue(IsSdkSoftphone(softphone.Id)));
            proprietaryTelephonySetting.Write();

            OnSettingValueChanged(this, DevicePluginSetting.Value);
            // Cleared last, so an exception from the persister or the device write leaves the
            // setting marked unwritten.
            HasUnwrittenValue = false;
        }

        public override void ResetToDefaultValue()
        {
            // Stores the default id but leaves the shown value and the device flag as they are
            // until the next Read or Write.
            SettingsPersister.SetValue(new List<string> { PreferredSoftphoneKey }, defaultSoftphoneGuid.ToString());
            SettingsPersister.Save();
            lastReadOrWrittenValue = null;
        }

        public void SetAvailableSoftphones(List<SoftphoneInfo> softphones)
        {
            // Rebuilds the list with the standard softphone first and the caller's entries after
            // it, in their order. This runs outside the try, so a null list throws to the caller.
            availableSoftphoneInfos.Clear();
            availableSoftphoneInfos.Add(new SoftphoneInfo { Id = standardSoftphoneGuid, Name = StandardSoftphoneName });
            availableSoftphoneInfos.AddRange(softphones);

            try
            {
                Guid chosen;
                // A missing or unparsable stored value, or one naming no offered softphone, lets
                // Choose pick from the caller's list alone.
                if (!Guid.TryParse(SettingsPersister.GetValue(new List<string> { PreferredSoftphoneKey }, string.Empty), out chosen) ||
                    availableSoftphoneInfos.All(s => s.Id != chosen))
                {
                    chosen = Choose(softphones);
                }

                var softphone = availableSoftphoneInfos.FirstOrDefault(s => s.Id == chosen) ?? availableSoftphoneInfos[0];
                // Write persists the choice and sends the device flag every time a list arrives,
                // even when the stored choice is unchanged. Errors here are only logged.
                SetValue(new ListSettingValue(Names(), softphone.Name));
                Write();
            }
            catch (Exception ex)
            {
                logger.Write("SPEAK 810: Exception while setting the available softphones: " + ex);
            }
        }

        public Guid ConvertNameToGuid(string name)
        {
            // With duplicate names the first match wins, and a name that matches nothing returns
            // defaultSoftphoneGuid.
            return availableSoftphoneInfos.FirstOrDefault(s => s.Name == name)?.Id ?? defaultSoftphoneGuid;
        }

        /// <summary>
        /// Example for a non-Lync product: [Lync, X] has no SDK entry and two members, so X is
        /// chosen, while [Lync] alone gives Lync. On the Lync product, a list without a Lync entry
        /// gives the standard softphone.
        /// </summary>
        private Guid Choose(List<SoftphoneInfo> softphones)
        {
            var lync = softphones.FirstOrDefault(s => s.IsLyncSoftphone);
            if (productId == LyncProductId)
            {
                return lync != null ? lync.Id : standardSoftphoneGuid;
            }

            var sdk = softphones.FirstOrDefault(s => s.IsSdkSoftphone);
            if (sdk != null)
            {
                return sdk.Id;
            }
            if (lync != null && softphones.Count == 1)
            {
                return lync.Id;
            }
            var other = softphones.FirstOrDefault(s => !s.IsLyncSoftphone);
            // Reached only when there is no SDK entry. If every entry is a Lync softphone the
            // first of them is taken, and an empty list gives the standard softphone.
            return other != null ? other.Id : lync != null ? lync.Id : standardSoftphoneGuid;
        }

        /// <summary>Off for the standard and the Lync softphone, which use standard HID telephony.</summary>
        private bool IsSdkSoftphone(Guid softphoneId)
        {
            // Only the first Lync entry is compared, and the entries' own IsSdkSoftphone flag is
            // not read, so every other id gives true.
            var lync = availableSoftphoneInfos.FirstOrDefault(s => s.IsLyncSoftphone);
            return softphoneId != standardSoftphoneGuid && (lync == null || softphoneId != lync.Id);
        }

        private List<string> Names()
        {
            return availableSoftphoneInfos.Select(s => s.Name).ToList();
        }
    }
}
