/*
 * Exercises the CymeVio settings classes against their XML files. Values set through one instance
 * are written by Commit or Save and read back by a new instance, or by an older instance through
 * Begin or Reload once the file is dated later. The tests also pin the edge cases callers rely on:
 * empty strings for missing values, -1 or false from cursors with nothing chosen or past the end,
 * and which lookups ignore case. They also cover how Scan stores its flags, password and odd
 * values. Each test works inside a using block over DataFolder, and data.File gives the path of
 * the file a class writes, as the direct reads of those paths show.
 */
using System;
using System.IO;
using System.Xml;
using CymeVio;
using CymeVio.Settings;
using Xunit;

namespace Security.Tests
{
    public class SettingsTests
    {
        // Dates the file after every load so far, as a save by another writer would.
        private static void WrittenLater(string file)
        {
            // Two seconds ahead of now keeps the stamp later than any load in the test. The Reload
            // test below shows an instance rereads only a newer file, so without this step the
            // older instance would keep its stale values.
            File.SetLastWriteTime(file, DateTime.Now.AddSeconds(2));
        }

        [Fact]
        public void AdvancedSettingsBeginReadsCommitStoresCancelDrops()
        {
            using (var data = new DataFolder())
            {
                // first is created before second writes anything, so it holds the empty-folder
                // state until its Begin rereads the file.
                AdvancedSettings first = new AdvancedSettings();
                AdvancedSettings second = new AdvancedSettings();
                // Begin opens an edit; the changes below reach the file only through Commit.
                second.Begin();
                second.SetProperty("timeout", "30");
                // A null name is accepted and stored; the read with an empty name below gets the
                // same value back, so null and empty name one entry.
                second.SetProperty(null, "note");
                second.Commit();
                WrittenLater(data.File("toolcfg_advancedsettings.xml"));

                // This Begin rereads the file dated later by WrittenLater, which is how first sees
                // the 30 written by second.
                first.Begin();
                Assert.Equal("30", first.GetProperty("timeout"));
                Assert.Equal("note", first.GetProperty(""));
                // An absent name reads as an empty string.
                Assert.Equal("", first.GetProperty("missing"));
                first.SetProperty("timeout", "60");
                // Cancel discards the pending 60 and closes the edit.
                first.Cancel();
                first.Commit(); // no Begin before it: nothing is saved

                // A fresh instance reads the file, so 30 here shows neither the cancelled 60 nor
                // the bare Commit reached it.
                Assert.Equal("30", new AdvancedSettings().GetProperty("timeout"));
            }
        }

        [Fact]
        public void AutoProtectSettingsBeginReadsCommitStoresCancelDrops()
        {
            using (var data = new DataFolder())
            {
                // first is created before second writes and sees nothing until its Begin.
                AutoProtectSettings first = new AutoProtectSettings();
                AutoProtectSettings second = new AutoProtectSettings();
                second.Begin();
                second.SetProperty("Enabled", "1");
                // Setting the same name twice keeps only the last value, so the file holds 0.
                second.SetProperty("Enabled", "0");
                // Unlike AdvancedSettings, this class drops an empty name; the final check of the
                // file text shows the value never reached it.
                second.SetProperty("", "ignored");
                second.Commit();
                WrittenLater(data.File("toolcfg_autoprotectsettings.xml"));

                first.Begin();
                Assert.Equal("0", first.GetProperty("Enabled"));
                // Interval was never set, so it reads as empty.
                Assert.Equal("", first.GetProperty("Interval"));
                Assert.Equal("", first.GetProperty(""));
                first.SetProperty("Interval", "5");
                // Cancel throws away Interval=5 before any Commit, so a new instance still finds
                // it empty.
                first.Cancel();

                Assert.Equal("", new AutoProtectSettings().GetProperty("Interval"));
                Assert.DoesNotContain("ignored", File.ReadAllText(data.File("toolcfg_autoprotectsettings.xml")));
            }
        }

