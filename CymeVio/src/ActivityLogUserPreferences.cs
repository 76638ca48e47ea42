using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;

namespace CymeVio
{
    /// <summary>
    /// Class to convey column settings 
    /// The displayName attribute is the xml attribute name associated with the grid column Name or SpecialName property
    /// columnID must remain set to  the attribute name associated with the column in the database because this property is utilized in the stored procedure
    /// </summary>
    [Serializable]
    public class ColumnInfo : IComparable<ColumnInfo>
    {
        /// <summary>
        /// the display name associated with the column
        /// </summary>
        private string displayName;

        /// <summary>
        /// the column identifier that maps to a field in the database
        /// </summary>
        private string columnID;

        /// <summary>
        /// display index of the column
        /// </summary>
        private int displayIndex;

        /// <summary>
        /// width of the column
        /// </summary>
        private int width;

        /// <summary>
        /// whether or not the column is visible
        /// </summary>
        private bool visible;

        /// <summary>
        /// Default constructor
        /// </summary>
        public ColumnInfo() { }

        /// <summary>
        /// Constructor that assigns the passed values to the member attributes
        /// </summary>
        /// <param name="ID">column identifier field mapped to database, corresponds to GridColumn.Name or GridColumn.SpecialName</param>
        /// <param name="displayName">display name of the column</param>
        /// <param name="displayIndex">display index of the column</param>
        /// <param name="visible">visibility of the column</param>
        /// <param name="width">width of the column</param>
        public ColumnInfo(string ID, string displayName, int displayIndex, bool visible, int width) 
        {
            this.columnID = ID;
            this.displayName = displayName;
            this.displayIndex = displayIndex;
            this.visible = visible;
            this.width = width;
        }

        /// <summary>
        /// Returns a string representing the column information..
        /// </summary>
        /// <returns>string</returns>
        public override string ToString()
        {
            return string.Format("ID: {0}, Dispay Name: {1}, Dispay Index: {2}, Visible: {3}, Width: {4}",
                columnID, displayName, displayIndex, visible, width);
        }

        /// <summary>
        /// Gets or sets displayName member attribute
        /// </summary>
        [XmlAttribute("displayName")]
        public string DisplayName
        {
            set
            {
                this.displayName = value;
            }
            get
            {
                return this.displayName;
            }
        }

        /// <summary>
        /// Gets or sets columnID member attribute
        /// </summary>
        [XmlAttribute("columnID")]
        public string ColumnID
        {
            set
            {
                this.columnID = value;
            }
            get
            {
                return this.columnID;
            }
        }

        /// <summary>
        /// Gets or sets displayIndex member attribute
        /// </summary>
        [XmlAttribute("displayIndex")]
        public int DisplayIndex
        {
            set
            {
                this.displayIndex = value;
            }
            get
            {
                return this.displayIndex;
            }
        }

        /// <summary>
        /// Gets or sets whether the column is visible
        /// </summary>
        [XmlAttribute("visible")]
        public bool Visible
        {
            set
            {
                this.visible = value;
            }
            get
            {
                return this.visible;
            }
        }

        /// <summary>
        /// Gets or sets the width of the column
        /// </summary>
        [XmlAttribute("width")]
        public int Width
        {
            set
            {
                this.width = value;
            }
            get
            {
                return this.width;
            }
        }

        /// <summary>
        /// Called by sort to determine precedence of the object
        /// </summary>
        /// <param name="other">the object to compare the current object against</param>
        /// <returns>int</returns>
        public int CompareTo(ColumnInfo other)
        {
            if (this.visible != other.visible)
            {
                //if visible properties are not the same, return the visible property compared to the other object
                if (this.visible == false)
                    return 1;
                return -1;
            }

            else if (this.displayIndex != other.displayIndex)
            {
                //if they are the same, return the displayIndex property compared to the other object...
                if (this.displayIndex >= other.displayIndex)
                    return 1;
                return -1;
            }

            //else, they are the same
            return 0;
        }
    }

