/*
 * Keeps a history of activity messages in the XML file named by Config.ComputerActivityXml,
 * mirroring its Message nodes in both an XmlDocument and a list of ComputerActivityEntry objects.
 * A named mutex shared by every instance coordinates access to that file. The constructor takes
 * the mutex only to read; writes follow Begin, then the insert or delete calls, then Commit to
 * save or Cancel to reload and discard. The insert and delete methods change only the in-memory
 * copies, so nothing reaches disk before Commit.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Win32;
using System.IO;
using System.Globalization;
using System.Xml.Serialization;
using LandetroLogging;

namespace CymeVio
{
    /// <summary>
    /// The parameterless constructor lets XmlSerializer create instances, and UpdateList uses it
    /// before filling both properties.
    /// </summary>
    [Serializable()]
    public class ComputerActivityEntry
    {
        private double m_date;
        private string m_activityMsg;

        public ComputerActivityEntry()
        {
        }

        public ComputerActivityEntry(string message, double date)
        {
            m_activityMsg = message;
            m_date = date;
        }

        public double ActivityDate
        {
            get { return m_date; }
            set { m_date = value; }
        }

        public string ActivityMessage
        {
            get { return m_activityMsg; }
            set { m_activityMsg = value; }
        }
    }

    /// <summary>
    /// The mutex and lock object are static, but each instance keeps its own document, list, cursor
    /// and m_havingMutex flag, so the flag shows whether this instance holds the mutex.
    /// </summary>
    public class ComputerActivityHistory
    {
        /// <summary>
        /// Created by the first constructor call and reused by every later instance.
        /// </summary>
        private static MutexClass mutex = null;
        private XmlDocument m_xmlDoc = new XmlDocument();
        /// <summary>
        /// Set to en-US with user overrides off, so dates are written with '.' as the decimal
        /// separator whatever the machine's regional settings.
        /// </summary>
        private CultureInfo cultinf;

        private List<ComputerActivityEntry> m_activityList = new List<ComputerActivityEntry>();
        /// <summary>
        /// Cursor used by GetFirstActivity, GetNextActivity and DeleteEntry; it indexes both
        /// m_activityList and the Message nodes, which are kept in the same order.
        /// </summary>
        private int m_activityIndex = 0;
        /// <summary>
        /// OLE Automation time of the last read, compared with the file's last write time to decide
        /// whether Begin must reload.
        /// </summary>
        private double m_lastRead = 0;
        /// <summary>
        /// Commit and Cancel check this flag, so they release the mutex only when this instance
        /// took it; it is read and written under mutexLockObject.
        /// </summary>
        private bool m_havingMutex = false;
        private static object mutexLockObject = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public ComputerActivityHistory()
        {
            // Holding the mutex only while reading means a new instance starts with the entries
            // most recently saved by any instance.
            bool mutexHeld = false;
            bool cleanup = false;

            try
            {
                if (mutex == null)
                {
                    mutex = new MutexClass("Global\\ESEC_CRMI_ComputerActivity");
                }
                if (mutexLockObject == null)
                {
                    mutexLockObject = new object();
                }

                cultinf = new CultureInfo("en-US", false);

                mutex.WaitOne();
                lock (mutexLockObject)
                {
                    m_havingMutex = true;
                }
                mutexHeld = true;
                UpdateList();
                mutex.ReleaseMutex();

                lock (mutexLockObject) 
                {
                    m_havingMutex = false;
                }
            }
            catch (System.Exception exc)
            {
                LANDETROLog.LogError("Internal error occurred: " + exc.Message);
            }
            finally
            {
                if (cleanup)
                {
                    lock (mutexLockObject)
                    {
                        if (mutexHeld)
                        {
                            mutex.ReleaseMutex();
                            m_havingMutex = false;
                        }
                    } // lock
                }
            }
   
        } // ComputerActivityHistory

        /// <summary>
        /// Updates list from xml file
        /// </summary>
        private void UpdateList()
        {
            try
            {
                // On a failed load m_lastRead is still set to now, so Begin reloads only after the
                // file is written again, and the list keeps its earlier entries.
                if (!Load())
                {
                    m_lastRead = DateTime.Now.ToOADate();
                    return;
                }
                // The list is rebuilt in document order, so list index i matches the i-th Message
                // node, which DeleteEntry relies on.
                m_activityList.Clear();
                XmlNodeList activityList = m_xmlDoc.SelectNodes("ESECConfiguration/Messages/Message");
                foreach (XmlNode activity in activityList)
                {
                    ComputerActivityEntry entry = new ComputerActivityEntry();
                    // A Message node without messageDate or messageText throws here and ends the
                    // rebuild, so the list keeps only the entries read before it.
                    entry.ActivityDate = Utils.SafeConvertToDouble(activity.Attributes["messageDate"].Value);
                    entry.ActivityMessage = activity.Attributes["messageText"].Value;
                    m_activityList.Add(entry);
                }
                m_lastRead = DateTime.Now.ToOADate();
            }
            catch (Exception exc)
            {
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Error occurred while updating computer activity list from xml: " + exc.Message);
            }
        } // UpdateList

        /// <summary>
        /// Returns the number of activities in the history.
        /// </summary>
        /// <returns>Returns the number of activities in the history</returns>
        public int ActivityCount()
        {
            return m_activityList.Count;
        }

        /// <summary>
        /// Returns the first activity entry in the list.
        /// </summary>
        /// <returns>Returns the first activity entry in the list, null if no activity exist</returns>
        public ComputerActivityEntry GetFirstActivity()
        {
            if (m_activityList.Count > 0)
            {
                m_activityIndex = 0;
                return m_activityList[0];
            }
            return null;
        }

        /// <summary>
        /// Returns the next activity entry in the list
        /// </summary>
        /// <returns>Returns the next activity entry in the list, null if no activity exist</returns>
        public ComputerActivityEntry GetNextActivity()
        {
            // The index moves even past the end, so each call after the last entry returns null.
            // Example with two entries: GetFirstActivity returns entry 0, the next call moves to 1
            // and returns it, and the call after that moves to 2 and returns null.
            m_activityIndex++;
            if (m_activityIndex < m_activityList.Count)
                return m_activityList[m_activityIndex];
            return null;
        }

        /// <summary>
        /// Inserts an entry to the history
        /// </summary>
        /// <param name="entry">ComputerActivityEntry object to insert</param>
        /// <returns></returns>
        public bool InsertEntry(ComputerActivityEntry entry)
        {
            try
            {
                if (!InsertSingleEntry(entry))
                {
                    return false;
                }
                return true;
            }
            catch (Exception exc)
            {
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Error inserting activity entry : " + exc.Message);
                return false;
            }
        } // InsertEntry

        /// <summary>
        /// Inserts a single entry
        /// </summary>
        /// <param name="entry">ComputerActivityEntry to be inserted in the xml file</param>
        /// <returns></returns>
        private bool InsertSingleEntry(ComputerActivityEntry entry)
        {
            try
            {
                // Without a loaded ESECConfiguration/Messages node, messageNode is null and
                // AppendChild throws, and the catch returns false before the list is touched.
                if (m_activityList != null)
                {
                    XmlNode messageNode = m_xmlDoc.SelectSingleNode("ESECConfiguration/Messages");
                    XmlElement messageEl = m_xmlDoc.CreateElement("Message");
                    XmlAttribute messageAttr = m_xmlDoc.CreateAttribute("messageDate");
                    // The en-US culture means the attribute always uses '.' as the decimal
                    // separator.
                    messageAttr.Value = entry.ActivityDate.ToString(cultinf);
                    messageEl.Attributes.Append(messageAttr);
                    messageAttr = m_xmlDoc.CreateAttribute("messageText");
                    messageAttr.Value = entry.ActivityMessage;
                    messageEl.Attributes.Append(messageAttr);
                    messageNode.AppendChild(messageEl);
                    m_activityList.Add(entry);	// once the file's document holds it
                    return true;
                }
                return false;
            }
            catch (Exception exc)
            {
                LANDETROLog.LogError("Error inserting entry: " + exc.Message);
                return false;
            }
        } // InsertSingleEntry

        /// <summary>
        /// Deletes all message entries
        /// </summary>
        public void DeleteAllEntries()
        {
            try
            {
                // Every child of Messages is removed, not only Message elements, and the cursor is
                // left where it was.
                XmlNode messageNode = m_xmlDoc.SelectSingleNode("ESECConfiguration/Messages");
                while (messageNode.FirstChild != null)
                {
                    messageNode.RemoveChild(messageNode.FirstChild);
                }
                m_activityList.Clear();
            }
            catch (Exception exc)
            {
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Unable to delete all entries: " + exc.Message);
            }
        } // DeleteAllEntries

        /// <summary>
        /// Deletes current activity entry
        /// </summary>
        public void DeleteEntry()
        {
            try
            {
                XmlNodeList messageArray = m_xmlDoc.SelectNodes("ESECConfiguration/Messages/Message");
                // The node and the list item at the cursor are removed together, and the cursor
                // then steps back one so that the next GetNextActivity returns the entry that slid
                // into the freed slot. Example: with the cursor at 1 over A, B, C, B is deleted,
                // the cursor becomes 0, and GetNextActivity returns C.
                messageArray[m_activityIndex].ParentNode.RemoveChild(messageArray[m_activityIndex]);
                m_activityList.RemoveAt(m_activityIndex--);
            }
            catch (Exception exc)
            {
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Error deleting current entry: " + exc.Message);
            }
        } // DeleteEntry

        /// <summary>
        /// Deletes first N entries, where N is a parameter passed.
        /// </summary>
        /// <param name="n">Number of entries to delete</param>
        public void DeleteFirstNEntries(int n)
        {
            try
            {
                if (n <= 0)
                {
                    return;
                }
                XmlNode messageNode = m_xmlDoc.SelectSingleNode("ESECConfiguration/Messages");
                XmlNodeList messageArray = messageNode.SelectNodes("Message");
                // n is clamped to the number of Message nodes, so asking for 5 with 3 stored
                // removes 3 from both the document and the list.
                if (messageArray.Count < n)
                {
                    n = messageArray.Count;
                }
                for (int i = 0; i < n; i++)
                {
                    messageNode.RemoveChild(messageNode.FirstChild);
                }
                m_activityList.RemoveRange(0, n);
            }
            catch (Exception exc)
            {
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Error deleting first {0} entries: " + exc.Message, n.ToString());
            }
        } // DeleteFirstNEntries

        /// <summary>
        /// Locks mutex and reloads from file if the file has been modified.
        /// Begin(), Commit(), Cancel() are mostly for multi-client support, ensuring that operations are atomic.
        /// Must always be used before write operations.
        /// </summary>
        public void Begin()
        {
            try
            {
                // Blocks until the mutex is free, then reloads if another instance or process
                // saved the file since this one last read it, so edits start from current data.
                mutex.WaitOne();
                lock (mutexLockObject)
                {
                    m_havingMutex = true;
                }
                ReloadWithoutMutex();
            }
            catch (System.Exception exc)
            {
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Internal error: " + exc.Message);
            }
        } // Begin

        /// <summary>
        /// Saves into file and releases mutex
        /// </summary>
        public void Commit()
        {
            try
            {
                lock (mutexLockObject)
                {
                    // Without a matching Begin the flag is false, and Commit neither saves nor
                    // releases, so edits stay only in memory.
                    if (m_havingMutex)
                    {
                        Save();
                        mutex.ReleaseMutex();
                        m_havingMutex = false;
                    }
                }
            }
            catch (System.Exception exc)
            {
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Internal error: " + exc.Message);
                // If anything above throws, the mutex is still released when the flag shows it
                // held, so a failed commit does not keep it.
                lock (mutexLockObject)
                {
                    if (m_havingMutex)
                    {
                        mutex.ReleaseMutex();
                        m_havingMutex = false;
                    }
                }
            }
        } // Commit

        /// <summary>
        /// Releases mutex
        /// </summary>
        public void Cancel()
        {
            try
            {
                lock (mutexLockObject)
                {
                    // UpdateList rereads the file while the mutex is still held, replacing the
                    // in-memory document and list with what was last saved.
                    if (m_havingMutex)
                    {
                        // drop the changes made since Begin
                        UpdateList();
                        mutex.ReleaseMutex();
                        m_havingMutex = false;
                    }
                }
            }
            catch (System.Exception exc)
            {
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Internal error: " + exc.Message);
                lock (mutexLockObject)
                {
                    if (m_havingMutex)
                    {
                        mutex.ReleaseMutex();
                        m_havingMutex = false;
                    }
                }
            }
        }

        /// <summary>
        /// Reloads the xml file WITHOUT taking the mutex. Use internally only.
        /// </summary>
        private void ReloadWithoutMutex()
        {
            try
            {
                FileInfo activityHistoryXmlFileInfo = new FileInfo(Config.ComputerActivityXml);
                // Reload happens only when the file's last write time is later than m_lastRead.
                // Otherwise the in-memory document is kept, including edits not yet committed.
                if (m_lastRead < activityHistoryXmlFileInfo.LastWriteTime.ToOADate())
                {
                    UpdateList();
                }
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("Error refreshing Xml: " + e.Message);
            }
        } // ReloadWithoutMutex

        /// <summary>
        /// Load XML file from hard drive
        /// </summary>
        private bool Load()
        {
            try
            {
                m_xmlDoc.Load(Config.ComputerActivityXml);
                m_lastRead = DateTime.Now.ToOADate();
                return true;
            }
            catch (System.Xml.XmlException xe)
            {
                // A file that is not well-formed XML is replaced with an empty skeleton and true
                // is returned, so UpdateList builds an empty list and the earlier messages are
                // lost.
                LANDETROLog.LogEntry(LANDETROLogType.Warning, "Unable to load xml: " + xe.Message);
                try
                {
                    FixActivityHistoryXml();
                    return true;
                }
                catch (Exception e)
                {
                    LANDETROLog.LogEntry(LANDETROLogType.Error, "Unable to load xml: " + e.Message);
                    return false;
                }
            }
            catch (Exception exc)
            {
                // Other errors, such as a missing or unreadable file, return false, and UpdateList
                // then keeps its existing list.
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Unable to load xml: " + exc.Message);
                return false;
            }
        } // Load

        /// <summary>
        /// Save XML file
        /// </summary>
        private bool Save()
        {
            try
            {
                m_xmlDoc.Save(Config.ComputerActivityXml);
                return true;
            }
            catch (System.Exception exc)
            {
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Error saving xml: " + exc.Message);
                return false;
            }
        } // Save


        /// <summary>
        /// This function assumes that the xml doc is corrupted so it corrects this.
        /// </summary>
        private void FixActivityHistoryXml()
        {
            // problem when loading xml file, attempt to correct it by overwriting the file
            LANDETROLog.LogInfo("Trying to fix activity history xml file...");
            // The skeleton holds the root and an empty Messages node, which is the node UpdateList
            // and the insert and delete methods select.
            string emptyDoc = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ESECConfiguration Version=\"6.0\"><Messages></Messages></ESECConfiguration>";
            XmlDocument fixDoc = new XmlDocument();
            fixDoc.LoadXml(emptyDoc);
            if (File.Exists(Config.ComputerActivityXml))
            {
                // Any existing file is deleted before the skeleton is saved, and m_xmlDoc is then
                // reloaded from disk so the document matches the new file. Any exception here
                // reaches Load, which returns false.
                File.Delete(Config.ComputerActivityXml);
            }
            fixDoc.Save(Config.ComputerActivityXml);
            m_xmlDoc.Load(Config.ComputerActivityXml);
            LANDETROLog.LogInfo("Deployment history xml fixed.");
        }

    } // End ComputerActivityHistory class
}
