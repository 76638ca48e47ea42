/*
 * Shared settings types: bit values that select groups of settings, a policy name and GUID paired
 * with the action to take, flags describing licensing problems, and volume-encryption choices.
 */
using System;

namespace CymeVio
{
    public enum SettingFilters
    {
        /// <summary>
        /// Each value is a distinct power of two, so several can be combined with bitwise OR, e.g.
        /// PolicyComputers | PolicyFileControl = 5.
        /// </summary>
        PolicyComputers = 1,
        PolicySecuritySettings = 2,
        PolicyFileControl = 4,
        PolicyLoggingAlerting = 8,
        AlertingOptions = 16,
        LoggingOptions = 32,
        DatabaseOptions = 64,
        CustomMessages = 128,
        AdvancedOptions = 256,
        SqlFilters = 512,
        Devices = 1024,
        NoFilter = 2048,
        NoData = 4096,
        Error = 8192,
        Licensing = 16384,
        AutoProtectSettings = 32768,
        PolicyContentTemplates = 65536
    }

    //-------------------------------------------------------------------------
    // Struct: PolicyChoices
    //-------------------------------------------------------------------------
    public struct PolicyChoices
    {
        public string PolicyName;
        public string PolicyGuid;
        /// <summary>
        /// Resolves to CymeVio.Action (Ignore, Overwrite or Create), not System.Action, because a
        /// type in the enclosing namespace is found before the file's using directives.
        /// </summary>
        public Action Action;
    }

    //-------------------------------------------------------------------------
    // Struct: ErrorDetails
    //-------------------------------------------------------------------------
    public struct ErrorDetails
    {
        public Boolean LicenseInvalid;
        public Boolean ExcessiveComputerNumber;
        public Boolean SkippedComputers;
    }

    public enum PolicySettingsVolumeEncryptionSettingsAlgorithm 
    {
        Aes128,
        Aes256,
    }

    public enum PolicySettingsVolumeEncryptionSettingsOperation 
    {
        AllInList,
        AllNotInList,
    }
}