    /// <summary>
    /// Class to hold application information
    /// </summary>
    [Serializable]
    public class ApplicationInfo : IComparable<ApplicationInfo>
    {
        /// <summary>
        /// Application name or internal value
        /// </summary>
        private string name;

        /// <summary>
        /// External display name value
        /// </summary>
        private string displayName;

        /// <summary>
        /// Default Constructor
        /// </summary>
        public ApplicationInfo() 
        {
            name = "";
            displayName = "";
        }

        /// <summary>
        /// Setting Constructor
        /// </summary>
        /// <param name="name"></param>
        /// <param name="displayName"></param>
        public ApplicationInfo(string name, string displayName)
        {
            this.name = name;
            this.displayName = displayName;
        }

        /// <summary>
        /// Gets or sets name member attribute
        /// </summary>
        [XmlAttribute("name")]
        public string Name
        {
            set
            {
                this.name = value;
            }
            get
            {
                return this.name;
            }
        }

        /// <summary>
        /// Gets or sets displayName member attribute
        /// </summary>
        [XmlAttribute("displayName")]
        public string DisplayName
        {
            set
            {
                this.displayName = value;
            }
            get
            {
                return this.displayName;
            }
        }

        /// <summary>
        /// Returns the name of the application
        /// </summary>
        /// <returns>string</returns>
        public override string ToString()
        {
            return displayName;
        }

        /// <summary>
        /// Called by sort to determine precedence of the object
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public int CompareTo(ApplicationInfo other)
        {
            return string.Compare(this.displayName, other.displayName);
        }
    }

    /// <summary>
    /// Class that is serialized into/deserialized from an XML configuration file to hold user column 
    /// preferences in the Activity Log tab
    /// </summary>
    [Serializable]
    public class ActivityLogConfigurations
    {
        /// <summary>
        /// ColumnInfo array
        /// </summary>
        private List<ColumnInfo> columnsInformation;
        /// <summary>
        /// Application Info Array
        /// </summary>
        private List<ApplicationInfo> applicationsInfo;

        /// <summary>
        /// Default Constructor
        /// </summary>
        public ActivityLogConfigurations() 
        {
            columnsInformation = new List<ColumnInfo>();
            applicationsInfo = new List<ApplicationInfo>();
        }

        /// <summary>
        /// Gets or sets member attribute columnsInformation
        /// </summary>
        public List<ColumnInfo> ColumnsInformation
        {
            set
            {
                this.columnsInformation = value;
            }
            get
            {
                return this.columnsInformation;
            }
        }

        /// <summary>
        /// Gets or sets member attribute applicationsInfo
        /// </summary>
        public List<ApplicationInfo> ApplicationsInfo
        {
            set
            {
                this.applicationsInfo = value;
            }
            get
            {
                return this.applicationsInfo;
            }
        }

        /// <summary>
        /// Saves the configuration to the xml file
        /// </summary>
        /// <returns>true on success, false on failure</returns>
        public bool Save()
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ActivityLogConfigurations));
                using (TextWriter writer = new StreamWriter(Config.ActivityLogXml))
                {
                    serializer.Serialize(writer, this);
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads the xml file into an activitylogconfigurations object
        /// </summary>
        /// <returns>on success, an Activitylogconfigurations object, on failure, a new activitylogconfigurations object</returns>
        public static ActivityLogConfigurations Load() 
        {
            ActivityLogConfigurations aconfiguration = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ActivityLogConfigurations));
                using (TextReader reader = new StreamReader(Config.ActivityLogXml))
                {
                    aconfiguration = (ActivityLogConfigurations)serializer.Deserialize(reader);
                }
            }

            catch (Exception)
            { 
                aconfiguration = new ActivityLogConfigurations();
            }

            return aconfiguration;
        }
    }

}
