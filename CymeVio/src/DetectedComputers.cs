/*
 * Edits the Computer elements under the ESECConfiguration root of the XML file at
 * Config.DetectedComputersXml, kept in memory as an XmlDocument. A mutex held in a static
 * MutexClass serialises access to the file. The constructor takes the mutex only to load the file.
 * Later edits are bracketed by Begin, which takes it and reloads the file if it changed since the
 * last read, and by Commit, which saves and releases, or Cancel, which reloads and releases.
 * m_havingMutex records whether this instance holds the mutex. GetFirstComputer, GetNextComputer
 * and RemoveCurrentComputer share one cursor over the computer nodes.
 */
using System;
using System.Linq;
using GfiLogging;
using OpCommon;
using System.IO;
using System.Threading;
using System.Xml;

namespace CymeVio
{
    public class DetectedComputers
    {
        //mutex
        private const String mutexName = "Global\\CYMEVIO_DetectedComputers";

        /// <summary>
        /// In-memory copy of the whole file; edits change only this until Save writes it out.
        /// </summary>
        private XmlDocument m_xmlDoc;
        /// <summary>
        /// Set by ComputerNodesCount and indexed by m_computerIndex in the walk and in
        /// RemoveCurrentComputer.
        /// </summary>
        private XmlNodeList computerNodes;

        int m_computerIndex;
        //time the Xml file was last read
        private double m_lastRead;

        /// <summary>
        /// Static, so every instance in the process shares one mutex object, and a replacement
        /// after an abandoned wait applies to all of them.
        /// </summary>
        private static MutexClass mutex;

        //flag to keep track of a thread obtaining a mutex
        private bool m_havingMutex;
        private static object mutexLockObject;

