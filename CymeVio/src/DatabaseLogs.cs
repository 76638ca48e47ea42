/*
 * Holds the AgentLogsEntry list read from the XML file at Config.MsgStorageXml and writes it back
 * through a temporary file. The constructor loads the list. Callers walk it with GetFirstAgentLog
 * and GetNextAgentLog, which share one cursor, may drop the entry under the cursor with
 * RemoveAgentLog, and persist the list with Save. listLockObject guards the Add, the Remove and
 * the copy that Save serialises.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GfiLogging;
using OpCommon;
using System.IO;

namespace CymeVio
{
    public class DatabaseLogs
    {
        private List<AgentLogsEntry> agentLogs;

        //time the Xml file was last read
        private double m_lastRead;
        private object listLockObject;

        /// <summary>
        /// Cursor shared by the walk and by RemoveAgentLog; GetFirstAgentLog sets it to 0.
        /// </summary>
        int agentLogsIndex;

        public DatabaseLogs()
        {
            m_lastRead = 0;
            listLockObject = new object();
            // LoadXml rethrows on failure, so an unreadable store makes construction throw.
            agentLogs = LoadXml();
        }
        public AgentLogsEntry GetFirstAgentLog()
        {
            try
            {
                // On an empty list the cursor is left as it was.
                if (agentLogs.Count == 0) return null;

                agentLogsIndex = 0;
                return agentLogs[0];
            }
            catch (Exception ex)
            {
                GFILog.LogEntry(GFILogType.Error, "Unable to get the first agent log: " + ex.Message);
                return null;
            }
        }
        public AgentLogsEntry GetNextAgentLog()
        {
            try
            {
                // The pre-increment moves the cursor before the check. With 3 entries and the
                // cursor at 2, it becomes 3 and null is returned; further calls keep raising it
                // and keep returning null.
                if (++agentLogsIndex < agentLogs.Count)
                    return agentLogs[agentLogsIndex];
                else
                    return null;
            }
            catch (Exception ex)
            {
                GFILog.LogEntry(GFILogType.Error, "Unable to get the first agent log: " + ex.Message);
                return null;
            }
        }
        public bool AddAgentLog(AgentLogsEntry agentLog)
        {
            try
            {
                lock (listLockObject) { agentLogs.Add(agentLog); }
                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogEntry(GFILogType.Error, "Error while adding new agent log: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Removes the entry under the cursor and steps the cursor back one, so the next
        /// GetNextAgentLog returns the entry that slid into its slot. Removing at index 1 leaves
        /// the cursor at 0, and the next call returns what was index 2. A cursor outside the list
        /// makes the indexer throw, which is logged and returns false.
        /// </summary>
        public bool RemoveAgentLog()
        {
            try
            {
                AgentLogsEntry agentLog;
                agentLog = agentLogs[agentLogsIndex];

                if (agentLog == null)
                {
                    GFILog.LogError("Unable to find current agent log.");
                    return false;
                }

                lock (listLockObject) { agentLogs.Remove(agentLog); }
                agentLogsIndex--;
                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogInfo("Unable to remove current agent log: {0}", ex.Message);
                return false;
            }
        }
        private List<AgentLogsEntry> LoadXml()
        {
            try
            {
                Serializer serializer;
                serializer = new Serializer();

                // ArrayOfAgentLogsEntry is the root name XmlSerializer uses for a
                // List<AgentLogsEntry>, so the first run reads an empty list instead of failing on
                // a missing file.
                if (!File.Exists(Config.MsgStorageXml))
                {
                    //create an empty database storage xml file so that the DeSerialize method can preceed
                    System.Xml.XmlDocument xmlDoc;
                    xmlDoc = new System.Xml.XmlDocument();

                    xmlDoc.LoadXml(
@"<?xml version=""1.0"" encoding=""utf-8""?><ArrayOfAgentLogsEntry xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""></ArrayOfAgentLogsEntry>");
                    xmlDoc.Save(Config.MsgStorageXml);
                }

                List<AgentLogsEntry> agentLogs;
                agentLogs = (List<AgentLogsEntry>)serializer.DeSerialize(typeof(List<AgentLogsEntry>), Config.MsgStorageXml);

                //record time of read
                m_lastRead = DateTime.Now.ToOADate();

                return agentLogs;
            }
            catch (Exception ex)
            {
                GFILog.LogEntry(GFILogType.Error, "Unable to de-serialize xml file into a list of AgentLogsEntries: " + ex.Message);

                // Wrapping and rethrowing lets the failure reach the constructor's caller instead
                // of leaving agentLogs null.
                throw new Exception("Error de-serializing xml", ex);
            }
        }
        public bool Save()
        {
            try
            {
                Serializer serializer;
                serializer = new Serializer();

                List<AgentLogsEntry> logsCopy;
                // The list is copied under the lock so serialising does not hold it while other
                // threads add entries.
                lock (listLockObject) { logsCopy = new List<AgentLogsEntry>(this.agentLogs); }

                int retCode;
                // Writing to a _temp file first leaves the existing store intact if serialising
                // fails. Only a return code of 1 replaces the store, and only that code makes Save
                // return true.
                retCode = serializer.Serialize(logsCopy, Config.MsgStorageXml + "_temp");

                if (retCode == 1)
                {
                    if (File.Exists(Config.MsgStorageXml)) File.Delete(Config.MsgStorageXml);
                    File.Move(Config.MsgStorageXml + "_temp", Config.MsgStorageXml);
                }
                return retCode == 1;
            }
            catch (Exception ex)
            {
                GFILog.LogEntry(GFILogType.Error, "Error while saving xml: " + ex.Message);
                return false;
            }
        }
    }
}
