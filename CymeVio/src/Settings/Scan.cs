/*
 * Holds the scan settings stored in the XML file at Config.ScanXml, with a named global mutex
 * serializing access to that file across processes. The constructor takes the mutex, loads and
 * parses the file into the properties, and releases it again. A change follows a set order: Begin
 * takes the mutex and reloads only if the file was written after the last read, the properties are
 * edited, then Commit writes and releases or Cancel reloads and releases. ParseData resets every
 * parsed property to a default and then overrides it from the nodes that exist. ComposeData writes
 * each property back, creating any missing node.
 */
using System;
using System.Collections.Generic;
using CymeVio;                   // Config.
using System.Xml;                 // XmlDocument.
using System.IO;                  // File.
using GfiLogging;


namespace CymeVio.Settings
{
  /************************************************
   * 
   * @brief Manage access and storage of the scanning settings.
   ************************************************/
  public class Scan
  {
    /// <summary>
    /// Stored by name in the ScanRequest node and read back with Enum.TryParse, so these names are
    /// the stored format.
    /// </summary>
    public enum ScanningState { Idle, Scanning, Stopping, ScanRequested, StopRequested } ;
    /// <summary>
    /// Name given to MutexClass, both on first creation and when the mutex is recreated after an
    /// AbandonedMutexException.
    /// </summary>
    private const string mutexName = @"Global\CYMEVIO_Scan";
    private XmlDocument xmlDoc;
    /// <summary>
    /// OLE Automation date of the last successful file load, which Begin compares with the file's
    /// last write time to decide whether to reload.
    /// </summary>
    private double lastRead;
    /// <summary>
    /// Static, so every Scan instance in the process shares one mutex object; the first constructor
    /// creates it and the recovery paths replace it.
    /// </summary>
    private  static MutexClass mutex = null;
    /// <summary>
    /// True only while this instance holds the mutex; Commit and Cancel release only when it is
    /// set.
    /// </summary>
    private bool m_havingMutex = false;
    /// <summary>
    /// Guards m_havingMutex so the flag check and the release in Commit and Cancel happen together.
    /// </summary>
    private static object mutexLockObject = null;
#region members
    // Flags //

    public bool UseOtherCredentials { get; set; }

    // Credentials //

    public string Username { get; set; }

    /// <summary>
    /// Held as plain text in memory; ParseData decrypts it from the Password node and ComposeData
    /// encrypts it back, both through Utils with the same passphrase.
    /// </summary>
    public string Password { get; set; }

    // Category selections //

    public List<Boolean> SelectedDeviceScategories { get; set; }

    // Port selections //

    public List<Boolean> SelectedPorts { get; set; }

    // Last scan result //

    public String ScanHistory { get; set; }

    // Definition of what is being scanned //
    public enum AreaType
    {
      Network,
      CurrentDomain,
      Domain,
      Range,
      List
    }
    public enum AreaAction
    {
      Include,
      Exclude
    }

    /// <summary>
    /// One include or exclude rule of the scan area; param holds the element text.
    /// </summary>
    public struct AreaDefinition
    {
      public AreaType type;
      public AreaAction action;
      public string param;
    }

    /// <summary>
    /// Stored as AreaDefinition elements under the ScanArea node in list order, and the whole node
    /// is rewritten from this list on each save.
    /// </summary>
    public List<AreaDefinition> ScanArea { get; set; }

    // Scan process state //

    public ScanningState ScanRequest { get; set; }

    public int TargetsCount { get; set; }

    public string ScanTarget { get; set; }

    // Used when checking for scanning by multiple applications (ScanNDetect and WebConsole) //
    public DateTime LastScanWrite { get; set; }

