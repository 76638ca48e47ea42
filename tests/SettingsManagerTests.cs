/*
 * Tests the settings manager. It loads settings from a 3.0 to 6.0 data folder or from an export
 * file, converts them to an ESECSettings_600 holding a list of XML files, and reports which parts
 * are present as SettingFilters flags. It then writes a filtered subset to a destination data
 * folder or to an export file. The builder methods write small fixture folders inside a
 * DataFolder. After saving to data.Path, the tests read the results through the product's settings
 * classes, which are created without a path.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CymeVio;
using CymeVio.Settings;
using Xunit;
using Action = CymeVio.Action;

namespace Security.Tests
{
    public class SettingsManagerTests
    {
        // The key literal the manager uses for the files it keeps encrypted.
        const string Key = "ENCRYPTION_KEY_PLACEHOLDER";
        /// <summary>
        /// This is the policy id used in the source fixtures. Its hyphen-less form names the
        /// policy's own file under Policies.
        /// </summary>
        const string SourceGuid = "3b9d1c5e-7f2a-4c8b-9e1d-2a3b4c5d6e7f";
        /// <summary>
        /// This is the id of the "General control" policy that the destination folder already
        /// holds, as the policy clash test expects.
        /// </summary>
        const string ShippedGuid = "6f1c2a3e-0b4d-4e5f-8a9b-1c2d3e4f5a6b";
        /// <summary>
        /// This is the id of a query the destination already holds. After a merge, it must remain
        /// beside the imported query.
        /// </summary>
        const string StockQuery = "627a46391cc347209e7ce4680a901f66";
        /// <summary>
        /// The two flags used as the smallest filter for importing policies and their computers.
        /// </summary>
        const SettingFilters PolicyParts = SettingFilters.PolicyComputers | SettingFilters.PolicySecuritySettings;

        /// <summary>
        /// Wraps content in the versioned root that most toolcfg files use.
        /// </summary>
        static string Root(string version, string inner)
        {
            return "<ESECConfiguration Version=\"" + version + "\">" + inner + "</ESECConfiguration>";
        }

        /// <summary>
        /// The id attribute is written only when given. The 3.0 export uses it to tie each
        /// Permissions and Logging section to its profile file.
        /// </summary>
        static string Cfg(string section, string inner, string id = null)
        {
            return "<Configuration " + (id == null ? "" : "id=\"" + id + "\" ") + "section=\"" + section + "\">" + inner + "</Configuration>";
        }

        /// <summary>
        /// Writes each file under a subfolder of the data folder, creating nested folders such as
        /// Policies and Profiles, and returns the subfolder's path.
        /// </summary>
        static string Write(DataFolder data, string name, Dictionary<string, string> files)
        {
            string folder = data.File(name);
            foreach (KeyValuePair<string, string> file in files)
            {
                string path = Path.Combine(folder, file.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file.Value);
            }
            return folder;
        }

        // A 4.0 to 6.0 data folder with one policy, one computer and one file of each setting.
        static string Source(DataFolder data, string version, string policyName = "Laptops")
        {
            Dictionary<string, string> files = new Dictionary<string, string>
            {
                { "General/branding.xml", "<brandingstrings><ProductMajorVer>" + version[0] + "</ProductMajorVer><ProductMinorVer>" + version[2] + "</ProductMinorVer></brandingstrings>" },
                { "toolcfg_policies.xml", Root(version, "<Policies><Policy policyGUID=\"" + SourceGuid + "\" policyName=\"" + policyName + "\" /></Policies>") },
                { "Policies/" + SourceGuid.Replace("-", "") + ".xml", Root(version, "<Policy guid=\"" + SourceGuid + "\"><LogonCredentials /><ControlledPorts ports=\"00000011\" /><ControlledDeviceCategories /><PowerUsers /><Users /><DeviceExceptions /><FileFilter /><FileUsers /><Logger windowsLog=\"1\" centralDB=\"1\" /><Alerting /></Policy>") },
                { "toolcfg_advancedsettings.xml", Root(version, "<Advanced deploymentThreads=\"7\" />") },
                { "toolcfg_alertingoptions.xml", Root(version, "<Configuration Section=\"AlertingOptions\"><EmailSubject>Source subject</EmailSubject></Configuration>") },
                { "toolcfg_computers.xml", "<ArrayOfComputer><Computer><ComputerGuid>5d2e8f1a-3b4c-4d5e-9f6a-7b8c9d0e1f2a</ComputerGuid><ComputerName>LAPTOP07</ComputerName><PolicyGuid>" + SourceGuid + "</PolicyGuid><LastDeployment>0</LastDeployment><PendingDeployment>false</PendingDeployment><DeploymentType>0</DeploymentType><ScheduleDeployment>0</ScheduleDeployment></Computer></ArrayOfComputer>" },
                { "toolcfg_dbconfig.xml", new Utils().EncryptStr(Key, "<Settings>" + Cfg("Database", "<Server>db-source</Server><Database>esec</Database><User>sa</User><Pass></Pass>") + "</Settings>") },
                { "toolcfg_devices.xml", version == "4.0"
                    ? Root(version, "<Devices><Device id=\"1\" description=\"Stick\" vendorID=\"0781\" originalDeviceID=\"5567\" serial=\"S1\" hardwareID=\"USB\" deviceCategory=\"3\"><Port>5</Port></Device></Devices><Vendors />")
                    : "<DeviceAndVendorEntries><DeviceEntries><DeviceEntry><DeviceId>1</DeviceId></DeviceEntry></DeviceEntries><VendorEntries /></DeviceAndVendorEntries>" },
                { "toolcfg_filters.xml", "<QueryFilters><Query id=\"0a0a\" name=\"Mine\"><Line position=\"1\" /></Query></QueryFilters>" },
                { "toolcfg_gficomms.xml", "<gficomms />" },
                { "toolcfg_custommessages.xml", Root(version, "<CustomMessages><Blocked>Source text</Blocked></CustomMessages>") },
                { "toolcfg_groups.xml", Root(version, "<Groups />") },
                { "toolcfg_loggingsettings.xml", Root(version, "<Logging defaultWinLog=\"0\" logName=\"SourceLog\" />") },
                { "toolcfg_users.xml", Root(version, "<Users />") },
                { "toolcfg_licensing.xml", Root(version, "<Settings>" + Cfg("Licensing", "<LicenseKey>SOURCE-KEY</LicenseKey>") + "</Settings>") },
            };
            // Ordinal comparison orders these one-digit version strings correctly. Files added
            // from 4.3, from 5.0 and only in 6.0 match the versions where the theory's expected
            // file counts change.
            if (string.CompareOrdinal(version, "4.3") >= 0)
            {
                files.Add("toolcfg_autoprotectsettings.xml", Root(version, "<AutoProtect />"));
                files.Add("toolcfg_computergroups.xml", Root(version, "<Groups />"));
            }
            if (string.CompareOrdinal(version, "5.0") >= 0)
                files.Add("toolcfg_updates.xml", Root(version, "<AutoUpdate><![CDATA[1]]></AutoUpdate>"));
            if (version == "6.0")
                files.Add("toolcfg_contentTemplates.xml", "<Templates />");
            return Write(data, "source" + version, files);
        }

        // 3.0 settings: the Sales group inherits the main group's permissions and logging.
        const string Groups30 = "<Configuration section=\"Groups\"><MainGroup><File>endpointsecurity.dta</File><User>admin</User><Pass></Pass></MainGroup>"
            + "<Groups><Group id=\"g1\" inheritCred=\"1\"><Name>Sales</Name><File>sales.dta</File></Group></Groups>"
            + "<Computers><Computer parent=\"g1\"><Name>SALES01</Name></Computer></Computers></Configuration>";
        const string General30 = "<Configuration section=\"General\"><EventLogFile>Application</EventLogFile></Configuration>";
        const string Db30 = "<Server>db3</Server><Database>esec3</Database><User>sa</User><Pass></Pass>";
        /// <summary>
        /// Each row is a profile file name, its Permissions section and its Logging section. The
        /// main profile has one enabled device and event-log-only logging, while sales.dta inherits
        /// both.
        /// </summary>
        static readonly string[][] Profiles30 =
        {
            new[] { "endpointsecurity.dta", "<Permissions inherited=\"0\"><Device id=\"1\" enabled=\"1\"><User sid=\"S-1-5-32-545\" isGroup=\"1\" rights=\"2032127\">Users</User></Device></Permissions>",
                "<Logging inherited=\"0\" eventLog=\"1\" database=\"0\" />" },
            new[] { "sales.dta", "<Permissions inherited=\"1\" />", "<Logging inherited=\"1\" />" },
        };

        // A 3.0 data folder: groups, profiles and dbconfig are encrypted text of the XML plus one character.
        static string Source30(DataFolder data)
        {
            Utils utils = new Utils();
            Dictionary<string, string> files = new Dictionary<string, string>
            {
                { "toolcfg_groups.xml", utils.EncryptStr(Key, "<Settings>" + Groups30 + "</Settings>!") },
                { "toolcfg_general.xml", "<Settings>" + General30 + "</Settings>" },
                { "toolcfg_dbconfig.xml", utils.EncryptStr(Key, "<Settings>" + Cfg("Database", Db30) + "</Settings>!") },
            };
            // Each profile becomes one encrypted file under Profiles holding both of its sections.
            foreach (string[] profile in Profiles30)
                files.Add("Profiles/" + profile[0], utils.EncryptStr(Key, "<Settings>" + Cfg("Permissions", profile[1]) + Cfg("Logging", profile[2]) + "</Settings>!"));
            return Write(data, "source3.0", files);
        }

        // The same settings as a 3.0 export file.
        static string Export30(DataFolder data)
        {
            // The export puts the same sections, unencrypted, under one ExpSettings root. Each
            // profile's sections carry the profile file name as their id.
            string xml = "<ExpSettings>" + Groups30 + General30 + Cfg("Database", Db30);
            foreach (string[] profile in Profiles30)
                xml += Cfg("Permissions", profile[1], profile[0]) + Cfg("Logging", profile[2], profile[0]);
            File.WriteAllText(data.File("export30.xml"), xml + "</ExpSettings>");
            return data.File("export30.xml");
        }

        /// <summary>
        /// RelativeName is lowered before the comparison, so callers must pass the name in lower
        /// case. First throws when no file matches, which fails the test.
        /// </summary>
        static string Xml(ESECSettings_600 settings, string name)
        {
            return settings.XmlFiles.First(x => x.RelativeName.ToLower() == name).XmlData;
        }

        /// <summary>
        /// The assert requires the node to exist. The property itself can be missing, in which case
        /// null comes back, as the tests below rely on.
        /// </summary>
        static string PolicyProperty(string policyGuid, string node, string property)
        {
            PolicySettings settings = new PolicySettings(policyGuid);
            Assert.True(settings.SelectNode(node));
            return settings.GetNodeProperty(property);
        }

        [Theory]
        [InlineData("4.0", 14)]
        [InlineData("4.1", 14)]
        [InlineData("4.2", 14)]
        [InlineData("4.3", 16)]
        [InlineData("5.0", 17)]
        [InlineData("6.0", 19)]
        public void LoadsADataFolderOfEachVersionAndConvertsItTo60(string version, int files)
        {
            using (DataFolder data = new DataFolder())
            {
                ESECSettingsManager manager = new ESECSettingsManager();
                ESECSettingsBase loaded = manager.LoadSettingsFromDataFolder(Source(data, version));
                // The loaded version must match the version the fixture was built as.
                Assert.Equal(version, loaded.Version);

                // The result is always cast to the 6.0 type, including for a source that is
                // already 6.0.
                ESECSettings_600 converted = (ESECSettings_600)manager.ConvertSettings(loaded);
                Assert.Equal("6.0", converted.Version);
                Assert.Equal(files, converted.XmlFiles.Count);
                Assert.Contains("<Server>db-source</Server>", Xml(converted, "toolcfg_dbconfig.xml"));
                // 4.0 devices are rewritten in the 4.1 layout
                Assert.Contains("<DeviceEntry><DeviceId>1</DeviceId>", Xml(converted, "toolcfg_devices.xml"));
            }
        }

        [Fact]
        public void Loads30FromAFolderAndFromAnExportFileAndConvertsItsGroupsToPolicies()
        {
            using (DataFolder data = new DataFolder())
            {
                ESECSettingsManager manager = new ESECSettingsManager();
                // The folder form and the export form of the same 3.0 settings must give the same
                // converted result.
                foreach (ESECSettingsBase loaded in new[] { manager.LoadSettingsFromDataFolder(Source30(data)), manager.LoadSettingsFromFile(Export30(data)) })
                {
                    Assert.Equal("3.0", loaded.Version);
                    ESECSettings_600 converted = (ESECSettings_600)manager.ConvertSettings(loaded);
                    // Each 3.0 group becomes a policy named after it, and its computers become
                    // computers.
                    Assert.Contains("policyName=\"Sales\"", Xml(converted, "toolcfg_policies.xml"));
                    Assert.Contains("<ComputerName>SALES01</ComputerName>", Xml(converted, "toolcfg_computers.xml"));
                    Assert.Contains("logName=\"Application\"", Xml(converted, "toolcfg_loggingsettings.xml"));
                    Assert.Contains("<Server>db3</Server>", Xml(converted, "toolcfg_dbconfig.xml"));
                    // Exactly these parts are reported for converted 3.0 settings, and no others.
                    Assert.Equal(PolicyParts | SettingFilters.PolicyLoggingAlerting | SettingFilters.LoggingOptions | SettingFilters.DatabaseOptions,
                        manager.GetAvailableSettings(converted));
                }
            }
        }

        [Fact]
        public void ListsWhatASettingsSetHolds()
        {
            using (DataFolder data = new DataFolder())
            {
                ESECSettingsManager manager = new ESECSettingsManager();
                ESECSettingsBase settings = manager.LoadSettingsFromDataFolder(Source(data, "6.0"));
                // everything but file control, which the source policy leaves empty
                Assert.Equal((SettingFilters)(2047 | 16384 | 32768 | 65536) & ~SettingFilters.PolicyFileControl,
                    manager.GetAvailableSettings(settings));
                // An empty 6.0 set reports NoData.
                Assert.Equal(SettingFilters.NoData, manager.GetAvailableSettings(new ESECSettings_600()));
            }
        }

        [Fact]
        public void Imports30SettingsThatTheClassesThenRead()
        {
            using (DataFolder data = new DataFolder())
            {
                ESECSettingsManager manager = new ESECSettingsManager();
                ESECSettingsBase settings = manager.ConvertSettings(manager.LoadSettingsFromDataFolder(Source30(data)));
                ErrorDetails errors;
                // Saving with the full available mask writes every converted part into the data
                // folder.
                Assert.True(manager.SaveSettingsToDataFolder(data.Path, settings, manager.GetAvailableSettings(settings), out errors));

                // PolicyNameExists returns the guid of the policy with that name, which the
                // imported computer must now point to.
                string sales = new Policies().PolicyNameExists("Sales");
                Assert.Equal(sales, new Computers().GetComputerByName("SALES01").PolicyGuid);
                // The main profile's event-log-only logging reaches Sales through inheritance.
                Assert.Equal("1", PolicyProperty(sales, "Logger", "windowsLog"));
                Assert.Equal("0", PolicyProperty(sales, "Logger", "centralDB"));
                Assert.Equal("admin", PolicyProperty(sales, "LogonCredentials", "userName"));
                // the main group's one enabled device, then the fixed 0 for modems
                Assert.Equal("10", PolicyProperty(sales, "ControlledDeviceCategories", "deviceCategory"));
                LoggingSettings logging = new LoggingSettings();
                // The 3.0 EventLogFile value becomes the log name.
                Assert.Equal("Application", logging.GetLoggingProperty("logName"));
                Assert.Equal("1", logging.GetLoggingProperty("defaultWinLog"));
                DatabaseSettings database = new DatabaseSettings();
                Assert.Equal("db3", database.GetProperty("Server"));
                // The 3.0 source never sets RollOverIntervalValue, yet after the import it reads
                // as 4.
                Assert.Equal("4", database.GetProperty("RollOverIntervalValue"));
            }
        }

        [Fact]
        public void ImportsOnlyTheFilteredSettingsAndRefusesTheLicence()
        {
            using (DataFolder data = new DataFolder())
            {
                ESECSettingsManager manager = new ESECSettingsManager();
                ESECSettingsBase settings = manager.LoadSettingsFromDataFolder(Source(data, "6.0"));
                // The filter leaves out advanced settings and database options. The Licensing flag
                // is requested but refused below.
                SettingFilters filter = PolicyParts | SettingFilters.AlertingOptions | SettingFilters.LoggingOptions | SettingFilters.CustomMessages | SettingFilters.SqlFilters | SettingFilters.Licensing;
                ErrorDetails errors;
                Assert.True(manager.SaveSettingsToDataFolder(data.Path, settings, filter, out errors));

                // no licence library: the key is refused and not imported
                Assert.True(errors.LicenseInvalid);
                Assert.NotEqual("SOURCE-KEY", new Licensing().GetLicenseKey());

                // PolicyIdExists returns the policy's name.
                Assert.Equal("Laptops", new Policies().PolicyIdExists(SourceGuid));
                Assert.Equal("00000011", PolicyProperty(SourceGuid, "ControlledPorts", "ports"));
                // Without PolicyLoggingAlerting in the filter, the policy's Logger attributes are
                // not carried over.
                Assert.Null(PolicyProperty(SourceGuid, "Logger", "windowsLog"));
                Computer laptop = new Computers().GetComputerByName("LAPTOP07");
                Assert.Equal(SourceGuid, laptop.PolicyGuid);
                // Imported computers come out marked as pending deployment with type 2, even
                // though the source had false and 0.
                Assert.True(laptop.PendingDeployment);
                Assert.Equal(2, laptop.DeploymentType);

                Assert.Equal("Source text", new CustomMessages().GetText("Blocked"));
                // alerting is merged into the destination's file
                Alerting alerting = new Alerting();
                // The subject comes from the source. The destination's digest alert types are
                // expected to number two after the merge.
                Assert.Equal("Source subject", alerting.GetProperty("EmailSubject"));
                Assert.Equal(2, alerting.DigestAlertTypesCount());
                Assert.Equal("SourceLog", new LoggingSettings().GetLoggingProperty("logName"));
                QueryFilter queries = new QueryFilter();
                // The imported query and the destination's existing one must both be present.
                Assert.True(queries.MoveToQuery("0a0a"));
                Assert.True(queries.MoveToQuery(StockQuery));
                // Advanced settings are outside the filter, so the source's 7 is not written.
                Assert.NotEqual("7", new AdvancedSettings().GetProperty("deploymentThreads"));
            }
        }

        [Fact]
        public void ImportedComputersTakeTheDestinationsGuidOfAGroupOfTheSameName()
        {
            using (DataFolder data = new DataFolder())
            {
                // The two groups have names that differ only in case but carry different guids.
                const string SourceGroup = "1a2b3c4d-0000-4000-8000-000000000001", DestinationGroup = "1a2b3c4d-0000-4000-8000-000000000002";
                string source = Source(data, "6.0");
                File.WriteAllText(Path.Combine(source, "toolcfg_computergroups.xml"), Root("6.0", "<Groups><Group groupGUID=\"" + SourceGroup + "\" groupName=\"Lab Machines\" /></Groups>"));
                // The source computer is put in the source group by adding a GroupGuid after its
                // name.
                File.WriteAllText(Path.Combine(source, "toolcfg_computers.xml"), File.ReadAllText(Path.Combine(source, "toolcfg_computers.xml"))
                    .Replace("</ComputerName>", "</ComputerName><GroupGuid>" + SourceGroup + "</GroupGuid>"));
                File.WriteAllText(data.File("toolcfg_computergroups.xml"), Root("6.0", "<Groups><Group groupGUID=\"" + DestinationGroup + "\" groupName=\"lab machines\" /></Groups>"));

                ESECSettingsManager manager = new ESECSettingsManager();
                ErrorDetails errors;
                Assert.True(manager.SaveSettingsToDataFolder(data.Path, manager.LoadSettingsFromDataFolder(source), PolicyParts, out errors));

                // Groups are matched by name regardless of case, so the computer takes the
                // destination's guid.
                Assert.Equal(DestinationGroup, new Computers().GetComputerByName("LAPTOP07").GroupGuid);
            }
        }

        [Fact]
        public void APolicyThatClashesByNameIsCreatedOverwrittenOrIgnoredAsChosen()
        {
            // Each action runs against a fresh data folder, so the runs do not see each other's
            // changes.
            foreach (Action action in new[] { Action.Create, Action.Overwrite, Action.Ignore })
            {
                using (DataFolder data = new DataFolder())
                {
                        ESECSettingsManager manager = new ESECSettingsManager();
                    // Naming the source policy "General control" makes it clash with the
                    // destination's policy of that name.
                    ESECSettingsBase settings = manager.LoadSettingsFromDataFolder(Source(data, "6.0", "General control"));
                    // The clash appears as one choice that carries the destination's guid and
                    // defaults to Create.
                    List<PolicyChoices> choices = manager.GetPolicyActions(settings, data.Path);
                    PolicyChoices choice = Assert.Single(choices);
                    Assert.Equal(ShippedGuid, choice.PolicyGuid);
                    Assert.Equal(Action.Create, choice.Action);
                    choice.Action = action;
                    // The chosen action takes effect only if it is passed back before saving.
                    manager.SetPolicyActions(new List<PolicyChoices> { choice });
                    ErrorDetails errors;
                    Assert.True(manager.SaveSettingsToDataFolder(data.Path, settings, PolicyParts, out errors));

                    Policies policies = new Policies();
                    // Create adds the import under the name with " (1)" added. Overwrite and
                    // Ignore leave the name as it was.
                    string guid = policies.PolicyNameExists(action == Action.Create ? "General control (1)" : "General control");
                    Computer laptop = new Computers().GetComputerByName("LAPTOP07");
                    if (action == Action.Ignore)
                    {
                        Assert.Equal(ShippedGuid, guid);
                        Assert.Null(PolicyProperty(guid, "ControlledPorts", "ports"));
                        Assert.Null(laptop);
                        continue;
                    }
                    // After Create, the original name still maps to the shipped guid. After
                    // Overwrite, it maps to the source guid.
                    Assert.Equal(action == Action.Create ? ShippedGuid : SourceGuid, policies.PolicyNameExists("General control"));
                    Assert.Equal("00000011", PolicyProperty(guid, "ControlledPorts", "ports"));
                    // The imported laptop follows whichever policy holds the imported settings.
                    Assert.Equal(guid, laptop.PolicyGuid);
                }
            }
        }

        [Fact]
        public void ExportsTheFilteredSettingsToAFileThatLoadsAgain()
        {
            using (DataFolder data = new DataFolder())
            {
                ESECSettingsManager manager = new ESECSettingsManager();
                ESECSettingsBase settings = manager.LoadSettingsFromDataFolder(Source(data, "6.0"));
                // The export holds only the parts in the filter.
                Assert.True(manager.SaveSettingsToFile(data.File("export.xml"), settings, PolicyParts | SettingFilters.DatabaseOptions));

                ESECSettings_600 again = (ESECSettings_600)manager.LoadSettingsFromFile(data.File("export.xml"));
                // Policies plus database options give exactly these five files, named in
                // hyphen-less and lower-case form.
                Assert.Equal(new[] { SourceGuid.Replace("-", "") + ".xml", "toolcfg_computergroups.xml", "toolcfg_computers.xml", "toolcfg_dbconfig.xml", "toolcfg_policies.xml" },
                    again.XmlFiles.Select(x => x.RelativeName).OrderBy(x => x));
                Assert.Contains("<Server>db-source</Server>", Xml(again, "toolcfg_dbconfig.xml"));
                Assert.Contains("ports=\"00000011\"", Xml(again, SourceGuid.Replace("-", "") + ".xml"));
                // Logging was not in the filter, so the policy file loses its Logger attributes.
                Assert.DoesNotContain("windowsLog", Xml(again, SourceGuid.Replace("-", "") + ".xml"));
            }
        }

        [Fact]
        public void UnknownFoldersAndIncompleteExportsLoadNothing()
        {
            using (DataFolder data = new DataFolder())
            {
                ESECSettingsManager manager = new ESECSettingsManager();
                // A folder with no recognized settings loads as null.
                Assert.Null(manager.LoadSettingsFromDataFolder(data.File("Policies")));
                // An export that holds only the General section loads as null.
                File.WriteAllText(data.File("export.xml"), "<ExpSettings>" + General30 + "</ExpSettings>");
                Assert.Null(manager.LoadSettingsFromFile(data.File("export.xml")));
            }
        }
    }
}
