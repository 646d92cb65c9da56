/*
 * Decides whether a setting is locked by combining a caller-supplied parameter list with a device
 * password read over IGnProtocol. The password state is read in the constructor and again on each
 * CheckForPassword call, and IsSettingProtected uses the latest result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GnProtocol;
using GnProtocolCommands;
using PluginHelpers;
using SPEAK810.Settings.PluginSettingFramework;

namespace SPEAK810.Settings.SettingsProtection
{
    internal class SettingsProtectionHelper : ISettingsProtectionHelper
    {
        private ILogger _logger;
        /// <summary>
        /// Parameter ids that are locked only while the device has a password.
        /// </summary>
        private readonly List<int> _passwordProtectedIds;
        private List<int> _xpressProtectedParameters;
        private IGnProtocol _gnProtocol;
        private byte _gnpDestinationAddress;

        public SettingsProtectionHelper(
            ILogger logger,
            IGnProtocol gnProtocol,
            byte gnpDestinationAddress)
        {
            this._logger = logger;
            this._gnProtocol = gnProtocol;
            this._gnpDestinationAddress = gnpDestinationAddress;
            this._passwordProtectedIds = new List<int>
            {
                4009,
                4022,
                5061
            };
            this._xpressProtectedParameters = new List<int>();
            CheckForPassword();
        }

        public bool IsDevicePasswordProtected { get; private set; }

        /// <summary>
        /// The setter copies the given ids into the existing list, so later changes to the caller's
        /// list have no effect.
        /// </summary>
        public List<int> XpressProtectedParameters
        {
            private get
            {
                return this._xpressProtectedParameters;
            }

            set
            {
                this._xpressProtectedParameters.Clear();
                foreach (var param in value)
                {
                    this._xpressProtectedParameters.Add(param);
                }
            }
        }

        /// <summary>
        /// For example, id 4022 is protected only while a password is present, whereas any id in
        /// XpressProtectedParameters is protected regardless.
        /// </summary>
        public bool IsSettingProtected(IPluginSetting setting) => XpressProtectedParameters.Contains(setting.ParameterId) ||
                                                                  (IsDevicePasswordProtected && _passwordProtectedIds.Contains(setting.ParameterId));

        public void CheckForPassword()
        {
            try
            {
                var configModePassword = GnpConfigLoginPassword.Read(this._gnProtocol, this._gnpDestinationAddress).ToList();
                // True when any returned byte is nonzero. On a read failure the flag is set to
                // true, so settings stay protected.
                IsDevicePasswordProtected = configModePassword.Any(b => b != 0x00);
            }
            catch (Exception ex)
            {
                _logger.Write("SPEAK 810: CheckForPassword exception:" + ex.Message);
                IsDevicePasswordProtected = true;
            }
        }
    }
}
