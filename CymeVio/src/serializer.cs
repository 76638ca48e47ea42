/*
 * Writes an object to an XML file with XmlSerializer and reads one back. Failures are logged and
 * reported through the return value, -1 from Serialize and null from DeSerialize, instead of being
 * thrown. XMLFileInfo is a serializable holder pairing a relative name with XML text.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml;

namespace CymeVio
{
    //-------------------------------------------------------------------------
    // Class: XMLFileInfo
    //-------------------------------------------------------------------------
    [Serializable()]
    public class XMLFileInfo
    {
        private string m_relativeName;
        public string RelativeName
        {
            get { return m_relativeName; }
            set { m_relativeName = value; }
        }

        private string m_xmlData;
        public string XmlData
        {
            get { return m_xmlData; }
            set { m_xmlData = value; }
        }
    }

    public class Serializer
    {
        /// <summary>
        /// Rebuilt on every call for the type in hand, so it only holds the serializer of the most
        /// recent call.
        /// </summary>
        private System.Xml.Serialization.XmlSerializer m_serializer;

        public Serializer()
        { }

        /// <summary>
        /// Serializes an object and writes it to xml
        /// </summary>
        /// <param name="obj">Object to be serialized</param>
        public int Serialize(object obj, string xmlPath)
        {
            StreamWriter streamWriter = null;

            try
            {
                // Uses the runtime type of obj; a null obj throws here and ends in the -1 path.
                m_serializer = new System.Xml.Serialization.XmlSerializer(obj.GetType());
                // Creates the file, or overwrites an existing one, at xmlPath.
                streamWriter = new StreamWriter(xmlPath);
                m_serializer.Serialize(streamWriter, obj);
                // 1 means success; UpdateHistory.Save checks for exactly this value.
                return 1;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Information, "Error serializing object to xml {0}: " + ex.Message, xmlPath);
                return -1;
            }
            finally
            {
                // Runs on both paths, so the file handle is released even after a failed
                // serialization.
                if (streamWriter != null)
                    streamWriter.Close();
            }
        }

        /// <summary>
        /// Deserializes an object and loads it back to the corresponding object.
        /// </summary>
        /// <param name="type">Type of the object that will be used to deserialize to</param>
        public object DeSerialize(Type type, string xmlPath)
        {
            FileStream fileStream = null;

            try
            {
                m_serializer = new System.Xml.Serialization.XmlSerializer(type);
                fileStream = new FileStream(xmlPath, FileMode.Open, FileAccess.Read);
                XmlReaderSettings readerSettings = new XmlReaderSettings();
                // DTDs are refused and no resolver is set, so external entities are never fetched;
                // a file with a DOCTYPE makes the reader throw, and DeSerialize returns null.
                readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                readerSettings.XmlResolver = null;
                return m_serializer.Deserialize(XmlReader.Create(fileStream, readerSettings));
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Information, "Error deserializing object from xml {0}: " + ex.Message, xmlPath);
                return null;
            }
            finally
            {
                if (fileStream != null)
                    fileStream.Close();
            }

        }
    }
}