        [Fact]
        public void AlertingMessagesAndMailServersAreSaved()
        {
            using (new DataFolder())
            {
                // Alerting loads its file when constructed and has no Begin; Save writes all
                // changes at once.
                Alerting alerting = new Alerting();
                Assert.True(alerting.SetProperty("EmailSubject", "Device alert"));
                Assert.True(alerting.SetProperty("RetryCount", "3"));
                // AddMailServer returns the new server's id, starting at 1, and makes it current,
                // so the following SetMailServerProperty calls apply to it.
                Assert.Equal(1, alerting.AddMailServer());
                alerting.SetMailServerProperty("Host", "mail1.example.com");
                // The second Host overwrites the first, so only the second is read back.
                alerting.SetMailServerProperty("Host", "smtp1.example.com");
                // A second server gets id 2 and becomes current, taking the next Host.
                Assert.Equal(2, alerting.AddMailServer());
                alerting.SetMailServerProperty("Host", "smtp2.example.com");
                Assert.True(alerting.Save());

                Alerting again = new Alerting();
                Assert.Equal("Device alert", again.GetProperty("EmailSubject"));
                Assert.Equal("3", again.GetProperty("RetryCount"));
                Assert.Equal(2, again.MailServersCount());
                // MoveFirstMailServer and MoveNextMailServer return the id of the server they land
                // on, and -1 once past the last one.
                Assert.Equal(1, again.MoveFirstMailServer());
                Assert.Equal("smtp1.example.com", again.GetMailServerProperty("Host"));
                // A property never set on a server reads as empty.
                Assert.Equal("", again.GetMailServerProperty("Port"));
                Assert.Equal(2, again.MoveNextMailServer());
                Assert.Equal(-1, again.MoveNextMailServer());
                // MoveToMailServer selects by id, and RemoveMailServer deletes the current server,
                // so id 1 can no longer be found.
                Assert.True(again.MoveToMailServer(1));
                Assert.True(again.RemoveMailServer());
                Assert.False(again.MoveToMailServer(1));
                Assert.Equal(3, again.AddMailServer()); // ids are not reused
                // After removing 1 and adding 3, the first server is 2, still holding its own
                // Host.
                Assert.Equal(2, again.MoveFirstMailServer());
                Assert.Equal("smtp2.example.com", again.GetMailServerProperty("Host"));
            }
        }

        [Fact]
        public void AlertingDigestAndItsAlertTypesAreSaved()
        {
            using (new DataFolder())
            {
                Alerting alerting = new Alerting();
                // Before anything is set the digest property reads as empty.
                Assert.Equal("", alerting.GetActivityDigestProperty("enabled"));
                alerting.SetActivityDigestProperty("enabled", "1");
                // Right after the digest is set in a new folder, two alert types are listed, type
                // 1 first and type 2 second.
                Assert.Equal(2, alerting.DigestAlertTypesCount());
                Assert.True(alerting.MoveFirstDigestAlertType());
                Assert.Equal("1", alerting.GetDigestAlertTypeAttribute("type"));
                // Setting an attribute changes the alert type under the cursor, here the first.
                alerting.SetDigestAlertTypeAttribute("enabled", "0");
                Assert.True(alerting.MoveNextDigestAlertType());
                Assert.Equal("2", alerting.GetDigestAlertTypeAttribute("type"));
                // The second type has no enabled attribute, so it reads empty; only the first was
                // changed.
                Assert.Equal("", alerting.GetDigestAlertTypeAttribute("enabled"));
                Assert.False(alerting.MoveNextDigestAlertType());
                // Save's result is not checked; the new instance below shows it wrote the digest
                // and the changed attribute.
                alerting.Save();

                Alerting again = new Alerting();
                Assert.Equal("1", again.GetActivityDigestProperty("enabled"));
                Assert.True(again.MoveFirstDigestAlertType());
                Assert.Equal("0", again.GetDigestAlertTypeAttribute("enabled"));
            }
        }

