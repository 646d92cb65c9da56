/*
 * Holds the application's runtime settings. Startup values come from the app config file and the
 * command line, and persisted values are read and written through IGeneralSettingsAccess as
 * name/type/string-value records. The class also fronts the cached-device repository, converting
 * between CachedDevice entities and CachedDeviceDto objects and re-raising the repository's add,
 * delete and update notifications as DTO events. The constructor fixes the order of work:
 * config-file overrides, then a possible rewrite of all stored settings, then loading update info
 * and general settings into properties. Two lock objects separate settings access from device
 * access, and every event is raised after its lock is released.
 */
namespace Shell.Domain.Model.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Reflection;
    using System.Globalization;
    using Microsoft.Practices.EnterpriseLibrary.Logging;

    using Shell.Domain.Model.Configuration.DataTransferObjecs;
    using Shell.Domain.Model.Configuration.Repository;

    /// <summary> A configuration. </summary>
    public class Configuration : IConfiguration
    {
        #region Fields

        /// <summary>
        /// Each key names one persisted GeneralSetting record. The nine names here match
        /// NUMBER_OF_GENERAL_SETTINGS, which the constructor uses to decide whether stored settings
        /// must be rewritten.
        /// </summary>
        private const string SHOW_DASHBOARD_SETTING_NAME = "ShowMiniMenu";
        private const string AUTO_CHECK_FOR_UPDATES_SETTING_NAME = "AutoCheckForUpdates";
        private const string PRESENCE_SETTING_NAME = "Presence";
        private const string INTRO_SHOWN_FOR_VERSION_SETTING_NAME = "IntroShownForVersion";
        private const string DIRECT_IS_UPDATE_AVAILABLE_SETTING_NAME = "DirectUpdateAvailable";
        private const string DIRECT_DOWNLOAD_URL_SETTING_NAME = "DirectDownloadUrl";
        private const string DIRECT_RELEASE_NOTE_URL_SETTING_NAME = "DirectReleaseNoteUrl";
        private const string DIRECT_LAST_UPDATE_CHECK_NAME = "LastUpdateCheckUTC";
        private const string DIRECT_LATEST_VERSION_SETTING_NAME = "DirectLatestVersion";
        /// <summary>
        /// Type tags written into the Type field of new records. Reads never check them; each
        /// reader parses the Value string itself.
        /// </summary>
        private const string TYPE_BOOL = "Bool";
        private const string TYPE_VERSION = "Version";
        private const string TYPE_URL = "Url";
        private const string TYPE_DATETIME = "DateTime";
        /// <summary>
        /// Stored booleans are compared by exact, case-sensitive string against "True". These match
        /// bool.ToString(), which SaveDirectUpdateInfo uses directly. Any other stored text, such
        /// as "true", reads as false.
        /// </summary>
        private const string VALUE_TRUE = "True";
        private const string VALUE_FALSE = "False";
        /// <summary>
        /// The constructor compares this against the number of records returned by GetAll(). Any
        /// other count, including zero or a null result, triggers the default-settings rewrite, so
        /// adding a setting name means raising this number.
        /// </summary>
        private const int NUMBER_OF_GENERAL_SETTINGS = 9;

        /// <summary>
        /// Persistent store for named settings. It is shared by general settings and update info,
        /// and all access goes through generalSettingsLockObject.
        /// </summary>
        private IGeneralSettingsAccess generalSettings;
        /// <summary>
        /// Persistent store for cached devices. Its change notifications are forwarded as DTO
        /// events.
        /// </summary>
        private ICachedDeviceAccess cachedDevices;

        /// <summary>
        /// Guards generalSettings and the setting properties. The private save methods are called
        /// while this lock is already held; that works because C# lock is reentrant on the same
        /// thread.
        /// </summary>
        private object generalSettingsLockObject;
        /// <summary>
        /// Guards cachedDevices and all entity-to-DTO conversion of devices.
        /// </summary>
        private object cachedDevicesLockObject;
        #endregion

        #region Events
        /// <summary> Event queue for all listeners interested in ConfigurationChanged events. </summary>
        public event ConfigurationChangedHandler ConfigurationChanged = delegate {};

        /// <summary> Event queue for all listeners interested in CachedDeviceAdded events. </summary>
        public event CachedDeviceChangedHandler CachedDeviceAdded = delegate { };

        /// <summary> Event queue for all listeners interested in CachedDeviceDeleted events. </summary>
        public event CachedDeviceChangedHandler CachedDeviceDeleted = delegate { };

        /// <summary> Event queue for all listeners interested in CachedDeviceUpdated events. </summary>
        public event CachedDeviceChangedHandler CachedDeviceUpdated = delegate { };

        /// <summary>
        /// Every event starts with an empty delegate, so raising it with no subscribers does not
        /// throw a NullReferenceException.
        /// </summary>
        public event DirectUpdateInfoChangedHandler DirectUpdateInfoChanged = delegate { };
        #endregion

        #region Constructor and Destructor

        /// <summary>
        /// Constructor to hook the properties/events of the configuration manager component in to
        /// the application configuration.
        /// </summary>
        public Configuration(IGeneralSettingsAccess generalSettings, ICachedDeviceAccess cachedDevices)
        {
            // The locks are created first, because the load and save calls later in the
            // constructor take them.
            this.generalSettingsLockObject = new object();
            this.cachedDevicesLockObject = new object();

            // Both repositories are stored before any method that reads them runs. A null argument
            // fails later, when GetAll() or the event subscriptions are reached.
            this.generalSettings = generalSettings;
            this.cachedDevices = cachedDevices;

            // Default values
            DirectUpdateInfo = new DirectUpdateInfoDto();

            // Override from config file
            var visible = ConfigurationManager.AppSettings.Get("Visible");
            // A key that is missing or empty leaves the property at false. Convert.ToBoolean
            // accepts only "true" or "false" (any case, surrounding spaces allowed) and throws
            // FormatException for other text, which would abort construction.
            if (!string.IsNullOrEmpty(visible))
            {
                Visible = Convert.ToBoolean(visible);
            }

            // When true, LoadGeneralSettings forces AutoCheckForUpdates to false whatever is
            // stored.
            var xpressDeployed = ConfigurationManager.AppSettings.Get("XpressDeployed");
            if (!string.IsNullOrEmpty(xpressDeployed))
            {
                XpressDeployed = Convert.ToBoolean(xpressDeployed);
            }

            // Read-only for the process lifetime, since the setter is private and only the
            // constructor sets it.
            var showExceptions = ConfigurationManager.AppSettings.Get("ShowExceptions");
            if (!string.IsNullOrEmpty(showExceptions))
            {
                ShowExceptions = Convert.ToBoolean(showExceptions);
            }

            TimeSpan updateCheckInterval;
            // The value is parsed with en-US rules. For example, "1.00:00:00" gives one day and
            // "04:00:00" gives four hours. If the key is missing or unparsable,
            // UpdateCheckInterval stays TimeSpan.Zero.
            if (TimeSpan.TryParse(ConfigurationManager.AppSettings.Get("UpdateCheckInterval"), new CultureInfo("en-US"), out updateCheckInterval))
            {
                UpdateCheckInterval = updateCheckInterval;
            }

            // Override from first launch
            // Read settings and ensure default settings
            var existingSettings = generalSettings.GetAll();
            
			// has been added extra settings??
            if (existingSettings == null || existingSettings.Length != NUMBER_OF_GENERAL_SETTINGS)
            {
                // This block runs when the stored record count is not exactly nine, for example on
                // first launch. It rewrites every setting while keeping any value already stored,
                // and the config-file defaults apply only to names that have no record yet.
                bool defaultShowDashboard = false;
                // The config key is DefaultShowDashboard, but the stored key is ShowMiniMenu; both
                // feed ShowDashboard.
                var showDashboard = ConfigurationManager.AppSettings.Get("DefaultShowDashboard");
                if (!string.IsNullOrEmpty(showDashboard))
                {
                    defaultShowDashboard = Convert.ToBoolean(showDashboard);
                }

                bool defaultEnablePresence = false;
                var enablePresence = ConfigurationManager.AppSettings.Get("DefaultEnablePresence");
                if (!string.IsNullOrEmpty(enablePresence))
                {
                    defaultEnablePresence = Convert.ToBoolean(enablePresence);
                }
                
                // Update info is loaded into DirectUpdateInfo first, so the forced save below
                // writes back the stored values instead of overwriting them with the empty
                // defaults.
                this.LoadApplicationUpdateInfo();

                // Is new installation need to save in storage
                DirectUpdateInfoDto defaultDirectUpdateInfoSetup = new DirectUpdateInfoDto()
                {
                    DownloadUrl = this.DirectUpdateInfo.DownloadUrl,
                    LatestVersion = this.DirectUpdateInfo.LatestVersion,
                    IsUpdateAvailable = this.DirectUpdateInfo.IsUpdateAvailable,
                    ReleaseNoteUrl = this.DirectUpdateInfo.ReleaseNoteUrl,
                    LastCheckUtc = this.DirectUpdateInfo.LastCheckUtc
                };
                // forceWrite makes all five update-info records exist afterwards, even when their
                // values are null, and raises DirectUpdateInfoChanged.
                this.SaveDirectUpdateInfo(defaultDirectUpdateInfoSetup, true);


                // A missing or unparsable intro version falls back to 0.0.0.1. This is the same
                // fallback LoadGeneralSettings uses, so both paths agree.
                var storedIntro = this.generalSettings.GetGeneralSetting(INTRO_SHOWN_FOR_VERSION_SETTING_NAME);
                Version storedIntroVersion;
                if (storedIntro == null || !Version.TryParse(storedIntro.Value, out storedIntroVersion))
                {
                    storedIntroVersion = new Version(0, 0, 0, 1);
                }

                // AutoCheckForUpdates defaults to true when no record exists. The other two
                // booleans take the config-file defaults read above.
                GeneralSettingsDto defaultSettings = new GeneralSettingsDto()
                {
                    ShowDashboard = this.GetStoredBool(SHOW_DASHBOARD_SETTING_NAME, defaultShowDashboard),
                    AutoCheckForUpdates = this.GetStoredBool(AUTO_CHECK_FOR_UPDATES_SETTING_NAME, true),
                    EnablePresence = this.GetStoredBool(PRESENCE_SETTING_NAME, defaultEnablePresence),
                    IntroShownForVersion = storedIntroVersion
                };
                // Force-writes all four general settings and updates the properties. The private
                // overload is needed because the public one skips values equal to the current
                // properties, and on a fresh store those are still false.
                this.SaveGeneralSettings(defaultSettings, true);
            }

            // Runs on every start, whatever the record count, so update info is current even when
            // the block above was skipped. On a first launch it therefore runs twice.
            LoadApplicationUpdateInfo();

            // Hook up device repository events
            cachedDevices.DeviceAdded += this.OnDeviceAdded;
            // Subscriptions are made before settings are loaded. Device events raised from now on
            // reach the handlers below and are re-raised as DTO events.
            cachedDevices.DeviceDeleted += this.OnDeviceDeleted;
            cachedDevices.DeviceUpdated += this.OnDeviceUpdated;

            // Applies the Visible and XpressDeployed overrides on top of the stored values and
            // raises ConfigurationChanged.
            LoadGeneralSettings();

            // Tracking the first settings to be shared before of HIDHost.Start
            Logger.Write(string.Format("[Track:Setting: Direct Dashboard.{0}]", ShowDashboard ? "On" : "Off"), "RI");
            Logger.Write(string.Format("[Track:Setting: Presence.{0}]", EnablePresence ? "On" : "Off"), "RI");
            Logger.Write(string.Format("[Track:Setting: Update Notifications.{0}]", AutoCheckForUpdates ? "On" : "Off"), "RI");

            // The array also holds the executable path. That entry, like every other unrecognised
            // argument, falls to the default case.
            var cargs = Environment.GetCommandLineArgs();
            foreach(var arg in cargs)
            {
                // Both flags are only ever switched on here. Without the arguments they stay false
                // for the process lifetime.
                switch(arg)
                {
                    case "/nopwd":
                    case "--remove-passwords":
                        EnableResetDevicePassword = true;
                        break;
                    case "/allsoftphones":
                        AllSoftphoneIntegrations = true;
                        break;
                    default:
                        break;
                }
            }
        }

        #endregion

        #region Properties and Fields

        /// <summary>
        ///  Gets the name of the product as a string
        /// </summary>
        /// <value>
        /// The name of the product
        /// </value>
        public string ProductName
        {
            // Comes from the assembly's resources, not from stored settings.
            get { return Shell.Properties.Resources.APPLICATION_NAME; }
        }
        
        /// <summary>
        /// Gets the product version of this application product
        /// </summary>
        public Version ProductVersion
        {
            // The version of the assembly holding this class. LoadApplicationUpdateInfo compares
            // the stored latest version against it.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        /// <summary>
        /// Are all settings visible ?
        /// </summary>
        public bool Visible
        {
            // Set only from the "Visible" app setting. When false, LoadGeneralSettings forces
            // ShowDashboard to false.
            get; private set;
        }

        /// <summary>
        /// Determines if the soft phone plugins are deployed via installation, and thereby can not be handled from within the application
        /// </summary>
        public bool XpressDeployed
        {
            get; private set;
        }

        /// <summary>
        /// Property that determines if other Exceptions than Hid Exceptions should be shown or not.
        /// </summary>
        public bool ShowExceptions
        {
            get; private set;
        }

        /// <summary>
        /// Determines if the Direct Dashboard should be shown on startup or not. This value comes from the configuration, but is only read on startup
        /// </summary>
        public bool ShowDashboard
        {
            // Can differ from the stored value: LoadGeneralSettings sets it false when Visible is
            // false, while SaveGeneralSettings sets it from the DTO without that check.
            get; private set;
        }

        /// <summary>
        /// Determines if device passwords should be reset at startup
        /// </summary>
        public bool EnableResetDevicePassword
        {
            // Set true only by the /nopwd or --remove-passwords command-line argument.
            get;
            private set;
        }

        /// <summary>
        /// Determines if the soft phones should launch all integration parts, instead of just launch the most recently used integration part
        /// </summary>
        public bool AllSoftphoneIntegrations
        {
            // Set true only by the /allsoftphones command-line argument.
            get;
            private set;
        }

        /// <summary>
        /// Determines whether auto check for updates is enabled or not
        /// </summary>
        public bool AutoCheckForUpdates
        {
            // Forced false by LoadGeneralSettings when XpressDeployed is true. Otherwise it
            // follows the stored value.
            get;
            private set;
        }

        /// <summary>
        /// Determines how often RalmeVex should check for updates
        /// </summary>
        public TimeSpan UpdateCheckInterval
        {
            // TimeSpan.Zero unless the UpdateCheckInterval app setting parsed successfully.
            get;
            private set;
        }

        /// <summary>
        /// Determines if presence should be enabled or not. This value comes from the persisted settings
        /// </summary>
        public bool EnablePresence
        {
            get;
            private set;
        }

        /// <summary>
        /// Version of RalmeVex that the intro was shown for
        /// </summary>
        public Version IntroShownForVersion
        {
            get;
            private set;
        }

        /// <summary>
        ///  Get value for update information
        /// </summary>
        public DirectUpdateInfoDto DirectUpdateInfo
        {
            // One instance for the object's lifetime. Load and save methods change its properties
            // in place, so callers holding this reference see later changes.
            get;
            private set;
        }
        #endregion

        /// <summary>
        /// The Load method loads and caches settings from storage.
        /// </summary>
        public void LoadGeneralSettings()
        {
            // Each property keeps its previous value when its record is missing, except
            // IntroShownForVersion, which falls back to 0.0.0.1.
            lock (this.generalSettingsLockObject)
            { 
                // The stored ShowMiniMenu value is ignored entirely when settings are not visible.
                if (!this.Visible)
                {
                    this.ShowDashboard = false;
                }
                else
                {
                    // When Visible is true but no record exists, ShowDashboard keeps whatever
                    // value it already had.
                    var direcDashboard = this.generalSettings.GetGeneralSetting(SHOW_DASHBOARD_SETTING_NAME);
                    if (direcDashboard != null)
                    {
                        this.ShowDashboard = direcDashboard.Value == VALUE_TRUE;
                    }
                }

                // An XpressDeployed install never auto-checks, even if true is stored.
                if (this.XpressDeployed)
                {
                    this.AutoCheckForUpdates = false;
                }
                else
                {
                    var autoCheckForUpdates = this.generalSettings.GetGeneralSetting(AUTO_CHECK_FOR_UPDATES_SETTING_NAME);
                    if (autoCheckForUpdates != null)
                    {
                        this.AutoCheckForUpdates = autoCheckForUpdates.Value == VALUE_TRUE;
                    }
                }

                var presence = this.generalSettings.GetGeneralSetting(PRESENCE_SETTING_NAME);
                if (presence != null)
                {
                    this.EnablePresence = presence.Value == VALUE_TRUE;
                }

                var introShownForVersion = this.generalSettings.GetGeneralSetting(INTRO_SHOWN_FOR_VERSION_SETTING_NAME);
                if (introShownForVersion != null)
                {
                    Version version;
                    bool isValid = Version.TryParse(introShownForVersion.Value, out version);
                    this.IntroShownForVersion = isValid ? version : new Version(0, 0, 0, 1);
                }
                else
                {
                    this.IntroShownForVersion = new Version(0, 0, 0, 1);
                }
            }

            // Raised after the lock is released, so handlers can call back into this object
            // without holding it.
            this.ConfigurationChanged();
        }

        /// <summary>
        /// The save method saves settings to storage.
        /// </summary>
        /// <param name="gsDto">DTO containing configuration that needs to be saved</param>
        public void SaveGeneralSettings(GeneralSettingsDto gsDto)
        {
            // The public path writes only the values that differ from the current properties.
            this.SaveGeneralSettings(gsDto, false);
        }

        /// <summary>
        /// Returns defaultValue only when no record exists. An existing record with any text other
        /// than "True" yields false, not the default.
        /// </summary>
        private bool GetStoredBool(string name, bool defaultValue)
        {
            var setting = this.generalSettings.GetGeneralSetting(name);
            return setting == null ? defaultValue : setting.Value == VALUE_TRUE;
        }


        /// <summary>
        /// Each of the four settings follows the same pattern: skip it unless it changed or
        /// forceWrite is set; otherwise add the record if missing or update it in place, then copy
        /// the value into the property. A null DTO writes nothing but still raises
        /// ConfigurationChanged.
        /// </summary>
        private void SaveGeneralSettings(GeneralSettingsDto gsDto, bool forceWrite)
        {
            lock (this.generalSettingsLockObject)
            {
                if (gsDto != null)
                {
                    #region ShowMiniMenu has been changed?? Or is forcing behavior then persist it in the DDB.

                    // The comparison is against the in-memory property, not the stored record. For
                    // example, when Visible is false the property is false, so saving
                    // ShowDashboard = false writes nothing even if "True" is stored.
                    if (this.ShowDashboard != gsDto.ShowDashboard || forceWrite)
                    {
                        var direcDashboard = this.generalSettings.GetGeneralSetting(SHOW_DASHBOARD_SETTING_NAME);
                        if (direcDashboard == null)
                        {
                            direcDashboard = new GeneralSetting()
                            {
                                Name = SHOW_DASHBOARD_SETTING_NAME,
                                Type = TYPE_BOOL,
                                Value = gsDto.ShowDashboard ? VALUE_TRUE : VALUE_FALSE
                            };
                            this.generalSettings.Add(direcDashboard);
                        }
                        else
                        {
                            direcDashboard.Value = gsDto.ShowDashboard ? VALUE_TRUE : VALUE_FALSE;
                            this.generalSettings.Update(direcDashboard);
                        }
                        // The property is set from the DTO directly. The Visible override in
                        // LoadGeneralSettings is not applied here.
                        this.ShowDashboard = gsDto.ShowDashboard;
                    }

                    #endregion

                    #region AutoCheckForUpdates has been changed?? Or is forcing behavior then persist it in the DDB.
                    
                    if (this.AutoCheckForUpdates != gsDto.AutoCheckForUpdates || forceWrite)
                    {
                        var autoCheckForUpdates = this.generalSettings.GetGeneralSetting(AUTO_CHECK_FOR_UPDATES_SETTING_NAME);
                        if (autoCheckForUpdates == null)
                        {
                            autoCheckForUpdates = new GeneralSetting()
                            {
                                Name = AUTO_CHECK_FOR_UPDATES_SETTING_NAME,
                                Type = TYPE_BOOL,
                                Value = gsDto.AutoCheckForUpdates ? VALUE_TRUE : VALUE_FALSE
                            };
                            this.generalSettings.Add(autoCheckForUpdates);
                        }
                        else
                        {
                            autoCheckForUpdates.Value = gsDto.AutoCheckForUpdates ? VALUE_TRUE : VALUE_FALSE;
                            this.generalSettings.Update(autoCheckForUpdates);
                        }
                        this.AutoCheckForUpdates = gsDto.AutoCheckForUpdates;
                    }

                    #endregion

                    #region EnablePresence has been changed?? Or is forcing behavior then persist it in the DDB.

                    if (this.EnablePresence != gsDto.EnablePresence || forceWrite)
                    {
                        var presence = this.generalSettings.GetGeneralSetting(PRESENCE_SETTING_NAME);
                        if (presence == null)
                        {
                            presence = new GeneralSetting()
                            {
                                Name = PRESENCE_SETTING_NAME,
                                Type = TYPE_BOOL,
                                Value = gsDto.EnablePresence ? VALUE_TRUE : VALUE_FALSE
                            };
                            this.generalSettings.Add(presence);
                        }
                        else
                        {
                            presence.Value = gsDto.EnablePresence ? VALUE_TRUE : VALUE_FALSE;
                            this.generalSettings.Update(presence);
                        }
                        this.EnablePresence = gsDto.EnablePresence;
                    }

                    #endregion

                    #region IntroShownForVersion has been changed?? Or is forcing behavior then persist it in the DDB.
                    
                    // A null intro version in the DTO leaves both the stored record and the
                    // property untouched, even when forceWrite is set.
                    if (gsDto.IntroShownForVersion != null)
                    {
                        // Version's != operator compares component values, so a different Version
                        // instance with the same numbers is not treated as a change.
                        if (this.IntroShownForVersion != gsDto.IntroShownForVersion ||
                            forceWrite)
                        {
                            var introShownForVersion = this.generalSettings.GetGeneralSetting(INTRO_SHOWN_FOR_VERSION_SETTING_NAME);
                            if (introShownForVersion == null)
                            {
                                introShownForVersion = new GeneralSetting()
                                {
                                    Name = INTRO_SHOWN_FOR_VERSION_SETTING_NAME,
                                    Type = TYPE_VERSION,
                                    Value = gsDto.IntroShownForVersion.ToString()
                                };
                                this.generalSettings.Add(introShownForVersion);
                            }
                            else
                            {
                                introShownForVersion.Value = gsDto.IntroShownForVersion.ToString();
                                this.generalSettings.Update(introShownForVersion);
                            }
                            this.IntroShownForVersion = gsDto.IntroShownForVersion;
                        }
                    }

                    #endregion
                }
            }

            // Raised on every call, including when nothing changed or gsDto was null.
            this.ConfigurationChanged();
        }

        /// <summary>
        /// Add a new device to the cache
        /// </summary>
        /// <param name="dto">The DTO containing information about the device that should be cached</param>
        public void AddCachedDevice(CachedDeviceDto dto)
        {
            // The entity is built under the same lock that guards repository reads, so the lookup
            // and the add happen without device calls from other threads in between.
            lock (this.cachedDevicesLockObject)
            {
                // If the serial number is already cached, the existing entity is changed and then
                // passed to Add. How Add handles a duplicate depends on the repository.
                var device = CreateOrUpdateCachedDeviceFromDto(dto);
                this.cachedDevices.Add(device);
            }
        }

        /// <summary>
        /// Get the cached device with the given serial number
        /// </summary>
        /// <param name="serialNumber">The serial number to find</param>
        /// <returns>A data transfer object that holds the information about the centrally cached device.</returns>
        public CachedDeviceDto GetCachedDeviceDto(string serialNumber)
        {
            // Returns null when no device has this serial number. Children are copied only one
            // level deep: each child DTO has an empty PairingList.
            lock (this.cachedDevicesLockObject)
            {
                var cachedDevice = this.cachedDevices.GetCachedDevice(serialNumber);
                if (cachedDevice != null)
                {
                    var result = CreateBasicCachedDeviceDto(cachedDevice);
                    // A null PairingList on the entity yields an empty list in the DTO, never
                    // null.
                    if (cachedDevice.PairingList != null)
                    {
                        foreach (var child in cachedDevice.PairingList)
                        {
                            result.PairingList.Add(CreateBasicCachedDeviceDto(child));
                        }
                    }
                    return result;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Update the central cache.
        /// </summary>
        /// <param name="dto">A data transfer object that holds all information about the cached device.</param>
        public void UpdateCachedDevice(CachedDeviceDto dto)
        {
            // The entity is looked up by serial number and overwritten from the DTO. If no device
            // is cached under it, a new entity is built and passed to Update.
            lock (this.cachedDevicesLockObject)
            {
                var device = CreateOrUpdateCachedDeviceFromDto(dto);
                this.cachedDevices.Update(device);
            }
        }

        /// <summary>
        /// Delete the given the given cached device from the central storage
        /// </summary>
        /// <param name="cachedDevice">The cached device to delete.</param>
        public void DeleteCachedDevice(CachedDeviceDto cachedDevice)
        {
            lock (this.cachedDevicesLockObject)
            {
                // Only the serial number is used. A null cachedDevice argument throws
                // NullReferenceException.
                this.cachedDevices.DeleteCachedDevice(cachedDevice.SerialNumber);
            }
        }

        /// <summary>
        /// Get the current list of all cached devices
        /// </summary>
        /// <returns>A list of DTOs with the cached devices</returns>
        public IList<CachedDeviceDto> GetAllCachedDeviceDtos()
        {
            // The result is a fresh list of new DTOs, so callers may change it without affecting
            // the repository.
            var cachedDeviceList = new List<CachedDeviceDto>();
            lock (this.cachedDevicesLockObject)
            {
                // Each device is converted with its direct children only. The repository result is
                // enumerated without a null check.
                var cachedDevices = this.cachedDevices.GetAll();
                foreach (var cachedDevice in cachedDevices)
                {
                    var cachedDeviceDto = CreateBasicCachedDeviceDto(cachedDevice);
                    AddPairingListContentToDto(ref cachedDeviceDto, cachedDevice);
                    cachedDeviceList.Add(cachedDeviceDto);
                }
            }

            return cachedDeviceList;
        }

        #region Save and Load update info

        /// <summary>
        /// Loads and caches update info from storage. Must be performed before any update information is needed
        /// </summary>
        internal void LoadApplicationUpdateInfo()
        {
            // Set when the stored latest version is not newer than this build. The corrected
            // IsUpdateAvailable then has to be written back.
            bool updatesAreCached = false;
            // Each of the five fields is read independently. A missing or null record leaves the
            // field null, and IsUpdateAvailable is left unchanged when no record exists.
            lock (this.generalSettingsLockObject)
            {
                GeneralSetting updateAvailableSetting = this.generalSettings.GetGeneralSetting(DIRECT_IS_UPDATE_AVAILABLE_SETTING_NAME);
                if (updateAvailableSetting != null)
                {
                    // The stored flag is taken as-is here. The version check below may clear it.
                    this.DirectUpdateInfo.IsUpdateAvailable = updateAvailableSetting.Value == VALUE_TRUE;
                }

                GeneralSetting downloadUrlSetting = this.generalSettings.GetGeneralSetting(DIRECT_DOWNLOAD_URL_SETTING_NAME);
                Uri downloadUrl = null;
                // A value that is not a valid absolute URI is logged and stored in memory as null.
                // The Uri constructor throws for relative strings such as "downloads/setup".
                if (downloadUrlSetting != null && downloadUrlSetting.Value != null)
                {
                    try
                    {
                        downloadUrl = new Uri(downloadUrlSetting.Value);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("Configuration: Unable to create RalmeVex download URL.");
                        Logger.Write(ex.Message);
                    }
                }

                // Assigned even when parsing failed, so a bad stored URL clears any earlier
                // in-memory value.
                this.DirectUpdateInfo.DownloadUrl = downloadUrl;

                GeneralSetting latestVersionSetting = this.generalSettings.GetGeneralSetting(DIRECT_LATEST_VERSION_SETTING_NAME);
                Version latestVersion = null;
                if (latestVersionSetting != null && latestVersionSetting.Value != null)
                {
                    try
                    {
                        // new Version throws on text such as "2.x", which is caught below and
                        // leaves LatestVersion null.
                        latestVersion = new Version(latestVersionSetting.Value);
                        if (latestVersion.CompareTo(this.ProductVersion) <= 0)
                        {
                            this.DirectUpdateInfo.IsUpdateAvailable = false;
                            updatesAreCached = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("Configuration: Unable to create RalmeVex latest version");
                        Logger.Write(ex.Message);
                    }
                }

                this.DirectUpdateInfo.LatestVersion = latestVersion;

                GeneralSetting releaseNoteUrlSetting = this.generalSettings.GetGeneralSetting(DIRECT_RELEASE_NOTE_URL_SETTING_NAME);
                Uri releaseNodeUrl = null;
                if (releaseNoteUrlSetting != null && releaseNoteUrlSetting.Value != null)
                {
                    try
                    {
                        releaseNodeUrl = new Uri(releaseNoteUrlSetting.Value);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("Configuration: Unable to create RalmeVex release note URL.");
                        Logger.Write(ex.Message);
                    }
                }
                this.DirectUpdateInfo.ReleaseNoteUrl = releaseNodeUrl;

                GeneralSetting lastUpdateCheckSetting = this.generalSettings.GetGeneralSetting(DIRECT_LAST_UPDATE_CHECK_NAME);
                DateTime? lastUpdateCheck = null;
                if (lastUpdateCheckSetting != null && lastUpdateCheckSetting.Value != null)
                {
                    try
                    {
                        // RoundtripKind keeps the Kind encoded by the "O" format used in
                        // SaveDirectUpdateInfo. For example, "2020-05-01T10:00:00.0000000Z" parses
                        // back as a UTC DateTime.
                        lastUpdateCheck = DateTime.Parse(lastUpdateCheckSetting.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("Configuration: Unable to create last check DateTime");
                        Logger.Write(ex.Message);
                    }
                }
                this.DirectUpdateInfo.LastCheckUtc = lastUpdateCheck;

                // The write passes DirectUpdateInfo itself, so every field compares equal to
                // itself. Only forceWrite makes the corrected flag reach storage.
                if (updatesAreCached)
                {
                    this.SaveDirectUpdateInfo(this.DirectUpdateInfo, true);
                }
            }

            // Raised even when nothing was stored or every parse failed.
            this.DirectUpdateInfoChanged();
        }

        /// <summary>
        /// Saves update info to storage.
        /// </summary>
        /// <param name="updateInfoDto">DTO containing update information</param>
        public void SaveDirectUpdateInfo(DirectUpdateInfoDto updateInfoDto)
        {
            // The public path writes only the fields that differ from DirectUpdateInfo.
            this.SaveDirectUpdateInfo(updateInfoDto, false);
        }

        /// <summary>
        /// Saves update info to storage.
        /// </summary>
        /// <param name="updateInfoDto">DTO containing update information</param>
        private void SaveDirectUpdateInfo(DirectUpdateInfoDto updateInfoDto, bool forceWrite)
        {
            // Five fields follow the same change-or-force pattern as the general settings.
            // updateInfoDto must not be null, because every branch dereferences it first.
            lock (this.generalSettingsLockObject)
            {
                // Uri overloads != to compare URI values, so a different instance of the same
                // address does not count as a change. Null values are stored as a null Value.
                if (updateInfoDto.DownloadUrl != this.DirectUpdateInfo.DownloadUrl || forceWrite)
                {
                    GeneralSetting downloadUrlSetting = this.generalSettings.GetGeneralSetting(DIRECT_DOWNLOAD_URL_SETTING_NAME);
                    if (downloadUrlSetting == null)
                    {
                        downloadUrlSetting = new GeneralSetting()
                        {
                            Name = DIRECT_DOWNLOAD_URL_SETTING_NAME,
                            Type = TYPE_URL,
                            Value = updateInfoDto.DownloadUrl == null ? null : updateInfoDto.DownloadUrl.ToString()
                        };
                        this.generalSettings.Add(downloadUrlSetting);
                    }
                    else
                    {
                        downloadUrlSetting.Value = updateInfoDto.DownloadUrl == null ? null : updateInfoDto.DownloadUrl.ToString();
                        this.generalSettings.Update(downloadUrlSetting);
                    }

                    this.DirectUpdateInfo.DownloadUrl = updateInfoDto.DownloadUrl;
                }

                // bool.ToString() writes "True" or "False", exactly the text
                // LoadApplicationUpdateInfo compares against.
                if (updateInfoDto.IsUpdateAvailable != this.DirectUpdateInfo.IsUpdateAvailable || forceWrite)
                {
                    GeneralSetting updateAvailableSetting = this.generalSettings.GetGeneralSetting(DIRECT_IS_UPDATE_AVAILABLE_SETTING_NAME);
                    if (updateAvailableSetting == null)
                    {
                        updateAvailableSetting = new GeneralSetting()
                        {
                            Name = DIRECT_IS_UPDATE_AVAILABLE_SETTING_NAME,
                            Type = TYPE_BOOL,
                            Value = updateInfoDto.IsUpdateAvailable.ToString()
                        };
                        this.generalSettings.Add(updateAvailableSetting);
                    }
                    else
                    {
                        updateAvailableSetting.Value = updateInfoDto.IsUpdateAvailable.ToString();
                        this.generalSettings.Update(updateAvailableSetting);
                    }

                    this.DirectUpdateInfo.IsUpdateAvailable = updateInfoDto.IsUpdateAvailable;
                }

                // Same comparison and null handling as the download URL.
                if (updateInfoDto.ReleaseNoteUrl != this.DirectUpdateInfo.ReleaseNoteUrl || forceWrite)
                {
                    GeneralSetting releaseNoteUrlSetting = this.generalSettings.GetGeneralSetting(DIRECT_RELEASE_NOTE_URL_SETTING_NAME);
                    if (releaseNoteUrlSetting == null)
                    {
                        releaseNoteUrlSetting = new GeneralSetting()
                        {
                            Name = DIRECT_RELEASE_NOTE_URL_SETTING_NAME,
                            Type = TYPE_URL,
                            Value = updateInfoDto.ReleaseNoteUrl == null ? null : updateInfoDto.ReleaseNoteUrl.ToString()
                        };
                        this.generalSettings.Add(releaseNoteUrlSetting);
                    }
                    else
                    {
                        releaseNoteUrlSetting.Value = updateInfoDto.ReleaseNoteUrl == null ? null : updateInfoDto.ReleaseNoteUrl.ToString();
                        this.generalSettings.Update(releaseNoteUrlSetting);
                    }

                    this.DirectUpdateInfo.ReleaseNoteUrl = updateInfoDto.ReleaseNoteUrl;
                }

                // object.Equals handles a null on either side and compares Version values, so null
                // against null counts as unchanged.
                if (!object.Equals(updateInfoDto.LatestVersion, this.DirectUpdateInfo.LatestVersion) ||
                    forceWrite)
                {
                    GeneralSetting latestVersionSetting = this.generalSettings.GetGeneralSetting(DIRECT_LATEST_VERSION_SETTING_NAME);
                    if (latestVersionSetting == null)
                    {
                        latestVersionSetting = new GeneralSetting()
                        {
                            Name = DIRECT_LATEST_VERSION_SETTING_NAME,
                            Type = TYPE_VERSION,
                            Value = updateInfoDto.LatestVersion == null ? null : updateInfoDto.LatestVersion.ToString()
                        };
                        this.generalSettings.Add(latestVersionSetting);
                    }
                    else
                    {
                        latestVersionSetting.Value = updateInfoDto.LatestVersion == null ? null : updateInfoDto.LatestVersion.ToString();
                        this.generalSettings.Update(latestVersionSetting);
                    }

                    this.DirectUpdateInfo.LatestVersion = updateInfoDto.LatestVersion;
                }

                // Nullable DateTime comparison treats two nulls as equal and a null against a
                // value as different.
                if (updateInfoDto.LastCheckUtc != this.DirectUpdateInfo.LastCheckUtc || forceWrite)
                {
                    GeneralSetting lastCheckSetting = this.generalSettings.GetGeneralSetting(DIRECT_LAST_UPDATE_CHECK_NAME);
                    if (lastCheckSetting == null)
                    {
                        lastCheckSetting = new GeneralSetting()
                        {
                            Name = DIRECT_LAST_UPDATE_CHECK_NAME,
                            Type = TYPE_DATETIME,

                            // Stored as defined by round-trip ("O") format string.
                            Value = updateInfoDto.LastCheckUtc == null ? null : updateInfoDto.LastCheckUtc.Value.ToString("O")
                        };
                        this.generalSettings.Add(lastCheckSetting);
                    }
                    else
                    {
                        // Stored as defined by round-trip ("O") format string.
                        lastCheckSetting.Value = updateInfoDto.LastCheckUtc == null ? null : updateInfoDto.LastCheckUtc.Value.ToString("O");
                        this.generalSettings.Update(lastCheckSetting);
                    }

                    this.DirectUpdateInfo.LastCheckUtc = updateInfoDto.LastCheckUtc;
                }
            }

            // Raised after the lock is released, on every call.
            this.DirectUpdateInfoChanged();
        }
        #endregion


        /// <summary>
        /// Event handler for the cached devices cache. This method will be invoked every time a new device is added to the cache.
        /// </summary>
        /// <param name="cachedDevice">The cached device that has been added.</param>
        private void OnDeviceAdded(CachedDevice cachedDevice)
        {
            // The DTO is built under the device lock, then the event is raised outside it, so
            // subscribers can call the public device methods.
            CachedDeviceDto cachedDeviceDto;
            lock (this.cachedDevicesLockObject)
            {
                cachedDeviceDto = CreateBasicCachedDeviceDto(cachedDevice);
                AddPairingListContentToDto(ref cachedDeviceDto, cachedDevice);          
            }

            // Subscribers get a DTO snapshot with direct children only, not the repository entity.
            this.CachedDeviceAdded(cachedDeviceDto);
        }

        /// <summary>
        /// Event handler for the cached devices cache. This method will be invoked every time a new device is deleted from the cache.
        /// </summary>
        /// <param name="cachedDevice">The cached device that has been delete.</param>
        private void OnDeviceDeleted(CachedDevice cachedDevice)
        {
            CachedDeviceDto cachedDeviceDto;
            lock (this.cachedDevicesLockObject)
            {
                cachedDeviceDto = CreateBasicCachedDeviceDto(cachedDevice);
                AddPairingListContentToDto(ref cachedDeviceDto, cachedDevice);
            }

            // The entity passed by the repository is converted as received, including its pairing
            // list at that moment.
            this.CachedDeviceDeleted(cachedDeviceDto);
        }

        /// <summary>
        /// Event handler for the cached devices cache. This method will be invoked every time a new device is updated in the cache.
        /// </summary>
        /// <param name="cachedDevice">The cached device that has been updated.</param>
        private void OnDeviceUpdated(CachedDevice cachedDevice)
        {
            CachedDeviceDto cachedDeviceDto;
            lock (this.cachedDevicesLockObject)
            {
                cachedDeviceDto = CreateBasicCachedDeviceDto(cachedDevice);
                AddPairingListContentToDto(ref cachedDeviceDto, cachedDevice);
            }
            // Same conversion as for added and deleted devices.
            this.CachedDeviceUpdated(cachedDeviceDto);
        }

        /// <summary>
        /// Method to create a private cached device entity from a data transfer object.
        /// </summary>
        /// <param name="dto">The data transfer object which should be converted.</param>
        /// <returns>A cached device instance with all the information contained by the data transfer object.</returns>
        private CachedDevice CreateOrUpdateCachedDeviceFromDto(CachedDeviceDto dto)
        {
            // The existing entity is reused when the serial number is known. Otherwise a new one
            // is built from the serial number and product name, which are never changed on an
            // existing entity.
            CachedDevice device = this.cachedDevices.GetCachedDevice(dto.SerialNumber) ??
                            new CachedDevice(dto.SerialNumber, dto.ProductName);

            device.CustomName = dto.CustomName;
            device.AudioName = dto.AudioName;
            device.FirmwareVersion = dto.FirmwareVersion;
            device.LatestFirmwareVersion = dto.LatestFirmwareVersion;
            device.SupportsFirmwareVersion  = dto.SupportsFirmwareVersion;
            device.IsUpdateAvailable = dto.IsUpdateAvailable;            

            // Dates before 1 January 2000, for example an unset DateTime.MinValue, are replaced
            // with the current local time and logged, so the stored date is never earlier than
            // 2000.
            if (dto.LastDateConnected < new DateTime(2000, 1, 1))
            {
                device.LastDateConnected = DateTime.Now;
                Logger.Write(string.Format("Configuration: Unexpected value for LastDateConnected = {0} for {1}", dto.LastDateConnected, dto.ProductName));
            }
            else
            {
                device.LastDateConnected = dto.LastDateConnected;
            }

            // The USB-disconnect date uses the same cutoff and replacement as the connect date.
            if (dto.LastDateUsbDisconnected < new DateTime(2000, 1, 1))
            {
                device.LastDateUsbDisconnected = DateTime.Now;
                Logger.Write(string.Format("Configuration: Unexpected value for LastDateUsbDisconnected = {0} for {1}", dto.LastDateUsbDisconnected, dto.ProductName));
            }
            else
            {
                device.LastDateUsbDisconnected = dto.LastDateUsbDisconnected;
            }

            device.MajorType = dto.MajorType;
            device.SubType = dto.SubType;
            device.ProductId = dto.ProductId;
            device.ProductTypeId = dto.ProductTypeId;
            device.VendorId = dto.VendorId;

            // dto.PairingList must not be null, because its Count is read directly. A non-empty
            // list replaces the entity's children entirely.
            if (dto.PairingList.Count > 0)
            {
                if (device.PairingList == null)
                {
                    device.PairingList = new System.Collections.ObjectModel.Collection<CachedDevice>();
                }
                else
                {
                    device.PairingList.Clear();
                }

                foreach (var childDto in dto.PairingList)
                {
                    // Children are resolved by serial number from the repository. A child that is
                    // not cached yet is skipped, so adding a child before its parent keeps the
                    // link.
                    var child = this.cachedDevices.GetCachedDevice(childDto.SerialNumber);
                    if (child != null)
                    {
                        device.PairingList.Add(child);
                    }
                }
            } 
            else if (device.PairingList != null)
            {
                // An empty DTO list removes all children and leaves PairingList null. This is the
                // form the read paths treat as having no children.
                device.PairingList.Clear();
                device.PairingList = null;
            }

            return device;
        }

        /// <summary>
        /// Method to create the pairing list content of a cached device instance and send it to a data transfer object.
        /// </summary>
        /// <param name="dto">The data transfer object that should hold the child content.</param>
        /// <param name="cachedDevice">The cached device instance that holds the child collection.</param>
        private static void AddPairingListContentToDto(ref CachedDeviceDto dto, CachedDevice cachedDevice)
        {
            // Only direct children are added, and each child DTO has its own empty PairingList, so
            // nesting stops at one level.
            if (cachedDevice.PairingList != null && cachedDevice.PairingList.Count > 0)
            {
                foreach (var childDevice in cachedDevice.PairingList)
                {
                    dto.PairingList.Add(CreateBasicCachedDeviceDto(childDevice));
                }
            } 
            else
            {
                // A DTO fresh from CreateBasicCachedDeviceDto is already empty. The clear removes
                // any entries a caller added earlier.
                dto.PairingList.Clear();
            }
        }

        /// <summary>
        /// Method to convert the data that is shared between a parent and a child device from a cached device to a data transfer object.
        /// </summary>
        /// <param name="cachedDevice">The cached device instance that holds the data that should be converted.</param>
        /// <returns>A data transfer object with the shared content from a cached device instance.</returns>
        private static CachedDeviceDto CreateBasicCachedDeviceDto(CachedDevice cachedDevice)
        {
            // Every DTO gets a new empty PairingList, so callers can add children without a null
            // check. DateCreated is copied here, but CreateOrUpdateCachedDeviceFromDto never
            // writes it back.
            var dto = new CachedDeviceDto()
                {
                    CustomName = cachedDevice.CustomName,
                    AudioName = cachedDevice.AudioName,
                    DateCreated = cachedDevice.DateCreated,
                    FirmwareVersion = cachedDevice.FirmwareVersion,
                    LatestFirmwareVersion = cachedDevice.LatestFirmwareVersion,
                    LastDateConnected = cachedDevice.LastDateConnected,
                    LastDateUsbDisconnected = cachedDevice.LastDateUsbDisconnected,
                    MajorType = cachedDevice.MajorType,
                    PairingList = new List<CachedDeviceDto>(),
                    ProductId = cachedDevice.ProductId,
                    ProductTypeId = cachedDevice.ProductTypeId,
                    ProductName = cachedDevice.ProductName,
                    SerialNumber = cachedDevice.SerialNumber,
                    SubType = cachedDevice.SubType,
                    SupportsFirmwareVersion = cachedDevice.SupportsFirmwareVersion,
                    IsUpdateAvailable = cachedDevice.IsUpdateAvailable,
                    VendorId = cachedDevice.VendorId,
                };
            return dto;
        }
    }
}
