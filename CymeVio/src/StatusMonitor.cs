using System;
using CymeVio;                        // Config.
using System.Xml;                 // XmlDocument.
using System.IO;                  // FileInfo.
using GfiLogging;

namespace CymeVio
{
  /************************************************
   * 
   * @brief Manage status monitor through xml.
   * 
   * Attribute getters return "" when an attribute is missing.
   ************************************************/
  public class StatusMonitor
  {
    private XmlDocument xmlDoc;

    private XmlNode mainNode;

    private double lastRead;

    // Column navigation
    private XmlNodeList columnNodes;
    private int m_indexOfColumnNodes = 0;

    // Panel navigation
    private XmlNodeList panelNodes;
    private int m_indexOfPanelNodes = 0;

    /// <summary>
    /// Class constructor
    /// </summary>
    public StatusMonitor()
    {
      try
      {
        xmlDoc = new XmlDocument();
        this.Load();
      }
      catch (Exception ex)
      {
        GFILog.LogError("Internal error occurred: " + ex.Message);
      }
    }

    /// <summary>
    /// Return the number of columns in a sub-page.
    /// </summary>
    /// <returns></returns>
    public int ColumnCount()
    {
      try
      {
        columnNodes = this.mainNode.SelectNodes("Column");
        return columnNodes.Count;
      }
      catch (Exception ex)
      {
        GFILog.LogError("Error determining column count: " + ex.Message);
        return 0;
      }
    }

    /// <summary>
    /// Return the number of panels in the selected column.
    /// </summary>
    /// <returns></returns>
    public int PanelCount()
    {
      try
      {
        panelNodes = columnNodes[this.m_indexOfColumnNodes].SelectNodes("Panel");
        return panelNodes.Count;
      }
      catch (Exception ex)
      {
        GFILog.LogError("Error determining panel count: " + ex.Message);
        return 0;
      }
    }

    /// <summary>
    /// Page navigation: Select a sub-page by its identifier.
    /// </summary>
    /// <param name="pageId"></param>
    /// <returns></returns>
    public bool SelectPage(string pageId)
    {
      try
      {
        // Retrieve the node that matches the provided id //
        mainNode = null;
        foreach (XmlNode pageNode in this.xmlDoc.SelectNodes("PRINODORConfiguration/Pages/Page"))
        {
          XmlAttribute idAttr = pageNode.Attributes["id"];
          if (idAttr != null && idAttr.Value == pageId)
          {
            mainNode = pageNode;
            break;
          }
        }

        // If no node found //
        if (mainNode == null)
          return false;

        return true;
      }
      catch (Exception ex)
      {
        GFILog.LogError("Error selecting page {0}: " + ex.Message, pageId);
        return false;
      }
    }

    /// <summary>
    /// Column navigation: Select the first column.
    /// </summary>
    /// <returns></returns>
    public bool MoveFirstColumn()
    {
      try
      {
        int count = ColumnCount();

        if (count < 1)
          return false;

        m_indexOfColumnNodes = 0;

        return true;
      }
      catch (Exception ex)
      {
        GFILog.LogError("Error selecting the first column: " + ex.Message);
        return false;
      }
    }

    /// <summary>
    /// Column navigation: Select the next column.
    /// </summary>
    /// <returns></returns>
    public bool MoveNextColumn()
    {
      // Move to next node //
      try
      {
        this.m_indexOfColumnNodes++;
        if (this.m_indexOfColumnNodes >= ColumnCount())
          return false;
        else
          return true;
      }
      catch (Exception ex)
      {
        GFILog.LogError("Error selecting the next column: " + ex.Message);
        return false;
      }
    }

    /// <summary>
    /// Column navigation: Select a specific column.
    /// </summary>
    /// <param name="columnId"></param>
    /// <returns></returns>
    public bool MoveToColumn(string columnId)
    {
      try
      {
        for (int i = 0; i < ColumnCount(); i++)
        {
          if (columnNodes[i].Attributes["id"]?.Value == columnId)
          {
            m_indexOfColumnNodes = i;
            return true;
          }
        }
        return false;
      }
      catch (Exception ex)
      {
        GFILog.LogError("Error selecting the column {0}: " + ex.Message, columnId);
        return false;
      }
    }

    /// <summary>
    /// Column navigation: Get a columns's node attribute
    /// </summary>
    /// <param name="propertyName"></param>
    /// <returns></returns>
    public string GetColumnProperty(string propertyName)
    {
      try
      {
        XmlAttribute pAttr = columnNodes[this.m_indexOfColumnNodes].Attributes[propertyName];
        if (pAttr == null)
          return "";
        return pAttr.Value;
      }
      catch (Exception ex)
      {
        GFILog.LogError("Error getting the column property {0}: " + ex.Message, propertyName);
        return "";
      }
    }