        [Fact]
        public void AlertingReloadTakesANewerFileOnlyAndEmptyListsFail()
        {
            using (var data = new DataFolder())
            {
                Alerting first = new Alerting();
                // With no mail servers MoveFirstMailServer gives -1, and RemoveMailServer fails
                // because nothing is current.
                Assert.Equal(-1, first.MoveFirstMailServer());
                Assert.False(first.RemoveMailServer());
                Assert.Equal("", first.GetProperty("Missing"));
                first.SetProperty("SenderAddress", "unsaved@example.com");
                first.Reload(); // the file is not newer: the edit stays
                Assert.Equal("unsaved@example.com", first.GetProperty("SenderAddress"));

                // second starts from the same folder and saves its own SenderAddress.
                Alerting second = new Alerting();
                second.SetProperty("SenderAddress", "alerts@example.com");
                second.Save();
                WrittenLater(data.File("toolcfg_alertingoptions.xml"));
                // Now the file is dated later, so Reload replaces first's unsaved edit with the
                // value second saved.
                first.Reload();
                Assert.Equal("alerts@example.com", first.GetProperty("SenderAddress"));
            }
        }

        [Fact]
        public void CustomMessagesAreSavedAndReloaded()
        {
            using (var data = new DataFolder())
            {
                // first exists before messages saves, so it sees the new values only through
                // Reload.
                CustomMessages first = new CustomMessages();
                CustomMessages messages = new CustomMessages();
                // Messages are keyed by name: SetText sets the message body and SetProperty a
                // named value on it.
                messages.SetText("BlockedDevice", "This device is blocked.");
                messages.SetProperty("BlockedDevice", "show", "1");
                // The second show value replaces the first, so BlockedDevice reads back 0.
                messages.SetProperty("BlockedDevice", "show", "0");
                // SetProperty also works on a message whose text was never set, as BlockedFile
                // reads back 1.
                messages.SetProperty("BlockedFile", "show", "1");
                Assert.True(messages.Save());
                WrittenLater(data.File("toolcfg_custommessages.xml"));

                first.Reload();
                Assert.Equal("This device is blocked.", first.GetText("BlockedDevice"));
                Assert.Equal("0", first.GetProperty("BlockedDevice", "show"));
                Assert.Equal("1", first.GetProperty("BlockedFile", "show"));
                // A missing property, a missing message and the text of a missing message all read
                // as empty.
                Assert.Equal("", first.GetProperty("BlockedDevice", "missing"));
                Assert.Equal("", first.GetProperty("Missing", "show"));
                Assert.Equal("", first.GetText("Missing"));
            }
        }

        [Fact]
        public void GroupsAreAddedFoundWalkedAndRemoved()
        {
            using (var data = new DataFolder())
            {
                // first is created before any group exists and has none until Reload.
                Groups first = new Groups();
                Groups groups = new Groups();
                // AddGroup makes the new group current, which is how its generated id is read
                // right after.
                Assert.True(groups.AddGroup("Sales"));
                string sales = groups.GetGroupProperty("id");
                groups.SetGroupProperty("description", "Sales team");
                Assert.True(groups.AddGroup("Support"));
                string support = groups.GetGroupProperty("id");
                // Renaming Support to Help Desk changes the name that the lookups by name below
                // match.
                groups.SetGroupProperty("name", "Help Desk");
                Assert.True(groups.Save());
                WrittenLater(data.File("toolcfg_groups.xml"));

                Assert.False(first.MoveFirstGroup());
                first.Reload();
                Assert.Equal(2, first.GroupNodesCount());
                Assert.True(first.MoveFirstGroup());
                Assert.Equal("Sales team", first.GetGroupProperty("description"));
                Assert.True(first.MoveNextGroup());
                Assert.Equal("Help Desk", first.GetGroupProperty("name"));
                Assert.False(first.MoveNextGroup());
                // Past the last group nothing is current and properties read as empty.
                Assert.Equal("", first.GetGroupProperty("name"));

                // GroupExists with true matches names regardless of case and returns the id; the
                // old name Support is no longer found.
                Assert.Equal(support, first.GroupExists("HELP DESK", true));
                Assert.Equal("", first.GroupExists("Support", true));
                // With false the argument is matched as an id.
                Assert.Equal(sales, first.GroupExists(sales, false));
                Assert.True(first.MoveToGroup(support, false));
                // nameString holds the lower-case form of the name: Help Desk becomes help desk.
                Assert.Equal("help desk", first.GetGroupProperty("nameString"));
                // MoveToGroup and RemoveGroup by name match case, so help desk fails while Help
                // Desk removes the group.
                Assert.False(first.MoveToGroup("help desk", true));
                Assert.False(first.RemoveGroup("help desk", true));
                Assert.True(first.RemoveGroup("Help Desk", true));
                Assert.True(first.RemoveGroup(sales, false));
                // Both groups are gone after removal, one by name and one by id.
                Assert.Equal(0, first.GroupNodesCount());
            }
        }

