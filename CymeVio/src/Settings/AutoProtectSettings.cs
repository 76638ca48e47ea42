using System;
using System.IO;
using System.Xml;
using GfiLogging;

namespace CymeVio.Settings
{
	/// <summary>
	/// Encapsulates AutoProtectSettings.xml file.
	/// </summary>
	public class AutoProtectSettings
	{
        #region mutex
        private const string mutexName = "Global\\ESEC4_Crmi_AutoProtectSettings";
        #endregion

        // XML file object model and property caching
        private XmlDocument xmlDoc;
        private XmlNode mainNode;
        private double lastRead;

        // Mutex is used to ensure thread safety if the settings are being modified.
        // Mutex was chosen because it is thread AND process safe.
        private static MutexClass mutex;
        private bool m_havingMutex;
        private static object mutexLockObject;

		/// <summary>
		/// Constructor
		/// </summary>
		public AutoProtectSettings()
		{
		    try
		    {
                xmlDoc = new XmlDocument();

                if (mutex == null)
                {
                    mutex = new MutexClass(mutexName);
                }

                if (mutexLockObject == null)
                {
                    mutexLockObject = new object();
                }

                try
                {
                    mutex.WaitOne();
                }
                catch (System.Threading.AbandonedMutexException) // mutex got abandoned, which can occur if the process that locked the mutex exits while the mutex is locked
                {
                    mutex.CloseMutex();
                    mutex = new MutexClass(mutexName);
                    mutex.WaitOne();
                }

                lock (mutexLockObject)
                {
                    m_havingMutex = true;
                }

                Load();
                mutex.ReleaseMutex();
                lock (mutexLockObject)
                {
                    m_havingMutex = false;
                }
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Internal error occurred: " + ex.Message);
            }
	    }

        #region public void Begin()
        /// <summary>
        /// Gets a global lock for the settings, then reads the file values
        /// </summary>
        public void Begin()
        {
            try
            {
                try
                {
                    mutex.WaitOne();
                }
                catch (System.Threading.AbandonedMutexException) // mutex got abandoned, which can occur if the process that locked the mutex exits while the mutex is locked
                {
                    mutex.CloseMutex();
                    mutex = new MutexClass(mutexName);
                    mutex.WaitOne();
                }

                lock (mutexLockObject)
                {
                    m_havingMutex = true;
                }

                ReloadWithoutMutex();
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Internal, "Internal error: " + ex.Message);
            }
        }

        public bool Commit()
        {
            bool saved = false;
            bool exceptionOccurred = false;
            try
            {
                lock (mutexLockObject)
                {
                    if (m_havingMutex)
                    {
                        saved = Save();
                        mutex.ReleaseMutex();
                        m_havingMutex = false;
                    }
                }
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Internal, "Internal error: " + ex.Message);
                exceptionOccurred = true;
            }

            finally
            {
                if (exceptionOccurred)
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
            return saved;
        }

        public void Cancel()
        {
            bool exceptionOccurred = false;
            try
            {
                lock (mutexLockObject)
                {
                    if (m_havingMutex)
                    {
                        // drop the changes made since Begin
                        Load();
                        mutex.ReleaseMutex();
                        m_havingMutex = false;
                    }
                }
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Internal, "Internal error: " + ex.Message);
                exceptionOccurred = true;
            }

            finally
            {
                if (exceptionOccurred)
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
        }
        #endregion

        #region public string GetProperty(string propertyName)
        /// <summary>
        /// Gets the value of a child element of the auto protect node
        /// </summary>
        /// <param name="propertyName">Name of the element whose value we are retrieving</param>
        /// <returns>Value of the element, empty string on failure</returns>
        public string GetProperty(string propertyName)
        {
            try
            {
                // No property name specified
                if (propertyName == null || propertyName == "")
                    return "";

                XmlNode node = mainNode.SelectSingleNode(propertyName);
                return node.InnerText;
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error getting property {0}: " + ex.Message, propertyName);
                return "";
            }
        }
        #endregion

        #region public void SetProperty(string propertyName, string propertyValue)
        /// <summary>
        /// Sets the value of a child element of the auto protect node
        /// If the element doesn't exist, it is created, then set
        /// </summary>
        /// <param name="propertyName">Name of the element whose value we are setting</param>
        /// <param name="propertyValue">Value that we will set</param>
        public void SetProperty(string propertyName, string propertyValue)
        {
            try
            {
                // No property name specified
                if (propertyName == null || propertyName == "")
                    return;

                if (mainNode.SelectSingleNode(propertyName) == null)
                {
                    XmlElement node = xmlDoc.CreateElement(propertyName);
                    node.InnerText = propertyValue;
                    mainNode.AppendChild(node);
                }
                else
                {
                    mainNode.SelectSingleNode(propertyName).InnerText = propertyValue;
                }
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error setting property {0}: " + ex.Message, propertyName);
            }
        }
        #endregion

        #region private void Load()
        /// <summary>
        /// Loads the XML settings file into memory
        /// </summary>
        private void Load()
        {
            try
            {
                xmlDoc.Load(Config.AutoProtectSettingsXml);
                lastRead = DateTime.Now.ToOADate();
                mainNode = xmlDoc.SelectSingleNode("ESECConfiguration/AutoProtect");
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Internal, "Unable to load xml: " + ex.Message);
            }
        }
        #endregion

        #region private bool Save()
        /// <summary>
        /// Saves the current settings in memory to disk
        /// </summary>
        /// <returns>true if successful, false otherwise</returns>
        private bool Save()
        {
            try
            {
                xmlDoc.Save(Config.AutoProtectSettingsXml);
                return true;
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Internal, "Error saving xml: " + ex.Message);
                return false;
            }
        }
        #endregion

        #region private void ReloadWithoutMutex()
        /// <summary>
        /// Reloads the settings from disk
        /// </summary>
        private void ReloadWithoutMutex()
        {
            try
            {
                //get last write time of our settings file
                System.IO.FileInfo fi = new System.IO.FileInfo(Config.AutoProtectSettingsXml);

                //if it is newer than what we have...
                if (lastRead < fi.LastWriteTime.ToOADate())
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
