/*
 * Keeps the update history as an in-memory list of UpdateHistoryEntry, loaded once at construction
 * from Config.UpdateHistoryXml through Serializer. Callers walk it with GetFirstUpdate and then
 * GetNextUpdate, which share one cursor, and append entries with AddUpdateToHistory. Nothing
 * reaches disk until Save, which writes a temporary file and then swaps it in for the old one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Globalization;

namespace CymeVio
{
    //-------------------------------------------------------------------------
    // Class : UpdateHistory
    //-------------------------------------------------------------------------
    public class UpdateHistory
    {
        private XmlDocument xmlDoc;
        private CultureInfo cultinf;
        /// <summary>
        /// LoadXml never returns null, so after a normal construction this list exists even when
        /// the file is missing or unreadable.
        /// </summary>
        private List<UpdateHistoryEntry> updates;
        /// <summary>
        /// Cursor shared by GetFirstUpdate and GetNextUpdate; it starts at 0, so a GetNextUpdate
        /// called before GetFirstUpdate returns the second entry.
        /// </summary>
        private int updateIndex;

        public UpdateHistory()
        {
            cultinf = new CultureInfo("en-US", false);
            updateIndex = 0;

            try
            {
                xmlDoc = new XmlDocument();
                updates = LoadXml();
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error reading update history from xml: " + ex.Message);
            }
        }

        //***********************************************************************
        // Loads update history from xml.
        //***********************************************************************
        private List<UpdateHistoryEntry> LoadXml()
        {
            try
            {
                Serializer xmlSerializer = new Serializer();
                // DeSerialize logs its own failure and returns null, which falls through to the
                // empty list below.
                List<UpdateHistoryEntry> history = (List<UpdateHistoryEntry>)xmlSerializer.DeSerialize(typeof(List<UpdateHistoryEntry>), Config.UpdateHistoryXml);

                if (history != null) return history;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Unable to deserialize xml file to load update history: " + ex.Message);
            }
            
            return new List<UpdateHistoryEntry>();
        }

        //***********************************************************************
        // Returns the first update from the history. 
        // If no updates were found, null is returned.
        //***********************************************************************
        public UpdateHistoryEntry GetFirstUpdate()
        {
            updateIndex = 0;
            
            // For an empty list Count - 1 is -1, so 0 > -1 and null is returned.
            if (updateIndex > updates.Count - 1)
            {
                return null;
            }
            else
            {
                return updates[updateIndex];
            }
        }

        //***********************************************************************
        // Returns the next update from the history.
        // If no more updates were found, null is returned.
        //***********************************************************************
        public UpdateHistoryEntry GetNextUpdate()
        {
            // The cursor moves on even past the end; with 3 entries, successive calls return
            // indexes 1 and 2, then null for 3, 4 and so on until GetFirstUpdate resets it.
            updateIndex++;

            if (updateIndex > updates.Count - 1)
            {
                return null;
            }
            else
            {
                return updates[updateIndex];
            }
        }

        //***********************************************************************
        // Adds an update to the history.
        // If Save is not called afterwards, the changes will not be saved!
        //***********************************************************************
        public void AddUpdateToHistory(UpdateHistoryEntry update)
        {
            // No duplicate or null check is made.
            updates.Add(update);
        }

        //***********************************************************************
        // Saves update history to the xml file
        //***********************************************************************
        public void Save()
        {
            try
            {
                Serializer xmlSerializer = new Serializer();
                // Writing a sibling _temp file first leaves the existing history untouched when
                // serialization fails and Serialize returns -1.
                if (xmlSerializer.Serialize(this.updates, Config.UpdateHistoryXml + "_temp") == 1)
                {
                    File.Delete(Config.UpdateHistoryXml);

                    // File.Move throws if the destination exists, so the old file is deleted again
                    // every 50 ms until it is gone.
                    while (File.Exists(Config.UpdateHistoryXml))
                    {
                        System.Threading.Thread.Sleep(50);

                        File.Delete(Config.UpdateHistoryXml);
                        GfiLogging.GFILog.LogInfo("File {0} still exists, trying to delete it.", Config.UpdateHistoryXml);
                    }

                    File.Move(Config.UpdateHistoryXml + "_temp", Config.UpdateHistoryXml);
                }
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Unable to serialize update history to xml file: " + ex.Message);
            }
        }
    }
}
