/*
 * The settings of a device on USB that several families share: whether the product is the
 * Lync-optimized variant, the choice between vendor and standard HID telephony, and the preferred
 * softphone kept on the PC. A family's setting class derives from one of these in the namespace
 * its plug-in names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using PluginHelpers;
using SettingsPersister;
using UsbHidDeviceInterface;

namespace PluginSettingFramework
{
    /// <summary>"Yes" for the product ids of the Lync-optimized variants, from the product id alone.</summary>
    public abstract class LyncCompliantSettingBase : HidSetting
    {
        private readonly int[] lyncProductIds;

        protected LyncCompliantSettingBase(IUsbHidDevice usbHidDevice, params int[] lyncProductIds) : base(usbHidDevice)
        {
            this.lyncProductIds = lyncProductIds;
            IsReadOnly = true;
            DevicePluginSetting = new Setting(
                new Guid("3FCC110A-A2A4-4167-8113-A2BCDB344A54"),
                "Optimized for Microsoft Lync (USB)",
                "Shows if your device is optimized for Microsoft Lync.",
                true, false, false, false,
                new StaticTextSettingValue("No"));
        }

        public override IBaseSettingValue Read()
        {
            SetValue(new StaticTextSettingValue(lyncProductIds.Contains(UsbHidDevice.ProductId) ? "Yes" : "No"));
            return DevicePluginSetting.Value;
        }
    }

    /// <summary>
    /// Vendor (on) or standard (off) HID telephony, read from and written to a vendor button feature
    /// usage of the GN protocol collection; without that usage Read and Write leave the value.
    /// </summary>
    public abstract class ProprietaryTelephonySettingBase : HidSetting
    {
        private const int USAGE_PAGE_GN_TELEPHONY = 0xFF30;
        private const int USAGE_GN_TELEPHONY_CONTROL = 0xFFFF;
        private readonly ITopLevelCollection topLevelCollection;

        protected ProprietaryTelephonySettingBase(IUsbHidDevice usbHidDevice) : base(usbHidDevice)
        {
            DevicePluginSetting = new Setting(
                new Guid("0A72098D-330F-44B6-BD7D-FFAC4CE03A15"),
                "Proprietary telephony",
                "When proprietary telephony is enabled the device uses GN HID telephony, otherwise it uses standard HID telephony.",
                true, false, false, false,
                new BoolSettingValue(false));
            topLevelCollection = usbHidDevice?.TopLevelCollections.FirstOrDefault(x => x.MainUsagePage == 0xFF00);
        }

        private bool HasControlUsage => topLevelCollection.HasUsage(USAGE_PAGE_GN_TELEPHONY, USAGE_GN_TELEPHONY_CONTROL, UsageType.Button, ReportType.Feature);

        public override IBaseSettingValue Read()
        {
            if (HasControlUsage)
            {
                SetValue(new BoolSettingValue(topLevelCollection.GetHidButtonFeature(USAGE_PAGE_GN_TELEPHONY, USAGE_GN_TELEPHONY_CONTROL)));
                HasUnwrittenValue = false;
                OnSettingValueChanged(this, DevicePluginSetting.Value);
            }
            return DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue value)
        {
            HasUnwrittenValue = true;
            base.SetValue(value);
        }

        public override void Write()
        {
            if (HasControlUsage)
            {
                topLevelCollection.SetHidButtonFeature(USAGE_PAGE_GN_TELEPHONY, USAGE_GN_TELEPHONY_CONTROL, ((BoolSettingValue)DevicePluginSetting.Value).Value);
                HasUnwrittenValue = false;
                OnSettingValueChanged(this, DevicePluginSetting.Value);
            }
        }
    }

    /// <summary>The preferred softphone among those the Shell runs, and its Guid by its name.</summary>
    public interface ISoftphoneChoice
    {
        void SetAvailableSoftphones(List<SoftphoneInfo> softphones);

        Guid ConvertNameToGuid(string name);
    }

    /// <summary>
    /// The preferred softphone of a device on USB, as a list setting of the softphones the Shell
    /// runs, after the standard one. The choice is kept on the PC by the settings persister, and the
    /// device learns it through its proprietary-telephony flag: on for a softphone that integrates
    /// through the SDK, off for the standard or the Lync softphone. When the kept choice is not among
    /// the softphones offered, one is chosen: on a Lync-optimized device the Lync softphone, else an
    /// SDK softphone, a lone Lync softphone, or the first other one; the standard one otherwise.
    /// </summary>
    public abstract class PreferredSoftphoneSettingBase : PcSetting, ISoftphoneChoice
    {
        private const string PreferredSoftphoneKey = "preferredSoftphone";
        private const string StandardSoftphoneName = "Standard softphone";

        private readonly Guid defaultSoftphoneGuid = Guid.Empty;
        private readonly Guid standardSoftphoneGuid = new Guid("BEBC2C6D-9BC7-41B8-9BFF-21E7D4298AE5");
        private readonly List<SoftphoneInfo> availableSoftphoneInfos;
        private readonly IPluginSetting proprietaryTelephonySetting;
        private readonly bool isLyncOptimized;
        private readonly ILogger logger;
        private string lastReadOrWrittenValue;

        protected PreferredSoftphoneSettingBase(ISettingsPersister settingsPersister, IPluginSetting proprietaryTelephonySetting, IUsbHidDevice usbHidDevice,
            ILogger logger, string deviceKind, params int[] lyncProductIds)
            : base(settingsPersister)
        {
            this.proprietaryTelephonySetting = proprietaryTelephonySetting;
            this.logger = logger;
            isLyncOptimized = lyncProductIds.Contains(usbHidDevice.ProductId);
            SupportsResetSetting = true;

            availableSoftphoneInfos = new List<SoftphoneInfo> { new SoftphoneInfo { Id = standardSoftphoneGuid, Name = StandardSoftphoneName } };
            DevicePluginSetting = new Setting(
                new Guid("876C3B74-DBEE-4EB1-886E-26BAC546624F"),
                "Preferred softphone (USB)",
                "The preferred softphone will be automatically used when a call is initiated using the Fenlario " + deviceKind + ". The " + deviceKind + " will still be usable with other softphones, and audio applications.",
                true, false, false, true,
                new ListSettingValue(Names(), StandardSoftphoneName));
        }

        public override IBaseSettingValue Read()
        {
            var persisted = SettingsPersister.GetValue(new List<string> { PreferredSoftphoneKey }, standardSoftphoneGuid.ToString());
            var softphone = availableSoftphoneInfos.FirstOrDefault(s => s.Id.ToString() == persisted);
            lastReadOrWrittenValue = softphone == null ? availableSoftphoneInfos[0].Name : softphone.Name;
            base.SetValue(new ListSettingValue(Names(), lastReadOrWrittenValue));
            HasUnwrittenValue = false;
            return DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            HasUnwrittenValue = lastReadOrWrittenValue != ((ListSettingValue)newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var name = ((ListSettingValue)DevicePluginSetting.Value).Value;
            var softphone = availableSoftphoneInfos.FirstOrDefault(s => s.Name == name);
            if (softphone == null)
            {
                return;
            }

            SettingsPersister.SetValue(new List<string> { PreferredSoftphoneKey }, softphone.Id.ToString());
            SettingsPersister.Save();
            lastReadOrWrittenValue = name;

            proprietaryTelephonySetting.SetValue(new BoolSettingValue(IsSdkSoftphone(softphone.Id)));
            proprietaryTelephonySetting.Write();

            OnSettingValueChanged(this, DevicePluginSetting.Value);
            HasUnwrittenValue = false;
        }

        public override void ResetToDefaultValue()
        {
            SettingsPersister.SetValue(new List<string> { PreferredSoftphoneKey }, defaultSoftphoneGuid.ToString());
            SettingsPersister.Save();
            lastReadOrWrittenValue = null;
        }

        public void SetAvailableSoftphones(List<SoftphoneInfo> softphones)
        {
            availableSoftphoneInfos.Clear();
            availableSoftphoneInfos.Add(new SoftphoneInfo { Id = standardSoftphoneGuid, Name = StandardSoftphoneName });
            availableSoftphoneInfos.AddRange(softphones);

            try
            {
                Guid chosen;
                if (!Guid.TryParse(SettingsPersister.GetValue(new List<string> { PreferredSoftphoneKey }, string.Empty), out chosen) ||
                    availableSoftphoneInfos.All(s => s.Id != chosen))
                {
                    chosen = Choose(softphones);
                }

                var softphone = availableSoftphoneInfos.FirstOrDefault(s => s.Id == chosen) ?? availableSoftphoneInfos[0];
                SetValue(new ListSettingValue(Names(), softphone.Name));
                Write();
            }
            catch (Exception ex)
            {
                logger.Write("Exception while setting the available softphones: " + ex);
            }
        }

        public Guid ConvertNameToGuid(string name)
        {
            return availableSoftphoneInfos.FirstOrDefault(s => s.Name == name)?.Id ?? defaultSoftphoneGuid;
        }

        private Guid Choose(List<SoftphoneInfo> softphones)
        {
            var lync = softphones.FirstOrDefault(s => s.IsLyncSoftphone);
            if (isLyncOptimized)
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
            return other != null ? other.Id : lync != null ? lync.Id : standardSoftphoneGuid;
        }

        /// <summary>Off for the standard and the Lync softphone, which use standard HID telephony.</summary>
        private bool IsSdkSoftphone(Guid softphoneId)
        {
            var lync = availableSoftphoneInfos.FirstOrDefault(s => s.IsLyncSoftphone);
            return softphoneId != standardSoftphoneGuid && (lync == null || softphoneId != lync.Id);
        }

        private List<string> Names()
        {
            return availableSoftphoneInfos.Select(s => s.Name).ToList();
        }
    }
}
