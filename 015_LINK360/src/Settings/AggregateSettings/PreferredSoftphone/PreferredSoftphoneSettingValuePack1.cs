/*
 * Holds the preferred-softphone choice as a list setting of display names backed by softphone
 * GUIDs, for devices where the choice is expressed through a separate proprietary-telephony on/off
 * setting. The list starts with the standard entry, and SetAvailableSoftphones adds the detected
 * softphones after it; there is no None entry, and this class never queries the device. Read
 * restores the persisted GUID and SetValue tracks whether the name changed. Write persists the
 * GUID, then sets and writes the proprietary telephony flag. SetAvailableSoftphones rebuilds the
 * list, picks a default when needed and writes it at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using PluginHelpers;
using LINK360.Settings.HidSettings.ProprietaryTelephony;
using LINK360.Settings.PluginSettingFramework;
using SettingsPersister;

namespace LINK360.Settings.AggregateSettings.PreferredSoftphone
{
    class PreferredSoftphoneSettingValuePack1 : PcSetting, IPreferredSoftphoneSettingValuePack1
    {
        #region Members
        // GUIDs for the supported SoftphoneInfos
        private readonly Guid defaultSoftphoneGuid = new Guid("00000000-0000-0000-0000-000000000000");
        private readonly Guid standardSoftphoneGuid = new Guid("BEBC2C6D-9BC7-41B8-9BFF-21E7D4298AE5");

        // the available SoftphoneInfos
        private readonly List<SoftphoneInfo> availableSoftphoneInfos;
        // product id is used to check if current version of softpohne manager is Bluetooth or SYNC
        private readonly int productId;
        // Logger
        private ILogger logger;

        // The name of the currently selcted softphone
        private string lastReadOrWrittenValue; 

        // Default, non-changeable SoftphoneInfo displayed names
        private const string standardSoftphoneName = "Standard softphone";

        /// <summary>
        /// Held as IPluginSetting so Write can call SetValue and Write on it; assigned once in the
        /// constructor.
        /// </summary>
        private readonly IPluginSetting proprietaryTelephonySetting;
        #endregion

        #region constructors
        /// <summary>
        /// The explicit cast throws InvalidCastException if the passed object does not also
        /// implement IPluginSetting. Unlike in PreferredSoftphoneSetting, RequiresConfigMode is not
        /// set here. The initial list holds only the standard entry, which is also the initial
        /// value.
        /// </summary>
        public PreferredSoftphoneSettingValuePack1(ISettingsPersister settingsPersister, IProprietaryTelephonySetting proprietaryTelephonySetting, int productId)
            : base(settingsPersister)
        {
            this.proprietaryTelephonySetting = (IPluginSetting)proprietaryTelephonySetting;
            this.productId = productId;

            SupportsResetSetting = true;
            logger = IocContainer.Container.Resolve<ILogger>();

            // Available softphone
            availableSoftphoneInfos = new List<SoftphoneInfo>
                                          {
                                              new SoftphoneInfo {Id = standardSoftphoneGuid, Name = standardSoftphoneName}
                                          };

            // Create the DevicePluginSetting
            var listSettingValue = new ListSettingValue(availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList(),
                                                        availableSoftphoneInfos[0].Name);
            // Uses the same setting GUID, title and description as PreferredSoftphoneSetting.
            DevicePluginSetting = new Setting(new Guid("956F90A5-9719-4552-B60A-460ECEAC1834"),
                                              "Preferred softphone (Bluetooth)",
                                              "The preferred softphone will automatically be used when a call is initiated using the device. Other softphones and audio applications are still usable with the device.",
                                              true,
                                              false,
                                              false,
                                              true,
                                              listSettingValue);
        }
        #endregion

        #region Reading Setting from the Receiver
        /// <summary>
        /// Only persisted state is consulted. A stored GUID string that matches no entry's
        /// Id.ToString() falls back to the first entry, the standard softphone. The result becomes
        /// the baseline for HasUnwrittenValue.
        /// </summary>
        public override IBaseSettingValue Read()
        {
            
            //Get the persisted setting value
            var persistedSettingValue = SettingsPersister.GetValue<string>(new List<string> { "preferredSoftphone" }, availableSoftphoneInfos[0].Id.ToString());
            // Attempt to find the settign based on the GUID
            var spInfo = (availableSoftphoneInfos.FirstOrDefault(s => s.Id.ToString() == persistedSettingValue));

            var spDisplayList = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();

            lastReadOrWrittenValue = spInfo == null
                                          ? availableSoftphoneInfos[0].Name
                                          : spInfo.Name;
            // Calls base.SetValue directly so the override does not recompute HasUnwrittenValue,
            // which is cleared right after.
            base.SetValue(new ListSettingValue(spDisplayList, lastReadOrWrittenValue));
            HasUnwrittenValue = false;
            return DevicePluginSetting.Value;
        }
        #endregion

        #region Writing Setting to the Receiver
        /// <summary>
        /// Marks the setting dirty only when the name differs from the last read or written one;
        /// after ResetToDefaultValue the baseline is null, so any name counts as changed.
        /// </summary>
        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            HasUnwrittenValue = (lastReadOrWrittenValue != ((ListSettingValue)newSettingValue).Value);
            base.SetValue(newSettingValue);
        }

        /// <summary>
        /// A name not in the list returns early without persisting. Persisting happens before the
        /// telephony setting is written, so a failure there leaves the stored choice and baseline
        /// updated while HasUnwrittenValue stays set.
        /// </summary>
        public override void Write()
        {
            var spName = ((ListSettingValue)DevicePluginSetting.Value).Value;
            var newSp = availableSoftphoneInfos.FirstOrDefault(s => s.Name == spName);

            if (newSp == null) return;

            var spGuid = newSp.Id;

            SettingsPersister.SetValue<string>(new List<string> { "preferredSoftphone" }, spGuid.ToString());
            SettingsPersister.Save();

            lastReadOrWrittenValue = spName;

            //update ProprietaryTelephonySetting
            proprietaryTelephonySetting.SetValue(new BoolSettingValue(ConvertSoftphoneGuidToProprietaryTelephonyControl(spGuid)));
            // The flag is true for any entry other than standard or the first Lync-flagged one,
            // and it is written immediately after being set.
            proprietaryTelephonySetting.Write();

            OnSettingValueChanged(this, DevicePluginSetting.Value);
            HasUnwrittenValue = false;
        }
        #endregion

        /// <summary>
        /// Resets only the persisted GUID; clearing the baseline makes the next SetValue mark any
        /// value as unwritten.
        /// </summary>
        public override void ResetToDefaultValue()
        {
            SettingsPersister.SetValue<string>(new List<string> { "preferredSoftphone" }, defaultSoftphoneGuid.ToString());
            SettingsPersister.Save();
            lastReadOrWrittenValue = null;
        }

        /// <summary>
        /// Follows the same rebuild and selection as
        /// PreferredSoftphoneSetting.SetAvailableSoftphones, except that no None entry is appended.
        /// A null spList throws before the try, after the list was already reduced to the standard
        /// entry.
        /// </summary>
        public void SetAvailableSoftphones(List<SoftphoneInfo> spList)
        {
            // Clear the internal list, add back the default standard one
            availableSoftphoneInfos.Clear();

            availableSoftphoneInfos.Add(new SoftphoneInfo {Id = standardSoftphoneGuid, Name = standardSoftphoneName});

            foreach (var info in spList)
            {
                availableSoftphoneInfos.Add(info);
            }

            try
            {
                //Get the device configured Softphone
                var preferredSoftphone = SettingsPersister.GetValue<string>(new List<string> { "preferredSoftphone" }, string.Empty);
                var spGuid = Guid.Empty;
                try
                {
                    // A malformed stored string throws here; the catch logs it and keeps spGuid at
                    // its initial value, so selection below still runs.
                    spGuid = new Guid(preferredSoftphone);
                }
                catch (Exception ex)
                {
                    logger.Write("LINK 360: Invalid target softphone guid - exception" + ex.Message);
                }
                if (!availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).Any())
                {
                    // For product id 0xa345 the choice is the first Lync-flagged entry or else
                    // standard. Other products prefer an SDK-flagged entry, then a lone Lync
                    // entry, then the first non-Lync detected entry; for example, spList [Lync, X]
                    // picks X.
                    var lyncInfo = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
                    //if bluetooth
                    if (productId == 0xa345)
                    {
                        if (lyncInfo != null)
                        {
                            spGuid = lyncInfo.Id;
                        }
                        else
                        {
                            spGuid = standardSoftphoneGuid;
                        }
                    }
                    else
                    {
                        var sdkInfo = availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();
                        if (sdkInfo != null)
                        {
                            spGuid = sdkInfo.Id; //using SDK softphone
                        }
                        else if (lyncInfo != null && spList.Count == 1)
                        {
                            spGuid = lyncInfo.Id; //Using Lync soft phone and Lync is not run in contextual mode. 
                        }
                        else if (spList.Count > 0) //There are many softphones being ran. Find the default one.
                        {
                            foreach (var sp in spList)
                            {
                                if (!sp.IsLyncSoftphone)
                                {
                                    spGuid = sp.Id;//using non-LN softphone
                                    break;
                                }
                            }
                            if (!availableSoftphoneInfos.Any(softphoneInfo => softphoneInfo.Id == spGuid))
                            {
                                if (lyncInfo != null)
                                {
                                    spGuid = lyncInfo.Id; //use Lync softphone
                                }
                                else
                                {
                                    spGuid = standardSoftphoneGuid;//use Standard softphone
                                }
                            }
                        }
                        else
                        {
                            spGuid = standardSoftphoneGuid; //use Standard softphone
                        }
                    }
                }

                // If spGuid matches no entry, the standard softphone at index 0 is selected.
                var newSPInfo = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                string newSPName = newSPInfo == null ? availableSoftphoneInfos[0].Name : newSPInfo.Name;

                var spDisplayList = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                var listSettingValue = new ListSettingValue(spDisplayList, newSPName);

                // Write reads the name from DevicePluginSetting, so SetValue must store it first.
                SetValue(listSettingValue);
                Write();
            }
            catch (Exception ex)
            {
                logger.Write("LINK 360: Exception during initialization of HID interface: " + ex);
            }
        }

        #region Support function to convertt from SPGuid to uint/SPName
        /// <summary>
        /// The first entry with exactly this name wins; an unknown or null name returns
        /// defaultSoftphoneGuid.
        /// </summary>
        public Guid ConvertNameToGuid(string name)
        {
            return availableSoftphoneInfos.FirstOrDefault(s => s.Name == name)?.Id ?? defaultSoftphoneGuid;
        }
        #endregion

        #region Helper functions to buid proper VP1 messages
        /// <summary>
        /// Returns true unless spGuid is the standard GUID or the Id of the first Lync-flagged
        /// entry. A detected softphone that is neither SDK nor Lync flagged also yields true, and
        /// so does an unlisted GUID. Example: standard gives false; an SDK-flagged entry gives
        /// true.
        /// </summary>
        bool ConvertSoftphoneGuidToProprietaryTelephonyControl(Guid spGuid)
        {
            var isAnSDKSoftphone = true;

            var lyncSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
            
            if (spGuid.Equals(standardSoftphoneGuid) || ((lyncSoftphone != null) && spGuid.Equals(lyncSoftphone.Id)))
            {
                isAnSDKSoftphone = false;
            }

            return isAnSDKSoftphone;
        }
        #endregion
    }
}
