namespace ConfigDatabase
{
    partial class MaintenanceProperty
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MaintenanceProperty));
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.propertyPageHeader1 = new CommonUtils.PropertyPage.PropertyPageHeader();
            this.edPeriod = new System.Windows.Forms.TextBox();
            this.rbBackup = new System.Windows.Forms.RadioButton();
            this.cbPeriod = new System.Windows.Forms.ComboBox();
            this.rbDelete = new System.Windows.Forms.RadioButton();
            this.rbDontDelete = new System.Windows.Forms.RadioButton();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.tabProperties.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabProperties
            // 
            this.tabProperties.AccessibleDescription = null;
            this.tabProperties.AccessibleName = null;
            resources.ApplyResources(this.tabProperties, "tabProperties");
            this.tabProperties.BackgroundImage = null;
            this.tabProperties.Controls.Add(this.tabPage1);
            this.tabProperties.Font = null;
            // 
            // btnApply
            // 
            this.btnApply.AccessibleDescription = null;
            this.btnApply.AccessibleName = null;
            resources.ApplyResources(this.btnApply, "btnApply");
            this.btnApply.BackgroundImage = null;
            this.btnApply.Font = null;
            // 
            // btnOK
            // 
            this.btnOK.AccessibleDescription = null;
            this.btnOK.AccessibleName = null;
            resources.ApplyResources(this.btnOK, "btnOK");
            this.btnOK.BackgroundImage = null;
            this.btnOK.Font = null;
            // 
            // btnCancel
            // 
            this.btnCancel.AccessibleDescription = null;
            this.btnCancel.AccessibleName = null;
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.BackgroundImage = null;
            this.btnCancel.Font = null;
            // 
            // tabPage1
            // 
            this.tabPage1.AccessibleDescription = null;
            this.tabPage1.AccessibleName = null;
            resources.ApplyResources(this.tabPage1, "tabPage1");
            this.tabPage1.BackgroundImage = null;
            this.tabPage1.Controls.Add(this.propertyPageHeader1);
            this.tabPage1.Controls.Add(this.edPeriod);
            this.tabPage1.Controls.Add(this.rbBackup);
            this.tabPage1.Controls.Add(this.cbPeriod);
            this.tabPage1.Controls.Add(this.rbDelete);
            this.tabPage1.Controls.Add(this.rbDontDelete);
            this.tabPage1.Controls.Add(this.label4);
            this.tabPage1.Controls.Add(this.label3);
            this.tabPage1.Font = null;
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // propertyPageHeader1
            // 
            ((System.Windows.Forms.Control)this.propertyPageHeader1).AccessibleDescription = null;
            ((System.Windows.Forms.Control)this.propertyPageHeader1).AccessibleName = null;
            resources.ApplyResources(this.propertyPageHeader1, "propertyPageHeader1");
            ((System.Windows.Forms.Control)this.propertyPageHeader1).BackgroundImage = null;
            ((System.Windows.Forms.Control)this.propertyPageHeader1).Font = null;
            this.propertyPageHeader1.Image = Properties.Resources.database_maintenance;
            ((System.Windows.Forms.Control)this.propertyPageHeader1).Name = "propertyPageHeader1";
            ((System.Windows.Forms.Control)this.propertyPageHeader1).TabStop = false;
            // 
            // edPeriod
            // 
            this.edPeriod.AccessibleDescription = null;
            this.edPeriod.AccessibleName = null;
            resources.ApplyResources(this.edPeriod, "edPeriod");
            this.edPeriod.BackgroundImage = null;
            this.edPeriod.Font = null;
            this.edPeriod.Name = "edPeriod";
            this.edPeriod.TextChanged += new System.EventHandler(this.edPeriod_TextChanged);
            // 
            // rbBackup
            // 
            this.rbBackup.AccessibleDescription = null;
            this.rbBackup.AccessibleName = null;
            resources.ApplyResources(this.rbBackup, "rbBackup");
            this.rbBackup.BackgroundImage = null;
            this.rbBackup.Font = null;
            this.rbBackup.Name = "rbBackup";
            this.rbBackup.UseVisualStyleBackColor = true;
            this.rbBackup.CheckedChanged += new System.EventHandler(this.rbBackup_CheckedChanged);
            // 
            // cbPeriod
            // 
            this.cbPeriod.AccessibleDescription = null;
            this.cbPeriod.AccessibleName = null;
            resources.ApplyResources(this.cbPeriod, "cbPeriod");
            this.cbPeriod.BackgroundImage = null;
            this.cbPeriod.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbPeriod.Font = null;
            this.cbPeriod.FormattingEnabled = true;
            this.cbPeriod.Items.AddRange(new object[] {
            resources.GetString("cbPeriod.Items"),
            resources.GetString("cbPeriod.Items1")});
            this.cbPeriod.Name = "cbPeriod";
            this.cbPeriod.SelectedIndexChanged += new System.EventHandler(this.cbPeriod_SelectedIndexChanged);
            // 
            // rbDelete
            // 
            this.rbDelete.AccessibleDescription = null;
            this.rbDelete.AccessibleName = null;
            resources.ApplyResources(this.rbDelete, "rbDelete");
            this.rbDelete.BackgroundImage = null;
            this.rbDelete.Font = null;
            this.rbDelete.Name = "rbDelete";
            this.rbDelete.UseVisualStyleBackColor = true;
            this.rbDelete.CheckedChanged += new System.EventHandler(this.rbDelete_CheckedChanged);
            // 
            // rbDontDelete
            // 
            this.rbDontDelete.AccessibleDescription = null;
            this.rbDontDelete.AccessibleName = null;
            resources.ApplyResources(this.rbDontDelete, "rbDontDelete");
            this.rbDontDelete.BackgroundImage = null;
            this.rbDontDelete.Font = null;
            this.rbDontDelete.Name = "rbDontDelete";
            this.rbDontDelete.UseVisualStyleBackColor = true;
            this.rbDontDelete.CheckedChanged += new System.EventHandler(this.rbDontDelete_CheckedChanged);
            // 
            // label4
            // 
            this.label4.AccessibleDescription = null;
            this.label4.AccessibleName = null;
            resources.ApplyResources(this.label4, "label4");
            this.label4.Font = null;
            this.label4.Name = "label4";
            // 
            // label3
            // 
            this.label3.AccessibleDescription = null;
            this.label3.AccessibleName = null;
            resources.ApplyResources(this.label3, "label3");
            this.label3.Font = null;
            this.label3.Name = "label3";
            // 
            // MaintenanceProperty
            // 
            this.AcceptButton = this.btnOK;
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            resources.ApplyResources(this, "$this");
            this.BackgroundImage = null;
            this.CancelButton = this.btnCancel;
            this.Font = null;
            this.Icon = null;
            this.Name = "MaintenanceProperty";
            this.SaveData += new CommonUtils.PropertyPage.PropertyPageBase.SaveDataDelegate(this.MaintenanceProperty_SaveData);
            this.Shown += new System.EventHandler(this.MaintenanceProperty_Shown);
            this.ValidateData += new CommonUtils.PropertyPage.PropertyPageBase.ValidateDataDelegate(this.MaintenanceProperty_ValidateData);
            this.Load += new System.EventHandler(this.MaintenanceProperty_Load);
            this.tabProperties.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.RadioButton rbDontDelete;
        private System.Windows.Forms.RadioButton rbDelete;
        private System.Windows.Forms.ComboBox cbPeriod;
        private System.Windows.Forms.RadioButton rbBackup;
        private System.Windows.Forms.TextBox edPeriod;
        private CommonUtils.PropertyPage.PropertyPageHeader propertyPageHeader1;
    }
}
