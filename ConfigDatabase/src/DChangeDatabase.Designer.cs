namespace ConfigDatabase
{
    partial class DChangeDatabase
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DChangeDatabase));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.lblStatus = new System.Windows.Forms.Label();
            this.backgroundWorkerChangeDatabase = new System.ComponentModel.BackgroundWorker();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.tvStatus = new System.Windows.Forms.TreeView();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.label1 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.AccessibleDescription = null;
            this.pictureBox1.AccessibleName = null;
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.BackgroundImage = null;
            this.pictureBox1.Font = null;
            this.pictureBox1.Image = global::ConfigDatabase.Properties.Resources.db32;
            this.pictureBox1.ImageLocation = null;
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // lblStatus
            // 
            this.lblStatus.AccessibleDescription = null;
            this.lblStatus.AccessibleName = null;
            resources.ApplyResources(this.lblStatus, "lblStatus");
            this.lblStatus.AutoEllipsis = true;
            this.lblStatus.Font = null;
            this.lblStatus.Name = "lblStatus";
            // 
            // backgroundWorkerChangeDatabase
            // 
            this.backgroundWorkerChangeDatabase.WorkerReportsProgress = true;
            this.backgroundWorkerChangeDatabase.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerChangeDatabase_DoWork);
            this.backgroundWorkerChangeDatabase.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorkerChangeDatabase_RunWorkerCompleted);
            this.backgroundWorkerChangeDatabase.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorkerChangeDatabase_ProgressChanged);
            // 
            // progressBar
            // 
            this.progressBar.AccessibleDescription = null;
            this.progressBar.AccessibleName = null;
            resources.ApplyResources(this.progressBar, "progressBar");
            this.progressBar.BackgroundImage = null;
            this.progressBar.Font = null;
            this.progressBar.Name = "progressBar";
            // 
            // tvStatus
            // 
            this.tvStatus.AccessibleDescription = null;
            this.tvStatus.AccessibleName = null;
            resources.ApplyResources(this.tvStatus, "tvStatus");
            this.tvStatus.BackgroundImage = null;
            this.tvStatus.Font = null;
            this.tvStatus.ImageList = this.imageList;
            this.tvStatus.Name = "tvStatus";
            // 
            // imageList
            // 
            this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
            this.imageList.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList.Images.SetKeyName(0, "runarrow.ico");
            this.imageList.Images.SetKeyName(1, "check.ico");
            this.imageList.Images.SetKeyName(2, "error.ico");
            this.imageList.Images.SetKeyName(3, "");
            this.imageList.Images.SetKeyName(4, "db16.ico");
            // 
            // label1
            // 
            this.label1.AccessibleDescription = null;
            this.label1.AccessibleName = null;
            resources.ApplyResources(this.label1, "label1");
            this.label1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.label1.Font = null;
            this.label1.Name = "label1";
            // 
            // DChangeDatabase
            // 
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = null;
            this.Controls.Add(this.tvStatus);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.pictureBox1);
            this.Font = null;
            this.Icon = null;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DChangeDatabase";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Shown += new System.EventHandler(this.DChangeDatabase_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DChangeDatabase_FormClosing);
            this.Load += new System.EventHandler(this.DChangeDatabase_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label lblStatus;
        private System.ComponentModel.BackgroundWorker backgroundWorkerChangeDatabase;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.TreeView tvStatus;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ImageList imageList;
    }
}
