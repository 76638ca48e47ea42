/*
 * Maintains a settings page that loads three database settings (maintenance mode, interval value
 * and interval unit index), shows them in radio buttons, a text box and a combo box, and writes
 * them back as strings. Load fills the controls. Edits mark the page dirty. ValidateData checks
 * that the period is a whole number in range for the chosen unit before SaveData stores the values
 * and calls Save. Setting controls in code fires their change handlers, so IsDirty is cleared
 * again after Load and when the page is shown.
 */
using System;
using System.Windows.Forms;
using CommonUtils.PropertyPage;

namespace ConfigDatabase
{
    public partial class MaintenanceProperty : PropertyPageBase
    {
        public MaintenanceProperty()
        {
            InitializeComponent();

            // The change handlers are already wired at this point, so this disables the period
            // controls and sets IsDirty; the Shown handler clears the flag later.
            rbDontDelete.Checked = true;
            cbPeriod.SelectedIndex = 0;

            dbSettings= new CymeVio.DatabaseSettings();
        }

        /// <summary>
        /// Accepts only one or more ASCII digits, so an empty string, a sign or spaces all fail,
        /// while "007" passes.
        /// </summary>
        private static bool IsNumeric(string inputString)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(inputString, @"^[0-9]+$");
        }

        /// <summary>
        /// CheckedChanged fires when rbDontDelete gains or loses its check; the result depends
        /// only on rbDontDelete.
        /// </summary>
        private void rbDontDelete_CheckedChanged(object sender, EventArgs e)
        {
            ToggleEditableControls();
            base.IsDirty = true;
        }

        private void ToggleEditableControls()
        {
            edPeriod.Enabled = !rbDontDelete.Checked;
            cbPeriod.Enabled = !rbDontDelete.Checked;
        }

        private void rbBackup_CheckedChanged(object sender, EventArgs e)
        {
            ToggleEditableControls();
            base.IsDirty = true;
        }

        private void rbDelete_CheckedChanged(object sender, EventArgs e)
        {
            ToggleEditableControls();
            base.IsDirty = true;
        }

        CymeVio.DatabaseSettings dbSettings;

        private void MaintenanceProperty_Load(object sender, EventArgs e)
        {
            // Stored codes map 0 to keep, 1 to backup and 2 to delete; any other number leaves the
            // current choice, and parse errors are swallowed.
            string sValue = dbSettings.GetProperty("MaintenanceType");
            if (sValue != "")
            {
                try
                {
                    int val = Convert.ToInt16(sValue);
                    switch (val)
                    {
                        case 0:
                            rbDontDelete.Checked = true;
                            break;
                        case 1:
                            rbBackup.Checked = true; 
                            break;
                        case 2:
                            rbDelete.Checked = true;
                            break;
                    }
                }
                catch { }

                // Clears the flag that the Checked assignments above just set.
                base.IsDirty = false;
            }

            string sPeriod = dbSettings.GetProperty("MaintenanceIntervalValue");
            // An empty or non-digit stored value falls back to a period of 1.
            if ((sPeriod != "") && (IsNumeric(sPeriod)))
            {
                edPeriod.Text = sPeriod;
            }
            else
            {
                edPeriod.Text = "1";
            }

            string sUnits = dbSettings.GetProperty("MaintenanceIntervalUnits");
            if ((sUnits != "") && (IsNumeric(sUnits)))
            {
                try
                {
                    int nUnit = Convert.ToInt16(sUnits);
                    // Indexes past the combo's items are ignored, leaving index 0 from the
                    // constructor; IsNumeric already rules out negatives.
                    if (nUnit < cbPeriod.Items.Count)
                    {
                        cbPeriod.SelectedIndex = nUnit;
                    }
                }
                catch { }
            }
        }

        private void edPeriod_ValueChanged(object sender, EventArgs e)
        {
            base.IsDirty = true;
        }

        private void cbPeriod_SelectedIndexChanged(object sender, EventArgs e)
        {
            base.IsDirty = true;
        }

        private void MaintenanceProperty_SaveData(bool isNew, PropertyPageBase sender)
        {
            // Writes the same 0/1/2 codes that Load reads back.
            if (rbDontDelete.Checked)
            {
                dbSettings.SetProperty("MaintenanceType", "0");
            }
            else if (rbBackup.Checked)
            {
                dbSettings.SetProperty("MaintenanceType", "1");
            }
            else if (rbDelete.Checked)
            {
                dbSettings.SetProperty("MaintenanceType", "2");
            }

            dbSettings.SetProperty("MaintenanceIntervalValue", edPeriod.Text);
            // The unit is stored as the combo index, not its display text.
            dbSettings.SetProperty("MaintenanceIntervalUnits", cbPeriod.SelectedIndex.ToString());

            dbSettings.Save();

        }

        private bool MaintenanceProperty_ValidateData()
        {
            short nParsed;
            // short.TryParse rejects digit strings beyond 32767, such as "40000", so the
            // Convert.ToInt16 calls below cannot overflow.
            if ((edPeriod.Text.Trim() == "")
                ||(!IsNumeric(edPeriod.Text))
                ||(!short.TryParse(edPeriod.Text, out nParsed)))
            {
                CommonUtils.MsgBox.Show(Properties.Resources.MaintenanceInvalidPeriod, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                edPeriod.Focus();
                return false;
            }
            else
            {
                // Normalizes the text, so "007" becomes "7" before it is checked and saved.
                edPeriod.Text = Convert.ToInt16(edPeriod.Text).ToString();
            }

            int nMaxPeriod = 0;

            // Index 0 allows up to 720 (24 × 30); the other unit allows up to 360 (30 × 12).
            if (cbPeriod.SelectedIndex == 0) //Hours
                nMaxPeriod = 24 * 30;
            else //Days
                nMaxPeriod = 30 * 12;

            // "0" passes the digit check but fails here, and the message shows the limit for the
            // chosen unit.
            if ((Convert.ToInt16(edPeriod.Text) < 1)
                 || (Convert.ToInt16(edPeriod.Text) > nMaxPeriod))
            {
                CommonUtils.MsgBox.Show(string.Format(Properties.Resources.MaintenanceExceededPeriod, nMaxPeriod), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                edPeriod.Focus();
                return false;
            }

            return true;
        }

        private void edPeriod_TextChanged(object sender, EventArgs e)
        {
            base.IsDirty = true;
        }

        private void MaintenanceProperty_Shown(object sender, EventArgs e)
        {
            // Runs after Load, so the page opens as unchanged despite the programmatic control
            // updates.
            base.IsDirty = false;
        }
    }
}