    public Int32 ScanError { get; set; }

#endregion members

#region constructors
    /// <summary>
    /// Class constructor
    /// </summary>
    public Scan()
    {
      try
      {
        xmlDoc = new XmlDocument();

        if (Scan.mutex == null)
        {
          Scan.mutex = new MutexClass(Scan.mutexName);
        }
        if (Scan.mutexLockObject == null)
        {
          Scan.mutexLockObject = new object();
        }
        try
        {
          // On AbandonedMutexException the mutex object is closed, recreated under the same name
          // and waited on again.
          Scan.mutex.WaitOne();
        }
        catch (System.Threading.AbandonedMutexException)
        {
          // Try to re-create Mutex in error recovery
          Scan.mutex.CloseMutex();
          Scan.mutex = new MutexClass(Scan.mutexName);
          Scan.mutex.WaitOne();
        }
        // Load runs between taking and releasing the mutex, so no other process holding the same
        // mutex writes the file while it is read.
        lock (Scan.mutexLockObject)
        {
          m_havingMutex = true;
        }

        //Load and Parse XML //
        Load();

        // Unlock Shared Xml file //
        Scan.mutex.ReleaseMutex();
        lock (Scan.mutexLockObject)
        {
          m_havingMutex = false;
        }
      }
      catch (Exception ex)
      {
        // If taking the mutex throws anything else, Load never runs and the properties keep their
        // type defaults, with the lists null.
        GFILog.LogError("Internal error occurred: " + ex.Message);
      }
    }

    /// <summary>
    /// Class constructor
    /// </summary>
    /// <param name="xml">Xml content</param>
    private Scan(string xml)
    {
      // Loads the given XML text without ParseData and without the mutex, so the properties keep
      // their type defaults.
      xmlDoc = new XmlDocument();
      xmlDoc.LoadXml(xml);
    }

#endregion constructors

#region methods
    /// <summary>
    /// Load general data from the xml file
    /// </summary>
    private void Load()
    {
      try
      {
        xmlDoc.Load(Config.ScanXml);
        // Set only after a successful load; if the load throws, lastRead keeps its previous value.
        lastRead = DateTime.Now.ToOADate();

        // Parse xml //
        ParseData();
      }
      catch (Exception ex)
      {
        GFILog.LogEntry(GFILogType.Error, "Unable to load xml: " + ex.Message);
        // Without a file the settings start from their initial values
        ParseData();
      }
    }

    /// <summary>
    /// Does not take the mutex itself; it is only called from Commit while the mutex is held.
    /// Returns false after logging if composing or writing throws.
    /// </summary>
    private bool Save()
    {
      try
      {
        // Put data in the xml document //
        ComposeData();

        // Save using the settings defined files //
        xmlDoc.Save(Config.ScanXml);

        return true;
      }
      catch (Exception ex)
      {
        GFILog.LogEntry(GFILogType.Error, "Error saving xml: " + ex.Message);

        return false;
      }
    }

    public void Begin()
    {
      try
      {

        // Lock across processes //
        try
        {
          Scan.mutex.WaitOne();
        }
        catch (System.Threading.AbandonedMutexException)
        {
          // Try to re-create Mutex in error recovery
          Scan.mutex.CloseMutex();
          Scan.mutex = new MutexClass(Scan.mutexName);
          Scan.mutex.WaitOne();
        }
        lock (Scan.mutexLockObject)
        {
          m_havingMutex = true;
        }

        // Has anyone else changed the file since we last read it //
        FileInfo fi = new FileInfo(Config.ScanXml);
        // Both sides are local OLE Automation dates. If the file was written after the last load,
        // the reload discards any unsaved property changes in this instance.
        if (fi.LastWriteTime.ToOADate() > lastRead)
        {
          Load();
        }
      }
      catch (Exception ex)
      {
        GFILog.LogEntry(GFILogType.Error, "Error in Scan Begin(): " + ex.Message);
      }
    }

