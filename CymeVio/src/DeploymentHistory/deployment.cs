/*
 * Keeps an in-memory copy of the deployment history XML file at Config.DeploymentXml in two forms:
 * an XmlDocument and a list of DeploymentEntry objects whose positions match the document's
 * Deployment elements. Each public method that touches the file first waits on a static MutexClass
 * built from a fixed Global\ name, which all instances share. A per-instance flag, guarded by a
 * static lock object, records whether this instance holds that mutex. The constructor loads the
 * file once, and Reload, InsertEntry and DeleteFirstNEntries reread it only when its last write
 * time is later than m_lastRead. Callers walk entries with GetFirstDeployment and then
 * GetNextDeployment, and DeleteEntry removes the entry under that cursor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Globalization;
using GfiLogging;

namespace CymeVio.DeploymentHistory
{
    /// <summary>
    /// This class is meant for working with deployment history, 
    /// which is stored in a Xml file.
    /// </summary>
    public class Deployment
    {
        /// <summary>
        /// A null XmlResolver makes Load skip resolving external DTDs and entities referenced by
        /// the file.
        /// </summary>
        private XmlDocument m_xmlDoc = new XmlDocument { XmlResolver = null };
        /// <summary>
        /// Invariant: item i is the entry parsed from, or appended as, the i-th
        /// ESECConfiguration/Deployment element. DeleteEntry and DeleteFirstNEntries remove by
        /// position from both the list and the document, so the two must stay in step.
        /// </summary>
        List<DeploymentEntry> m_deploymentsList = new List<DeploymentEntry>();
        /// <summary>
        /// Cursor shared by GetFirstDeployment, GetNextDeployment and DeleteEntry; it starts at 0
        /// and can go past the end or down to -1.
        /// </summary>
        int m_deploymentIndex;
        /// <summary>
        /// OLE Automation date of the last successful parse or save, where the integer part counts
        /// days and the fraction is the time of day (0.5 is twelve hours). It is compared with the
        /// file's LastWriteTime converted the same way to decide whether to reparse.
        /// </summary>
        double m_lastRead;
        /// <summary>
        /// Built with useUserOverride false, so user regional settings cannot change the decimal
        /// separator used when writing the time attribute.
        /// </summary>
        CultureInfo cultinf;
        /// <summary>
        /// The Global\ prefix puts the name in the Windows kernel-object namespace seen across
        /// sessions, so every process using this name contends for the same mutex.
        /// </summary>
        const string mutexName = @"Global\ESEC_CRMI_Deployment";
        /// <summary>
        /// Static, so one handle is shared by every instance in the process; it is created by the
        /// first constructor and replaced whenever a wait reports an abandoned mutex.
        /// </summary>
        static MutexClass mutex;
        /// <summary>
        /// Written only while holding mutexLockObject; true between a successful wait and the
        /// matching release.
        /// </summary>
        bool m_havingMutex;
        //mutex lock object used to lock and release mutex
        static object mutexLockObject;

        /// <summary>
        /// Class constructor
        /// </summary>
        public Deployment()
        {
            bool weGotTheMutex = false, mutexSyncCompleted = false;
            try
            {
                // The shared statics are created lazily here, and the other methods use them
                // without a null check.
                if (mutex == null)
                {
                    mutex = new MutexClass(mutexName);
                }

                m_havingMutex = false;
                if (mutexLockObject == null)
                {
                    mutexLockObject = new object();
                }

                cultinf = new CultureInfo("en-US", false);
                try
                {
                    // Blocks until no other holder of the named mutex remains, so the initial
                    // parse never sees a half-written file from another writer.
                    mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex means its previous owner ended without releasing it; the
                    // old handle is closed and a fresh object is made before waiting again. The
                    // same recovery is repeated in every method below.
                    mutex.CloseMutex();//close the handle
                    mutex = new MutexClass(mutexName); //create a new object
                    mutex.WaitOne();//Get the mutex
                }

                lock (mutexLockObject)
                {
                    m_havingMutex = true;
                }
                weGotTheMutex = true;

                //we have the mutex now.
                UpdateList();
                // Released on the success path; the constructor catches and logs any exception
                // rather than rethrowing it, leaving the list empty or partly filled.
                mutex.ReleaseMutex();
                lock (mutexLockObject)
                {
                    m_havingMutex = false;
                }
            }
            catch (Exception e)
            {
                GFILog.LogError("Internal error occurred: " + e.Message);
            }
            finally
            {
                if (mutexSyncCompleted)
                {
                    lock (mutexLockObject)
                    {
                        if (weGotTheMutex && m_havingMutex)
                        {
                            mutex.ReleaseMutex();
                            m_havingMutex = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates the container in which all deployment entries are stored
        /// with the latest information
        /// </summary>
        private void UpdateList()
        {
            // Rebuilds m_deploymentsList from the file and must be called with the mutex held; all
            // callers take it first.
            try
            {
                try
                {
                    // If the file is missing or not well-formed XML, the file is replaced with an
                    // empty history, so the loop below finds no entries.
                    m_xmlDoc.Load(Config.DeploymentXml);
                }
                catch (Exception e)
                {
                    GFILog.LogWarning("Unable to load deployment history xml file, trying to fix it. Error message: " + e.Message);
                    FixDeploymentXml();
                }
                

                // Cleared before parsing so repeated refreshes don't duplicate entries.
                m_deploymentsList.Clear();

                // Only Deployment children of the ESECConfiguration root are read, in document
                // order, which fixes the list order.
                XmlNodeList nodeList = m_xmlDoc.SelectNodes("ESECConfiguration/Deployment");

                foreach (XmlNode node in nodeList)
                {
                    // An element missing any of the five attributes makes the indexer return null
                    // and .Value throw. Parsing stops in the outer catch, entries already added
                    // stay, and m_lastRead keeps its old value so the next freshness check rereads
                    // the file.
                    DeploymentEntry entry = new DeploymentEntry(); 

                    //entry.StatusType
                    string message_type = node.Attributes["msgType"].Value;
                    // Text is matched exactly and case-sensitively; an unknown value is logged and
                    // the entry keeps its default StatusType.
                    switch (message_type)
                    {
                        case "Error":
                            entry.StatusType = StatusType.Error;
                            break;
                        case "Warning":
                            entry.StatusType = StatusType.Warning;
                            break;
                        case "Information":
                            entry.StatusType = StatusType.Information;
                            break;
                        case "None":
                            entry.StatusType = StatusType.None;
                            break;
                        default:
                            GFILog.LogEntry(GFILogType.Error, "Unknown message type: " + message_type);
                            break;
                    }
                    //entry.Computer
                    entry.Computer = node.Attributes["computer"].Value;

                    //entry.DeploymentType
                    string deployment_type = node.Attributes["deploymentType"].Value;
                    // The file spells uninstall as "Delete"; InsertSingleEntry writes the same
                    // word back, so the mapping round-trips.
                    switch (deployment_type)
                    {
                        case "Install":
                            entry.DeploymentType = DeploymentType.Install;
                            break;
                        case "Update":
                            entry.DeploymentType = DeploymentType.Update;
                            break;
                        case "Delete":
                            entry.DeploymentType = DeploymentType.Uninstall;
                            break;
                        default:
                            GFILog.LogEntry(GFILogType.Error, "Unknown deployment type: " + deployment_type);
                            break;
                    }

                    //entry.DeploymentMessage
                    entry.DeploymentMessage = node.Attributes["deploymentMessage"].Value;

                    //entry.DeploymentDate
                    entry.DeploymentDate = Utils.SafeConvertToDouble(node.Attributes["time"].Value);

                    m_deploymentsList.Add(entry);
                }

                // Stamped only after the whole list parsed, so a later file write by another
                // process compares as newer.
                m_lastRead = DateTime.Now.ToOADate();                
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Error occurred while updating deployment list from xml: " + e.Message);                
            }
        }

        //Returns the total number deployment entries
        public int DeploymentCount()
        {
            return m_deploymentsList.Count;
        }
        
        //Returns the first deployment entry
        public DeploymentEntry GetFirstDeployment()
        {
            // Resets the cursor; returns null for an empty history.
            if (m_deploymentsList.Count > 0)
            {
                m_deploymentIndex = 0;
                return m_deploymentsList[0];
            }
            else
            {
                return null;
            }
        }
        //Returns the next deployment entry
        public DeploymentEntry GetNextDeployment()
        {
            // Increments before the bounds check. For example, with two entries: First gives index
            // 0, Next gives 1, and Next again moves to 2 and returns null. Because the cursor
            // starts at 0, calling this before GetFirstDeployment returns the second entry.
            m_deploymentIndex++;
            if (m_deploymentIndex < m_deploymentsList.Count)
            {
                return m_deploymentsList[m_deploymentIndex];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Inserts a new deployment entry to the Xml document 
        /// and updates the container with deployment entries.
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        public bool InsertEntry(DeploymentEntry entry)
        {
            bool weGotTheMutex = false, exceptionOccurred = false, writeFileSuccess = false;
            try
            {
                // Returns before the mutex is taken, so the finally block has nothing to release.
                if (entry == null)
                {
                    GFILog.LogWarning("Null deployment entry received!");
                    return false;
                }

                //get the mutex (outside the lock, which its holder takes to set its flag)
                try
                {
                    mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    mutex.CloseMutex();//close the handle
                    mutex = new MutexClass(mutexName); //create a new object
                    mutex.WaitOne();//Get the mutex
                }
                lock (mutexLockObject)
                {
                    m_havingMutex = true;
                }
                weGotTheMutex = true;

                // take in what other writers have added since the last read
                if (m_lastRead < new FileInfo(Config.DeploymentXml).LastWriteTime.ToOADate())
                    UpdateList();

                // Adds the entry to the in-memory document and list, and the file is written only
                // when that succeeds. A false result still releases the mutex and returns false
                // without saving.
                if (InsertSingleEntry(entry))
                {
                    m_xmlDoc.Save(Config.DeploymentXml);
                    // Stamped after the save, so this instance's own write doesn't trigger a
                    // reread on the next freshness check.
                    m_lastRead = DateTime.Now.ToOADate();
                    writeFileSuccess = true;
                }
                

                // On the normal path the release happens here. The finally block releases only
                // when exceptionOccurred is set, so the mutex is never released twice.
                mutex.ReleaseMutex();
                lock (mutexLockObject)
                {
                    m_havingMutex = false;
                }
                return writeFileSuccess;
            }
            catch (Exception e)
            {
                // The computer name is passed as a separate argument for the {0} placeholder.
                GFILog.LogEntry(GFILogType.Error, "Error inserting entry for computer {0}: " + e.Message, entry.Computer);
                exceptionOccurred = true;
            }
            finally
            {
                try
                {
                    if (exceptionOccurred)
                    {
                        lock (mutexLockObject)
                        {
                            if (weGotTheMutex)
                            {
                                mutex.ReleaseMutex();
                                m_havingMutex = false;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    GFILog.LogEntry(GFILogType.Error,
                    "Error releasing mutex :" + e.Message);
                }
            }
            // Reached only after an exception, because every other path returns inside the try
            // block.
            return false;
        }

        /// <summary>
        /// Appends one Deployment element to the in-memory document only, and the caller saves it.
        /// Any exception, such as a missing ESECConfiguration root making deploymentsNode null,
        /// returns false before the list is touched.
        /// </summary>
        private bool InsertSingleEntry(DeploymentEntry entry)
        {
            try
            {
                if (m_deploymentsList != null)
                {

                    XmlNode deploymentsNode = m_xmlDoc.SelectSingleNode("ESECConfiguration");
                    XmlElement deploymentElement = m_xmlDoc.CreateElement("Deployment");
                    XmlAttribute att;

                    att = m_xmlDoc.CreateAttribute("msgType");
                    // Same text mapping UpdateList reads back, so a written entry parses to the
                    // same StatusType.
                    switch (entry.StatusType)
                    {
                        case StatusType.Error:
                            att.Value = "Error";
                            break;
                        case StatusType.Warning:
                            att.Value = "Warning";
                            break;
                        case StatusType.Information:
                            att.Value = "Information";
                            break;
                        case StatusType.None:
                            att.Value = "None";
                            break;
                    }
                    deploymentElement.Attributes.Append(att);

                    att = m_xmlDoc.CreateAttribute("computer");
                    att.Value = entry.Computer;
                    deploymentElement.Attributes.Append(att);

                    att = m_xmlDoc.CreateAttribute("deploymentType");
                    switch (entry.DeploymentType)
                    {
                        case DeploymentType.Install:
                            att.Value = "Install";
                            break;
                        case DeploymentType.Update:
                            att.Value = "Update";
                            break;
                        case DeploymentType.Uninstall:
                            att.Value = "Delete";
                            break;
                    }
                    deploymentElement.Attributes.Append(att);

                    att = m_xmlDoc.CreateAttribute("deploymentMessage");
                    att.Value = entry.DeploymentMessage;
                    deploymentElement.Attributes.Append(att);

                    att = m_xmlDoc.CreateAttribute("time");
                    // With en-US formatting the decimal point is always '.', so 45000.5 is stored
                    // as "45000.5".
                    att.Value = entry.DeploymentDate.ToString(cultinf);
                    deploymentElement.Attributes.Append(att);

                    // Appended as the last child while the list also grows at its end, keeping the
                    // positions of the two aligned.
                    deploymentsNode.AppendChild(deploymentElement);
                    m_deploymentsList.Add(entry);	// once the file's document holds it
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                GFILog.LogError("Error inserting entry: " + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Deletes all deployment entries from the Xml document 
        /// </summary>
        public void DeleteAllEntries()
        {
            // Works on the in-memory document without checking the file's write time first, so
            // entries another process added since the last read are overwritten by this save.
            bool weGotTheMutex = false, exceptionOccurred = false;
            try
            {
                //get the mutex
                try
                {
                    mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    mutex.CloseMutex();//close the handle
                    mutex = new MutexClass(mutexName); //create a new object
                    mutex.WaitOne();//Get the mutex
                }
                lock (mutexLockObject)
                {
                    m_havingMutex = true;
                }
                weGotTheMutex = true;

                XmlNode deploymentNode = m_xmlDoc.SelectSingleNode("ESECConfiguration");

                // Removes every child of the root, not only Deployment elements, leaving an empty
                // ESECConfiguration element.
                while (deploymentNode.FirstChild != null)
                    deploymentNode.RemoveChild(deploymentNode.FirstChild);
                m_deploymentsList.Clear();

                // m_lastRead isn't updated after this save, so the next Reload or freshness check
                // sees the file as newer and reparses it.
                m_xmlDoc.Save(Config.DeploymentXml);
                mutex.ReleaseMutex();
                lock (mutexLockObject)
                {
                    m_havingMutex = false;
                }
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Error deleting all entries: " + e.Message);
                exceptionOccurred = true;
            }
            finally
            {
                try
                {
                    if (exceptionOccurred)
                    {
                        lock (mutexLockObject)
                        {
                            if (weGotTheMutex)
                            {
                                mutex.ReleaseMutex();
                                m_havingMutex = false;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    GFILog.LogEntry(GFILogType.Error,
                    "Error releasing mutex :" + e.Message);
                }
            }
        }

        /// <summary>
        /// Deletes the deployment entry at current index
        /// </summary>
        public void DeleteEntry()
        {
            // Removes the entry under the cursor from the in-memory document and list, then saves.
            // The file is not reread first.
            bool weGotTheMutex = false, exceptionOccurred = false;
            try
            {
                //get the mutex
                try
                {
                    mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    mutex.CloseMutex();//close the handle
                    mutex = new MutexClass(mutexName); //create a new object
                    mutex.WaitOne();//Get the mutex
                }
                lock (mutexLockObject)
                {
                    m_havingMutex = true;
                }
                weGotTheMutex = true;

                XmlNodeList deploymentNodes = m_xmlDoc.SelectNodes("ESECConfiguration/Deployment");
                // Relies on list and document positions matching. If the cursor is past the end or
                // at -1, the node lookup yields null and the call throws; the error is logged, and
                // nothing is removed or saved.
                deploymentNodes[m_deploymentIndex].ParentNode.RemoveChild(deploymentNodes[m_deploymentIndex]);
                // The post-decrement steps the cursor back so GetNextDeployment returns the entry
                // that slid into the removed slot. For example, with A, B, C and the cursor on B
                // (1): the list becomes A, C, the cursor becomes 0, and Next returns C.
                m_deploymentsList.RemoveAt(m_deploymentIndex--);
                m_xmlDoc.Save(Config.DeploymentXml);
                mutex.ReleaseMutex();
                lock (mutexLockObject)
                {
                    m_havingMutex = false;
                }
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Error deleting current entry: " + e.Message);
                exceptionOccurred = true;
            }
            finally
            {
                try
                {
                    if (exceptionOccurred)
                    {
                        lock (mutexLockObject)
                        {
                            if (weGotTheMutex)
                            {
                                mutex.ReleaseMutex();
                                m_havingMutex = false;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    GFILog.LogEntry(GFILogType.Error,
                    "Error releasing mutex :" + e.Message);
                }
            }
        }
        /// <summary>
        /// Removes up to n of the oldest entries, which are the first in document order, and saves
        /// the file. The cursor m_deploymentIndex is left unchanged.
        /// </summary>
        public void DeleteFirstNEntries(int n)
        {
            bool weGotTheMutex = false, exceptionOccurred = false;
            try
            {
                // Zero or negative n returns before the mutex is taken, leaving the file
                // untouched.
                if (n <= 0)
                    return;
                //get the mutex
                try
                {
                    mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    mutex.CloseMutex();//close the handle
                    mutex = new MutexClass(mutexName); //create a new object
                    mutex.WaitOne();//Get the mutex
                }
                lock (mutexLockObject)
                {
                    m_havingMutex = true;
                }
                weGotTheMutex = true;
                // Rereads the file first if another writer saved after this instance's last read,
                // so positions match the current file.
                if (m_lastRead < new FileInfo(Config.DeploymentXml).LastWriteTime.ToOADate())
                    UpdateList();

                XmlNode deploymentNode = m_xmlDoc.SelectSingleNode("ESECConfiguration");
                // Counts only Deployment elements, so n is clamped to the number of entries. For
                // example, 5 requested with 3 present removes 3.
                XmlNodeList deploymentNodes = deploymentNode.SelectNodes("Deployment");
                
                if (deploymentNodes.Count < n)
                    n = deploymentNodes.Count;
                
                // Removes the root's first n children. These are the n oldest entries when the
                // root holds only Deployment elements, as files written by InsertSingleEntry and
                // FixDeploymentXml do.
                for(int i = 0;i<n;i++)
                    deploymentNode.RemoveChild(deploymentNode.FirstChild);
                // Mirrors the document removal so positions stay aligned; RemoveRange throws if
                // the list holds fewer than n entries, and that exception is logged below.
                m_deploymentsList.RemoveRange(0, n);
                
                m_xmlDoc.Save(Config.DeploymentXml);
                mutex.ReleaseMutex();
                lock (mutexLockObject)
                {
                    m_havingMutex = false;
                }
            }
            catch (Exception e)
            {
                // n here is the clamped value when the error came after clamping.
                GFILog.LogEntry(GFILogType.Error, "Error deleting first {0} entries: " + e.Message, n.ToString());
                exceptionOccurred = true;
            }
            finally
            {
                try
                {
                    if (exceptionOccurred)
                    {
                        lock (mutexLockObject)
                        {
                            if (weGotTheMutex)
                            {
                                mutex.ReleaseMutex();
                                m_havingMutex = false;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    GFILog.LogEntry(GFILogType.Error,
                    "Error releasing mutex :" + e.Message);
                }
            }
        }

        //Loads the deployment xml
        public void Reload()
        {
            // Takes the mutex and reparses only when the file's last write time is later than
            // m_lastRead; otherwise the in-memory state is kept as it is.
            bool weGotTheMutex = false, exceptionOccurred = false;
            try
            {
                //get the mutex
                try
                {
                    mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    mutex.CloseMutex();//close the handle
                    mutex = new MutexClass(mutexName); //create a new object
                    mutex.WaitOne();//Get the mutex
                }
                lock (mutexLockObject)
                {
                    m_havingMutex = true;
                }
                weGotTheMutex = true;
                FileInfo fi = new FileInfo(Config.DeploymentXml);
                
                if(m_lastRead < fi.LastWriteTime.ToOADate())
                    UpdateList();

                mutex.ReleaseMutex();
                lock (mutexLockObject)
                {
                    m_havingMutex = false;
                }
            }
            catch (Exception e)
            {
                GFILog.LogError("Error refreshing Xml: " + e.Message);
                exceptionOccurred = true;
            }
            finally
            {
                // Unlike the other methods, this release is not wrapped in its own try block, so
                // an exception from it leaves Reload.
                if (exceptionOccurred)
                {
                    lock (mutexLockObject)
                    {
                        if (weGotTheMutex)
                        {
                            mutex.ReleaseMutex();
                            m_havingMutex = false;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Called from UpdateList while the mutex is held. Replaces the file with an empty history
        /// that has only the ESECConfiguration root, then loads it into m_xmlDoc.
        /// </summary>
        private void FixDeploymentXml()
        {
            try
            {
                string xmlLines = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ESECConfiguration Version=\"6.0\"></ESECConfiguration>";

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xmlLines);
                // The old file is deleted before saving, so its earlier entries are gone even if
                // the save below fails.
                if(System.IO.File.Exists(Config.DeploymentXml))
                    System.IO.File.Delete(Config.DeploymentXml);
                doc.Save(Config.DeploymentXml);
                // Loading back from disk leaves m_xmlDoc holding the ESECConfiguration root that
                // later SelectNodes and SelectSingleNode calls expect.
                m_xmlDoc.Load(Config.DeploymentXml);
                                
                GFILog.LogInfo("Deployment history xml fixed.");
            }
            catch (Exception e)
            {
                // On failure m_xmlDoc keeps whatever the failed Load left, and UpdateList then
                // finds no Deployment nodes.
                GFILog.LogError("Error fixing deployment Xml: " + e.Message);
            }
        }
        
    }
}
