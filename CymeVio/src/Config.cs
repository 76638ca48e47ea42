/*
 * Builds each data-folder file path on demand from one static, settable root, so every reader and
 * writer of settings, policies, branding and logs agrees on where a file lives.
 */
using System;
using System.IO;

namespace CymeVio
{
    // The paths of the data folder's files. Every path lies under DataFolder, which defaults to
    // the Data folder beside the running program and may be pointed elsewhere by the caller.
    public static class Config
    {
        /// <summary>
        /// The default is computed once, when the class is first used; BaseDirectory is the folder
        /// of the running application domain, so the default follows the program's folder and not
        /// the current directory.
        /// </summary>
        private static string m_dataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");

        public static string DataFolder
        {
            get { return m_dataFolder; }
            // No check is made. Every property reads the new root on its next call, so the root
            // must be set before other code keeps a path; a null root makes Path.Combine throw
            // ArgumentNullException in every getter.
            set { m_dataFolder = value; }
        }

        private static string InData(string name)
        {
            // Path.Combine adds a separator only when the root lacks one, e.g. root C:\App\Data
            // and toolcfg_users.xml give C:\App\Data\toolcfg_users.xml.
            return Path.Combine(m_dataFolder, name);
        }

        /// <summary>
        /// Each getter rebuilds its path on every read and nothing is cached, so no path goes stale
        /// after DataFolder changes.
        /// </summary>
        public static string PoliciesXml { get { return InData("toolcfg_policies.xml"); } }
        /// <summary>
        /// The trailing separator lets callers append a policy file name directly, e.g.
        /// PoliciesFolder + "abcd.xml".
        /// </summary>
        public static string PoliciesFolder { get { return InData("Policies") + Path.DirectorySeparatorChar; } }
        public static string ComputersXml { get { return InData("toolcfg_computers.xml"); } }
        public static string ComputerGroupsXml { get { return InData("toolcfg_computergroups.xml"); } }
        public static string AdvancedSettingsXml { get { return InData("toolcfg_advancedsettings.xml"); } }
        public static string AlertingXml { get { return InData("toolcfg_alertingoptions.xml"); } }
        public static string AutoProtectSettingsXml { get { return InData("toolcfg_autoprotectsettings.xml"); } }
        public static string CustomMessagesXml { get { return InData("toolcfg_custommessages.xml"); } }
        public static string GroupsXml { get { return InData("toolcfg_groups.xml"); } }
        public static string UsersXml { get { return InData("toolcfg_users.xml"); } }
        public static string LoggingSettingsXml { get { return InData("toolcfg_loggingsettings.xml"); } }
        public static string LicensingXml { get { return InData("toolcfg_licensing.xml"); } }
        public static string UpdatesXml { get { return InData("toolcfg_updates.xml"); } }
        public static string ContentTemplatesXml { get { return InData("toolcfg_contenttemplates.xml"); } }
        public static string QueryFiltersXml { get { return InData("toolcfg_filters.xml"); } }
        public static string LandetroCommsXml { get { return InData("toolcfg_gficomms.xml"); } }
        public static string DevicesXml { get { return InData("toolcfg_devices.xml"); } }
        public static string DatabaseSettingsXml { get { return InData("toolcfg_dbconfig.xml"); } }
        /// <summary>
        /// The branding file sits one folder down, in General, unlike the other files, which lie
        /// directly in the root.
        /// </summary>
        public static string BrandingXml { get { return InData(Path.Combine("General", "branding.xml")); } }
        public static string AccessCodesXml { get { return InData("accesscodes.xml"); } }
        public static string ActivityLogXml { get { return InData("activitylog.xml"); } }
        public static string AlertsXml { get { return InData("alerts.xml"); } }
        public static string ComputerActivityXml { get { return InData("computeractivity.xml"); } }
        public static string DeploymentXml { get { return InData("deployment.xml"); } }
        public static string DetectedComputersXml { get { return InData("detectedcomputers.xml"); } }
        public static string HelpTopicsXml { get { return InData("helptopics.xml"); } }
        public static string KnownFileTypesXml { get { return InData("knownfiletypes.xml"); } }
        public static string MiscellaneousXml { get { return InData("miscellaneous.xml"); } }
        public static string ModuleStringsXml { get { return InData("modulestrings.xml"); } }
        public static string MsgStorageXml { get { return InData("msgstorage.xml"); } }
        public static string NotifyXml { get { return InData("notify.xml"); } }
        public static string QueryBuilderXml { get { return InData("querybuilder.xml"); } }
        public static string RiskCriteriasXml { get { return InData("riskcriterias.xml"); } }
        public static string ScanXml { get { return InData("scan.xml"); } }
        public static string ShadowingXml { get { return InData("shadowing.xml"); } }
        public static string StatusMonitorXml { get { return InData("statusmonitor.xml"); } }
        public static string UpdateHistoryXml { get { return InData("updatehistory.xml"); } }
    }
}
