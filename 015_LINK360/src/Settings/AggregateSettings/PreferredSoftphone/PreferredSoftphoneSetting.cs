/*
 * Holds the preferred-softphone choice for a device reached over a GnProtocol link, as a list
 * setting of display names backed by softphone GUIDs. The list always starts with the standard
 * entry and ends with the None entry, and SetAvailableSoftphones puts the detected softphones in
 * between. Read restores the persisted GUID and queries the device's stored byte when that GUID
 * matches no entry. SetValue only tracks whether the chosen name differs from the last read or
 * written one. Write persists the GUID and sends a matching one-byte id to the device.
 * SetAvailableSoftphones rebuilds the list, picks a default when the persisted GUID is not
 * offered, and writes it at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using GnProtocol;
using GnProtocolCommands;
using PluginHelpers;
using LINK360.Settings.PluginSettingFramework;
using SettingsPersister;

namespace LINK360.Settings.AggregateSettings.PreferredSoftphone
{
    class PreferredSoftphoneSetting : PcSetting, IPreferredSoftphoneSetting
    {
        #region Members
        // GUIDs for the supported SoftphoneInfos
        private readonly Guid defaultSoftphoneGuid = new Guid("00000000-0000-0000-0000-000000000000");
        /// <summary>
        /// Read, Write and ConvertSoftphoneGuidToPreferredSoftphoneId compare against the standard
        /// and None GUIDs, and the GUIDs are also persisted, so changing them makes previously
        /// stored choices match no entry.
        /// </summary>
        private readonly Guid  standardSoftphoneGuid = new Guid("BEBC2C6D-9BC7-41B8-9BFF-21E7D4298AE5");
        private readonly Guid noneSoftphoneGuid = new Guid("0DF82E80-5035-49C8-93C1-6FC74661CAEE");

        // the available SoftphoneInfos
        private readonly List<SoftphoneInfo> availableSoftphoneInfos;
        /// <summary>
        /// Only SetAvailableSoftphones reads productId, to choose between its two default-selection
        /// rules.
        /// </summary>
        private readonly int productId;

        // Logger
        private ILogger logger;

        // The name of the currently selcted softphone
        private string lastReadOrWrittenValue; 

        // Default, non-changeable SoftphoneInfo displayed names
        private const string noneSoftphoneName = "None (Audio only)";
        private const string standardSoftphoneName = "Standard softphone";
        #endregion

        #region bluetooth Specific Members
        // The Gn protocol stuff
        private IGnProtocol gnProtocol;
        /// <summary>
        /// Device address passed with every GnpConfigPreferredSoftphone read and write.
        /// </summary>
        private byte gnpDestinationAddress;
        #endregion

        /// <summary>
        /// Builds the initial two-entry list (standard, then None) and a setting whose current
        /// value is the standard name, so no detected softphone can be selected until
        /// SetAvailableSoftphones runs. The logger is resolved from the global container, so it
        /// must be registered before construction.
        /// </summary>
        public PreferredSoftphoneSetting(ISettingsPersister settingsPersister, IGnProtocol gnProtocol, byte gnpDestinationAddress, int productId)
            : base(settingsPersister)
        {
            // Bluetooth specific stuffs
            this.gnProtocol = gnProtocol;
            this.gnpDestinationAddress = gnpDestinationAddress;
            this.productId = productId;


            RequiresConfigMode = true;
            SupportsResetSetting = true;
            logger = IocContainer.Container.Resolve<ILogger>();

            // Available softphone
            availableSoftphoneInfos = new List<SoftphoneInfo>
                                          {
                                              new SoftphoneInfo {Id = standardSoftphoneGuid, Name = standardSoftphoneName},
                                              new SoftphoneInfo {Id = noneSoftphoneGuid, Name = noneSoftphoneName}
                                          };

            // Create the DevicePluginSetting
            var listSettingValue = new ListSettingValue(availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList(), availableSoftphoneInfos[0].Name);
            DevicePluginSetting = new Setting(new Guid("956F90A5-9719-4552-B60A-460ECEAC1834"),
                                              "Preferred softphone (Bluetooth)",
                                              "The preferred softphone will automatically be used when a call is initiated using the device. Other softphones and audio applications are still usable with the device.",
                                              true,
                                              false,
                                              false,
                                              true,
                                              listSettingValue);
        }

        #region Reading Setting from the Receiver
        /// <summary>
        /// Resolves the value in a fixed order. First it compares the persisted GUID string with
        /// each entry's Id.ToString(). If that matches nothing, it looks up the byte stored in the
        /// device. If that still gives nothing, it takes the first entry. The result becomes the
        /// baseline for HasUnwrittenValue, which is then cleared.
        /// </summary>
        public override IBaseSettingValue Read()
        {

            // The match is a string comparison, so a stored value must be in the format
            // Guid.ToString() yields, which is how Write stores it.
            var persistedSettingValue = SettingsPersister.GetValue<string>(new List<string> {"preferredSoftphone"}, availableSoftphoneInfos[0].Id.ToString());
            // Attempt to find the settign based on the GUID
            SoftphoneInfo spInfo = (availableSoftphoneInfos.FirstOrDefault(s => s.Id.ToString() == persistedSettingValue));

            var spDisplayList = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();

            if (spInfo == null)
            {
                // Null means no supported softphone was found, use the setting stored in the device

                switch (GnpConfigPreferredSoftphone.Read(gnProtocol, gnpDestinationAddress))
                {
                    case 8: // none
                        spInfo = availableSoftphoneInfos.FirstOrDefault(s => s.Id.ToString() == noneSoftphoneGuid.ToString());
                        break;

                    case 255: // Standard softphone
                        spInfo = availableSoftphoneInfos.FirstOrDefault(s => s.Id.ToString() == standardSoftphoneName.ToString());
                        break;

                    default:
                        // The value seems incorrect, force it to be Standard
                       spInfo = availableSoftphoneInfos.FirstOrDefault(s => s.Id.ToString() == standardSoftphoneName.ToString());
                        break;
                }
            }

            // If every lookup failed, the first entry's name is used, and that entry is always the
            // standard softphone, so Read never leaves the value unset.
            lastReadOrWrittenValue = spInfo == null
                                          ? availableSoftphoneInfos[0].Name
                                          : spInfo.Name;
            // Calls base.SetValue directly so this class's override does not recompute
            // HasUnwrittenValue; the flag is cleared on the next line instead.
            base.SetValue(new ListSettingValue(spDisplayList, lastReadOrWrittenValue));
            HasUnwrittenValue = false;
            return DevicePluginSetting.Value;
        }
        #endregion

        #region Writing Setting to the Receiver
        /// <summary>
        /// Marks the setting dirty only when the new name differs from the last read or written
        /// name. After ResetToDefaultValue that baseline is null, so any name counts as changed.
        /// Passing a value that is not a ListSettingValue throws InvalidCastException.
        /// </summary>
        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            HasUnwrittenValue = (lastReadOrWrittenValue != ((ListSettingValue) newSettingValue).Value);
            base.SetValue(newSettingValue);
        }

        /// <summary>
        /// Uses the name currently held in DevicePluginSetting; a name not in the list returns
        /// early, with nothing persisted and HasUnwrittenValue unchanged. The GUID is persisted and
        /// saved before the device write, so if the device write throws, the stored choice and
        /// baseline are already updated while HasUnwrittenValue stays set.
        /// </summary>
        public override void Write()
        {
            #region BT Specific Command
            var spName = ((ListSettingValue)DevicePluginSetting.Value).Value;
            var newSp = availableSoftphoneInfos.FirstOrDefault(s => s.Name == spName);

            if (newSp == null) return;

            var spGuid = newSp.Id;

            SettingsPersister.SetValue<string>(new List<string> {"preferredSoftphone"}, spGuid.ToString());
            SettingsPersister.Save();
            lastReadOrWrittenValue = spName;

            // The byte cast never truncates, because ConvertSoftphoneGuidToPreferredSoftphoneId
            // only returns 0, 7, 8 or 255.
            GnpConfigPreferredSoftphone.Write(gnProtocol, gnpDestinationAddress, (byte) ConvertSoftphoneGuidToPreferredSoftphoneId(spGuid));
            #endregion

            OnSettingValueChanged(this, DevicePluginSetting.Value);
            HasUnwrittenValue = false;
        }
        #endregion

        /// <summary>
        /// Resets only the persisted GUID and leaves the current list value as it is. Clearing the
        /// baseline makes the next SetValue mark any value as unwritten.
        /// </summary>
        public override void ResetToDefaultValue()
        {
            SettingsPersister.SetValue<string>(new List<string> {"preferredSoftphone"}, defaultSoftphoneGuid.ToString());
            SettingsPersister.Save();
            lastReadOrWrittenValue = null;
        }

        /// <summary>
        /// Rebuilds the list as standard, then spList in the given order, then None, so index 0 is
        /// always the standard entry that every fallback uses. It keeps the persisted GUID if that
        /// GUID is offered, otherwise it picks a default, then sets, writes and announces the
        /// result. Exceptions from selection or writing are logged and swallowed, leaving the
        /// rebuilt list in place. A null spList throws before the try, after the list was already
        /// cleared.
        /// </summary>
        public void SetAvailableSoftphones(List<SoftphoneInfo> spList)
        {
            // Clear the internal list, add back the default none and standard ones
            availableSoftphoneInfos.Clear();

            availableSoftphoneInfos.Add(new SoftphoneInfo { Id = standardSoftphoneGuid, Name = standardSoftphoneName});

            foreach (var info in spList)
            {
                availableSoftphoneInfos.Add(info);
            }

            availableSoftphoneInfos.Add(new SoftphoneInfo { Id = noneSoftphoneGuid, Name = noneSoftphoneName});

            try
            {
                //Get the device configured Softphone
                var preferredSoftphone = SettingsPersister.GetValue<string>(new List<string> {"preferredSoftphone"}, string.Empty);


                var spGuid = Guid.Empty;
                try
                {
                    // A malformed stored string throws here; the catch logs it and keeps spGuid at
                    // its initial value, so the default selection below still runs.
                    spGuid = new Guid(preferredSoftphone);
                }
                catch (Exception ex)
                {
                    logger.Write("LINK 360: Invalid target softphone guid - exception" + ex.Message);
                }
                // Default selection runs only when the stored GUID names no entry in the rebuilt
                // list.
                if (!availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).Any())
                {
                    // For product id 0xa345 the choice is simply the first Lync-flagged entry, or
                    // standard if there is none; SDK flags and the spList count are ignored.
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
                        // Other products prefer the first SDK-flagged entry, then a Lync entry
                        // only when it is the sole detected softphone, then the first detected
                        // entry not flagged as Lync. Example: spList [Lync, X] with no SDK flag
                        // has Count 2, so the loop picks X; spList [Lync] picks Lync; an empty
                        // spList picks standard.
                        var sdkInfo = availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();
                        if (sdkInfo != null)
                        {
                            spGuid = sdkInfo.Id; //using SDK softphone
                        }
                        else if(lyncInfo != null && spList.Count == 1)  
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

                // If spGuid matches no entry here, the first entry's name, the standard softphone,
                // is selected.
                var newSPInfo = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                string newSPName = newSPInfo == null ? availableSoftphoneInfos[0].Name : newSPInfo.Name;

                var spDisplayList = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                ListSettingValue listSettingValue = new ListSettingValue(spDisplayList, newSPName);

                // Write reads the name from DevicePluginSetting, so SetValue must store it first;
                // this order also sets HasUnwrittenValue against the old baseline.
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

        #region Helper functionto buid proper VP1 messages (workaround till cnfPreferredSoftphone api gets implemented on HID level)
        /// <summary>
        /// Maps a GUID to the one-byte device id. Standard gives 255 and None gives 8, both checked
        /// before the list is consulted. Any other listed entry gives its GnpPreferredSoftphoneId,
        /// and an unlisted GUID keeps 255. Any result outside 0, 7, 8 and 255 becomes 7; for
        /// example, an entry whose GnpPreferredSoftphoneId is 3 maps to 7.
        /// </summary>
        public int ConvertSoftphoneGuidToPreferredSoftphoneId(Guid spGuid)
        {
            var availableSoftphoneIds = new List<int>();
            availableSoftphoneIds.Add(0); //legacy
            availableSoftphoneIds.Add(7); //Connect Core Call Handler
            availableSoftphoneIds.Add(8); //No target
            availableSoftphoneIds.Add(255); //STD Computer application

            var item = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id.Equals(spGuid)).FirstOrDefault();
            int spId = 255; //default to standard softphone
            if (spGuid.Equals(standardSoftphoneGuid)) //stndard softphone
            {
                spId = 255;
            }
            else if (spGuid.Equals(noneSoftphoneGuid)) //no target
            {
                spId = 8;
            }
            else if (item != null) //any one on the list
            {
                spId = item.GnpPreferredSoftphoneId;
            }
            if (!availableSoftphoneIds.Contains(spId)) //legacy mode
            {
                spId = 7; 
            }
            return spId;
        }
        #endregion
    }
}
