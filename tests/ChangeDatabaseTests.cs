/*
 * Runs the change-database job through its dialogs against a live server and checks the outcome
 * from several sides: the message texts, the step tree of the job window, its final progress, the
 * service status, the versions read back from the databases and the stored connection settings.
 * Each test seeds settings with Store and databases with Create or Execute, then scripts the
 * dialogs with ModalDialogs.Run, where Change fills ChangeDBProperty and turns each expected
 * answer into an Answer step. Answer and Dump fill the instance fields steps and progress when the
 * job window closes, so the assertions read them only after Run returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using ConfigDatabase;
using ESECDataProtocols;
using ESECDbOperations;
using MySqlConnector;
using DatabaseSettings = CymeVio.DatabaseSettings;
using Xunit;
using static Security.Tests.ModalDialogs;

namespace Security.Tests
{
    // The change-database job against the real MariaDB: server, user and password come from
    // SECURITY_DB_SERVER, SECURITY_DB_USER and SECURITY_DB_PASSWORD (default 127.0.0.1, security,
    // security). Each test uses databases of its own and drops them afterwards.
    public sealed class ChangeDatabaseTests : IDisposable
    {
        private static readonly string server = Environment.GetEnvironmentVariable("SECURITY_DB_SERVER") ?? "127.0.0.1";
        private static readonly string user = Environment.GetEnvironmentVariable("SECURITY_DB_USER") ?? "security";
        private static readonly string password = Environment.GetEnvironmentVariable("SECURITY_DB_PASSWORD") ?? "security";
        /// <summary>
        /// Expected texts and step names are read from the same resources the dialogs use, so no
        /// assertion has to spell out the wording.
        /// </summary>
        private static readonly ResourceManager resources = new ResourceManager("ConfigDatabase.Properties.Resources", typeof(DChangeDatabase).Assembly);

        /// <summary>
        /// "sectest_" plus the first 10 hex digits of a new GUID, 18 characters in all; xUnit makes
        /// a new instance for each test, so each test gets its own database names.
        /// </summary>
        private readonly string name = "sectest_" + Guid.NewGuid().ToString("N").Substring(0, 10);
        private readonly DataFolder data = new DataFolder();
        /// <summary>
        /// Null until the first message box of a run; Answer then creates the list and attaches the
        /// FormClosed handler once, and Change sets it back to null so a second run in the same
        /// test records afresh.
        /// </summary>
        private List<string> steps;
        /// <summary>
        /// Value of the job window's progress bar when it closed; the successful runs expect 100.
        /// </summary>
        private int progress;

        public void Dispose()
        {
            // The suffixes cover the chosen name and the alternative names "1" and "2" that the
            // job can pick, each with its "Bkp" backup; IF EXISTS lets the drop pass over
            // databases a test never created.
            foreach (string suffix in new[] { "", "1", "2" })
            {
                Execute("DROP DATABASE IF EXISTS `" + name + suffix + "`");
                Execute("DROP DATABASE IF EXISTS `" + name + suffix + "Bkp`");
            }
            data.Dispose();
        }

        private static void Execute(string sql)
        {
            // The connection selects no database, so every statement must name its database
            // itself; a connection is opened and closed for each statement.
            using (MySqlConnection connection = new MySqlConnection(new MySqlConnectionStringBuilder { Server = server, UserID = user, Password = password }.ConnectionString))
            {
                connection.Open();
                using (MySqlCommand command = new MySqlCommand(sql, connection))
                    command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The same connection values serve DatabaseManager here and DChangeDatabase in the
        /// slow-window test.
        /// </summary>
        private static CheckDatabase Database(string databaseName)
        {
            return new CheckDatabase { Server = server, DatabaseName = databaseName, User = user, Password = password };
        }

        // A database of the project's schema at the given version.
        private static void Create(string databaseName, string version)
        {
            // The full schema is created first, then only the stored version string is
            // overwritten, so the job finds a well-formed database of an older or differently
            // written version.
            Assert.Equal(returnCodes.Success, new DatabaseManager().CreateDatabase(Database(databaseName)));
            Execute("UPDATE `" + databaseName + "`.DatabaseVersion SET Version = '" + version + "'");
        }

        private static string Version(string databaseName)
        {
            string version;
            returnCodes code = new DatabaseManager().CheckDatabase(Database(databaseName), true, out version);
            // On failure the return code's name is returned instead, such as
            // "DatabaseDoesntExist", so one string assertion covers both a version and a missing
            // database.
            return code == returnCodes.Success ? version : code.ToString();
        }

        /// <summary>
        /// Writes the settings the job starts from; the tests store "olddb" and "oldpass" so a
        /// change that is refused can be told from one that is saved.
        /// </summary>
        private static void Store(string databaseName, string pass)
        {
            DatabaseSettings settings = new DatabaseSettings();
            settings.SetProperty("Server", server);
            settings.SetProperty("Database", databaseName);
            settings.SetProperty("User", user);
            settings.SetProperty("Pass", pass);
            settings.Save();
        }

        private static string Stored()
        {
            DatabaseSettings settings = new DatabaseSettings();
            // The four values joined by spaces, for example server + " olddb " + user + " oldpass"
            // after Store("olddb", "oldpass").
            return string.Join(" ", new[] { "Server", "Database", "User", "Pass" }.Select(settings.GetProperty));
        }

        private static string Text(string key, params object[] args)
        {
            // Fills the resource's placeholders, as Text("ChangeDBDatabasePrevVersion", "3.0")
            // does for the line the job shows for an older database.
            return string.Format(resources.GetString(key), args);
        }

        // Answers the next message box; before that, makes the open DChangeDatabase record its
        // steps (each tree leaf as "group/resource name", "ChangeDB" left off) and its progress
        // when it closes.
        private Step Answer(DialogResult answer)
        {
            Step box = ModalDialogs.MessageBox(answer);
            return new Step
            {
                Matches = box.Matches,
                Act = form =>
                {
                    // Single throws unless exactly one job window is open, so each answered
                    // message box must come up while DChangeDatabase is showing.
                    DChangeDatabase change = Application.OpenForms.OfType<DChangeDatabase>().Single();
                    // Only the first answer of a run subscribes, so the tree is recorded once even
                    // when the job asks several questions.
                    if (steps == null)
                    {
                        steps = new List<string>();
                        change.FormClosed += delegate
                        {
                            // Read in FormClosed, while the closing window still holds its
                            // progress bar and status tree.
                            progress = Find<ProgressBar>(change, "progressBar").Value;
                            Dump(Find<TreeView>(change, "tvStatus").Nodes, "");
                        };
                    }
                    // The box is answered only after the hook is attached, since the answer can
                    // let the job finish and close its window.
                    box.Act(form);
                }
            };
        }

        private void Dump(TreeNodeCollection nodes, string group)
        {
            // Maps each resource text back to its key with "ChangeDB" removed; GroupBy keeps the
            // first key when several resources share a text. A node text that matches no resource,
            // such as a formatted previous-version line, is kept as shown.
            Dictionary<string, string> keys = resources.GetResourceSet(CultureInfo.InvariantCulture, true, true).Cast<DictionaryEntry>()
                .Where(entry => entry.Value is string).GroupBy(entry => (string)entry.Value).ToDictionary(g => g.Key, g => ((string)g.First().Key).Replace("ChangeDB", ""));
            foreach (TreeNode node in nodes)
            {
                string text = keys.ContainsKey(node.Text) ? keys[node.Text] : node.Text;
                // Only leaves are recorded: a parent's name becomes the prefix, so a leaf under
                // the main-database node comes out as "MainDatabase/CheckDatabaseExists".
                if (node.Nodes.Count > 0)
                    Dump(node.Nodes, text + "/");
                else
                    steps.Add(group + text);
            }
        }

        // Opens the change dialog, enters the values (null keeps the shown one), presses OK and
        // answers the message boxes in order.
        private ModalDialogs Change(string databaseName, string pass, params DialogResult[] answers)
        {
            steps = null;
            // The first scripted step fills and confirms the change dialog; each expected answer
            // then becomes an Answer step, in the order the job asks.
            return Run(() => new ChangeDBProperty().ShowDialog(), new[] { On<ChangeDBProperty>(form =>
            {
                Find<TextBox>(form, "edDatabase").Text = databaseName;
                Find<TextBox>(form, "edPassword").Text = pass;
                Click(form, "btnOK");
            }) }.Concat(answers.Select(Answer)).ToArray());
        }

        private static readonly string[] stopped = { "StoppingService", "ServiceStopped" };
        private static readonly string[] started = { "StartingService", "ServiceStarted" };
        /// <summary>
        /// The four leaves a group shows when its database is missing and is created; In prefixes
        /// them with the group name.
        /// </summary>
        private static readonly string[] created = { "CheckDatabaseExists", "DatabaseDoesntExist", "CreatingDatabase", "DatabaseCreated" };

        private static string[] Steps(params object[] parts)
        {
            // Flattens arrays and single names into one list, e.g. Steps(stopped, "x") gives
            // StoppingService, ServiceStopped, x; a part that is neither a string nor a string
            // array throws InvalidCastException.
            return parts.SelectMany(part => part as string[] ?? new[] { (string)part }).ToArray();
        }

        private static string[] In(string group, string[] names)
        {
            // In("MainDatabase", created) gives "MainDatabase/CheckDatabaseExists",
            // "MainDatabase/DatabaseDoesntExist" and so on.
            return names.Select(n => group + "/" + n).ToArray();
        }

        [Fact]
        public void ChangingTheDatabaseFromThePageCreatesBothDatabasesAndStoresTheSettings()
        {
            Store("olddb", "oldpass");
            using (Form console = new Form())
            {
                DatabaseOptionsPage page = new DatabaseOptionsPage();
                console.Controls.Add(page);
                console.Show();
                string shown = null;
                // The ConfigureDatabase request is one of the page's routes that opens
                // ChangeDBProperty.
                ModalDialogs dialogs = Run(() => page.OnRequest("console", "ConfigureDatabase"), On<ChangeDBProperty>(form =>
                {
                    // Captured before editing, to check that the dialog starts from the stored
                    // settings.
                    shown = string.Join(" ", new[] { "edServer", "edDatabase", "edUser" }.Select(n => Find<TextBox>(form, n).Text));
                    Find<TextBox>(form, "edDatabase").Text = name;
                    Find<TextBox>(form, "edPassword").Text = password;
                    Click(form, "btnOK");
                }), Answer(DialogResult.OK));

                // Zero pending means every scripted step found its dialog or message box.
                Assert.Equal(0, dialogs.Pending);
                Assert.Equal(server + " olddb " + user, shown);
                Assert.Equal(new[] { Text("ChangeDBDatabaseChangedSuccessfully") }, dialogs.Messages);
                // Neither database exists, so both are created, between stopping and starting the
                // service.
                Assert.Equal(Steps(stopped, In("MainDatabase", created), In("BackupDatabase", created), started), steps);
                Assert.Equal(100, progress);
                // The service has to be running again after the job.
                Assert.Equal(ServiceControllerStatus.Running, new ServiceController("SecurityEngine").Status);
                Assert.Equal("4.2 4.2", Version(name) + " " + Version(name + "Bkp"));
                Assert.Equal(server + " " + name + " " + user + " " + password, Stored());
            }
        }

        [Fact]
        public void AMaintenanceSaveAfterABackendChangeKeepsTheNewDatabase()
        {
            Store("olddb", "oldpass");
            using (Form console = new Form())
            {
                DatabaseOptionsPage page = new DatabaseOptionsPage();
                console.Controls.Add(page);
                console.Show();
                // The second context-menu item opens the maintenance dialog, as the route test
                // also checks.
                Action maintenance = () => page.ContextMenuStrip.Items[1].PerformClick();
                // The maintenance dialog is opened and cancelled while olddb is stored; its later
                // save, after the change, must not bring back the old database.
                Run(maintenance, On<MaintenanceProperty>(form => Click(form, "btnCancel")));
                Run(() => page.OnRequest("console", "ConfigureDatabase"), On<ChangeDBProperty>(form =>
                {
                    Find<TextBox>(form, "edDatabase").Text = name;
                    Find<TextBox>(form, "edPassword").Text = password;
                    Click(form, "btnOK");
                }), Answer(DialogResult.OK));
                ModalDialogs dialogs = Run(maintenance, On<MaintenanceProperty>(form =>
                {
                    Find<RadioButton>(form, "rbDelete").Checked = true;
                    Find<TextBox>(form, "edPeriod").Text = "10";
                    Click(form, "btnOK");
                }));

                Assert.Equal(0, dialogs.Pending);
                Assert.Equal(server + " " + name + " " + user + " " + password, Stored());
                // "2" is the stored type for the delete option, the same value the maintenance
                // test shows as "delete".
                Assert.Equal("2", new DatabaseSettings().GetProperty("MaintenanceType"));
            }
        }

        [Fact]
        public void AnOlderMainDatabaseIsUpgradedAndACurrentBackupAccepted()
        {
            Create(name, "300");
            Create(name + "Bkp", "4.2");
            Store("olddb", "oldpass");

            ModalDialogs dialogs = Change(name, password, DialogResult.OK);

            Assert.Equal(0, dialogs.Pending);
            // The stored "300" is expected to be reported as version 3.0 and upgraded; the current
            // backup is only checked, not created.
            Assert.Equal(Steps(stopped, "MainDatabase/CheckDatabaseExists", "MainDatabase/" + Text("ChangeDBDatabasePrevVersion", "3.0"),
                "MainDatabase/UpdatingDatabase", "MainDatabase/DatabaseUpdated", "BackupDatabase/CheckDatabaseExists", "BackupDatabase/DatabaseExistCorrect", started), steps);
            Assert.Equal("4.2 4.2", Version(name) + " " + Version(name + "Bkp"));
            Assert.Equal(server + " " + name + " " + user + " " + password, Stored());
        }

        [Fact]
        public void ACurrentDatabaseIsAcceptedInTheDigitOnlyVersionFormToo()
        {
            Create(name, "420");
            Create(name + "Bkp", "4.2");
            Store("olddb", "oldpass");

            ModalDialogs dialogs = Change(name, password, DialogResult.OK);

            Assert.Equal(0, dialogs.Pending);
            // "420" counts as the current version, like "4.2", so neither database is touched.
            Assert.Equal(Steps(stopped, "MainDatabase/CheckDatabaseExists", "MainDatabase/DatabaseExistCorrect",
                "BackupDatabase/CheckDatabaseExists", "BackupDatabase/DatabaseExistCorrect", started), steps);
            Assert.Equal(server + " " + name + " " + user + " " + password, Stored());
        }

        [Fact]
        public void AnotherVersionLeadsToAFreeAlternativeNameWhenTheUserAgrees()
        {
            Create(name, "200");
            Create(name + "1", "4.2");
            Store("olddb", "oldpass");
            // The part every run of this test shares: the main database is found at version 2.0
            // and the job asks about an alternative name.
            string[] asked = Steps(stopped, "MainDatabase/CheckDatabaseExists", "MainDatabase/" + Text("ChangeDBDatabasePrevVersion", "2.0"));

            ModalDialogs dialogs = Change(name, password, DialogResult.Cancel);
            Assert.Equal(0, dialogs.Pending);
            Assert.Equal(new[] { Text("QuestionAlternateName") }, dialogs.Messages);
            // Cancel on the question ends the job with FailedUserCancelled; the settings stay as
            // they were and no alternative database is made.
            Assert.Equal(Steps(asked, "MainDatabase/FailedUserCancelled", started), steps);
            Assert.Equal(server + " olddb " + user + " oldpass", Stored());
            Assert.Equal("DatabaseDoesntExist", Version(name + "2"));

            // The first OK accepts an alternative name, the second dismisses the success message.
            dialogs = Change(name, password, DialogResult.OK, DialogResult.OK);
            Assert.Equal(0, dialogs.Pending);
            Assert.Equal(new[] { Text("QuestionAlternateName"), Text("ChangeDBDatabaseChangedSuccessfully") }, dialogs.Messages);
            // name + "1" is taken, so name + "2" is chosen; its existence check was already listed
            // in asked, so only the last two created steps follow under MainDatabase.
            Assert.Equal(Steps(asked, In("MainDatabase", created.Skip(2).ToArray()), In("BackupDatabase", created), started), steps);
            // The database at version 2.0 is left as it was, while the new pair is made at 4.2.
            Assert.Equal("200 4.2 4.2", Version(name) + " " + Version(name + "2") + " " + Version(name + "2Bkp"));
            Assert.Equal(server + " " + name + "2 " + user + " " + password, Stored());
        }

        [Fact]
        public void TheAcceptedAlternativeNameIsKeptWhenTheWindowIsSlowToAppear()
        {
            Create(name, "200");
            using (ChangeDBProperty owner = new ChangeDBProperty())
            using (DChangeDatabase change = new DChangeDatabase(Database(name)))
            {
                // The non-public dialog property is set by reflection so that the job window
                // opened here without the change dialog still has an owner form.
                typeof(DChangeDatabase).GetProperty("ChangeDBDialog", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(change, owner);
                // Load is held back for 500 ms, so the window is slow to appear before the job
                // asks its question.
                change.Load += delegate { Thread.Sleep(500); };
                ModalDialogs dialogs = Run(() => change.ShowDialog(), Answer(DialogResult.OK), Answer(DialogResult.OK));

                Assert.Equal(0, dialogs.Pending);
                Assert.True(change.Result);
                // Only name exists in this test, so the first free alternative is name + "1".
                Assert.Equal(name + "1", change.canditateDatabaseName);
            }
        }

        [Fact]
        public void AFailedConnectionOrAForeignDatabaseShowsTheErrorAndStoresNothing()
        {
            Store("olddb", "oldpass");
            ModalDialogs dialogs = Change(name, "wrong" + password, DialogResult.No);
            // The failure message is expected with "\n\n" filled in as its argument; No dismisses
            // it.
            Assert.Equal(new[] { Text("ChangeDBFailedToChangeTheDatabase", "\n\n") }, dialogs.Messages);
            Assert.Equal(Steps(stopped, "MainDatabase/CheckDatabaseExists", "MainDatabase/FailedToConnect", started), steps);
            Assert.Equal("DatabaseDoesntExist", Version(name));

            // An empty database without the schema, which the job must find incorrect and refuse
            // to upgrade.
            Execute("CREATE DATABASE `" + name + "`");
            dialogs = Change(name, password, DialogResult.No);
            Assert.Equal(0, dialogs.Pending);
            Assert.Equal(Steps(stopped, "MainDatabase/CheckDatabaseExists", "MainDatabase/DatabaseExistsIncorrect", "MainDatabase/FailedWillnotUpgrade", started), steps);
            Assert.Equal(server + " olddb " + user + " oldpass", Stored());
        }

        [Fact]
        public void EmptyFieldsAreRefusedAndKeepTheDialogOpen()
        {
            Store("olddb", "oldpass");
            // A single space counts as empty: the dialog shows a message and stays open, so the
            // next On step finds the same dialog again.
            Action<Form, string> clear = (form, field) => { Find<TextBox>(form, field).Text = " "; Click(form, "btnOK"); };
            ModalDialogs dialogs = Run(() => new ChangeDBProperty().ShowDialog(),
                On<ChangeDBProperty>(form => clear(form, "edServer")), ModalDialogs.MessageBox(DialogResult.OK),
                On<ChangeDBProperty>(form => { Find<TextBox>(form, "edServer").Text = server; clear(form, "edDatabase"); }), ModalDialogs.MessageBox(DialogResult.OK),
                On<ChangeDBProperty>(form => { Find<TextBox>(form, "edDatabase").Text = name; clear(form, "edUser"); }), ModalDialogs.MessageBox(DialogResult.OK),
                On<ChangeDBProperty>(form => Click(form, "btnCancel")));

            Assert.Equal(0, dialogs.Pending);
            Assert.Equal(new[] { Text("ChangeDBEmptyServer"), Text("ChangeDBEmptyDatabase"), Text("ChangeDBEmptyUser") }, dialogs.Messages);
            Assert.Equal(server + " olddb " + user + " oldpass", Stored());
            // No database is made when the dialog is cancelled after refusals.
            Assert.Equal("DatabaseDoesntExist", Version(name));
        }
    }
}
