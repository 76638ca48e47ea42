/*
 * Holds the XML document at Config.UpdatesXml and coordinates changes to it across processes with
 * a named global mutex. The constructor holds the mutex only while loading the file. A caller then
 * calls Begin, which waits for the mutex and reloads the file if it changed since the last load,
 * uses GetProperty and SetProperty, and ends with Commit, which saves and releases, or Cancel,
 * which rereads the file and releases. The per-instance m_havingMutex flag, guarded by a
 * process-wide lock object, records whether this instance owns the mutex.
 */
using System;
using System.Linq;
using System.Xml;
using System.IO;
using System.Threading;

namespace CymeVio
{
    //-------------------------------------------------------------------------
    // Class : Updates
    //-------------------------------------------------------------------------
    public class Updates
    {
        /// <summary>
        /// The Global\ prefix puts the name in the machine-wide kernel namespace, so processes in
        /// every session share this one mutex.
        /// </summary>
        const string mutexName = @"Global\ESEC_CRMI_UpdatesClass";
        /// <summary>
        /// Static, so all instances in the process share one wrapper; it is created by the first
        /// constructor and replaced when an abandoned wait is caught.
        /// </summary>
        static MutexClass mutex = null;
        /// <summary>
        /// Guards m_havingMutex together with the release that goes with it; created lazily, like
        /// the mutex.
        /// </summary>
        static object mutexLockObject = null;
        /// <summary>
        /// True only between a successful wait and the matching release; Commit and Cancel check
        /// it, so a call without Begin releases nothing.
        /// </summary>
        bool m_havingMutex;

        /// <summary>
        /// Local time of the last successful Load as an OLE Automation date; ReloadWithoutMutex
        /// compares it with the file's last write time.
        /// </summary>
        private double m_lastRead;
        private System.Globalization.CultureInfo cultinf;
        
        private XmlDocument m_xmlDoc;

        //*****************************************************************************
        // ctor.
        //*****************************************************************************
        public Updates()
        {
            // Set once WaitOne has returned, so the finally block releases only a mutex this call
            // actually owns.
            bool haveMutexNow = false;
            bool deleteMutex = false;

            try
            {
                if (mutex == null)
                {
                    mutex = new MutexClass(mutexName);
                }

                cultinf = new System.Globalization.CultureInfo("en-US", false);
                if (mutexLockObject == null)
                {
                    mutexLockObject = new object();
                }

                try
                {
                    // Blocks with no timeout until the mutex is free.
                    mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    // AbandonedMutex should not happen, but just in case...
                    mutex.CloseMutex();
                    // Drops the old handle and waits on a fresh wrapper for the same name.
                    mutex = new MutexClass(mutexName);
                    mutex.WaitOne();
                }

                lock (mutexLockObject)
                {
                    m_havingMutex = true;
                }

                // Note: have the lock over this bit
                haveMutexNow = true;
                m_xmlDoc = new XmlDocument();
                m_xmlDoc.XmlResolver = null;
                // Loading while holding the mutex keeps the read from overlapping another
                // instance's Commit, which saves under the same mutex.
                Load();

                lock (mutexLockObject)
                {
                    m_havingMutex = false;
                }
                // The instance is returned without owning the mutex; Begin must be called before
                // changes that Commit is to save.
                mutex.ReleaseMutex();
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Internal error occurred: " + ex.Message);
                deleteMutex = true;
            }
            finally
            {
                // Runs only after an exception; haveMutexNow tells whether the wait had succeeded
                // and so whether there is a mutex to release.
                if (deleteMutex)
                {
                    lock (mutexLockObject)
                    {
                        if (haveMutexNow)
                        {
                            mutex.ReleaseMutex();
                            m_havingMutex = false;
                        }
                    }
                }
            }
        }

        //***********************************************************************
        // Returns the property value in the updates file under the ESECConfiguration node
        // If no property settings are found under the ESECConfiguration node ("")
        // is returned.
        //***********************************************************************
        public string GetProperty(string propertyName)
        {
            try
            {
                // propertyName is an XPath step or path under the root, e.g. "A/B" selects
                // ESECConfiguration/A/B; only the first match is read, and invalid XPath ends in
                // the logged "" path.
                XmlNode currentNode = m_xmlDoc.SelectSingleNode("ESECConfiguration/" + propertyName);

                if (currentNode == null)
                {
                    return "";
                }

                // InnerText returns the text inside the CDATA section that SetProperty writes,
                // without the CDATA markers.
                return currentNode.InnerText;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error getting property {0}: " + ex.Message, propertyName);
                return "";
            }
        }

