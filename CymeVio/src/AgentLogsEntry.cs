using System;

namespace CymeVio
{
    // One queued agent log entry of DatabaseLogs, kept in msgstorage.xml by XmlSerializer.
    [Serializable]
    public class AgentLogsEntry
    {
        // The log as the agent sent it.
        public string LogData { get; set; }
    }
}
