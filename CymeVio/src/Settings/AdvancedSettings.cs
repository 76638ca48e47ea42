using System;
using System.Xml;

namespace CymeVio.Settings
{
    public class AdvancedSettings
    {
        private const string mutexName = "Global\\ESEC4_Crmi_AdvancedSettings";
        private XmlDocument xmlDoc;
        private XmlNode mainNode;
        private double lastRead;
        private static MutexClass mutex;
        private bool m_havingMutex;
        private static object mutexLockObject;

        public AdvancedSettings()
	    {
            bool locked = false;
            bool exceptionOccurred = false;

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

                locked = true;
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
                exceptionOccurred = true;
            }

            finally 
		    {
			    if (exceptionOccurred) 
			    {
                    lock (mutexLockObject)
                    {
                        if (locked)
                        {
                            mutex.ReleaseMutex();
                            m_havingMutex = false;
                        }
                    }
		    }
		}
	    }

        /// <summary>
        /// Gets an attribute value of the advanced settings node
        /// </summary>
        /// <param name="propertyName">Name of the attribute whose value we are retrieving, empty for the node text</param>
        /// <returns>Value of the attribute, empty string on failure</returns>
        public string GetProperty(string propertyName)
        {
            try
            {
                if (propertyName == null || propertyName == "")
                    return mainNode.InnerText;
                else if (mainNode.Attributes[propertyName] == null)
                    return "";
                else 
                    return mainNode.Attributes[propertyName].Value;
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error getting property {0}: " + ex.Message, propertyName);
                return "";
            }
        }

        /// <summary>
        /// Sets an attribute value of the advanced settings node
        /// If the attribute doesn't exist, it is created, then set
        /// </summary>
        /// <param name="propertyName">Name of the attribute whose value we are setting, empty for the node text</param>
        /// <param name="propertyValue">Value that we will set</param>
        public void SetProperty(string propertyName, string propertyValue)
        {
            try
            {
                if (propertyName == null || propertyName == "")
                    mainNode.InnerText = propertyValue;

                else if (mainNode.Attributes[propertyName] == null)
                {
                    XmlAttribute attribute = xmlDoc.CreateAttribute(propertyName);
                    attribute.Value = propertyValue;
                    mainNode.Attributes.Append(attribute);
                }

                else 
                    mainNode.Attributes[propertyName].Value = propertyValue;
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error setting property {0}: " + ex.Message, propertyName);
            }
        }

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

        /// <summary>
        /// Saves the settings and releases the lock
        /// </summary>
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

        /// <summary>
        /// Releases the lock on the settings
        /// </summary>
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

        private void ReloadWithoutMutex()
        {
            try
            {
                //get last write time of our settings file
                System.IO.FileInfo fi = new System.IO.FileInfo(Config.AdvancedSettingsXml);

                //if it is newer than what we have...
                if (lastRead < fi.LastWriteTime.ToOADate())
                    Load();
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error refreshing Xml: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads the XML settings file into memory
        /// </summary>
        private void Load()
        {
            try
            {
                xmlDoc.Load(Config.AdvancedSettingsXml);
                lastRead = System.DateTime.Now.ToOADate();
                mainNode = xmlDoc.SelectSingleNode("ESECConfiguration/Advanced");
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Internal, "Unable to load xml: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves the current settings in memory to disk
        /// </summary>
        /// <returns>true if successful, false otherwise</returns>
        private bool Save()
        {
            try
            {
                xmlDoc.Save(Config.AdvancedSettingsXml);
                return true;
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Internal, "Error saving xml: " + ex.Message);
                return false;
            }
        }
    }
}