        //***********************************************************************
        // Sets the specifed property
        // If False is returned, the change could not be made.
        //***********************************************************************
        public bool SetProperty(string propertyName, string propertyValue)
        {
            try
            {
                XmlNode currentNode = m_xmlDoc.SelectSingleNode("ESECConfiguration/" + propertyName);
                XmlNode newNode = currentNode;

                // A missing element is created directly under the root; a missing root throws and
                // returns false, as does a name that is not a valid element name, such as a path
                // containing /.
                if (currentNode == null)
                {
                    newNode = m_xmlDoc.CreateElement(propertyName);
                    m_xmlDoc.SelectSingleNode("ESECConfiguration").AppendChild(newNode);
                }

                // Wrapping the value in a CDATA section stores characters such as < and & without
                // escaping; the change stays in memory until Commit.
                newNode.InnerXml = String.Format("<![CDATA[{0}]]>", propertyValue);

                return true;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error setting licensing option {0}: " + ex.Message, propertyName);
                return false;
            }
        }

        //***********************************************************************
        // Loads new XML file contents
        //***********************************************************************
        private void Load()
        {
            try
            {
                m_xmlDoc.Load(Config.UpdatesXml);
                // Stamped only after a successful load, so after a failed load the older timestamp
                // lets the next Begin try again.
                m_lastRead = DateTime.Now.ToOADate();
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Information, "Unable to load xml file: " + ex.Message);
            }
        }

        //***********************************************************************
        // Saves an XML file
        //***********************************************************************
        private bool Save()
        {
            try
            {
                // Private, so the file is written only through Commit, while the mutex is held.
                m_xmlDoc.Save(Config.UpdatesXml);
                return true;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Information, "Error saving xml: " + ex.Message);
                return false;
            }
        }

        #region Invokes Methods
        //***********************************************************************
        // Prevents other classes from altering properties
        //***********************************************************************
        public void Begin()
        {
            // Must be followed by Commit or Cancel on the same instance, since other instances and
            // processes block here and in the constructor until the mutex is released.
            try
            {

                try
                {
                    mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    // AbandonedMutex should not happen, but just in case...
                    mutex.CloseMutex();
                    mutex = new MutexClass(mutexName);
                    mutex.WaitOne();
                }
                // The flag is raised before reloading, so Commit and Cancel see the ownership even
                // if the reload fails.
                lock (mutexLockObject)
                {
                    m_havingMutex = true;
                }

                // Reload from Xml if required
                ReloadWithoutMutex();
            }
            catch (Exception ex)
            {
                // Failures are only logged; m_havingMutex shows whether the mutex was obtained.
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Information, "Error in Updates Begin(): " + ex.Message);
            }
        }

        //******************************************************************************
        // Saves the actual states and enables other class to alter properties
        //******************************************************************************
        public bool Commit()
        {
            bool saved = false;
            bool deleteMutex = false;

            try
            {
                // The flag check, the save and the release run under one lock, so the flag is
                // cleared together with the release.
                lock (mutexLockObject)
                {
                    if (m_havingMutex)
                    {
                        // Save catches its own errors, so the mutex is released even when saving
                        // fails, and the false result goes back to the caller.
                        saved = Save();
                        mutex.ReleaseMutex();
                        m_havingMutex = false;
                    }
                }
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Information, "Error in Updates Commit(): " + ex.Message);
                // A throwing ReleaseMutex leaves m_havingMutex true, so the finally block tries
                // the release once more.
                deleteMutex = true;
            }
            finally
            {
                if (deleteMutex)
                {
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
            // False both when saving failed and when Commit was called without Begin.
            return saved;
        }

        //******************************************************************************
        // Cancels alteration of properties and enables other classes to alter properties
        //******************************************************************************
        public void Cancel()
        {
            bool deleteMutex = false;
            bool releaseAttempted = false;

            try
            {
                // Without Begin there are no changes to drop and no mutex to release, so nothing
                // happens.
                if (m_havingMutex)
                {
                    // drop the changes made since Begin
                    Load();
                    lock (mutexLockObject)
                    {
                        m_havingMutex = false;
                    }
                    releaseAttempted = true;	// a failed release is not tried again below
                    mutex.ReleaseMutex();
                }
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Information, "Error in Updates Cancel(): " + ex.Message);
                deleteMutex = true;
            }
            finally
            {
                if (deleteMutex)
                {
                    lock (mutexLockObject)
                    {
                        if (!releaseAttempted)
                        {
                            mutex.ReleaseMutex();
                            m_havingMutex = false;
                        }
                    }
                }
            }
        }

        //***********************************************************************
        // Reloads the xml configuration file if it was edited since the last read.
        //***********************************************************************
        private void ReloadWithoutMutex()
        {
            try
            {
                FileInfo fileInfo = new FileInfo(Config.UpdatesXml);

                // A save by another process since the last load makes the write time later than
                // m_lastRead and triggers a reload; a missing file reports a write time earlier
                // than any load, so nothing is reloaded.
                if (m_lastRead < fileInfo.LastWriteTime.ToOADate())
                    Load();
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error refreshing Xml: " + ex.Message);
            }
        }
        #endregion
    }
}