    /// <summary>
    /// Save data and release the lock; false when the data could not be saved
    /// </summary>
    public bool Commit()
    {
      bool saved = false;
      try
      {
        lock (Scan.mutexLockObject)
        {
          // Without a prior Begin the flag is false, so nothing is saved, the mutex is not
          // released and Commit returns false.
          if (m_havingMutex == true)
          {
            // Save //
            saved = Save();

            // The mutex is released even when Save returned false, so a failed save still frees
            // the file.
            Scan.mutex.ReleaseMutex();
            m_havingMutex = false;
          }
        }
      }
      catch (Exception ex)
      {
        GFILog.LogEntry(GFILogType.Error, "Error in Scan Commit(): " + ex.Message);

        // Releases the mutex after an exception so it is not left held; the flag check prevents a
        // second release.
        lock (Scan.mutexLockObject)
        {
          if (m_havingMutex == true)
          {
            Scan.mutex.ReleaseMutex();
            m_havingMutex = false;
          }
        }      
      }
      return saved;
    }

    public void Cancel()
    {
      try
      {
        // Unlock without saving
        lock (Scan.mutexLockObject)
        {
          if (m_havingMutex == true)
          {
            // drop the changes made since Begin
            Load();
            // The release comes after Load, so the reload still happens under the mutex.
            Scan.mutex.ReleaseMutex();
            m_havingMutex = false;
          }
        }
      }
      catch (Exception ex)
      {
        GFILog.LogEntry(GFILogType.Error, "Error in Scan Cancel(): " + ex.Message);

        lock (Scan.mutexLockObject)
        {
          if (m_havingMutex == true)
          {
            Scan.mutex.ReleaseMutex();
            m_havingMutex = false;
          }
        }
      }
    }

    /// <summary>
    /// Parse the xml document
    /// </summary>
    private void ParseData()
    {
      // Without this root element, for example after a failed load, every property stays at the
      // defaults set below.
      XmlNode mainNode = xmlDoc.SelectSingleNode("PRINODORConfiguration");

      // Initial values //
      UseOtherCredentials = false;
      Username = "";
      Password = "";
      SelectedDeviceScategories = new List<bool>();
      // Ten device categories and eight ports start out all selected.
      for (int i=0; i < 10; i++)
        SelectedDeviceScategories.Add(true);
      SelectedPorts = new List<bool>();
      for (int i = 0; i < 8; i++)
        SelectedPorts.Add(true);

      ScanHistory = "";
      ScanRequest = ScanningState.Idle;
      ScanTarget = "";

      // LastScanWrite is not among these defaults and keeps its previous value when the file has
      // no LastScanWrite node.
      TargetsCount = 0;
      ScanError = 0;


      ScanArea = new List<AreaDefinition>();
      // This return comes after ScanArea is created, so ScanArea is an empty list, never null.
      if (mainNode == null)
        return;

      // Use Other Credentials //

      XmlNode pNode;
      pNode = mainNode.SelectSingleNode("UseOtherCredentials");
      if (pNode != null)
      {
        // Only the exact text "1" turns the flag on; "true" or " 1" read as false.
        if (pNode.InnerText == "1")
          UseOtherCredentials = true;
        else
          UseOtherCredentials = false;
      }

      // Username //

      pNode = mainNode.SelectSingleNode("Username");
      if (pNode != null)
      {
        Username = pNode.InnerText;
      }

      // Password //

      pNode = mainNode.SelectSingleNode("Password");
      if (pNode != null)
      {
        Utils encrypt = new Utils();
        Password = encrypt.DecryptStr("AUTH_PASSPHRASE_PLACEHOLDER", pNode.InnerText);
      }

      // Device category selection //

      pNode = mainNode.SelectSingleNode("SelectedDeviceCategories");
      if (pNode != null)
      {
        string categories = pNode.InnerText;
        // Each character maps to one flag in order, '1' meaning selected and anything else not.
        // "1100000000" selects only the first two categories; a string of any other length is
        // ignored and the defaults stay.
        if (categories.Length == 10)
        {
          SelectedDeviceScategories.RemoveRange(0, SelectedDeviceScategories.Count);
          foreach (char cval in categories)
            SelectedDeviceScategories.Add(cval == '1');
        }
      }

      // Device port selection //
      
      pNode = mainNode.SelectSingleNode("SelectedPorts");
      if (pNode != null)
      {
        string ports = pNode.InnerText;
        // Same rule with 8 characters: "10000001" selects only the first and last port.
        if (ports.Length == 8)
        {
          SelectedPorts.RemoveRange(0, SelectedPorts.Count);
          foreach (char cval in ports)
            SelectedPorts.Add(cval == '1');
        }
      }

       // Scan history string //

      pNode = mainNode.SelectSingleNode("ScanHistory");
      if (pNode != null)
      {
        ScanHistory = pNode.InnerText;
      }

      // Scan request //

      pNode = mainNode.SelectSingleNode("ScanRequest");
      if (pNode != null)
      {
        ScanningState state;
        // This parse is case-sensitive and also accepts numeric text, so "3" gives ScanRequested;
        // unparsable text leaves Idle.
        if (Enum.TryParse<ScanningState>(pNode.InnerText, out state))
        {
          ScanRequest = state;
        }  
      }

      // Scan targets //

      pNode = mainNode.SelectSingleNode("ScanTarget");
      if (pNode != null)
      {
        ScanTarget = pNode.InnerText;
      }

      // Last scan write //

      pNode = mainNode.SelectSingleNode("LastScanWrite");
      if (pNode != null)
      {
        DateTime lastWrite = DateTime.MinValue;
        // Text that does not parse gives MinValue. Parsing uses the current culture, like the
        // ToString call in ComposeData.
        DateTime.TryParse(pNode.InnerText, out lastWrite);
        LastScanWrite = lastWrite;
      }

      // Targets count //

      pNode = mainNode.SelectSingleNode("TargetsCount");
      if (pNode != null)
      {
        int targets = 0;
        // Non-integer text leaves TargetsCount at 0.
        if (int.TryParse(pNode.InnerText, out targets))
        {
          TargetsCount = targets;
        }
      }

      // Scan error //

      pNode = mainNode.SelectSingleNode("ScanError");
      if (pNode != null)
      {
        int scanError = 0;
        // ScanError is always assigned here, and is 0 when the text does not parse.
        int.TryParse(pNode.InnerText, out scanError);
        ScanError = scanError;
      }

      // Scan area //

      pNode = mainNode.SelectSingleNode("ScanArea");
      if (pNode != null)
      {
        foreach (XmlNode areaNode in pNode.ChildNodes)
        {
          AreaDefinition definition = new AreaDefinition();
          // Case-insensitive parse of the type and action attributes; an unknown type falls back
          // to CurrentDomain and an unknown action to Include.
          if (!Enum.TryParse<AreaType>(areaNode.Attributes["type"].InnerText, true, out definition.type))
            definition.type = AreaType.CurrentDomain;
          if (!Enum.TryParse<AreaAction>(areaNode.Attributes["action"].InnerText, true, out definition.action))
            definition.action = AreaAction.Include;
          definition.param = areaNode.InnerText;
          ScanArea.Add(definition);
        }
      }

    }

