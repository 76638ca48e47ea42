/*
 * Checks, creates or upgrades a main database and then its backup on a BackgroundWorker, stopping
 * the configured Windows service first and restarting it afterwards if it had been running. Shown
 * starts the worker with the CheckDatabase given to the constructor. DoWork calls ChangeDatabase
 * for the main name and, if that succeeds, calls it again on the same object renamed with a "Bkp"
 * suffix. The database steps send StatusNotification objects through ReportProgress, and the UI
 * thread turns them into tree nodes, status label text and progress bar values. When the main
 * database needs a new name, the worker asks the user on the UI thread through Invoke and waits on
 * lock-guarded flags; RunWorkerCompleted then stores the outcome in Result and shows the final
 * message.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Globalization;
using System.Threading;
using System.Reflection;
using System.Diagnostics;
using System.ServiceProcess;
using ESECDataProtocols;

namespace ConfigDatabase
{
    public partial class DChangeDatabase : Form
    {
        /// <summary>
        /// Selects which question AskUserQuestion shows. ProposeDifferentName (0) is the only
        /// value, and CreateDifferentName sets it before invoking the prompt.
        /// </summary>
        public enum QuestionOptions
        {
            ProposeDifferentName = 0
        }

        /// <summary>
        /// Captured when the form is constructed, on the thread creating it, so DoWork can give the
        /// worker thread a copy and localized resources come out in the same language.
        /// </summary>
        private CultureInfo mainCultureInfo = System.Threading.Thread.CurrentThread.CurrentUICulture;

        /// <summary>
        /// Guards userHasAnswered and questionNumber, which both the worker thread and the UI
        /// thread touch while a prompt is open.
        /// </summary>
        private object lockObject = new object();
        private bool userHasAnswered = false;
        private int questionNumber = 0;

        private CheckDatabase checkDatabase;
        private bool result;
        private ChangeDBProperty changeDBDialog;
        private TreeNode tvnMainDatabase;
        private TreeNode tvnBackupDatabase;
        /// <summary>
        /// Raw version string from the last successful check; GetFormattedDatabaseVersion turns it
        /// into the text used in status messages and the question.
        /// </summary>
        private string databaseVersion;
        /// <summary>
        /// Name offered to the user. CreateDifferentName fills it just before the prompt, and Shown
        /// clears it on every show.
        /// </summary>
        public string canditateDatabaseName = "";
        /// <summary>
        /// Button chosen in the alternate-name prompt. It is written on the UI thread and read by
        /// CreateDifferentName and by RunWorkerCompleted, where Cancel suppresses the failure
        /// message.
        /// </summary>
        private DialogResult questionResult;

        /// <summary>
        /// Null when the controller could not be created, which makes StopService and StartService
        /// return at once.
        /// </summary>
        private ServiceController serviceEngine;
        /// <summary>
        /// Set by StopService only when the service was Running or StartPending; StartService
        /// restarts the service only when it is true.
        /// </summary>
        private bool engineWasRunning;

        /// <summary>
        /// Each value maps to an imageList icon through GetImageIndex; a Run status also replaces
        /// the status label text.
        /// </summary>
        private enum StatusType
        {
            Run,
            Complete,
            Warning,
            Error
        }

        /// <summary>
        /// One progress message, carried as the ReportProgress user state from the worker thread to
        /// the UI thread.
        /// </summary>
        private class StatusNotification
        {
            public string Message;
            public StatusType Type;
            /// <summary>
            /// Selects the backup group node and adds 50 to the reported percentage in
            /// ProgressChanged.
            /// </summary>
            public bool IsBackupDatabase;
            /// <summary>
            /// True for service messages, which are placed at the tree root instead of under a
            /// database group.
            /// </summary>
            public bool IsMainStatus;

            public StatusNotification(string message, StatusType type, bool isBackup)
            {
                Message = message;
                Type = type;
                IsBackupDatabase = isBackup;
                IsMainStatus = false;
            }

            /// <summary>
            /// Used for service stop and start messages. IsBackupDatabase keeps its default of
            /// false, so no backup offset is added to their percentages.
            /// </summary>
            public StatusNotification(string message, StatusType type)
            {
                Message = message;
                Type = type;
                IsMainStatus = true;
            }
        }

        /// <summary>
        /// When set, RunWorkerCompleted shows the final message boxes and closes the form; when
        /// null, the form stays open after the work ends.
        /// </summary>
        internal ChangeDBProperty ChangeDBDialog
        {
            get { return changeDBDialog; }
            set { changeDBDialog = value; }
        }

        /// <summary>
        /// Outcome of the whole run, taken from the worker result. Because of how DoWork chains the
        /// calls, it is true only if both the main database and the backup were handled
        /// successfully.
        /// </summary>
        public bool Result
        {
            get { return result; }
            set { result = value; }
        }

        public DChangeDatabase(CheckDatabase checkDb)
        {
            InitializeComponent();
            this.checkDatabase = checkDb;

            //Get service name
            CymeVio.Branding branding = new CymeVio.Branding();
            // The service name comes from the branding properties. If creating the controller
            // throws, serviceEngine stays null and the service is neither stopped nor restarted.
            try
            {
                serviceEngine = new ServiceController(branding.GetProperty("ServiceName"));
            }
            catch
            {
                serviceEngine = null;
            }
        }

        /// <summary>
        /// Joins the first two characters of databaseVersion with a dot; for example, "410" gives
        /// "4.1". An empty version gives an empty string.
        /// </summary>
        private string GetFormattedDatabaseVersion()
        {
            if (databaseVersion.Length == 0)
            {
                return "";
            }
            else
            {
                return databaseVersion[0] + "." + databaseVersion[1];
            }
        }


        /// <summary>
        /// Runs on the worker thread. The service is stopped before either database is touched, and
        /// StartService runs after both branches, so the restart step is reached whether or not the
        /// database work succeeded.
        /// </summary>
        private void backgroundWorkerChangeDatabase_DoWork(object sender, DoWorkEventArgs e)
        {
            // A worker thread does not inherit the UI culture, so a clone of the captured culture
            // keeps resource strings in the user's language.
            System.Threading.Thread.CurrentThread.CurrentUICulture = (CultureInfo)mainCultureInfo.Clone();

            StopService();

            GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Debug, "Change main database...");

            // Only the main database call may prompt for an alternate name, because promptUser is
            // true here and false for the backup.
            bool result = ChangeDatabase(e.Argument as CheckDatabase , false , true);
            if (result)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Debug, "Change backup database...");

                // This renames the worker argument in place, so the caller's CheckDatabase ends up
                // holding the backup name. If CreateDifferentName chose a numbered name for the
                // main database, the suffix is added to that name; for example, "Config1" becomes
                // "Config1Bkp".
                CheckDatabase checkDatabase = e.Argument as CheckDatabase;
                checkDatabase.DatabaseName = checkDatabase.DatabaseName + "Bkp";
                // The backup's result becomes the worker result. With isBackup set to true, a
                // backup at the previous version can still be updated, but it is never offered a
                // new name.
                e.Result = ChangeDatabase(checkDatabase , true , false);
            }
            else
            {
                // If the main database fails, the backup is not attempted.
                e.Result = false;
            }

            StartService();
        }

        //thread safe access public properties
        public bool UserHasAnswered
        {
            // CreateDifferentName on the worker thread polls this value every 300 ms, while
            // AskUserQuestion on the UI thread sets it.
            get
            {
                lock (lockObject)
                {
                    return userHasAnswered;
                }
            }
            set
            {
                lock (lockObject)
                {
                    userHasAnswered = value;
                }
            }
        }

        //thread safe access public properties
        public int QuestionNumber
        {
            get
            {
                lock (lockObject)
                {
                    return questionNumber;
                }
            }
            set
            {
                lock (lockObject)
                {
                    questionNumber = value;
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread through Invoke. It stores the chosen button in questionResult
        /// before setting UserHasAnswered, so the waiting worker never reads an unset answer.
        /// </summary>
        private void AskUserQuestion()
        {
            if (QuestionNumber == (int)DChangeDatabase.QuestionOptions.ProposeDifferentName)
            {
                questionResult = CommonUtils.MsgBox.Show(string.Format(Properties.Resources.QuestionAlternateName, GetFormattedDatabaseVersion(), canditateDatabaseName), MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                UserHasAnswered = true;
            }
        }

        /// <summary>
        /// Checks, creates or upgrades one database through the database manager
        /// </summary>
        /// <param name="dbCheck">The MaintenanceDPBase object of the database to change</param>
        /// <param name="isBackup">Informs if this is a backup database or not</param>
        private bool ChangeDatabase(MaintenanceDPBase dbCheck , bool isBackup , bool promptUser)
        {
            // Becomes true when the database already has the current version, is created, is
            // updated from the previous version, or is created under a new name the user accepts.
            // Every failure path reports through ReportError or the catch block and leaves it
            // false. Progress for one database runs from 10 to 40, and errors jump to 100.
            bool result = false;

            try
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Debug, ">>");

                ESECDbOperations.DatabaseManager databaseManager = new ESECDbOperations.DatabaseManager();
                //database existence check first
                backgroundWorkerChangeDatabase.ReportProgress(10 , new StatusNotification(Properties.Resources.ChangeDBCheckDatabaseExists , StatusType.Run , isBackup));

                string maintDatabaseVersion = "";
                // The out parameter receives the stored schema version; it is copied into
                // databaseVersion only when the check returns Success.
                ESECDbOperations.returnCodes errorType = databaseManager.CheckDatabase(dbCheck, true, out maintDatabaseVersion);
                // A missing database is created from scratch, so no version comparison is needed.
                if (errorType == ESECDbOperations.returnCodes.DatabaseDoesntExist)
                {
                    //database doesn't exist -> create
                    backgroundWorkerChangeDatabase.ReportProgress(20 , new StatusNotification(Properties.Resources.ChangeDBDatabaseDoesntExist , StatusType.Warning , isBackup));
                    backgroundWorkerChangeDatabase.ReportProgress(30 , new StatusNotification(Properties.Resources.ChangeDBCreatingDatabase , StatusType.Run , isBackup));

                    //create database procedures, views, tables
                    errorType = databaseManager.CreateDatabase(dbCheck);
                    if (errorType == ESECDbOperations.returnCodes.Success)
                    {
                        backgroundWorkerChangeDatabase.ReportProgress(40 , new StatusNotification(Properties.Resources.ChangeDBDatabaseCreated , StatusType.Complete , isBackup));
                        result = true;
                    }
                    else
                    {
                        ReportError(errorType , isBackup , DBOperationType.Create);
                    }
                }
                else
                {
                    if (errorType == ESECDbOperations.returnCodes.Success)
                    {
                        databaseVersion = maintDatabaseVersion;

                        // Version 4.2, written "4.2" or in the digit-only form "420" (as "300" is), is the
                        // only one accepted as current; any other version is reported as a previous version.
                        if (maintDatabaseVersion == ESECDbOperations.DatabaseSchema.CurrentVersion || maintDatabaseVersion == "420")
                        {
                            backgroundWorkerChangeDatabase.ReportProgress(40, new StatusNotification(Properties.Resources.ChangeDBDatabaseExistCorrect, StatusType.Complete, isBackup));
                            result = true;
                        }
                        else
                        {
                            // Reported as Complete because the check itself succeeded; the version
                            // only decides what happens next.
                            backgroundWorkerChangeDatabase.ReportProgress(20, new StatusNotification(string.Format(Properties.Resources.ChangeDBDatabasePrevVersion, GetFormattedDatabaseVersion()), StatusType.Complete, isBackup));
                      
                            // Only an exact match with the previous version can be upgraded in
                            // place; any other older version leaves result false here.
                            if (maintDatabaseVersion == ESECDbOperations.DatabaseSchema.PreviousVersion)
                            {
                                //Allow to update for Backup as well as Archive Manager
                                if (promptUser || (isBackup))
                                {
                                    // Both calls made by DoWork satisfy the condition above: the
                                    // main call has promptUser set, and the backup call has
                                    // isBackup set.
                                    result = UpdateExisting(databaseManager, dbCheck, isBackup);
                                }
                            }
                        }

                        // Reached when the version is neither current nor upgradeable, or when the
                        // upgrade failed. For the main database, the user is then offered a new
                        // database under a numbered name.
                        if ((!result) && (promptUser))
                        {
                            //Prompt user
                            result = CreateDifferentName(databaseManager, dbCheck, isBackup);
                        }

                    }
                    else if (errorType == ESECDbOperations.returnCodes.DBOperationFailed)
                    {
                        // A DBOperationFailed result from the check is reported as a structure
                        // that will not be upgraded, and no further step is attempted.
                        ReportError(ESECDbOperations.returnCodes.DBOperationFailed, isBackup, DBOperationType.Update, LocalErrorStates.DifferentStructureDiscontinued);
                    }
                    else
                    {
                        ReportError(errorType, isBackup, DBOperationType.Check);
                    }
                }
            }
            catch (Exception x)
            {
                //error encountered, report it
                backgroundWorkerChangeDatabase.ReportProgress(100 , new StatusNotification(Properties.Resources.ChangeDBErrorEncounter , StatusType.Error , isBackup));
                // An exception from any step above ends here with result false; the message is
                // logged and a generic error node is added.
                GfiLogging.GFILog.LogError(x.Message);
            }

            GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Debug, "<< {0}", result);
            return result;
        }

        /// <summary>
        /// Prompts the user with a different databasename, and tries to recreate that database.
        /// </summary>
        /// <param name="databaseManager">The database manager used</param>
        /// <param name="dbCheck">Reference to the MaintenanceDPBase object</param>
        /// <returns></returns>
        private bool CreateDifferentName(ESECDbOperations.DatabaseManager databaseManager, MaintenanceDPBase dbCheck, bool isBackup)
        {
            // dbCheck.DatabaseName keeps the last candidate whether or not the user accepts it, so
            // later steps and DoWork see the numbered name.
            bool result = false;

            ESECDbOperations.returnCodes errorType = ESECDbOperations.returnCodes.Success;

            GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Debug, ">> CreateDifferentName");

            //first, iterate to find available name (up to 999 alternatives)
            string databaseName = dbCheck.DatabaseName;
            bool candidateFound = false;
            // Tries suffixes 1 to 999 in order and takes the first name the manager reports as
            // absent; e.g. "Config" tries "Config1", "Config2"... If none is free, dbCheck keeps
            // the last candidate "Config999" and the user is told the change was cancelled.
            for (int i = 1; i < 1000; i++)
            {
                dbCheck.DatabaseName = databaseName + i.ToString();
                //check if this candidate already exists
                errorType = databaseManager.CheckIfDatabaseExists(dbCheck);
                // Only DatabaseDoesntExist counts as a free name; any other code, including an
                // error, moves on to the next suffix.
                if (errorType == ESECDbOperations.returnCodes.DatabaseDoesntExist)
                {
                    //if not, select it.
                    candidateFound = true;
                    break;
                }
            }
            GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Debug, "CreateDifferentName - 1");

            if (candidateFound)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Debug, "CreateDifferentName - 2");

                //create user prompt based on database propose to change
                //in order to call the invoke we need to be sure that there will NOT be a cross thread issue so ask from the UI thread 
                UserHasAnswered = false;
                // Both flags are set before Invoke, so AskUserQuestion sees the right question and
                // the wait loop starts from false.
                QuestionNumber = (int)DChangeDatabase.QuestionOptions.ProposeDifferentName;
                canditateDatabaseName = dbCheck.DatabaseName;
                InvokeFromThread invokeDelegate = new InvokeFromThread(AskUserQuestion);
                // Invoke runs AskUserQuestion on the UI thread, which owns the form the message
                // box needs; the worker thread waits here while it runs.
                this.Invoke(invokeDelegate);
                
                //wait here untill user answer the question
                while (!UserHasAnswered)
                {
                    // Polls every 300 ms until the UI thread has stored the answer.
                    System.Threading.Thread.Sleep(300);
                }

                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Debug, "CreateDifferentName - 3");

                //user clicked on OK
                if (questionResult == DialogResult.OK)
                {
                    GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Debug, "CreateDifferentName - 4");

                    backgroundWorkerChangeDatabase.ReportProgress(30 , new StatusNotification(Properties.Resources.ChangeDBCreatingDatabase , StatusType.Run , isBackup));

                    //create database
                    errorType = databaseManager.CreateDatabase(dbCheck);
                    if (errorType == ESECDbOperations.returnCodes.Success)
                    {
                        backgroundWorkerChangeDatabase.ReportProgress(40, new StatusNotification(Properties.Resources.ChangeDBDatabaseCreated, StatusType.Complete, isBackup));
                        result = true;
                    }
                    else
                    {
                        ReportError(errorType, isBackup, DBOperationType.Create);
                    }
                }
                else
                {
                    // Choosing Cancel, or closing the box, is reported as a user cancellation.
                    // Because questionResult then holds Cancel, RunWorkerCompleted skips the
                    // failure message.
                    ReportError(errorType, isBackup, DBOperationType.Create, LocalErrorStates.UserHasCancelled);
                }
            }
            else
            {
                // If all 999 suffixes are taken, this is reported in the same way as a user
                // cancellation.
                ReportError(errorType, isBackup, DBOperationType.Create, LocalErrorStates.UserHasCancelled);
            }

            GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Debug, "<< CreateDifferentName {0}", result);
            return result;
        }

        /// <summary>
        /// Updates the existing database
        /// </summary>
        /// <param name="databaseManager">The database manager used</param>
        /// <param name="dbCheck">Reference to the MaintenanceDPBase object</param>
        /// <returns></returns>
        private bool UpdateExisting(ESECDbOperations.DatabaseManager databaseManager, MaintenanceDPBase dbCheck, bool isBackup)
        {
            // Posts progress 30 and then 40 on success, matching the create path, so the bar moves
            // the same way after an update as after a creation.
            bool result = false;

            ESECDbOperations.returnCodes errorType = ESECDbOperations.returnCodes.Success;

            GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Debug, ">> UpdateExisting");

            backgroundWorkerChangeDatabase.ReportProgress(30, new StatusNotification(Properties.Resources.ChangeDBUpdatingDatabase, StatusType.Run, isBackup));

            //update database
            errorType = databaseManager.UpdateDatabase(dbCheck);
            if (errorType == ESECDbOperations.returnCodes.Success)
            {
                backgroundWorkerChangeDatabase.ReportProgress(40, new StatusNotification(Properties.Resources.ChangeDBDatabaseUpdated, StatusType.Complete, isBackup));
                result = true;
            }
            else
            {
                ReportError(errorType, isBackup, DBOperationType.Update);
            }

            GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Debug, "<< UpdateExisting {0}", result);
            return result;
        }

        /// <summary>
        /// Runs on the UI thread after DoWork has returned or thrown.
        /// </summary>
        private void backgroundWorkerChangeDatabase_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // DoWork always sets e.Result to a bool, but after an exception escaping DoWork (e.g.
            // from StopService) reading e.Result throws.
            Result = (bool)e.Result;
            //set progress to 100 %
            progressBar.Value = 100;

            if (Result)
            {
                lblStatus.Text = Properties.Resources.ChangeDBCompletedSuccessfully;
                //show message
                if (ChangeDBDialog != null)
                {
                    CommonUtils.MsgBox.Show(this, Properties.Resources.ChangeDBDatabaseChangedSuccessfully, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            else
            {
                lblStatus.Text = Properties.Resources.ChangeDBCompletedWithErrors;

                // The failure is explained only when the user did not cancel the name prompt;
                // answering Yes opens a help article through the shell's default handler.
                if ((ChangeDBDialog != null) && (questionResult != System.Windows.Forms.DialogResult.Cancel))
                {
                    if (CommonUtils.MsgBox.Show(this,
                        String.Format(Properties.Resources.ChangeDBFailedToChangeTheDatabase , "\n\n"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        // Open a webpage with details
                        Process.Start("http://kbase.example/showarticle.asp?id=KBID002855");
                    }
                }
            }

            // The worker is no longer busy at this point, so FormClosing allows the close.
            if (ChangeDBDialog != null)
            {
                Close();
            }
        }

        /// <summary>
        /// Runs on the UI thread for each ReportProgress call. Backup notifications get 50 added,
        /// capped at the bar's Maximum, so a backup step at 40 shows as 90 and a backup error at
        /// 100 stays at the Maximum. A call without user state, such as the final 100 from
        /// StartService, sets the value directly.
        /// </summary>
        private void backgroundWorkerChangeDatabase_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            //check user data attached
            if (e.UserState != null)
            {
                StatusNotification status = e.UserState as StatusNotification;

                //assigned current task (if any)
                if (status.Type == StatusType.Run) lblStatus.Text = status.Message;

                //log entry
                GfiLogging.GFILog.LogInfo((status.IsBackupDatabase ? "BackupDatabase: " : "MainDatabase: ") + status.Message);

                //add status
                TreeNodeCollection parentNodes = GetParentNodes(status);
                // Adds the message under the group chosen by GetParentNodes; each notification
                // adds one node.
                TreeNode treeNode = parentNodes.Add(status.Message);

                //set image
                treeNode.ImageIndex = GetImageIndex(status);
                treeNode.SelectedImageIndex = treeNode.ImageIndex;

                //select and ensure visible the latest notification
                treeNode.EnsureVisible();
                tvStatus.SelectedNode = treeNode;

                //expand if has parents
                if (treeNode.Parent != null) treeNode.Parent.Expand();

                //set progress bar value
                progressBar.Value = Math.Min(e.ProgressPercentage + (status.IsBackupDatabase ? 50 : 0), progressBar.Maximum);
            }
            else
            {
                //otherwise only progress (this is when the backup db or the service is used)
                progressBar.Value = e.ProgressPercentage;
            }
        }

        /// <summary>
        /// Service messages go at the tree root. Database messages go under a Main or Backup group
        /// node, which is created on first use with image index 4.
        /// </summary>
        private TreeNodeCollection GetParentNodes(StatusNotification status)
        {
            TreeNodeCollection result = tvStatus.Nodes;

            if (!status.IsMainStatus)
            {
                if (!status.IsBackupDatabase)
                {
                    if (tvnMainDatabase == null)
                    {
                        tvnMainDatabase = tvStatus.Nodes.Add(Properties.Resources.ChangeDBMainDatabase);
                        tvnMainDatabase.ImageIndex = 4;
                        tvnMainDatabase.SelectedImageIndex = 4;
                    }

                    result = tvnMainDatabase.Nodes;
                }
                else
                {
                    if (tvnBackupDatabase == null)
                    {
                        tvnBackupDatabase = tvStatus.Nodes.Add(Properties.Resources.ChangeDBBackupDatabase);
                        tvnBackupDatabase.ImageIndex = 4;
                        tvnBackupDatabase.SelectedImageIndex = 4;
                    }

                    result = tvnBackupDatabase.Nodes;
                }
            }

            return result;
        }

        /// <summary>
        /// The indices follow the imageList order: 0 for run, 1 for check and 2 for error. Warning
        /// is 2 in the enum, so it returns 3, and any other value returns -1.
        /// </summary>
        private int GetImageIndex(StatusNotification status)
        {
            switch (status.Type)
            {
                case StatusType.Complete:
                    return 1;

                case StatusType.Error:
                    return 2;
                     
                case StatusType.Run:
                    return 0;
                     
                case StatusType.Warning:
                    return ((int)StatusType.Warning + 1);
            } 
            
            return -1;
        }

        /// <summary>
        /// Any value other than NotSet makes ReportError ignore the return code and post a fixed
        /// message instead.
        /// </summary>
        private enum LocalErrorStates
        {
            NotSet,
            UserHasCancelled,
            DifferentStructureDiscontinued
        } 
        
        /// <summary>
        /// Convenience overload that picks the message from the return code alone.
        /// </summary>
        private bool ReportError(ESECDbOperations.returnCodes errorType, bool isBackup, DBOperationType opType)
        {
            return ReportError(errorType, isBackup, opType, LocalErrorStates.NotSet);
        } 
        
        /// <summary>
        /// Returns false in every branch, and each message is posted at 100%. With NotSet,
        /// ConnectionFailed gives the connection message, DBOperationFailed gives the create or
        /// update message depending on opType, and any other code gives the generic message
        /// followed by the code's name.
        /// </summary>
        private bool ReportError(ESECDbOperations.returnCodes errorType, bool isBackup, DBOperationType opType, LocalErrorStates localErrors)
        {
            if (localErrors == LocalErrorStates.NotSet)
            {
                if (errorType == ESECDbOperations.returnCodes.ConnectionFailed)
                {
                    backgroundWorkerChangeDatabase.ReportProgress(100, new StatusNotification(Properties.Resources.ChangeDBFailedToConnect, StatusType.Error, isBackup));
                    return false;
                }
                else if (errorType == ESECDbOperations.returnCodes.DBOperationFailed)
                {
                    if (opType == DBOperationType.Create)
                    {
                        backgroundWorkerChangeDatabase.ReportProgress(100, new StatusNotification(Properties.Resources.ChangeDBFailedToCreate, StatusType.Error, isBackup));
                        return false;
                    }
                    else if (opType == DBOperationType.Update)
                    {
                        backgroundWorkerChangeDatabase.ReportProgress(100, new StatusNotification(Properties.Resources.ChangeDBFailedToUpdate, StatusType.Error, isBackup));
                        return false;
                    }
                    else
                    {
                        backgroundWorkerChangeDatabase.ReportProgress(100, new StatusNotification(Properties.Resources.ChangeDBErrorEncounter + " (" + errorType.ToString() + ")", StatusType.Error, isBackup));
                        return false;
                    }
                }
                else
                {
                    backgroundWorkerChangeDatabase.ReportProgress(100 , new StatusNotification(Properties.Resources.ChangeDBErrorEncounter + " (" + errorType.ToString() + ")" , StatusType.Error , isBackup));
                    return false;
                }
            }

            switch (localErrors)
            {
                case LocalErrorStates.UserHasCancelled :
                     backgroundWorkerChangeDatabase.ReportProgress(100 , new StatusNotification(Properties.Resources.ChangeDBFailedUserCancelled , StatusType.Error , isBackup));
                     return false;

                case LocalErrorStates.DifferentStructureDiscontinued:
                     // Posts two error nodes in a row under the same database group.
                     backgroundWorkerChangeDatabase.ReportProgress(100, new StatusNotification(Properties.Resources.ChangeDBDatabaseExistsIncorrect, StatusType.Error, isBackup));
                     backgroundWorkerChangeDatabase.ReportProgress(100, new StatusNotification(Properties.Resources.ChangeDBFailedWillnotUpgrade, StatusType.Error, isBackup));
                    return false;
            }
                             
            return false;
        }

        /////////////////////////////////////////////////////////
        //stop and start service

        /// <summary>
        /// Stops the service if it's not already stopped yet
        /// </summary>
        public void StopService()
        {
            // Returns before logging anything when no controller exists.
            if (serviceEngine == null) return;
            GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Debug, "Stopping service (if started)...");

            serviceEngine.Refresh();
            try
            {
                // StartPending also counts as running, so a service that is still starting is
                // stopped here and restarted later.
                bool isRunning = ((serviceEngine.Status == ServiceControllerStatus.Running) || (serviceEngine.Status == ServiceControllerStatus.StartPending));

                //stop service if running
                if (isRunning)
                {
                    //if running we will set flag in order to start it later.
                    engineWasRunning = true;

                    backgroundWorkerChangeDatabase.ReportProgress(0, new StatusNotification(Properties.Resources.ChangeDBStoppingService, StatusType.Run));
                    serviceEngine.Stop();
                   
                }
                // Refreshes the status again and then waits, checking every 500 ms, until it
                // leaves StopPending, including a stop that was already in progress.
                serviceEngine.Refresh();
                while (serviceEngine.Status == ServiceControllerStatus.StopPending)
                {
                    Thread.Sleep(500);
                    serviceEngine.Refresh();
                }

                // "Stopped" is reported at 10% even when the service was not running to begin
                // with.
                backgroundWorkerChangeDatabase.ReportProgress(10, new StatusNotification(Properties.Resources.ChangeDBServiceStopped, StatusType.Complete));
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, so the database work continues with the
                // service in whatever state it reached.
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, "Exception ({0}). Possible cause the service is not installed properly.", e.Message);
            }

            GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Debug, "Service stopped.");
        }

        /// <summary>
        /// Starts the service again if it was running when it was stopped.
        /// </summary>
        public void StartService()
        {
            if (serviceEngine == null)
                return;
            try
            {
                //only restart service if it was running when stop service was called
                if (engineWasRunning)
                {
                    GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Debug, "Starting service...");
                    serviceEngine.Refresh();
                    // StopPending also counts as stopped. Start is issued without waiting for the
                    // service to reach Running.
                    bool isStopped = ((serviceEngine.Status == ServiceControllerStatus.Stopped) || (serviceEngine.Status == ServiceControllerStatus.StopPending));

                    if (isStopped)
                    {
                        backgroundWorkerChangeDatabase.ReportProgress(90, new StatusNotification(Properties.Resources.ChangeDBStartingService, StatusType.Run));
                        //start if stopped
                        serviceEngine.Start();
                        // Complete is reported as soon as Start returns, not when the service
                        // reports Running.
                        backgroundWorkerChangeDatabase.ReportProgress(100, new StatusNotification(Properties.Resources.ChangeDBServiceStarted, StatusType.Complete));
                    }
                    GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Debug, "Service started.");
                }
                else
                {
                    //if the engine was not running this is the last step done to complete the action - we need to set progress to 100%
                    backgroundWorkerChangeDatabase.ReportProgress(100 , null);
                }
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, "Exception ({0}). Possible cause the service is not installed properly.", e.Message);
            }
        }

        private void DChangeDatabase_Load(object sender, EventArgs e)
        {
        }

        private void DChangeDatabase_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Refuses to close the form while the worker is busy, so the user cannot close it in
            // the middle of a run.
            e.Cancel = backgroundWorkerChangeDatabase.IsBusy;
        }

        private delegate void SaveDbSettingsDelegate();

        private void DChangeDatabase_Shown(object sender, EventArgs e)
        {
            // Resets the prompt state on every show so a previous cancel does not suppress the
            // failure message, then starts the work: started earlier, in Load, the worker could set
            // the candidate name before this reset, and report to a window not yet shown.
            canditateDatabaseName = "";
            questionResult = System.Windows.Forms.DialogResult.OK;
            // Passes the checkDatabase field itself, which DoWork renames in place for the backup.
            backgroundWorkerChangeDatabase.RunWorkerAsync(checkDatabase);
        }

        private delegate void InvokeFromThread();
    }
}