        [Fact]
        public void GroupUsersAreAddedListedAndRemoved()
        {
            using (new DataFolder())
            {
                Groups groups = new Groups();
                // With no group chosen UserNodesCount returns -1 and AddUser fails, since users go
                // into the current group.
                Assert.Equal(-1, groups.UserNodesCount()); // no group chosen yet
                Assert.False(groups.AddUser("u1"));
                groups.AddGroup("Sales");
                string sales = groups.GetGroupProperty("id");
                Assert.True(groups.AddUser("u1"));
                // A user already in the current group is not added again.
                Assert.False(groups.AddUser("u1"));
                Assert.True(groups.AddUser("u2"));
                groups.AddGroup("Support");
                string support = groups.GetGroupProperty("id");
                // Support is current after its AddGroup, so u1 is added there too; one user may
                // belong to several groups.
                Assert.True(groups.AddUser("u1"));
                Assert.True(groups.Save());

                Groups again = new Groups();
                // GetGroupsForUser returns the ids of the groups holding the user, here Sales then
                // Support.
                Assert.Equal(new[] { sales, support }, again.GetGroupsForUser("u1"));
                Assert.True(again.MoveToGroup("Sales", true));
                Assert.True(again.UserExists("u2"));
                Assert.True(again.MoveFirstUser());
                // Users come back in the order they were added; past the last, GetUserId gives
                // empty.
                Assert.Equal("u1", again.GetUserId());
                Assert.True(again.MoveNextUser());
                Assert.Equal("u2", again.GetUserId());
                Assert.False(again.MoveNextUser());
                Assert.Equal("", again.GetUserId());
                Assert.True(again.RemoveUser("u2"));
                // Removing a user no longer in the group returns false.
                Assert.False(again.RemoveUser("u2"));
                // RemoveUserFromAllGroups takes u1 out of Sales and Support alike, so Support has
                // no user left to move to.
                Assert.True(again.RemoveUserFromAllGroups("u1"));
                Assert.Empty(again.GetGroupsForUser("u1"));
                Assert.True(again.MoveToGroup("Support", true));
                Assert.False(again.MoveFirstUser());
            }
        }

        [Fact]
        public void RemoveAllUsersLeavesTheGroupTextAndNoUser()
        {
            using (new DataFolder())
            {
                Groups groups = new Groups();
                groups.AddGroup("Sales");
                // A null name sets the group's own text rather than a named property.
                groups.SetGroupProperty(null, "Sales team");
                groups.AddUser("u1");
                groups.AddUser("u2");
                // RemoveAllUsers empties the current group but keeps it chosen, so the count is 0
                // rather than -1 and the group text stays.
                Assert.True(groups.RemoveAllUsers());
                Assert.Equal(0, groups.UserNodesCount());
                Assert.Equal("Sales team", groups.GetGroupProperty(null));
            }
        }

        [Fact]
        public void KnownFileTypesAreWalked()
        {
            using (new DataFolder())
            {
                // No file is written in this test, yet two file types are present: txt first and a
                // PDF document second.
                KnownFileTypes types = new KnownFileTypes();
                Assert.Equal(2, types.FileTypeNodesCount());
                Assert.True(types.MoveFirstFileType());
                Assert.Equal("txt", types.GetFileTypeProperty("extension"));
                Assert.Equal("", types.GetFileTypeProperty("missing"));
                Assert.True(types.MoveNextFileType());
                Assert.Equal("PDF document", types.GetFileTypeProperty("name"));
                Assert.False(types.MoveNextFileType());
                // Past the last type, properties read as empty.
                Assert.Equal("", types.GetFileTypeProperty("name"));
            }
        }