    /// <summary>
    /// Column navigation: Set a columns's node attribute
    /// </summary>
    /// <param name="propertyName"></param>
    /// <param name="propertyValue"></param>
    public void SetColumnProperty(string propertyName, string propertyValue)
    {
      try
      {
        XmlAttribute pAttr = columnNodes[this.m_indexOfColumnNodes].Attributes[propertyName];
        if (pAttr == null)
        {
          pAttr = xmlDoc.CreateAttribute(propertyName);
          columnNodes[this.m_indexOfColumnNodes].Attributes.Append(pAttr);
        }
        pAttr.Value = propertyValue;
      }
      catch (Exception ex)
      {
        GFILog.LogError("Error setting the column property {0}: " + ex.Message, propertyName);
      }
    }

    /// <summary>
    /// Panel navigation: Select the first panel.
    /// </summary>
    /// <returns></returns>
    public bool MoveFirstPanel()
    {
      try
      {
        int count = PanelCount();

        if (count < 1)
          return false;

        m_indexOfPanelNodes = 0;

        return true;
      }
      catch (Exception ex)
      {
        GFILog.LogError("Error selecting the first panel: " + ex.Message);
        return false;
      }
    }

    /// <summary>
    /// Panel navigation: Select the next panel.
    /// </summary>
    /// <returns></returns>
    public bool MoveNextPanel()
    {
      // Move to next node //
      try
      {
        this.m_indexOfPanelNodes++;
        if (this.m_indexOfPanelNodes >= PanelCount())
          return false;
        else
          return true;
      }
      catch (Exception ex)
      {
        GFILog.LogError("Error selecting the next panel: " + ex.Message);
        return false;
      }
    }

    /// <summary>
    /// Panel navigation: Select a specific panel.
    /// </summary>
    /// <param name="panelId"></param>
    /// <returns></returns>
    public bool MoveToPanel(string panelId)
    {
      try
      {
        for (int i = 0; i < PanelCount(); i++)
        {
          if (panelNodes[i].Attributes["id"]?.Value == panelId)
          {
            m_indexOfPanelNodes = i;
            return true;
          }
        }
        return false;
      }
      catch (Exception ex)
      {
        GFILog.LogError("Error selecting the panel {0}: " + ex.Message, panelId);
        return false;
      }
    }

    /// <summary>
    /// Panel navigation: Get a panel's node attribute
    /// </summary>
    /// <param name="propertyName"></param>
    /// <returns></returns>
    public string GetPanelProperty(string propertyName)
    {
      try
      {
        XmlAttribute pAttr = panelNodes[this.m_indexOfPanelNodes].Attributes[propertyName];
        if (pAttr == null)
          return "";
        return pAttr.Value;
      }
      catch (Exception ex)
      {
        GFILog.LogError("Error getting the panel property {0}: " + ex.Message, propertyName);
        return "";
      }
    }

    /// <summary>
    /// Panel navigation: Set a panel's node attribute
    /// </summary>
    /// <param name="propertyName"></param>
    /// <param name="propertyValue"></param>
    public void SetPanelProperty(string propertyName, string propertyValue)
    {
      try
      {
        XmlAttribute pAttr = panelNodes[this.m_indexOfPanelNodes].Attributes[propertyName];
        if (pAttr == null)
        {
          pAttr = xmlDoc.CreateAttribute(propertyName);
          panelNodes[this.m_indexOfPanelNodes].Attributes.Append(pAttr);
        }
        pAttr.Value = propertyValue;
      }
      catch (Exception ex)
      {
        GFILog.LogError("Error setting the panel property {0}: " + ex.Message, propertyName);
      }
    }

    /// <summary>
    /// Reload the file, if it has been updated.
    /// </summary>
    public void Reload()
    {
      try
      {
        FileInfo fInfo = new FileInfo(Config.StatusMonitorXml);
        if (lastRead < fInfo.LastWriteTime.ToOADate())
          Load();
      }
      catch (Exception ex)
      {
        GFILog.LogError("Error refreshing Xml: " + ex.Message);
      }
    }

    /// <summary>
    /// Load general data from the xml file
    /// </summary>
    private void Load()
    {
      try
      {
        xmlDoc.Load(Config.StatusMonitorXml);

        lastRead = DateTime.Now.ToOADate();
      }
      catch (Exception ex)
      {
        GFILog.LogEntry(GFILogType.Error, "Unable to load xml: " + ex.Message);
      }
    }

    /// <summary>
    /// Save data to the xml file and return true on success
    /// </summary>
    public bool Save()
    {
      try
      {
        // Save using the settings defined files //
        xmlDoc.Save(Config.StatusMonitorXml);

        return true;
      }
      catch (Exception ex)
      {
        GFILog.LogEntry(GFILogType.Error, "Error saving xml: " + ex.Message);

        return false;
      }
    }
  } // StatusMonitor class.
} // CymeVio namespace.
