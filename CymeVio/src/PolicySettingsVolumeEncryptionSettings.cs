/*
 * Carries a policy's volume encryption settings as serializable data. There is a main set
 * (operation, users and recovery key), a parallel traveler set with its own operation and user
 * list, password rules, and the chosen algorithm. The constructor creates both user lists and
 * their setters are private, so callers fill these lists rather than replace them.
 */
using System;
using System.Collections.Generic;

namespace CymeVio
{
    /// <summary>
    /// Pairs a name with a SID as two independent strings; neither is checked or linked to the
    /// other here.
    /// </summary>
    [Serializable]
    public class PolicySettingsVolumeEncryptionSettingsUser
    {
        #region Properties

        public string Name { get; set; }
        
        public string SID { get; set; }

        #endregion
    }

    [Serializable]
    public class PolicySettingsVolumeEncryptionSettings
    {
        public PolicySettingsVolumeEncryptionSettings()
        {
            Users = new List<PolicySettingsVolumeEncryptionSettingsUser>();
            TravelerUsers = new List<PolicySettingsVolumeEncryptionSettingsUser>();
        }

        #region Properties

        public bool IsVolumeEncryptionEnabled { get; set; }
        public PolicySettingsVolumeEncryptionSettingsOperation Operation { get; set; }
        /// <summary>
        /// Non-null after construction because the constructor creates it and only this class can
        /// reassign it.
        /// </summary>
        public List<PolicySettingsVolumeEncryptionSettingsUser> Users { get; private set; }
        public string RecoveryKey { get; set; }

        public PolicySettingsVolumeEncryptionSettingsOperation TravelerOperation { get; set; }
        public List<PolicySettingsVolumeEncryptionSettingsUser> TravelerUsers { get; private set; }

        public bool IsPasswordSecurityEnabled { get; set; }
        /// <summary>
        /// No range check is applied; it stays 0 unless set, whatever IsPasswordSecurityEnabled
        /// holds.
        /// </summary>
        public int MinimumPasswordLength { get; set; }
        
        public PolicySettingsVolumeEncryptionSettingsAlgorithm EncryptionMethod { get; set; }
        #endregion
    }
}