        [Fact]
        public void LoggingSettingsAreSavedAndReloaded()
        {
            using (var data = new DataFolder())
            {
                // first is made before logging saves, so only Reload shows it the new values.
                LoggingSettings first = new LoggingSettings();
                LoggingSettings logging = new LoggingSettings();
                // defaultWinLog reads 1 before anything is set.
                Assert.Equal("1", logging.GetLoggingProperty("defaultWinLog"));
                logging.SetLoggingProperty("defaultWinLog", "0");
                logging.SetLoggingProperty("maxSize", "1024");
                // An empty name is stored here, and reading it back with null returns the same
                // value.
                logging.SetLoggingProperty("", "note");
                Assert.True(logging.Save());
                WrittenLater(data.File("toolcfg_loggingsettings.xml"));

                first.Reload();
                Assert.Equal("0", first.GetLoggingProperty("defaultWinLog"));
                // logName was never set, yet reads Application after Reload.
                Assert.Equal("Application", first.GetLoggingProperty("logName"));
                Assert.Equal("1024", first.GetLoggingProperty("maxSize"));
                Assert.Equal("note", first.GetLoggingProperty(null));
                Assert.Equal("", first.GetLoggingProperty("missing"));
            }
        }

        [Fact]
        public void MiscellaneousModulesCommitAndCancel()
        {
            using (var data = new DataFolder())
            {
                Miscellaneous misc = new Miscellaneous();
                // SetModule returns false for a module name it does not know and true for
                // Preferences and Miscellaneous.
                Assert.False(misc.SetModule("Unknown"));
                Assert.True(misc.SetModule("Preferences"));
                misc.Begin();
                misc.SetProperty("Language", "en");
                // Language is set twice; the later de is what a new instance reads.
                misc.SetProperty("Language", "de");
                // An empty name is not stored; the file check at the end shows it never reached
                // miscellaneous.xml.
                misc.SetProperty("", "ignored");
                misc.Commit();
                Assert.True(misc.SetModule("Miscellaneous"));
                misc.Begin();
                misc.SetProperty("Interval", "5");
                // Cancel drops Interval=5, and the empty Begin and Commit after it add nothing, so
                // Interval still reads empty.
                misc.Cancel();
                misc.Begin();
                misc.Commit();

                // Both modules are kept in miscellaneous.xml, which is why the file check covers a
                // value set under Preferences.
                Miscellaneous again = new Miscellaneous();
                again.SetModule("Preferences");
                Assert.Equal("de", again.GetProperty("Language"));
                Assert.Equal("", again.GetProperty("Missing"));
                again.SetModule("Miscellaneous");
                Assert.Equal("", again.GetProperty("Interval"));
                Assert.DoesNotContain("ignored", File.ReadAllText(data.File("miscellaneous.xml")));
            }
        }

        [Fact]
        public void MiscellaneousBeginReadsTheNewerFileIntoTheChosenModule()
        {
            using (var data = new DataFolder())
            {
                // first chooses its module before second writes, so its Preferences stay empty
                // until Begin.
                Miscellaneous first = new Miscellaneous();
                first.SetModule("Preferences");
                Miscellaneous second = new Miscellaneous();
                second.SetModule("Preferences");
                second.Begin();
                second.SetProperty("Language", "fr");
                second.Commit();
                WrittenLater(data.File("miscellaneous.xml"));

                // Begin rereads the newer file into the chosen module, so first sees fr.
                first.Begin();
                Assert.Equal("fr", first.GetProperty("Language"));
                first.SetProperty("Theme", "dark");
                // Commit keeps the reread Language while adding Theme, so a new instance sees
                // both.
                first.Commit();

                Miscellaneous again = new Miscellaneous();
                again.SetModule("Preferences");
                Assert.Equal("fr", again.GetProperty("Language"));
                Assert.Equal("dark", again.GetProperty("Theme"));
            }
        }

