/*
 * Lets an administrator open two modal dialogs from this page: one to change the backend database
 * and one for maintenance. Either can be opened from its task pad item, wired in
 * InitializeComponent, or from the page's context menu. The framework can also open the change
 * dialog through OnRequest. Every route ends in the same two private handlers.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using LandetroAppFramework;
using System.Windows.Forms;

namespace ConfigDatabase
{

    /// <summary>
    /// This page gives access to changing the database backend and to
    /// database maintenance.
    ///	 </summary>
    [SuppressMessage( "Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "The TaskPadItem is previously disposed.")]
    [PagePart]
    public class DatabaseOptionsPage : LandetroAppFramework.UI.PageControl
    {

        /// <summary>
        /// Task pad item for changing the database; InitializeComponent wires its parameterless
        /// Clicked event straight to taskPadItemChangeDatabase_Clicked.
        /// </summary>
        private LandetroAppFramework.UI.TaskPadItem taskPadItemChangeDatabase;
        private LandetroAppFramework.UI.TaskPadHeader taskPadHeader;
        /// <summary>
        /// Built on first use and kept, so every later maintenance request shows this same dialog
        /// instance again.
        /// </summary>
        private MaintenanceProperty maintenance = null;
        private LandetroAppFramework.UI.TaskPadItem taskPadItemMaintenance;
        /// <summary>
        /// Created with the components container, which is why Dispose frees it, and attached to
        /// the page in the constructor.
        /// </summary>
        private ContextMenuStrip contextMenuDatabase;
        private ToolStripMenuItem changeDatabaseBackendToolStripMenuItem;
        private ToolStripMenuItem databaseMaintenaToolStripMenuItem; 
        private System.ComponentModel.IContainer components = null;

        public DatabaseOptionsPage()
        {
            // This call must come first, because contextMenuDatabase is still null until
            // InitializeComponent creates it.
            InitializeComponent();
            // With the menu attached here, a right-click on the page offers the same two actions
            // as the task items.
            this.ContextMenuStrip = this.contextMenuDatabase;
        }

        /// <summary>
        /// Only "ConfigureDatabase", or "select" whose first argument is the string "properties",
        /// opens the change dialog. Any other request is ignored, and null is always returned.
        /// </summary>
        public override object OnRequest(string senderId, string method, params object[] list)
        {
            // The comparison is exact and case-sensitive, so "configuredatabase" is ignored.
            if (method == "ConfigureDatabase")
            {
                this.taskPadItemChangeDatabase_Clicked();
            }
            else if (method == "select" && list.Length > 0 && list[0] is string)
            {
                string str = list[0] as string;
                if( str == "properties" )
                {
                    this.taskPadItemChangeDatabase_Clicked();
                }
            }

            return null;
        }

        private void changeDatabaseBackendToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Sender and event arguments are not used; the menu item leads to the same handler as
            // the task pad item.
            this.taskPadItemChangeDatabase_Clicked();
        }

        private void databaseMaintenaToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Forwards to the same handler the maintenance task pad item uses, so both routes
            // share the cached dialog.
            this.taskPadItemMaintenance_Clicked();
        }

        private void taskPadItemChangeDatabase_Clicked()
        {
            // A fresh dialog is built on every call and given this page's Framework before it is
            // shown modally, owned by the page, and disposed once closed.
            ChangeDBProperty changeDbProperty = new ChangeDBProperty();
            changeDbProperty.Framework = this.Framework;
            changeDbProperty.ShowDialog(this);
            // A form shown with ShowDialog is only hidden when it closes, so it has to be disposed
            // explicitly here.
            changeDbProperty.Dispose();

        }

        private void taskPadItemMaintenance_Clicked()
        {
            // Reusing the instance works because ShowDialog only hides the form on close and does
            // not dispose it.
            if (this.maintenance == null)
            {
                this.maintenance = new MaintenanceProperty();
            }

            // This call blocks until the user closes the dialog, with the page as its owner.
            this.maintenance.ShowDialog(this);
        }

        protected override void Dispose(bool disposing)
        {
            // The context menu was created with components, so disposing components disposes the
            // menu too.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The components container is created first so that the context menu can register with it,
        /// and layout is suspended until every control has been set up.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DatabaseOptionsPage));
            this.taskPadHeader = new LandetroAppFramework.UI.TaskPadHeader();
            this.taskPadItemMaintenance = new LandetroAppFramework.UI.TaskPadItem();
            this.taskPadItemChangeDatabase = new LandetroAppFramework.UI.TaskPadItem();
            this.contextMenuDatabase = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.changeDatabaseBackendToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.databaseMaintenaToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.navigationControl.SuspendLayout();
            this.panelPageContent.SuspendLayout();
            this.contextMenuDatabase.SuspendLayout();
            this.SuspendLayout();
            // 
            // navigationControl
            // 
            resources.ApplyResources(this.navigationControl, "navigationControl");
            // 
            // panelPageContent
            // 
            this.panelPageContent.Controls.Add(this.taskPadItemMaintenance);
            this.panelPageContent.Controls.Add(this.taskPadItemChangeDatabase);
            this.panelPageContent.Controls.Add(this.taskPadHeader);
            resources.ApplyResources(this.panelPageContent, "panelPageContent");
            // 
            // splitter
            // 
            resources.ApplyResources(this.splitter, "splitter");
            // 
            // taskPadHeader
            // 
            this.taskPadHeader.BackColor = System.Drawing.Color.White;
            resources.ApplyResources(this.taskPadHeader, "taskPadHeader");
            this.taskPadHeader.Name = "taskPadHeader";
            this.taskPadHeader.TabStop = false;
            // 
            // taskPadItemMaintenance
            // 
            this.taskPadItemMaintenance.BackColor = System.Drawing.Color.White;
            resources.ApplyResources(this.taskPadItemMaintenance, "taskPadItemMaintenance");
            this.taskPadItemMaintenance.DescriptionColor = System.Drawing.Color.Black;
            this.taskPadItemMaintenance.DescriptionFont = new System.Drawing.Font("Verdana", 8F);
            this.taskPadItemMaintenance.HotTrack = false;
            this.taskPadItemMaintenance.ImageMain = global::ConfigDatabase.Properties.Resources.database_maintenance;
            this.taskPadItemMaintenance.MaximumDescriptionWidth = 800;
            this.taskPadItemMaintenance.MinimumSize = new System.Drawing.Size(100, 50);
            this.taskPadItemMaintenance.Name = "taskPadItemMaintenance";
            this.taskPadItemMaintenance.TitleColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(102)))), ((int)(((byte)(204)))));
            this.taskPadItemMaintenance.TitleFont = new System.Drawing.Font("Verdana", 8F, System.Drawing.FontStyle.Bold);
            this.taskPadItemMaintenance.Clicked += new LandetroAppFramework.UI.TaskPadItem.ClickedDelegate(this.taskPadItemMaintenance_Clicked);
            // 
            // taskPadItemChangeDatabase
            // 
            this.taskPadItemChangeDatabase.BackColor = System.Drawing.Color.White;
            resources.ApplyResources(this.taskPadItemChangeDatabase, "taskPadItemChangeDatabase");
            this.taskPadItemChangeDatabase.DescriptionColor = System.Drawing.Color.Black;
            this.taskPadItemChangeDatabase.DescriptionFont = new System.Drawing.Font("Verdana", 8F);
            this.taskPadItemChangeDatabase.HotTrack = false;
            this.taskPadItemChangeDatabase.ImageMain = global::ConfigDatabase.Properties.Resources.db32;
            this.taskPadItemChangeDatabase.MaximumDescriptionWidth = 800;
            this.taskPadItemChangeDatabase.MinimumSize = new System.Drawing.Size(100, 50);
            this.taskPadItemChangeDatabase.Name = "taskPadItemChangeDatabase";
            this.taskPadItemChangeDatabase.TitleColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(102)))), ((int)(((byte)(204)))));
            this.taskPadItemChangeDatabase.TitleFont = new System.Drawing.Font("Verdana", 8F, System.Drawing.FontStyle.Bold);
            this.taskPadItemChangeDatabase.Clicked += new LandetroAppFramework.UI.TaskPadItem.ClickedDelegate(this.taskPadItemChangeDatabase_Clicked);
            // 
            // contextMenuDatabase
            // 
            this.contextMenuDatabase.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.changeDatabaseBackendToolStripMenuItem,
            this.databaseMaintenaToolStripMenuItem});
            this.contextMenuDatabase.Name = "contextMenuDatabase";
            resources.ApplyResources(this.contextMenuDatabase, "contextMenuDatabase");
            // 
            // changeDatabaseBackendToolStripMenuItem
            // 
            this.changeDatabaseBackendToolStripMenuItem.Name = "changeDatabaseBackendToolStripMenuItem";
            resources.ApplyResources(this.changeDatabaseBackendToolStripMenuItem, "changeDatabaseBackendToolStripMenuItem");
            this.changeDatabaseBackendToolStripMenuItem.Click += new System.EventHandler(this.changeDatabaseBackendToolStripMenuItem_Click);
            // 
            // databaseMaintenaToolStripMenuItem
            // 
            this.databaseMaintenaToolStripMenuItem.Name = "databaseMaintenaToolStripMenuItem";
            resources.ApplyResources(this.databaseMaintenaToolStripMenuItem, "databaseMaintenaToolStripMenuItem");
            this.databaseMaintenaToolStripMenuItem.Click += new System.EventHandler(this.databaseMaintenaToolStripMenuItem_Click);
            // 
            // $this
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "DatabaseOptionsPage";
            this.Controls.SetChildIndex(this.navigationControl, 0);
            this.Controls.SetChildIndex(this.splitter, 0);
            this.Controls.SetChildIndex(this.panelPageContent, 0);
            this.navigationControl.ResumeLayout(false);
            this.panelPageContent.ResumeLayout(false);
            this.contextMenuDatabase.ResumeLayout(false);
            this.ResumeLayout(false);

        }

    }

}