    /// <summary>
    /// Put data in the xml document
    /// </summary>
    private void ComposeData()
    {
      XmlNode mainNode = xmlDoc.SelectSingleNode("PRINODORConfiguration");

      // Without the root, the document is rebuilt as an empty root with a Version attribute, and
      // every node below is created fresh.
      if (mainNode == null)
      {
        xmlDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                       "<PRINODORConfiguration Version=\"6.0\">\r\n" +
                       "</PRINODORConfiguration>");
        mainNode = xmlDoc.DocumentElement;
      }

      // Booleans //

      // Use other credentials //
      string val = "0";
      if (UseOtherCredentials == true)
        val = "1";

      XmlNode pNode;
      pNode = mainNode.SelectSingleNode("UseOtherCredentials");
      if (pNode == null)
        pNode = mainNode.AppendChild(xmlDoc.CreateElement("UseOtherCredentials"));
      pNode.InnerText = val;

      // Username //

      pNode = mainNode.SelectSingleNode("Username");
      if (pNode == null)
        pNode = mainNode.AppendChild(xmlDoc.CreateElement("Username"));
      pNode.InnerText = Username;

      // Password //

      pNode = mainNode.SelectSingleNode("Password");
      if (pNode == null)
        pNode = mainNode.AppendChild(xmlDoc.CreateElement("Password"));
      // Only save if changed (not null)
      if (string.IsNullOrEmpty(Password) == false)
      {
        Utils encrypt = new Utils();
        pNode.InnerText = encrypt.EncryptStr("AUTH_PASSPHRASE_PLACEHOLDER", Password);
      }