        [Fact]
        public void ScanSettingsAreCommittedWithTheirPasswordEncoded()
        {
            using (var data = new DataFolder())
            {
                // A new Scan in an empty folder starts with UseOtherCredentials off, 10 device
                // categories, 8 ports and ScanRequest Idle.
                Scan scan = new Scan();
                Assert.False(scan.UseOtherCredentials);
                Assert.Equal(10, scan.SelectedDeviceScategories.Count);
                Assert.Equal(8, scan.SelectedPorts.Count);
                Assert.Equal(Scan.ScanningState.Idle, scan.ScanRequest);
                scan.Begin();
                scan.UseOtherCredentials = true;
                scan.Username = "scanner";
                scan.Password = "s3cret";
                // Category 2 and port 7 are cleared, counting from 0.
                scan.SelectedDeviceScategories[2] = false;
                scan.SelectedPorts[7] = false;
                scan.ScanArea.Add(new Scan.AreaDefinition { type = Scan.AreaType.Range, action = Scan.AreaAction.Exclude, param = "10.0.0.1-10.0.0.9" });
                scan.ScanRequest = Scan.ScanningState.ScanRequested;
                scan.ScanTarget = "WORKSTATION01";
                scan.TargetsCount = 3;
                scan.Commit();

                XmlDocument doc = new XmlDocument();
                doc.Load(data.File("scan.xml"));
                // The stored password is not empty and does not contain the plain text.
                string stored = doc.SelectSingleNode("PRINODORConfiguration/Password").InnerText;
                Assert.NotEqual("", stored);
                Assert.DoesNotContain("s3cret", stored);
                // Categories are stored one character per flag: all ten set except index 2 give
                // 1101111111.
                Assert.Equal("1101111111", doc.SelectSingleNode("PRINODORConfiguration/SelectedDeviceCategories").InnerText);

                Scan again = new Scan();
                Assert.True(again.UseOtherCredentials);
                Assert.Equal("scanner", again.Username);
                // A new instance turns the stored password back into s3cret.
                Assert.Equal("s3cret", again.Password);
                Assert.False(again.SelectedDeviceScategories[2]);
                Assert.False(again.SelectedPorts[7]);
                // Only port 7 was cleared; port 6 stays set.
                Assert.True(again.SelectedPorts[6]);
                Scan.AreaDefinition area = Assert.Single(again.ScanArea);
                Assert.Equal(Scan.AreaType.Range, area.type);
                Assert.Equal(Scan.AreaAction.Exclude, area.action);
                Assert.Equal("10.0.0.1-10.0.0.9", area.param);
                Assert.Equal(Scan.ScanningState.ScanRequested, again.ScanRequest);
                Assert.Equal("WORKSTATION01", again.ScanTarget);
                Assert.Equal(3, again.TargetsCount);

                again.Begin();
                again.Password = ""; // an empty password keeps the stored one
                again.ScanRequest = Scan.ScanningState.Idle;
                again.Commit();
                again.Begin();
                // Cancel drops the new ScanTarget, and the later empty Begin and Commit leave
                // WORKSTATION01 in the file.
                again.ScanTarget = "cancelled";
                again.Cancel();
                doc.Load(data.File("scan.xml"));
                // Committing an empty password left the stored value unchanged.
                Assert.Equal(stored, doc.SelectSingleNode("PRINODORConfiguration/Password").InnerText);
                // ScanRequest is stored by its enum name.
                Assert.Equal("Idle", doc.SelectSingleNode("PRINODORConfiguration/ScanRequest").InnerText);
                again.Begin();
                again.Commit();
                Assert.Equal("WORKSTATION01", new Scan().ScanTarget);
            }
        }

