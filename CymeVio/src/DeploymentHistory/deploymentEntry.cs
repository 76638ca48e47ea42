using System;

namespace CymeVio.DeploymentHistory
{
    /// <summary>
    /// Class to represent a deployment entry
    /// </summary>
    public class DeploymentEntry
    {
        private double m_date;
        private StatusType m_statusType;
        private DeploymentType m_deploymentType;
        private string m_computer;
        private string m_deploymentMsg;

        /// <summary>
        /// The date when deployment started as an OLE double value.
        /// </summary>
        public double DeploymentDate
        {
            get { return m_date; }
            set { m_date = value; }
        }
        /// <summary>
        /// Completion type of the deployment process.
        /// </summary>
        public StatusType StatusType
        {
            get { return m_statusType; }
            set { m_statusType = value; }
        }
        /// <summary>
        /// Name of the computer where deployment process was started.
        /// </summary>
        public string Computer
        {
            get { return m_computer; }
            set { m_computer = value; }
        }
        /// <summary>
        /// Type of deployment process which was started.
        /// </summary>
        public DeploymentType DeploymentType
        {
            get { return m_deploymentType; }
            set { m_deploymentType = value; }
        }
        /// <summary>
        /// Deployment message returned by the agent.
        /// </summary>
        public string DeploymentMessage
        {
            get { return m_deploymentMsg; }
            set { m_deploymentMsg = value; }
        }
    }
}
