using Shell.Domain.Model.Configuration.DataTransferObjecs;
using System;
using System.Collections.Generic;

namespace Shell.Domain.Model.Configuration
{
    public delegate void ConfigurationChangedHandler();
    public delegate void CachedDeviceChangedHandler(CachedDeviceDto cachedDeviceDto);
    public delegate void DirectUpdateInfoChangedHandler();

    public interface IConfiguration
    {
        string ProductName { get; }
        Version ProductVersion { get; }
        bool Visible { get; }
        bool XpressDeployed { get; }
        bool ShowExceptions { get; }
        bool EnableResetDevicePassword { get; }
        bool AllSoftphoneIntegrations { get; }
        bool ShowDashboard { get; }
        bool AutoCheckForUpdates { get; }
        TimeSpan UpdateCheckInterval { get; }
        bool EnablePresence { get; }
        Version IntroShownForVersion { get; }
        /// <summary>
        /// Save general settings
        /// </summary>
        /// <param name="dto">GeneralSettingsDto class containing the general settings</param>
        void SaveGeneralSettings(GeneralSettingsDto dto);
        /// <summary>
        /// Load all general settings from Database
        /// </summary>
        void LoadGeneralSettings();
        /// <summary>
        /// Direct update information this version of Shell downloaded form web update checking
        /// </summary>
        DirectUpdateInfoDto DirectUpdateInfo { get; }
        /// <summary>
        /// Save direct update information and update value in database
        /// </summary>
        /// <param name="updateInfo">DirectUpdateInfoDto class containing update information to save</param>
        void SaveDirectUpdateInfo(DirectUpdateInfoDto updateInfo);
        /// <summary>
        /// Add a cached device to the database
        /// </summary>
        /// <param name="dto">CachedDeviceDto class containing the cached device to add</param>
        void AddCachedDevice(CachedDeviceDto dto);
        /// <summary>
        /// Update a cached device in the database
        /// </summary>
        /// <param name="dto">CachedDeviceDto class containing the cached device to update</param>
        void UpdateCachedDevice(CachedDeviceDto dto);
        /// <summary>
        /// Delete a cached device in the database
        /// </summary>
        /// <param name="dto">CachedDeviceDto class containing the cached device to delete</param>
        void DeleteCachedDevice(CachedDeviceDto dto);
        /// <summary>
        /// Retrieve all cached devices from database
        /// </summary>
        /// <returns>A list of CachedDeviceDto class</returns>
        IList<CachedDeviceDto> GetAllCachedDeviceDtos();
        /// <summary>
        /// Raised when general configuration settings are changed
        /// </summary>
        event ConfigurationChangedHandler ConfigurationChanged;
        /// <summary>
        /// Raised when a new cached device has been added to the database
        /// </summary>
        event CachedDeviceChangedHandler CachedDeviceAdded;
        /// <summary>
        /// Raised when a cached device has been deleted from the database
        /// </summary>
        event CachedDeviceChangedHandler CachedDeviceDeleted;
        /// <summary>
        /// Raised when a cached device has been updated in the database
        /// </summary>
        event CachedDeviceChangedHandler CachedDeviceUpdated;
        /// <summary>
        /// Raised when DirectUpdateInfo has changed
        /// </summary>
        event DirectUpdateInfoChangedHandler DirectUpdateInfoChanged;
    }
}