        [Fact]
        public void ScanReadsOddValuesAsDefaults()
        {
            using (var data = new DataFolder())
            {
                // The file holds values that do not fit: three category flags where ten are
                // expected, a bad enum name, a non-number count, and an unknown area type and
                // action.
                File.WriteAllText(data.File("scan.xml"), "<PRINODORConfiguration><SelectedDeviceCategories>101</SelectedDeviceCategories>"
                    + "<SelectedPorts>00000000</SelectedPorts><ScanRequest>Bogus</ScanRequest><TargetsCount>x</TargetsCount>"
                    + "<ScanArea><AreaDefinition type=\"Moon\" action=\"Skip\">lab</AreaDefinition></ScanArea></PRINODORConfiguration>");
                Scan scan = new Scan();
                // Three flags for ten categories leave every category selected, while eight zeros
                // for eight ports clear every port.
                Assert.DoesNotContain(false, scan.SelectedDeviceScategories);
                Assert.DoesNotContain(true, scan.SelectedPorts);
                // Bogus reads as Idle and x as 0.
                Assert.Equal(Scan.ScanningState.Idle, scan.ScanRequest);
                Assert.Equal(0, scan.TargetsCount);
                Scan.AreaDefinition area = Assert.Single(scan.ScanArea);
                // The unknown type and action fall back to CurrentDomain and Include, but the
                // area's text is kept.
                Assert.Equal(Scan.AreaType.CurrentDomain, area.type);
                Assert.Equal(Scan.AreaAction.Include, area.action);
                Assert.Equal("lab", area.param);

                // Without a file the settings start from their initial values and are saved.
                File.Delete(data.File("scan.xml"));
                scan = new Scan();
                scan.Begin();
                scan.ScanTarget = "first run";
                scan.Commit();
                // A later instance reads the target back, so Commit created the file.
                Assert.Equal("first run", new Scan().ScanTarget);
            }
        }

        [Fact]
        public void UsersAreAddedFoundWalkedAndRemoved()
        {
            using (var data = new DataFolder())
            {
                Users first = new Users();
                Users users = new Users();
                // AddNewUser makes the new user current, so its id is read from the General
                // section right after.
                Assert.True(users.AddNewUser("Alice"));
                string alice = users.GetUserProperty("General", "id");
                users.SetUserProperty("General", "name", "Alicia");
                users.SetUserProperty("Alerting", "email", "alicia@example.com");
                // A null attribute name sets the text of the Notes section itself.
                users.SetUserProperty("Notes", null, "on call");
                // Quotes and an apostrophe in a name survive Save, Reload and removal by name.
                Assert.True(users.AddNewUser("Bob \"B\" O'Neil"));
                Assert.True(users.Save());
                WrittenLater(data.File("toolcfg_users.xml"));

                first.Reload();
                Assert.Equal(2, first.UserNodesCount());
                // UserExists with true matches the current name regardless of case and returns the
                // id; the name before the rename is not found.
                Assert.Equal(alice, first.UserExists("ALICIA", true));
                Assert.Equal(alice, first.UserExists(alice, false));
                Assert.Equal("", first.UserExists("Alice", true));
                Assert.True(first.MoveFirstUser());
                Assert.Equal("alicia@example.com", first.GetUserProperty("Alerting", "email"));
                Assert.Equal("on call", first.GetUserProperty("Notes", null));
                // A section the user lacks reads as empty.
                Assert.Equal("", first.GetUserProperty("Missing", null));
                Assert.True(first.MoveNextUser());
                Assert.Equal("Bob \"B\" O'Neil", first.GetUserProperty("General", "name"));
                Assert.False(first.MoveNextUser());
                // Past the last user, properties read as empty.
                Assert.Equal("", first.GetUserProperty("General", "name"));

                Assert.True(first.MoveToUser(alice, false));
                Assert.Equal("Alicia", first.GetUserProperty("General", "name"));
                // MoveToUser by name matches case, so the lower-case name fails.
                Assert.False(first.MoveToUser("alicia", true));
                Assert.True(first.RemoveUser("Bob \"B\" O'Neil", true));
                // A user removed once is not found again.
                Assert.False(first.RemoveUser("Bob \"B\" O'Neil", true));
                Assert.True(first.RemoveUser(alice, false));
                Assert.Equal(0, first.UserNodesCount());
            }
        }
    }
}