        public DetectedComputers()
        {
            bool error = false, gotMutex = false;

            try
            {
                m_xmlDoc = new XmlDocument();

                //create the mutex and mutex lock object if they are null
                if (mutex == null)
                    mutex = new MutexClass(mutexName);
                
                if (mutexLockObject == null)
                    mutexLockObject = new object();

                try
                {
                    // Blocks until the mutex is free, so construction waits on any other holder,
                    // in this process or another.
                    mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    mutex.CloseMutex();
                    mutex = new MutexClass(mutexName);
                    mutex.WaitOne();
                }

                lock (mutexLockObject)
                    m_havingMutex = true;

                // The result is ignored. A failed load is logged inside Load and the new document
                // stays empty, so the walk finds no computers.
                Load();

                // The mutex is held only for this load; later edits need Begin and Commit or
                // Cancel around them to hold it.
                mutex.ReleaseMutex();

                lock (mutexLockObject)
                    m_havingMutex = false;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Internal error occurred: " + ex.Message);
                error = true;
            }
            finally
            {
                if (error)
                {
                    lock (mutexLockObject)
                    {
                        if (gotMutex)
                        {
                            mutex.ReleaseMutex();
                            m_havingMutex = false;
                        }
                    }
                }
            }

        }
        /// <summary>
        /// Re-runs the query on each call, so the cached list matches the document after adds and
        /// removals.
        /// </summary>
        private int ComputerNodesCount()
        {
            computerNodes = m_xmlDoc.SelectNodes("ESECConfiguration/Computer");
            return computerNodes.Count;
        }
        /// <summary>
        /// Returns the first Computer that has any child named childName whose text equals value,
        /// or null. A null value is compared as an empty string, so it matches a computer whose
        /// element is empty.
        /// </summary>
        private XmlNode FindComputer(String childName, String value)
        {
            foreach (XmlNode computerNode in m_xmlDoc.SelectNodes("ESECConfiguration/Computer"))
            {
                foreach (XmlNode child in computerNode.SelectNodes(childName))
                    if (child.InnerText == (value ?? "")) return computerNode;
            }
            return null;
        }
        /// <summary>
        /// Reads all seven child elements by name, so their order in the file does not matter. A
        /// missing element, or text that int.Parse or Convert.ToBoolean rejects, throws; the error
        /// is logged and null is returned.
        /// </summary>
        public Computer GetFirstComputer()
        {
            try
            {
                // An empty list returns null before the cursor is reset.
                if (ComputerNodesCount() < 1) return null;

                m_computerIndex = 0;

                XmlNode node;
                node = computerNodes[m_computerIndex];

                Computer comp;
                comp = new Computer();

                comp.ComputerGuid = node.SelectSingleNode("ComputerGuid").InnerText;
                comp.ComputerName = node.SelectSingleNode("ComputerName").InnerText;
                comp.DeploymentType = int.Parse(node.SelectSingleNode("DeploymentType").InnerText);
                comp.LastDeployment = Utils.SafeConvertToDouble( node.SelectSingleNode("LastDeployment").InnerText );
                comp.PendingDeployment = Convert.ToBoolean(node.SelectSingleNode("PendingDeployment").InnerText);
                comp.PolicyGuid = node.SelectSingleNode("PolicyGuid").InnerText;
                comp.ScheduleDeployment = Utils.SafeConvertToDouble(node.SelectSingleNode("ScheduleDeployment").InnerText);

                return comp;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error moving to first computer: " + ex.Message);
                return null;
            }
        }
        public Computer GetNextComputer()
        {
            try
            {
                // Increments, then recounts. With 3 computers and the cursor at 2, it becomes 3
                // and null is returned. Because the count is taken fresh, computers added during
                // the walk are reached.
                if ( ++m_computerIndex >= ComputerNodesCount() ) return null;

                XmlNode node;
                node = computerNodes[m_computerIndex];

                Computer comp;
                comp = new Computer();

                comp.ComputerGuid = node.SelectSingleNode("ComputerGuid").InnerText;
                comp.ComputerName = node.SelectSingleNode("ComputerName").InnerText;
                comp.DeploymentType = int.Parse(node.SelectSingleNode("DeploymentType").InnerText);
                comp.LastDeployment = Utils.SafeConvertToDouble( node.SelectSingleNode("LastDeployment").InnerText);
                comp.PendingDeployment = Convert.ToBoolean(node.SelectSingleNode("PendingDeployment").InnerText);
                comp.PolicyGuid = node.SelectSingleNode("PolicyGuid").InnerText;
                comp.ScheduleDeployment = Utils.SafeConvertToDouble(node.SelectSingleNode("ScheduleDeployment").InnerText);

                return comp;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error moving to next computer: " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Any exception is logged and reported as false, the same result as not found.
        /// </summary>
        public bool ComputerGuidExists(String computerGuid)
        {
            try
            {
                XmlNode node;
                node = FindComputer("ComputerGuid", computerGuid);

                if (node != null) return true;

                return false;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error determining whether computer GUID {0} exists:  {1}", computerGuid, ex.Message);
                return false;
            }

        }
        public bool ComputerNameExists(String computerName)
        {
            try
            {
                XmlNode node;
                node = FindComputer("ComputerName", computerName);

                if (node != null) return true;

                return false;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error determining whether computer name {0} exists:  {1}", computerName, ex.Message);
                return false;
            }

        }
        /// <summary>
        /// Builds a Computer element from the object's seven values and appends it as the last
        /// child of ESECConfiguration. The change stays in memory until Commit saves it.
        /// </summary>
        public bool AddComputer(Computer computer)
        {
            try
            {
                XmlElement newComputerNode,childNode;
                newComputerNode = m_xmlDoc.CreateElement("Computer");

                childNode = m_xmlDoc.CreateElement("ComputerGuid");
                childNode.InnerText = computer.ComputerGuid;
                newComputerNode.AppendChild(childNode);

                childNode = m_xmlDoc.CreateElement("ComputerName");
                childNode.InnerText = computer.ComputerName;
                newComputerNode.AppendChild(childNode);

                childNode = m_xmlDoc.CreateElement("PolicyGuid");
                childNode.InnerText = computer.PolicyGuid;
                newComputerNode.AppendChild(childNode);

                childNode = m_xmlDoc.CreateElement("LastDeployment");
                // Formatting with en-US keeps '.' as the decimal separator, so 1.5 is written as
                // "1.5" whatever the machine's culture.
                childNode.InnerText = computer.LastDeployment.ToString( new System.Globalization.CultureInfo("en-US") );
                newComputerNode.AppendChild(childNode);

                childNode = m_xmlDoc.CreateElement("PendingDeployment");
                // bool.ToString writes "True" or "False", which Convert.ToBoolean reads back in
                // the walk.
                childNode.InnerText = computer.PendingDeployment.ToString();
                newComputerNode.AppendChild(childNode);

                childNode = m_xmlDoc.CreateElement("DeploymentType");
                childNode.InnerText = computer.DeploymentType.ToString();
                newComputerNode.AppendChild(childNode);

                childNode = m_xmlDoc.CreateElement("ScheduleDeployment");
                childNode.InnerText = computer.ScheduleDeployment.ToString( new System.Globalization.CultureInfo("en-US") );
                newComputerNode.AppendChild(childNode);

                // If the document has no ESECConfiguration root, SelectSingleNode returns null and
                // the append throws, giving false.
                m_xmlDoc.SelectSingleNode("ESECConfiguration").AppendChild(newComputerNode);

                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error adding computer {0}: {1}", computer.ComputerName, ex.Message);

                return false;
            }

        }
        /// <summary>
        /// Removes the node under the cursor and steps the cursor back, so the next GetNextComputer
        /// returns the node that followed it. Removing at 2 leaves the cursor at 1, and the next
        /// call reads index 2, formerly index 3. Any failure is logged and gives false.
        /// </summary>
        public bool RemoveCurrentComputer()
        {
            try
            {
                m_xmlDoc.SelectSingleNode("ESECConfiguration").RemoveChild(computerNodes[m_computerIndex]);
                m_computerIndex--;
                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error removing current computer: {0}", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Removes only the first computer with this GUID; a GUID that is not found is logged and
        /// gives false.
        /// </summary>
        public bool RemoveComputerByGuid(String computerGuid)
        {
            try
            {
                XmlNode node;

                node = FindComputer("ComputerGuid", computerGuid);
                if (node == null) 
                {
                    GFILog.LogError("Computer with guid {0} does not exist!", computerGuid);
                    return false;
                }

                node.ParentNode.RemoveChild(node);

                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error removing computer with guid {0}: {1}", computerGuid, ex.Message);
                return false;
            }
        }
        public bool RemoveAllComputers()
        {
            try
            {
                // RemoveAll drops every child and every attribute of the root. Only Version is
                // written back below, so any other root attributes are lost.
                m_xmlDoc.SelectSingleNode("ESECConfiguration").RemoveAll();
                //we lost the attributes...

                XmlAttribute xmlAttr = m_xmlDoc.CreateAttribute("Version");
                xmlAttr.Value = "4.0";
                m_xmlDoc.SelectSingleNode("ESECConfiguration").Attributes.Append(xmlAttr);

                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error removing all computers: {0}", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Takes the mutex and refreshes the document if the file changed since the last read. It
        /// returns nothing, so a failed wait is only logged and leaves m_havingMutex false, and the
        /// following Commit or Cancel then does nothing.
        /// </summary>
        public void Begin()
        {
            try
            {
                try
                {
                    mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    mutex.CloseMutex();
                    mutex = new MutexClass(mutexName);
                    mutex.WaitOne();
                }

                lock (mutexLockObject)
                    m_havingMutex = true;

                ReloadWithoutMutex();

            }
            catch (Exception ex)
            {
                GFILog.LogEntry(GFILogType.Error, "Error in DetectedComputers Begin(): " + ex.Message);
            }
            
        }
        /// <summary>
        /// Saves and releases in one step under the lock and returns the Save result. Without a
        /// preceding Begin on this instance, nothing is written and false is returned. A failed
        /// Save still releases the mutex, because Save reports failure by returning false rather
        /// than throwing.
        /// </summary>
        public bool Commit()
        {
            bool saved = false;
            bool error = false;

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
                GFILog.LogEntry(GFILogType.Error, "Error in DetectedComputers Commit(): " + ex.Message);
                error = true;
            }
            finally
            {
                // If an exception escaped after the mutex was taken, the mutex is released here so
                // it is not left held.
                if (error)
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
        /// Reloading from disk discards in-memory edits before the mutex is released; the cursor is
        /// not reset.
        /// </summary>
        public void Cancel()
        {
            bool error = false;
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
                GFILog.LogEntry(GFILogType.Error, "Error in DetectedComputers Cancel(): " + ex.Message);
                error = true;
            }
            finally
            {
                if (error)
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
        /// <summary>
        /// Both times are local OLE Automation dates. If the file was read at 10:00 and written
        /// elsewhere at 10:05, the later write time triggers a reload. Otherwise, in-memory edits
        /// made since the last load are kept.
        /// </summary>
        void ReloadWithoutMutex()
        {
            try
            {
                FileInfo info = new FileInfo(Config.DetectedComputersXml);

                if (m_lastRead < info.LastWriteTime.ToOADate())
                    Load();
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error refreshing Xml: " + ex.Message);
            }
        }
        /// <summary>
        /// Replaces the whole document and records the read time only when loading succeeds; a
        /// failure is logged and returns false.
        /// </summary>
        bool Load()
        {
            try
            {
                m_xmlDoc.Load(Config.DetectedComputersXml);
                //record the time the the file was last read
                m_lastRead = DateTime.Now.ToOADate();
                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error loading xml: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Does not update m_lastRead, so the file's new write time is later than the last read,
        /// and the next Begin reloads what was just saved.
        /// </summary>
        bool Save()
        {
            try
            {
                m_xmlDoc.Save(Config.DetectedComputersXml);
                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error saving xml: " + ex.Message);
                return false;
            }
        }
    }
}
