/*
 * Checks three parts of the database configuration: the settings file is kept encrypted and reads
 * back the same values, each request or click on DatabaseOptionsPage opens the dialog it should or
 * none, and MaintenanceProperty shows the stored maintenance values, saves new ones and refuses
 * periods out of range. Dialogs are scripted through ModalDialogs, where Run performs an action
 * and each On or MessageBox step handles the next window that comes up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using ConfigDatabase;
using DatabaseSettings = CymeVio.DatabaseSettings;
using Branding = CymeVio.Branding;
using Utils = CymeVio.Utils;
using LandetroAppFramework.UI;
using Xunit;
using static Security.Tests.ModalDialogs;

namespace Security.Tests
{
    public class ConfigDatabaseTests
    {
        private static readonly ResourceManager resources = new ResourceManager("ConfigDatabase.Properties.Resources", typeof(DatabaseOptionsPage).Assembly);

        [Fact]
        public void DatabaseSettingsAreKeptEncryptedWithTheImportsKey()
        {
            using (DataFolder data = new DataFolder())
            {
                DatabaseSettings settings = new DatabaseSettings();
                // Without a saved file Server reads "localhost", and an unknown key gives an empty
                // string rather than null.
                Assert.Equal("localhost", settings.GetProperty("Server"));
                Assert.Equal("", settings.GetProperty("Missing"));
                // The password holds characters XML must escape, to check they come back
                // unchanged.
                Assert.True(settings.SetProperty("Pass", "p<w>\"d"));
                Assert.True(settings.SetProperty("MaintenanceNew", "3"));
                Assert.True(settings.Save());

                string text = File.ReadAllText(data.File("toolcfg_dbconfig.xml"));
                // The file on disk shows no element names, so it is not plain XML; once decrypted
                // it shows the escaped password.
                Assert.DoesNotContain("Settings", text);
                Assert.Contains("<Pass>p&lt;w&gt;\"d</Pass>", new Utils().DecryptStr("ENCRYPTION_KEY_PLACEHOLDER", text));
                DatabaseSettings again = new DatabaseSettings();
                Assert.Equal("p<w>\"d", again.GetProperty("Pass"));
                Assert.Equal("3", again.GetProperty("MaintenanceNew"));
                // The product values are read here too, from the same data folder.
                Assert.Equal("6", new Branding().GetProperty("ProductMajorVer"));
                Assert.Equal("SecurityEngine", new Branding().GetProperty("ServiceName"));
            }
        }

        [Fact]
        public void EachRouteOfThePageOpensTheDialogItNames()
        {
            using (new DataFolder())
            using (Form console = new Form())
            {
                DatabaseOptionsPage page = new DatabaseOptionsPage();
                object framework = new object();
                page.Framework = framework;
                page.Dock = DockStyle.Fill;
                console.Controls.Add(page);
                console.Show();
                // OnClick is protected, so it is invoked by reflection to click a TaskPadItem as a
                // user would.
                MethodInfo onClick = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
                Action<string> clickItem = name => onClick.Invoke(Find<TaskPadItem>(page, name), new object[] { EventArgs.Empty });
                ToolStripItemCollection menu = page.ContextMenuStrip.Items;

                // Each route has a label for failure messages, the action to run and the dialog
                // type it must open, or null when none may open.
                var routes = new List<Tuple<string, Action, Type>>
                {
                    Tuple.Create("change task", (Action)(() => clickItem("taskPadItemChangeDatabase")), typeof(ChangeDBProperty)),
                    Tuple.Create("maintenance task", (Action)(() => clickItem("taskPadItemMaintenance")), typeof(MaintenanceProperty)),
                    Tuple.Create("change menu", (Action)(() => menu[0].PerformClick()), typeof(ChangeDBProperty)),
                    Tuple.Create("maintenance menu", (Action)(() => menu[1].PerformClick()), typeof(MaintenanceProperty)),
                    Tuple.Create("ConfigureDatabase", (Action)(() => page.OnRequest("console", "ConfigureDatabase")), typeof(ChangeDBProperty)),
                    Tuple.Create("select properties", (Action)(() => page.OnRequest("console", "select", "properties")), typeof(ChangeDBProperty)),
                    Tuple.Create("select general", (Action)(() => page.OnRequest("console", "select", "general")), (Type)null),
                    Tuple.Create("select", (Action)(() => page.OnRequest("console", "select")), (Type)null),
                    Tuple.Create("select object", (Action)(() => page.OnRequest("console", "select", 1)), (Type)null),
                    Tuple.Create("other", (Action)(() => page.OnRequest("console", "properties", "properties")), (Type)null),
                };
                foreach (var route in routes)
                {
                    // Any() handles whatever dialog comes up; Handled lists the forms it handled,
                    // so a route that opens nothing leaves it empty.
                    ModalDialogs dialogs = Run(route.Item2, Any());
                    Assert.False(dialogs.TimedOut, route.Item1);
                    Assert.Equal(route.Item3 == null ? 0 : 1, dialogs.Handled.Count);
                    if (route.Item3 != null)
                        Assert.IsType(route.Item3, dialogs.Handled[0]);
                    if (dialogs.Handled.Count == 1 && dialogs.Handled[0] is ChangeDBProperty)
                        Assert.Same(framework, ((ChangeDBProperty)dialogs.Handled[0]).Framework);
                }
            }
        }

        private static string Shown(MaintenanceProperty form)
        {
            // Turns the checked option into a word: rbDontDelete gives keep, rbBackup backup,
            // anything else delete.
            string type = Find<RadioButton>(form, "rbDontDelete").Checked ? "keep" : Find<RadioButton>(form, "rbBackup").Checked ? "backup" : "delete";
            return type + " " + Find<TextBox>(form, "edPeriod").Text + " " + Find<ComboBox>(form, "cbPeriod").SelectedIndex;
        }

        private static void Enter(MaintenanceProperty form, string period, int unit, string button)
        {
            Find<TextBox>(form, "edPeriod").Text = period;
            Find<ComboBox>(form, "cbPeriod").SelectedIndex = unit;
            Click(form, button);
        }

        private static string Stored()
        {
            DatabaseSettings settings = new DatabaseSettings();
            // Type, interval value and interval unit joined by spaces, e.g. "1 48 0".
            return settings.GetProperty("MaintenanceType") + " " + settings.GetProperty("MaintenanceIntervalValue") + " " + settings.GetProperty("MaintenanceIntervalUnits");
        }

        [Fact]
        public void MaintenanceShowsTheStoredValuesAndSavesTheNewOnes()
        {
            using (new DataFolder())
            {
                DatabaseSettings settings = new DatabaseSettings();
                settings.SetProperty("MaintenanceType", "2");
                settings.SetProperty("MaintenanceIntervalValue", "12");
                settings.SetProperty("MaintenanceIntervalUnits", "1");
                settings.Save();

                string shown = null;
                ModalDialogs dialogs = Run(() => new MaintenanceProperty().ShowDialog(), On<MaintenanceProperty>(form =>
                {
                    shown = Shown(form);
                    Find<RadioButton>(form, "rbBackup").Checked = true;
                    Enter(form, "048", 0, "btnOK");
                }));
                Assert.Equal(0, dialogs.Pending);
                // The stored type "2" is shown as delete, with value 12 and unit index 1.
                Assert.Equal("delete 12 1", shown);
                // The backup option is stored as "1", and "048" is saved as 48.
                Assert.Equal("1 48 0", Stored());

                Run(() => new MaintenanceProperty().ShowDialog(), On<MaintenanceProperty>(form =>
                {
                    shown = Shown(form);
                    Click(form, "btnCancel");
                }));
                // Reopening shows the values saved by the first run.
                Assert.Equal("backup 48 0", shown);
            }
        }

        [Fact]
        public void MaintenanceRefusesAPeriodThatIsNotANumberOrOutOfRange()
        {
            using (new DataFolder())
            {
                string applied = null;
                // A refused period shows a message box and keeps the dialog open, so after each
                // box the next On step handles the same dialog again; Apply saves without closing
                // it.
                ModalDialogs dialogs = Run(() => new MaintenanceProperty().ShowDialog(),
                    On<MaintenanceProperty>(form => { Find<RadioButton>(form, "rbDelete").Checked = true; Enter(form, "12x", 0, "btnOK"); }),
                    MessageBox(DialogResult.OK),
                    On<MaintenanceProperty>(form => Enter(form, "0", 0, "btnApply")),
                    MessageBox(DialogResult.OK),
                    On<MaintenanceProperty>(form => Enter(form, "721", 0, "btnOK")),
                    MessageBox(DialogResult.OK),
                    On<MaintenanceProperty>(form => Enter(form, "361", 1, "btnOK")),
                    MessageBox(DialogResult.OK),
                    On<MaintenanceProperty>(form => { Enter(form, "360", 1, "btnApply"); applied = Stored(); Enter(form, "720", 0, "btnOK"); }));

                Assert.False(dialogs.TimedOut);
                string invalid = resources.GetString("MaintenanceInvalidPeriod"), exceeded = resources.GetString("MaintenanceExceededPeriod");
                Assert.Equal(new[] { invalid, exceeded, exceeded, exceeded }, dialogs.Messages);
                // The largest accepted values are 360 for unit 1 and 720 for unit 0; 361, 721 and
                // 0 are refused as exceeded and "12x" as invalid.
                Assert.Equal("2 360 1", applied);
                Assert.Equal("2 720 0", Stored());
            }
        }
    }
}
