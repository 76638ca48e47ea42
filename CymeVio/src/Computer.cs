/*
 * Holds one computer's settings as a plain serializable record: identifiers, name and alias,
 * assigned policy and group, deployment timing and type, free-form data, and logon credentials.
 * Every property reads and writes its own backing field with no checks, so any value, including
 * null, is stored as given. PolicyGuid is the only property that reads back null as an empty
 * string.
 */
using System;
using System.Xml;
using Microsoft.Win32;
using System.Xml.Serialization;
using LandetroLogging;

namespace CymeVio
{
    [Serializable()]
    public class Computer : ICloneable
    {
        private string m_computerGuid;
        private string m_computerName;
        private string m_policyGuid;
        private double m_lastDeployment;
        private bool m_pendingDeployment;
        private int m_deploymentType;
        private double m_scheduleDeployment;
        private string m_extraData;
        private string m_invalidLicense;
        private string m_groupGuid;
        private string m_aliasName;
        private string m_loginUserName;
        private string m_loginUserPass;
        private string m_inheritCredentials;

        public string ComputerGuid
        {
            get { return m_computerGuid; }
            set { m_computerGuid = value; }
        }

        public string ComputerName
        {
            get { return m_computerName; }
            set { m_computerName = value; }
        }

        public string PolicyGuid
        {
            // A null policy reads back as "", so callers can compare or concatenate without a null
            // check, while the field itself stays null until set.
            get { return m_policyGuid != null ? m_policyGuid : ""; }
            set { m_policyGuid = value; }
        }

        public double LastDeployment
        {
            get { return m_lastDeployment; }
            set { m_lastDeployment = value; }
        }

        public bool PendingDeployment
        {
            get { return m_pendingDeployment; }
            set { m_pendingDeployment = value; }
        }

        public int DeploymentType
        {
            get { return m_deploymentType; }
            set { m_deploymentType = value; }
        }

        public double ScheduleDeployment
        {
            get { return m_scheduleDeployment; }
            set { m_scheduleDeployment = value; }
        }

        /// <summary>
        /// IsNullable makes XmlSerializer write a null value as an empty element marked xsi:nil
        /// instead of leaving it out, and the same tag is repeated on the string properties below.
        /// </summary>
        [XmlElement(IsNullable=true)]
        public string ExtraData
        {
            get { return m_extraData; }
            set { m_extraData = value; }
        }

        [XmlElement(IsNullable = true)]
        public string InvalidLicense
        {
            get { return m_invalidLicense; }
            set { m_invalidLicense = value; }
        }

        [XmlElement(IsNullable=true)]
        public string GroupGuid
        {
            get { return m_groupGuid; }
            set { m_groupGuid = value; }
        }

        [XmlElement(IsNullable = true)]
        public string Alias
        {
            get { return m_aliasName; }
            set { m_aliasName = value; }
        }

        [XmlElement(IsNullable = true)]
        public string LoginUserName
        {
            get { return m_loginUserName; }
            set { m_loginUserName = value; }
        }

        [XmlElement(IsNullable = true)]
        public string LoginUserPassword
        {
            get { return m_loginUserPass; }
            set { m_loginUserPass = value; }
        }

        [XmlElement(IsNullable = true)]
        public string InheritLogonCredentials
        {
            get { return m_inheritCredentials; }
            set { m_inheritCredentials = value; }
        }

        public object Clone()
        {
            // MemberwiseClone makes a shallow copy, but every field is a string or a value type
            // and strings are immutable, so setting a property on the copy leaves the original
            // unchanged.
            return this.MemberwiseClone();
        }
    }
}
