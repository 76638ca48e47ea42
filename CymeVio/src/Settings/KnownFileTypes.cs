/*
 * Reads the known file types XML and walks its FileType elements with a single cursor.
 * FileTypeNodesCount re-queries and caches the list the cursor indexes; GetFileTypeProperty calls it
 * before it reads, and the cursor starts at the first file type. The class only reads and has no save. Reload loads the file
 * again when it is newer than the last load.
 */
using System;
using System.IO;
using System.Xml;

namespace CymeVio.Settings
{
    public class KnownFileTypes
    {
        /// <summary>
        /// Local time of the last successful load as an OA date, which Reload compares with the
        /// file's write time.
        /// </summary>
        private double m_lastRead;
        private XmlDocument m_xmlDoc;

        /// <summary>
        /// Cursor into m_fileTypeList; it may sit one past the end after MoveNextFileType returns
        /// false.
        /// </summary>
        protected int m_indexOfFileTypes;
        protected XmlNodeList m_fileTypeList;

        System.Globalization.CultureInfo cultinf;

        #region Constructor

        public KnownFileTypes()
        {
            try
            {
                m_xmlDoc = new XmlDocument();
                Load();
                cultinf = new System.Globalization.CultureInfo("en-US");
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.LogError, "Internal error occurred: " + x.Message);
            }
        }

        #endregion

        #region FileTypes

        /// <summary>
        /// Returns the number of file type nodes
        /// </summary>
        /// <returns></returns>
        public int FileTypeNodesCount()
        {
            try
            {
                // Re-run on every call so the cached list matches the latest load before the
                // cursor indexes it.
                m_fileTypeList = m_xmlDoc.SelectNodes("KnownFileTypes/FileType");
                return m_fileTypeList.Count;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error getting user nodes count: " + x.Message);
                return 0;
            }
        }

        /// <summary>
        /// Makes the first file type relative to the rest ot the methods in the class
        /// </summary>
        /// <returns></returns>
        public bool MoveFirstFileType()
        {
            try
            {
                // With no file types the cursor is left unchanged.
                if (FileTypeNodesCount() < 1) return false;
                m_indexOfFileTypes = 0;
                return true;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Unable to select the first file type: " + x.Message);
                return false;
            }
        }

        /// <summary>
        /// Makes the next file type relative to the rest of the methods in the class
        /// </summary>
        /// <returns></returns>
        public bool MoveNextFileType()
        {
            try
            {
                // The pre-increment leaves the cursor equal to the count when false is returned;
                // e.g. with 5 types, index 4 becomes 5, and GetFileTypeProperty then returns an
                // empty string.
                if (++m_indexOfFileTypes >= FileTypeNodesCount()) return false;
                return true;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Unable to select the next file type: " + x.Message);
                return false;
            }
        }

        /// <summary>
        /// Used to retrieve file type properties.
        /// </summary>
        /// <param name="propertyName"></param>
        public string GetFileTypeProperty(string propertyName)
        {
            try
            {
                // The count call also refreshes m_fileTypeList before it is indexed below.
                if (m_indexOfFileTypes >= FileTypeNodesCount()) return "";
                if (m_fileTypeList[m_indexOfFileTypes] == null) return "";

                // Only attributes are read, and a missing attribute gives an empty string.
                XmlNode xmlNode = m_fileTypeList[m_indexOfFileTypes].Attributes[propertyName];
                if (xmlNode == null) return "";
                return xmlNode.InnerText;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error getting property from file type: " + x.Message);
                return "";
            }
        } 

        #endregion

        #region General

        /// <summary>
        /// Reload xml document if it's being changed.
        /// </summary>
        public void Reload()
        {
            try
            {
                FileInfo fi = new FileInfo(Config.KnownFileTypesXml);
                // Compares the local time of the last load with the file's local write time, both
                // as OA dates.
                if (m_lastRead < fi.LastWriteTime.ToOADate())
                    Load();
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error refreshing Xml: " + x.Message);
            }
        }

        /// <summary>
        /// Used to refresh Xml document
        /// </summary>
        private void Load()
        {
            try
            {
                // On failure m_lastRead is left as it was, so the next Reload retries.
                m_xmlDoc.Load(Config.KnownFileTypesXml);
                m_lastRead = DateTime.Now.ToOADate();
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.LogError, "Error loading xml file: " + x.Message);
            }
        }

        #endregion
    }
}
