using System;
using CymeVio;                        // Config.
using System.Xml;                 // XmlDocument.
using GfiLogging;

namespace CymeVio
{
  /************************************************
   * 
   * @brief Manage the shadowed files list through xml.
   ************************************************/
  public class Shadowing
  {
    private XmlDocument m_xmlDoc;

    // File and Access navigation
    private XmlNodeList fileNodes;
    private int m_indexOfFileNode = 0;
    private XmlNodeList accessNodes;
    private int m_indexOfAccessNode = 0;

    /// <summary>
    /// Counts the number of File nodes.
    /// </summary>
    /// <returns></returns>
    private int FileNodesCount()
    {
      // Get list of all File nodes //
      fileNodes = m_xmlDoc.SelectNodes("PRINODORConfiguration/ShadowedFiles/File");

      return fileNodes.Count;
    }

    /// <summary>
    /// Count the number of selected file Access nodes
    /// </summary>
    /// <returns></returns>
    private int AccessNodesCount()
    {
      // If not file is selected or slected file does not exist.
      if (fileNodes[this.m_indexOfFileNode] == null)
        return 0;

      // Get all Access nodes for this file.
      accessNodes = fileNodes[this.m_indexOfFileNode].SelectNodes("Access");

      return accessNodes.Count;
    }

    /// <summary>
    /// Class constructor
    /// </summary>
    public Shadowing()
    {
      try
      {
        m_xmlDoc = new XmlDocument();
        m_xmlDoc.Load(Config.ShadowingXml);
      }
      catch (Exception ex)
      {
        GFILog.LogError("Internal error occurred: " + ex.Message);
      }
    }

    /// <summary>
    /// File navigation: move to first File node
    /// </summary>
    /// <returns></returns>
    public bool MoveFirstFile()
    {
      try
      {
        // Move to first file node //
        int count = FileNodesCount();

        if (count < 1)
          return false;

        m_indexOfFileNode = 0;

        return true;
      }
      catch (Exception ex)
      {
        GFILog.LogError("Error moving to first file: " + ex.Message);
        return false;
      }
    }

    /// <summary>
    /// File navigation: move to next file node.
    /// </summary>
    /// <returns></returns>
    public bool MoveNextFile()
    {
      // Move to next node //
      try
      {
        m_indexOfFileNode++;
        if (m_indexOfFileNode >= FileNodesCount())
          return false;
        else
          return true;
      }
      catch (Exception ex)
      {
        GFILog.LogError("Error moving to next file: " + ex.Message);
        return false;
      }
    }

    /// <summary>
    /// File navigation: move to node by shadowedName attribute.
    /// </summary>
    /// <param name="shadowedName"></param>
    /// <returns></returns>
    public bool MoveToFile(string shadowedName)
    {
      try
      {
        // Move through files to find the one with the provided name //
        int count = FileNodesCount();

        if (count < 1)
          return false;

        bool fileFound = false;
        int indexOfFileNode_tmp = 0;

        for (indexOfFileNode_tmp = 0 ; indexOfFileNode_tmp < FileNodesCount() ; indexOfFileNode_tmp++)
        {
          // Check if file exists.
          if ((fileNodes[indexOfFileNode_tmp].Attributes["shadowedName"] != null)
            // Check if it has required shadowedName value.
            && (fileNodes[indexOfFileNode_tmp].Attributes["shadowedName"].Value == shadowedName))
          {
            fileFound = true;
            break;
          }
        } // for ends.

        // If file is found then select it.
        if (fileFound)
        {
          m_indexOfFileNode = indexOfFileNode_tmp;
          return true;
        }

        return false;
      }
      catch (Exception ex)
      {
        GFILog.LogError("Error moving to file {0}: " + ex.Message, shadowedName);
        return false;
      }
    }

    /// <summary>
    /// File navigation:
    /// Get a File's node attribute.
    /// </summary>
    /// <param name="propertyName"></param>
    /// <returns></returns>
    public string GetFileProperty(string propertyName)
    {
      try
      {
        if ((propertyName == null) || (propertyName == ""))
          return fileNodes[this.m_indexOfFileNode].InnerText;

        // Get specific attribute's value.
        if (fileNodes[this.m_indexOfFileNode].Attributes[propertyName] != null)
          return fileNodes[this.m_indexOfFileNode].Attributes[propertyName].Value;

        return "";
      }
      catch (Exception ex)
      {
        GFILog.LogError("Error getting file property: " + ex.Message);
        return "";
      }
    }

    /// <summary>
    /// File Access navigation: Move to first Access node of selected.
    /// </summary>
    /// <returns></returns>
    public bool MoveFirstAccess()
    {
      try
      {
        // Move to first access node //
        int count = AccessNodesCount();

        if (count < 1)
          return false;

        this.m_indexOfAccessNode = 0;

        return true;
      }
      catch (Exception ex)
      {
        GFILog.LogError("Error moving to first access: " + ex.Message);
        return false;
      }
    }

    /// <summary>
    /// File Access navigation: Move to next Access node of selected.
    /// </summary>
    /// <returns></returns>
    public bool MoveNextAccess()
    {
      // Move to next node //
      try
      {
        this.m_indexOfAccessNode++;
        if (this.m_indexOfAccessNode >= this.AccessNodesCount())
          return false;
        else
          return true;
      }
      catch (Exception ex)
      {
        GFILog.LogError("Error moving to next access: " + ex.Message);
        return false;
      }
    }

    /// <summary>
    /// File Access navigation: Get Access node of selected.
    /// </summary>
    /// <param name="propertyName"></param>
    /// <returns></returns>
    public string GetAccessProperty(string propertyName)
    {
      try
      {
        if ((propertyName == null) || (propertyName == ""))
          return accessNodes[this.m_indexOfAccessNode].InnerText;

        if (accessNodes[this.m_indexOfAccessNode].Attributes[propertyName] != null)
          return accessNodes[this.m_indexOfAccessNode].Attributes[propertyName].Value;

        return "";
      }
      catch (Exception ex)
      {
        GFILog.LogError("Error getting access property: " + ex.Message);
        return "";
      }
    }
  } // Shadowing class.
} // CymeVio namespace.
