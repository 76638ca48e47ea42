namespace ConfigDatabase
{
    partial class ChangeDBProperty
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ChangeDBProperty));
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.propertyPageHeader1 = new CommonUtils.PropertyPage.PropertyPageHeader();
            this.lblServer = new System.Windows.Forms.Label();
            this.edServer = new System.Windows.Forms.TextBox();
            this.lblDatabase = new System.Windows.Forms.Label();
            this.edDatabase = new System.Windows.Forms.TextBox();
            this.lblUser = new System.Windows.Forms.Label();
            this.edUser = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.edPassword = new System.Windows.Forms.TextBox();
            this.tabProperties.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabProperties
            // 
            resources.ApplyResources(this.tabProperties, "tabProperties");
            this.tabProperties.Controls.Add(this.tabPage1);
            // 
            // btnApply
            // 
            resources.ApplyResources(this.btnApply, "btnApply");
            // 
            // btnOK
            // 
            resources.ApplyResources(this.btnOK, "btnOK");
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            // 
            // tabPage1
            // 
            resources.ApplyResources(this.tabPage1, "tabPage1");
            this.tabPage1.Controls.Add(this.propertyPageHeader1);
            this.tabPage1.Controls.Add(this.lblServer);
            this.tabPage1.Controls.Add(this.edServer);
            this.tabPage1.Controls.Add(this.lblDatabase);
            this.tabPage1.Controls.Add(this.edDatabase);
            this.tabPage1.Controls.Add(this.lblUser);
            this.tabPage1.Controls.Add(this.edUser);
            this.tabPage1.Controls.Add(this.lblPassword);
            this.tabPage1.Controls.Add(this.edPassword);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // propertyPageHeader1
            // 
            resources.ApplyResources(this.propertyPageHeader1, "propertyPageHeader1");
            this.propertyPageHeader1.Image = Properties.Resources.db32;
            this.propertyPageHeader1.Name = "propertyPageHeader1";
            this.propertyPageHeader1.TabStop = false;
            // 
            // lblServer
            // 
            resources.ApplyResources(this.lblServer, "lblServer");
            this.lblServer.Name = "lblServer";
            // 
            // edServer
            // 
            resources.ApplyResources(this.edServer, "edServer");
            this.edServer.Name = "edServer";
            this.edServer.TextChanged += new System.EventHandler(this.ed_TextChanged);
            // 
            // lblDatabase
            // 
            resources.ApplyResources(this.lblDatabase, "lblDatabase");
            this.lblDatabase.Name = "lblDatabase";
            // 
            // edDatabase
            // 
            resources.ApplyResources(this.edDatabase, "edDatabase");
            this.edDatabase.Name = "edDatabase";
            this.edDatabase.TextChanged += new System.EventHandler(this.ed_TextChanged);
            // 
            // lblUser
            // 
            resources.ApplyResources(this.lblUser, "lblUser");
            this.lblUser.Name = "lblUser";
            // 
            // edUser
            // 
            resources.ApplyResources(this.edUser, "edUser");
            this.edUser.Name = "edUser";
            this.edUser.TextChanged += new System.EventHandler(this.ed_TextChanged);
            // 
            // lblPassword
            // 
            resources.ApplyResources(this.lblPassword, "lblPassword");
            this.lblPassword.Name = "lblPassword";
            // 
            // edPassword
            // 
            resources.ApplyResources(this.edPassword, "edPassword");
            this.edPassword.Name = "edPassword";
            this.edPassword.UseSystemPasswordChar = true;
            this.edPassword.TextChanged += new System.EventHandler(this.ed_TextChanged);
            // 
            // ChangeDBProperty
            // 
            this.AcceptButton = this.btnOK;
            resources.ApplyResources(this, "$this");
            this.CancelButton = this.btnCancel;
            this.Name = "ChangeDBProperty";
            this.SaveData += new CommonUtils.PropertyPage.PropertyPageBase.SaveDataDelegate(this.ChangeDBProperty_SaveData);
            this.Shown += new System.EventHandler(this.ChangeDBProperty_Shown);
            this.ValidateData += new CommonUtils.PropertyPage.PropertyPageBase.ValidateDataDelegate(this.ChangeDBProperty_ValidateData);
            this.Load += new System.EventHandler(this.ChangeDBProperty_Load);
            this.tabProperties.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.TabPage tabPage1;
        private CommonUtils.PropertyPage.PropertyPageHeader propertyPageHeader1;
        private System.Windows.Forms.Label lblServer;
        private System.Windows.Forms.TextBox edServer;
        private System.Windows.Forms.Label lblDatabase;
        private System.Windows.Forms.TextBox edDatabase;
        private System.Windows.Forms.Label lblUser;
        private System.Windows.Forms.TextBox edUser;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox edPassword;
    }
}
