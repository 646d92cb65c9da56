/*
 * Decides which settings must be locked. It reads the device's login password over the protocol at
 * construction and on each CheckForPassword call, and keeps a list of parameter IDs set from
 * outside. IsSettingProtected combines both with a fixed list of IDs that are locked only while a
 * password is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GnProtocol;
using GnProtocolCommands;
using PluginHelpers;
using LINK360.Settings.PluginSettingFramework;

namespace LINK360.Settings.SettingsProtection
{
    internal class SettingsProtectionHelper : ISettingsProtectionHelper
    {
        #region Private data members

        private ILogger logger;
        private readonly List<int> passwordProtectedIds;
        private List<int> xpressProtectedParameters;
        GnProtocol.IGnProtocol gnProtocol;
        private byte gnpDestinationAddress;

        #endregion


        #region Constructor

        public SettingsProtectionHelper(ILogger logger, IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            this.logger = logger;
            this.gnProtocol = gnProtocol;
            this.gnpDestinationAddress = gnpDestinationAddress;

            // These IDs count as protected only while IsDevicePasswordProtected is true.
            passwordProtectedIds = new List<int>
            {
                4006,
                5035,
                5061,
            };

            xpressProtectedParameters = new List<int>();

            CheckForPassword();
        }
        #endregion


        #region Properties

        /// <summary>
        /// Get whether the device is password protected.
        /// </summary>
        public bool IsDevicePasswordProtected { get; private set; }

        public List<int> XpressProtectedParameters
        {
            private get { return xpressProtectedParameters; }
            set
            {
                // The incoming list is copied into the existing one, so later changes to the
                // caller's list do not affect this helper.
                xpressProtectedParameters.Clear();
                foreach (var parameterId in value)
                {
                    xpressProtectedParameters.Add(parameterId);
                }
            }
        }

        #endregion


        #region Methods

        public bool IsSettingProtected(IPluginSetting setting)
        {
            // Example: ParameterId 5035 is protected when a password is set; otherwise it is
            // unprotected unless it is also in the externally set list.
            return XpressProtectedParameters.Contains(setting.ParameterId) || (IsDevicePasswordProtected && passwordProtectedIds.Contains(setting.ParameterId));
        }

        public void CheckForPassword()
        {
            try
            {
                var passwordBytes = GnpConfigLoginPassword.Read(gnProtocol, gnpDestinationAddress).ToList();
                // The device counts as protected when the reply holds any non-zero byte.
                IsDevicePasswordProtected = passwordBytes.Any(b => b != 0);
            }
            catch (Exception ex)
            {
                logger.Write("LINK 360: CheckForPassword exception:" + ex.Message);
                // A failed read is treated as a protected device.
                IsDevicePasswordProtected = true;
            }
        }
        #endregion
    }
}