      // Selected flags to string form //

      val = "";
      // Writes one '1' or '0' per entry; if the list no longer has 10 entries, ParseData ignores
      // the stored string on the next load.
      foreach (bool b in SelectedDeviceScategories)
      {
        if (b == true)
          val += '1';
        else
          val += '0';
      }

      pNode = mainNode.SelectSingleNode("SelectedDeviceCategories");
      if (pNode == null)
        pNode = mainNode.AppendChild(xmlDoc.CreateElement("SelectedDeviceCategories"));
      pNode.InnerText = val;

      val = "";
      // Same encoding for the ports; ParseData expects exactly 8 characters.
      foreach (bool b in SelectedPorts)
      {
        if (b == true)
          val += '1';
        else
          val += '0';
      }

      pNode = mainNode.SelectSingleNode("SelectedPorts");
      if (pNode == null)
        pNode = mainNode.AppendChild(xmlDoc.CreateElement("SelectedPorts"));
      pNode.InnerText = val;

      // Scan history //

      pNode = mainNode.SelectSingleNode("ScanHistory");
      if (pNode == null)
        pNode = mainNode.AppendChild(xmlDoc.CreateElement("ScanHistory"));
      pNode.InnerText = ScanHistory;

      // Scan request //

      pNode = mainNode.SelectSingleNode("ScanRequest");
      if (pNode == null)
        pNode = mainNode.AppendChild(xmlDoc.CreateElement("ScanRequest"));
      pNode.InnerText = ScanRequest.ToString();

      // Scan targets //

      pNode = mainNode.SelectSingleNode("ScanTarget");
      if (pNode == null)
        pNode = mainNode.AppendChild(xmlDoc.CreateElement("ScanTarget"));
      pNode.InnerText = ScanTarget;

      // Last scan write //

      pNode = mainNode.SelectSingleNode("LastScanWrite");
      if (pNode == null)
        pNode = mainNode.AppendChild(xmlDoc.CreateElement("LastScanWrite"));
      pNode.InnerText = LastScanWrite.ToString();

      // Targets count //

      pNode = mainNode.SelectSingleNode("TargetsCount");
      if (pNode == null)
        pNode = mainNode.AppendChild(xmlDoc.CreateElement("TargetsCount"));
      pNode.InnerText = TargetsCount.ToString();

      // Scan error //

      pNode = mainNode.SelectSingleNode("ScanError");
      if (pNode == null)
        pNode = mainNode.AppendChild(xmlDoc.CreateElement("ScanError"));
      pNode.InnerText = ScanError.ToString();

     // Scan area //

      pNode = mainNode.SelectSingleNode("ScanArea");
      if (pNode == null)
        pNode = mainNode.AppendChild(xmlDoc.CreateElement("ScanArea"));
      // RemoveAll drops the old children and any attributes of ScanArea, so definitions removed
      // from the list do not remain in the file.
      pNode.RemoveAll();

      if (ScanArea != null && ScanArea.Count > 0)
      {
        foreach (AreaDefinition definition in ScanArea)
        {
          XmlNode areaNode = xmlDoc.CreateElement("AreaDefinition");
          XmlAttribute attr = xmlDoc.CreateAttribute("type");
          attr.Value = definition.type.ToString();
          areaNode.Attributes.Append(attr);
          attr = xmlDoc.CreateAttribute("action");
          attr.Value = definition.action.ToString();
          areaNode.Attributes.Append(attr);
          // A null param leaves the element empty, which ParseData reads back as an empty string.
          if (definition.param != null)
            areaNode.InnerText = definition.param;
          pNode.AppendChild(areaNode);
        }
      }
    }
#endregion methods
  } // Scan class.
} // CymeVio.Settings namespace.
