/*
 * The change-database property page: shows the stored server, database, user and password. OK and
 * Apply refuse an empty server, database or user; otherwise DChangeDatabase checks, creates or
 * upgrades the main and the backup database on the entered server, and only when it succeeds are
 * the settings stored, with the alternative database name in place of the entered one where the
 * user accepted it.
 */
using System;
using System.Windows.Forms;
using CommonUtils.PropertyPage;
using ESECDataProtocols;

namespace ConfigDatabase
{
    public partial class ChangeDBProperty : PropertyPageBase
    {
        CymeVio.DatabaseSettings dbSettings;
        private object framework;

        public ChangeDBProperty()
        {
            InitializeComponent();

            dbSettings = new CymeVio.DatabaseSettings();
        }

        /// <summary>
        /// The console's framework, handed on by the page that opens this dialog.
        /// </summary>
        public object Framework
        {
            get { return framework; }
            set { framework = value; }
        }

        private void ChangeDBProperty_Load(object sender, EventArgs e)
        {
            edServer.Text = dbSettings.GetProperty("Server");
            edDatabase.Text = dbSettings.GetProperty("Database");
            edUser.Text = dbSettings.GetProperty("User");
            edPassword.Text = dbSettings.GetProperty("Pass");
        }

        private void ed_TextChanged(object sender, EventArgs e)
        {
            base.IsDirty = true;
        }

        private bool ChangeDBProperty_ValidateData()
        {
            if (edServer.Text.Trim() == "")
            {
                CommonUtils.MsgBox.Show(Properties.Resources.ChangeDBEmptyServer, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                edServer.Focus();
                return false;
            }
            if (edDatabase.Text.Trim() == "")
            {
                CommonUtils.MsgBox.Show(Properties.Resources.ChangeDBEmptyDatabase, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                edDatabase.Focus();
                return false;
            }
            if (edUser.Text.Trim() == "")
            {
                CommonUtils.MsgBox.Show(Properties.Resources.ChangeDBEmptyUser, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                edUser.Focus();
                return false;
            }
            return true;
        }

        private void ChangeDBProperty_SaveData(bool isNew, PropertyPageBase sender)
        {
            CheckDatabase checkDb = new CheckDatabase();
            checkDb.Server = edServer.Text.Trim();
            checkDb.DatabaseName = edDatabase.Text.Trim();
            checkDb.User = edUser.Text.Trim();
            checkDb.Password = edPassword.Text;

            DChangeDatabase changeDatabase = new DChangeDatabase(checkDb);
            changeDatabase.ChangeDBDialog = this;
            changeDatabase.ShowDialog(this);

            // Nothing is stored when the change failed or the user cancelled the question.
            if (changeDatabase.Result)
            {
                // The run appends "Bkp" to checkDb's name for the backup pass, so the main name is
                // the entered one or the alternative the user accepted.
                if (changeDatabase.canditateDatabaseName != "")
                {
                    edDatabase.Text = changeDatabase.canditateDatabaseName;
                }
                dbSettings.SetProperty("Server", edServer.Text.Trim());
                dbSettings.SetProperty("Database", edDatabase.Text.Trim());
                dbSettings.SetProperty("User", edUser.Text.Trim());
                dbSettings.SetProperty("Pass", edPassword.Text);
                dbSettings.Save();
            }
            changeDatabase.Dispose();
        }

        private void ChangeDBProperty_Shown(object sender, EventArgs e)
        {
            // The fields were filled in Load, which marked the page changed.
            base.IsDirty = false;
        }
    }
}
