/*
 * Keeps an in-memory list of Computer records that is backed by an XML file, with two dictionaries
 * indexing the same objects by guid and by lower-cased name, and guards each load, edit and save
 * cycle with a named mutex held through MutexClass. The constructor takes the mutex, loads the
 * file, builds the indexes and releases the mutex again. Later edits follow an order: Begin takes
 * the mutex and reloads if the file changed, the caller changes the list in memory, then Commit
 * saves and releases or Cancel reloads and releases. listLockObject guards the list and
 * dictionaries inside the process, and mutexLockObject guards the m_havingMutex flag. Saving
 * writes a "_temp" file and moves it over the main file, and loading falls back to promoting that
 * temp file or to writing an empty list file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Xml;

namespace CymeVio
{
    public class Computers
    {
        /// <summary>
        /// Name handed to MutexClass; every instance shares the one static mutex built from it.
        /// </summary>
        private const string mutexName = "Global\\ESEC_CRMI_Computers";
        /// <summary>
        /// Static, so all instances wait on the same object; the abandoned-mutex handlers replace
        /// it for everyone.
        /// </summary>
        private static MutexClass mutex;
        private CultureInfo cultinf;
        /// <summary>
        /// Cursor shared by GetFirstComputer and GetNextComputer, so only one walk per instance can
        /// run at a time.
        /// </summary>
        private int m_currComputerIndex;
        /// <summary>
        /// OLE Automation date of the last load; ReloadWithoutMutex reloads only when the file's
        /// last write time is later, and 0 forces a reload.
        /// </summary>
        private double m_lastRead;
        /// <summary>
        /// True from acquiring the mutex until releasing it; Commit and Cancel act only while it is
        /// set.
        /// </summary>
        private bool m_havingMutex;
        private static Object mutexLockObject;
        private List<Computer> m_computers;
        /// <summary>
        /// Both dictionaries point at the same Computer objects held in m_computers, so changing a
        /// field on one object shows in every index.
        /// </summary>
        private Dictionary<string, Computer> m_compGuids;
        /// <summary>
        /// Keys are lower-cased names, so name lookups ignore case: "PC1" and "pc1" map to the same
        /// entry.
        /// </summary>
        private Dictionary<string, Computer> m_compNames;
        /// <summary>
        /// Until FillHashTables has run, AddComputer, RemoveComputer and UpdateComputer change only
        /// the list and skip the dictionaries.
        /// </summary>
        private bool hashtablesFilled;
        private Object listLockObject;
        
        public Computers()
        {
            InitComputers("");
        }

        public Computers(string tag)
        {
            InitComputers(tag);
        }

        /// <summary>
        /// Sets up empty collections, takes the mutex, loads the XML, builds the indexes and
        /// releases the mutex; any failure is logged and leaves the instance with whatever
        /// collections were built so far.
        /// </summary>
        private void InitComputers(string tag)
        {
            bool havingMutex = false;
            try
            {
                hashtablesFilled = false;
                if (mutex == null)
                {
                    mutex = new MutexClass(mutexName);
                }
                cultinf = new System.Globalization.CultureInfo("en-US", false);
                if (mutexLockObject == null)
                {
                    mutexLockObject = new Object();
                }
                if (listLockObject == null)
                {
                    listLockObject = new Object();
                }

                m_computers = new List<Computer>();
                m_compGuids = new Dictionary<string, Computer>();
                m_compNames = new Dictionary<string, Computer>();

                try
                {
                    // Blocks until the named mutex is obtained; the tag is passed through to
                    // MutexClass.
                    mutex.WaitOne(tag);
                }
                catch (System.Threading.AbandonedMutexException abandonedMtxEx)
                {
                    // When the previous owner ended without releasing, the old handle is closed
                    // and a fresh mutex is created and waited on, this time without the tag.
                    mutex.CloseMutex();
                    mutex = new MutexClass(mutexName);
                    mutex.WaitOne();
                }
                lock (mutexLockObject)
                {
                    m_havingMutex = true;
                }
                // Local copy used by the catch block to know whether a release is owed.
                havingMutex = true;

                // LoadXml throws only when both the file and its recovery fail; the catch then
                // leaves the empty list and unfilled indexes in place.
                List<Computer> computers = LoadXml();
                if (computers == null)
                {
                    computers = new List<Computer>();
                }

                lock (listLockObject)
                {
                    m_computers = computers;
                    if (!hashtablesFilled)
                    {
                        FillHashTables();
                    }
                }

                lock (mutexLockObject)
                {
                    m_havingMutex = false;
                }
                // The instance does not hold the mutex after construction; edits that must be
                // persisted go through Begin and Commit.
                mutex.ReleaseMutex();
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, "Error in Computers constructor: " + ex.Message);
                
                // Release mutex
                lock (mutexLockObject)
                {
                    // Releases only if the mutex was actually acquired before the failure, so a
                    // failed WaitOne does not lead to a release without ownership.
                    if (havingMutex)
                    {
                        mutex.ReleaseMutex();
                        m_havingMutex = false;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds both dictionaries from m_computers, dropping any later entry whose guid or
        /// lower-cased name is already indexed. Callers hold listLockObject; SaveXml takes that
        /// lock again, which works because a C# lock is reentrant on the same thread.
        /// </summary>
        internal void FillHashTables()
        {
            m_compGuids.Clear();
            m_compNames.Clear();
            List<Computer> duplicateComputers = new List<Computer>();

            foreach (Computer comp in m_computers)
            {
                // The first occurrence wins: for entries "PC1"/guid A and then "pc1"/guid B, the
                // second matches by name, is skipped and collected for removal.
                if (m_compGuids.ContainsKey(comp.ComputerGuid) || m_compNames.ContainsKey(comp.ComputerName.ToLower()))
                {
                    GfiLogging.GFILog.LogWarning("Computer with guid={0}, name={1} was tried to be added twice in list, ignoring it.", comp.ComputerGuid, comp.ComputerName.ToLower());
                    duplicateComputers.Add(comp);
                    continue;
                }

                m_compGuids.Add(comp.ComputerGuid, comp);
                m_compNames.Add(comp.ComputerName.ToLower(), comp); 
            }

            // Remove from list duplicates that were detected while adding items in hash tables ... all the duplicates in list.
            try
            {
                if (duplicateComputers.Count > 0)
                {
                    // Removal waits until the foreach is done because the list cannot be changed
                    // while it is being enumerated.
                    foreach (Computer comp in duplicateComputers)
                    {
                        GfiLogging.GFILog.LogWarning("Duplicate computer with guid={0}, name={1} is being removed from computers...", comp.ComputerGuid, comp.ComputerName.ToLower());
                        m_computers.Remove(comp);
                    }
                    // The deduplicated list is written back at once so the file stops carrying the
                    // duplicates; a save failure is only logged.
                    SaveXml();
                }
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error in filling hash tables: {0}", ex.Message);
            }

            // Set even when saving the deduplicated list failed, since the dictionaries themselves
            // are complete.
            hashtablesFilled = true;
        }

        /// <summary>
        /// Re-keys one computer from oldGuid to the guid of newComputer; only the guid is taken
        /// from newComputer. Returns false if oldGuid is unknown or the new guid is taken, and true
        /// once re-keyed.
        /// </summary>
        public bool ComputerGuidChange(string oldGuid, Computer newComputer)
        {
            try
            {
                lock (listLockObject)
                {
                    Computer comp = FindComputer(oldGuid);
                    if (comp == null)
                    {
                        GfiLogging.GFILog.LogError("Unable to find computer with guid {0}.", oldGuid);
                        return false;
                    }
                    // The old key is removed before checking the new one, so on a clash it has to
                    // be put back.
                    bool removed = m_compGuids.Remove(oldGuid);
                    if (!removed)
                    {
                        GfiLogging.GFILog.LogError("Unable to remove key with guid {0} from the computer guids!", oldGuid);
                        return false;
                    }
                    if (m_compGuids.ContainsKey(newComputer.ComputerGuid))
                    {
                        // Restores the old mapping so the dictionary matches the unchanged object
                        // when the new guid is already used.
                        m_compGuids.Add(oldGuid, comp);
                        GfiLogging.GFILog.LogError("The new guid {0} is already contained in the computer guids!", newComputer.ComputerGuid);
                        return false;
                    }
                    // The list and the name index hold this same object, so only the guid
                    // dictionary needs a new key.
                    comp.ComputerGuid = newComputer.ComputerGuid;
                    m_compGuids.Add(newComputer.ComputerGuid, comp);
                    return true;
                }
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error updating computer guid: {0}", ex.Message);
                return false;
            }
        }

        public int GetComputerCount()
        {
            try
            {
                // -1 is returned when the count cannot be read, so callers can tell an error apart
                // from an empty list (0).
                int count = -1;
                lock (listLockObject)
                {
					count = m_computers.Count;
                }
                return count;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, "Error while trying to get computer count: " + ex.Message);
            }
            return -1;
        }

        public int GetComputerCountWithAssignedPolicies()
        {
            try
            {
                int count = -1;
                lock (listLockObject)
                {
					count = 0;
                    foreach (Computer comp in m_computers)
                    {
                        // Counts computers whose PolicyGuid is neither null nor empty.
                        if (comp.PolicyGuid != null && comp.PolicyGuid != "")
                        {
                            count++;
                        }
                    }
                }
                return count;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, "Error while trying to get computer count: " + ex.Message);
            }
            return -1;
        }

        public Computer GetComputerAt(int computerIndex)
        {
            try
            {
                Computer computer = null;
                lock (listLockObject)
                {
                    // An index at or past the end gives null; a negative index throws inside the
                    // try, is logged, and also gives null.
                    if (computerIndex < m_computers.Count)
                    {
                        computer = m_computers[computerIndex];
                    }
                }
                return computer;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, "Error while trying to get computer count: " + ex.Message);
            }
            return null;
        }

        public bool ComputerIdExists(string computerGuid)
        {
            try
            {
                lock (listLockObject)
                {
                    // Guid keys use the dictionary's default string comparison, so unlike names
                    // they are matched case-sensitively.
                    if (m_compGuids.ContainsKey(computerGuid))
                    {
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, "Error while trying to determine whether computer exists: " + ex.Message);
            }
            return false;
        }

        public bool ComputerNameExists(string computerName)
        {
            try
            {
                lock (listLockObject)
                {
                    // A null name throws in ToLower; the catch logs it and returns false.
                    if (m_compNames.ContainsKey(computerName.ToLower()))
                    {
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, "Error while trying to determine whether computer exists: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Called from inside already-locked sections of ComputerGuidChange, RemoveComputer and
        /// UpdateComputer; re-entering listLockObject on the same thread does not block.
        /// </summary>
        private Computer FindComputer(string computerGuid)
        {
            try
            {
                lock (listLockObject)
                {
                    if (m_compGuids.ContainsKey(computerGuid))
                    {
                        return m_compGuids[computerGuid];
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error determining whether the computer with id {0} exists: " + ex.Message, computerGuid);
                return null;
            }
        }

        private Computer FindComputerByName(string computerName)
        {
            try
            {
                lock (listLockObject)
                {
                    if (m_compNames.ContainsKey(computerName.ToLower()))
                    {
                        return m_compNames[computerName.ToLower()];
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error determining whether the computer with name {0} exists: " + ex.Message, computerName);
                return null;
            }
        }

        /// <summary>
        /// Starts a walk: returns the first computer with the given policy, or the first computer
        /// at all for a null or empty policy, and stores its position for GetNextComputer.
        /// </summary>
        public Computer GetFirstComputer(string policyGuid)
        {
            try
            {
                lock (listLockObject)
                {
                    if (m_computers.Count == 0)
                    {
                        return null;
                    }
                    if (policyGuid == null || policyGuid == "")
                    {
                       m_currComputerIndex = 0;
                       return m_computers[0];
                    }
                    for (int computerIndex = 0; computerIndex < m_computers.Count; computerIndex++)
                    {
                        if (m_computers[computerIndex].PolicyGuid == policyGuid)
                        {
                            m_currComputerIndex = computerIndex;
                            return m_computers[computerIndex];
                        }
                    }
                    return null; //none found ...
                }
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, "Unable to get the first computer: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Continues from the stored position: with [A(p1), B(p2), C(p1)] and policy p1,
        /// GetFirstComputer gives A at 0, this call moves to 1, scans to C at 2 and stores 2, and
        /// the next call moves to 3 and returns null.
        /// </summary>
        public Computer GetNextComputer(string policyGuid)
        {
            try
            {
                lock (listLockObject)
                {
                    // The cursor is advanced before the bounds check, so a call without a
                    // preceding GetFirstComputer starts from whatever position was left before.
                    if (++m_currComputerIndex < m_computers.Count)
                    {
                        if (policyGuid == null || policyGuid == "")
                        {
                            return m_computers[m_currComputerIndex];
                        }
                        for (int computerIndex = m_currComputerIndex; computerIndex < m_computers.Count; computerIndex++)
                        {
                            if (m_computers[computerIndex].PolicyGuid == policyGuid)
                            {
                                m_currComputerIndex = computerIndex;
                                return m_computers[computerIndex];
                            }
                        }
                    }
                }
                return null; //none found ...
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, "Unable to get the next computer: " + ex.Message);
            }
            return null;
        }

        public Computer GetComputerByGuid(string computerGuid)
        {
            try
            {
                lock (listLockObject)
                {
                    if (m_compGuids.ContainsKey(computerGuid))
                    {
                        return m_compGuids[computerGuid];
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, "Unable to get the computer with id {0}: " + ex.Message, computerGuid);
            }
            return null;
        }

        public Computer GetComputerByName(string computerName)
        {
            try
            {
                lock (listLockObject)
                {
                    if (m_compNames.ContainsKey(computerName.ToLower()))
                    {
                        return m_compNames[computerName.ToLower()];
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, "Unable to get the computer with name {0}: " + ex.Message, computerName);
            }
            return null;
        }

        /// <summary>
        /// Returns 1 on success and -1 when the guid or case-insensitive name is already present or
        /// the insert throws.
        /// </summary>
        public int AddComputer(Computer newComputer)
        {
            try
            {
                lock (listLockObject)
                {
                    // The uniqueness check relies on the dictionaries, so before they are filled
                    // duplicates are accepted and only removed by the next FillHashTables.
                    if (hashtablesFilled && (m_compGuids.ContainsKey(newComputer.ComputerGuid) || m_compNames.ContainsKey(newComputer.ComputerName.ToLower())))
                    {
                        GfiLogging.GFILog.LogError("A computer with guid {0} or name {1} already exists.", newComputer.ComputerGuid, newComputer.ComputerName);
                        return -1;
                    }
                    m_computers.Add(newComputer);
                    if (hashtablesFilled)
                    {
                        m_compGuids.Add(newComputer.ComputerGuid, newComputer);
                        m_compNames.Add(newComputer.ComputerName.ToLower(), newComputer);
                    }
                }
                return 1;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, "Error while adding new computer: " + ex.Message);
            }
            return -1;
        }

        /// <summary>
        /// Returns 1 when removed, -2 when no computer has that guid, and -3 when an exception was
        /// caught.
        /// </summary>
        public int RemoveComputer(string computerGuid)
        {
            try
            {
                lock (listLockObject)
                {
                    Computer comp = FindComputer(computerGuid);
                    if (comp == null)
                    {
                        return -2;
                    }
                    m_computers.Remove(comp);
                    if (hashtablesFilled)
                    {
                        m_compGuids.Remove(computerGuid);
                        // The name key comes from the stored object, so removal works whatever
                        // case the caller used.
                        m_compNames.Remove(comp.ComputerName.ToLower());
                    }
                }
                return 1;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, "Unable to remove computer: " + ex.Message);
            }
            return -3;
        }

        /// <summary>
        /// Copies every field of the given computer onto the stored one, found first by guid and
        /// then by name, re-keying the indexes when the name or guid changes. Returns 1 on success
        /// and -3 when nothing matched, the new name belongs to another computer, or an exception
        /// was caught.
        /// </summary>
        public int UpdateComputer(Computer computer)
        {
            try
            {
                lock (listLockObject)
                {
                    Computer foundComp = FindComputer(computer.ComputerGuid);
                    if (foundComp == null)
                    {
                        foundComp = FindComputerByName(computer.ComputerName);
                        if (foundComp == null)
                        {
                            GfiLogging.GFILog.LogError("Unable to find computer based on its guid or its name. Computer will not be updated!");
                            return -3;
                        }
                    }
                    // The names are compared case-sensitively but indexed lower-cased: renaming
                    // "PC1" to "pc1" finds foundComp itself under "pc1", passes the check, and
                    // removes and re-adds the same key.
                    if (foundComp.ComputerName != computer.ComputerName && hashtablesFilled)
                    {
                        Computer namedComp = FindComputerByName(computer.ComputerName);
                        if (namedComp != null && namedComp != foundComp)
                        {
                            GfiLogging.GFILog.LogError("The new name {0} is already used by another computer. Computer will not be updated!", computer.ComputerName);
                            return -3;
                        }
                        m_compNames.Remove(foundComp.ComputerName.ToLower());
                        m_compNames.Add(computer.ComputerName.ToLower(), foundComp);
                    }
                    // Dictionary.Add throws if the new guid is already a key; the catch then
                    // returns -3.
                    if (foundComp.ComputerGuid != computer.ComputerGuid && hashtablesFilled)
                    {
                        m_compGuids.Remove(foundComp.ComputerGuid);
                        m_compGuids.Add(computer.ComputerGuid, foundComp);
                    }
                    // Fields are copied onto the existing object rather than replacing it, so its
                    // list position and every reference to it stay valid.
                    foundComp.ComputerGuid = computer.ComputerGuid;
                    foundComp.ComputerName = computer.ComputerName;
                    foundComp.PolicyGuid = computer.PolicyGuid;
                    foundComp.DeploymentType = computer.DeploymentType;
                    foundComp.LastDeployment = computer.LastDeployment;
                    foundComp.PendingDeployment = computer.PendingDeployment;
                    foundComp.ScheduleDeployment = computer.ScheduleDeployment;
                }
                return 1;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, "Error updating computer: " + ex.Message);
            }
            return -3;
        }

        public void Begin()
        {
            BeginInternal("");
        }

        public void Begin(string tag)
        {
            BeginInternal(tag);
        }

        /// <summary>
        /// Takes the mutex for an edit session and reloads the list if the file was written since
        /// the last read. Errors are logged, not thrown; if the reload fails after the mutex was
        /// taken, m_havingMutex stays true and Commit or Cancel is still needed to release it.
        /// </summary>
        private void BeginInternal(string tag)
        {
            try
            {
                try
                {
                    mutex.WaitOne();

                }
                catch(System.Threading.AbandonedMutexException abandonedMtxEx)
                {
                    mutex.CloseMutex();
                    mutex = new MutexClass(mutexName);
                    mutex.WaitOne();
                }
                lock (mutexLockObject)
                {
                    m_havingMutex = true;
                }
                ReloadWithoutMutex();
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, "Error in Computers Begin(): " + ex.Message);
            }
        }

        /// <summary>
        /// Saves the list and releases the mutex when this instance holds it; otherwise it does
        /// nothing and returns false. The return value reports only whether the save succeeded.
        /// </summary>
        public bool Commit()
        {
            bool saved = false;
            bool fatalError = false;
            try
            {
                lock (mutexLockObject)
                {
                    if (m_havingMutex)
                    {
                        saved = SaveXml();
                        // The mutex is released even when SaveXml returned false, so a failed save
                        // does not leave other holders waiting.
                        mutex.ReleaseMutex();
                        m_havingMutex = false;
                        GfiLogging.GFILog.LogInfo("Commit: mutex released.");
                    }
                }
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, "Error in Computers Commit(): " + ex.Message);
                fatalError = true;
            }
            finally
            {
                // If anything in the try threw, a mutex still marked as held is released here so
                // the session always ends.
                if (fatalError)
                {
                    lock (mutexLockObject)
                    {
                        if (m_havingMutex)
                        {
                            mutex.ReleaseMutex();
                            GfiLogging.GFILog.LogInfo("Commit: mutex released.");
                            m_havingMutex = false;
                        }
                    }
                }
            }
            return saved;
        }

        /// <summary>
        /// Ends an edit session without saving: the list is reloaded from the file and the mutex is
        /// released. Calling it without holding the mutex does nothing.
        /// </summary>
        public void Cancel()
        {
            bool fatalError=false;
			bool mutexReleased=false;
			
            try
            {
                if(m_havingMutex)
                {
                    // drop the changes made since Begin
                    m_lastRead = 0;
                    // With m_lastRead at 0, any file time compares later, so the reload always
                    // happens and in-memory edits are replaced.
                    ReloadWithoutMutex();
                    lock(mutexLockObject)
                    {
                        m_havingMutex = false;
                    }
                    mutex.ReleaseMutex();
					mutexReleased = true;
                    GfiLogging.GFILog.LogInfo("Cancel: Mutex released.");
                }
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, "Error in Computers Cancel(): " + ex.Message);
                fatalError = true;
            }
            finally
            {
                if (fatalError)
                {
                    lock (mutexLockObject)
                    {
						// The mutex is released here only when the try failed before reaching its
						// own release.
						if(!mutexReleased)//we don't want to release the mutex twice
						{
							mutex.ReleaseMutex();
							GfiLogging.GFILog.LogInfo("Cancel: mutex released.");
							m_havingMutex = false;
						}
                    }
                }
            }
        }

        /// <summary>
        /// Reloads the list and indexes when the file is newer than the last read; the caller is
        /// expected to hold the mutex. Failures are logged and rethrown wrapped, so BeginInternal
        /// and Cancel see them.
        /// </summary>
        private void ReloadWithoutMutex()
        {
            try
            {
                FileInfo fInfo = new FileInfo(Config.ComputersXml);
                // Both sides are OLE Automation dates (days as a double): last read 0.5 days into
                // a day and a file written at 0.6 means the file is newer, so it is reloaded.
                if (m_lastRead < fInfo.LastWriteTime.ToOADate())
                {
                    List<Computer> computers = LoadXml();
                    if (computers == null)
                    {
                        computers = new List<Computer>();
                    }
                    lock(listLockObject)
                    {
                        m_computers = computers;
                        FillHashTables();
                    }
                }
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error refreshing Xml: " + ex.Message);
                throw new Exception("Error refreshing Xml.", ex);
            }
        }

        /// <summary>
        /// Deserializes the list from the computers XML file, falling back to TryGetComputerList
        /// when the result is null or deserializing throws; throws only when the fallback also
        /// yields null.
        /// </summary>
        private List<Computer> LoadXml()
        {
            List<Computer> computers = null;
            try
            {
                Serializer l_serializer = new Serializer();
                computers = (List<Computer>)l_serializer.DeSerialize(typeof(List<Computer>), Config.ComputersXml);
                if(computers == null)
                {
                    computers = TryGetComputerList();
                }
                // The read time is the current clock time, not the file's write time, so a later
                // write is needed before ReloadWithoutMutex reloads again.
                m_lastRead = DateTime.Now.ToOADate();
                return computers;
            }
            catch (Exception deEx)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, "Unable to de-serialize xml file into computer handler: " + deEx.Message);
                // The exception is built before recovery is tried, so the original cause is the
                // one thrown if recovery gives nothing.
                Exception ex = new Exception("Error de-serializing xml", deEx);
                computers = TryGetComputerList();
                if (computers == null)
                {
                    throw ex;
                }
                return computers;
            }
        }

        private bool SaveXml()
        {
            try
            {
                Serializer l_serializer = new Serializer();
                List<Computer> localCopy;
                lock (listLockObject)
                {
                    // The copy is taken under the lock so serialization runs on a fixed snapshot
                    // while other threads may change m_computers.
                    localCopy = new List<Computer>(m_computers);
                }
                int err = l_serializer.Serialize(localCopy, Config.ComputersXml + "_temp");
                if (err == 1)
                {
                    // Deletes are repeated with 50 ms pauses until the file is gone, so the
                    // following Move does not fail because the target still exists.
                    while (System.IO.File.Exists(Config.ComputersXml))
                    {
                        System.IO.File.Delete(Config.ComputersXml);
                        System.Threading.Thread.Sleep(50);
                    }
                    // If the process stops between the delete and the move, only the temp file
                    // remains; RecoverComputersXml promotes it on the next failed load.
                    System.IO.File.Move(Config.ComputersXml + "_temp", Config.ComputersXml);
                }
                return err == 1;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, "Error while saving xml: " + ex.Message);
                return false;
            }
        }

        //Method to fix computers where policies are set with wrong format ...
        public bool FixPolicyGuids()
        {
            //Should be called while having the mutex ...
            try
            {
                // Rewrites each non-empty PolicyGuid that has no '-' through
                // Utils.ConvertGuidToLinesFormat and returns whether any were changed. Nothing is
                // saved here; the changes stay in memory until Commit.
                bool foundOne = false;
                // The count is read once; if it returns -1 the loop does not run and the method
                // returns false.
                int cnt = GetComputerCount();
                Computer comp;
                Utils u_toolkit = new Utils();
                for (int i = 0; i < cnt; i++)
                {
                    comp = GetComputerAt(i);
                    if (comp.PolicyGuid != null && comp.PolicyGuid != "" && !comp.PolicyGuid.Contains("-"))
                    {
                        string oldPGuid = comp.PolicyGuid;
                        GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Debug, "Fixing policy guid: " + oldPGuid);
                        // The converted value is returned through the ref argument and stored back
                        // on the shared Computer object.
                        u_toolkit.ConvertGuidToLinesFormat(ref oldPGuid);
                        comp.PolicyGuid = oldPGuid;
                        foundOne = true;
                    }
                }
				return foundOne;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, "Error while fixing policies: " + ex.Message);
				return false;
            }
        }
        /// <summary>
        /// Runs RecoverComputersXml and, if it succeeds, deserializes the main file again; returns
        /// null both when recovery fails and when that deserialization throws.
        /// </summary>
        private List<Computer> TryGetComputerList()
        {
            //Here we may be trying to recover ... so, if we're trying to recover, we don't want to throw
            //any errors... also, we do not care if we had trouble updating the list from files, because we'll recover ...
            List<Computer> computers = null;
			if(!RecoverComputersXml())
			{
				return null; //could not recover	
			}
            try
            {
                Serializer l_serializer = new Serializer();
                computers = (List<Computer>)l_serializer.DeSerialize(typeof(List<Computer>), Config.ComputersXml);
				m_lastRead = DateTime.Now.ToOADate();
                return computers;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error de-serializing computers xml (recovering computers list): {0}", e.Message);
                return null; //not terribly important if we cannot de-serialize the computers list at a particular moment because it will rebuild when it is written to
            }
        }

        /// <summary>
        /// Makes the main file usable again: a temp file that deserializes is promoted to the main
        /// file, otherwise the main file is replaced by an empty list document. Returns true if
        /// either path completes and false if an exception escapes.
        /// </summary>
        private bool RecoverComputersXml()
        {
            try
            {
                GfiLogging.GFILog.LogInfo("Trying to recover temp file / computers xml ... ");
                //1. Check for an existing temp file (Config.ComputersXml + "_temp") if that exists then do it:
                string tempFileName = Config.ComputersXml + "_temp";
                bool recovered = true;
                Serializer l_serializer = new Serializer();
                
				if(System.IO.File.Exists(tempFileName))
				{
					GfiLogging.GFILog.LogInfo("Temp file exists.");
					List<Computer> computers = null;
					try
					{
						// An unreadable temp file marks recovery as failed, which sends control to
						// the empty-file step below.
						computers = (List<Computer>)l_serializer.DeSerialize(typeof(List<Computer>), tempFileName);
						GfiLogging.GFILog.LogInfo("Temp file de-serialized.");
					}
					catch (Exception tmpFileEx)
					{
						GfiLogging.GFILog.LogError("Unable to de-serialize temp file: {0}", tmpFileEx.ToString());
						recovered = false; //no need to update the following if computers which were not correctly de-serialized were obtained from temp file.
					}
						
                    // A null result from a readable temp file is treated as an empty list.
                    if (computers == null)
                    {
                        computers = new List<Computer>();
                    }
					if (recovered)
					{
						//update to comp handler and hash tables
						try
						{
							lock (listLockObject)
							{
								// The promoted list becomes the in-memory list at once and its
								// duplicates are pruned by FillHashTables, which may save through
								// SaveXml.
								this.m_computers = computers;
								this.FillHashTables();
							}
							GfiLogging.GFILog.LogInfo("Computer list / hash tables updated, computers count: {0}", computers.Count.ToString());
							if (System.IO.File.Exists(Config.ComputersXml))
								System.IO.File.Delete(Config.ComputersXml);
							// A failed delete or move falls to the catch, which also sends control
							// to the empty-file step.
							System.IO.File.Move(Config.ComputersXml + "_temp", Config.ComputersXml);
							GfiLogging.GFILog.LogInfo("Computers xml file successfuly overwritten with temp file.");
						}
						catch(Exception renameException)
						{
							recovered = false;
							GfiLogging.GFILog.LogError("Error moving temp file: {0}", renameException.Message);
						}
					}
                }
                else
                {
                    // Without a temp file there is nothing to promote, so an empty list file is
                    // written.
                    recovered = false;
                }
				
				//2. if that test failed, we make a new xml as an empty computers list and use it instead ...
				if(!recovered)
                {
					// XML document with an empty ArrayOfComputer root, written so that the main
					// file parses again.
					string emptyComputerListXml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><ArrayOfComputer xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"></ArrayOfComputer>";
					
					//2.1. create xml doc w the string ...
					XmlDocument newDoc = new XmlDocument();
					// The string is parsed first, so the existing file is deleted only after a
					// valid document is ready to save.
					newDoc.LoadXml(emptyComputerListXml);
					
					//2.2. check if old computers file exists and delete
					if(System.IO.File.Exists(Config.ComputersXml))
					{
						System.IO.File.Delete(Config.ComputersXml);
					}
					//2.3. save xml in place of the bad one ...
					newDoc.Save(Config.ComputersXml);
				}
				
				// Reached after either the temp file was promoted or the empty file was written.
				return true;
            }
            catch (Exception recovEx)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, "Error while trying to recover computers xml file: " + recovEx.Message);
            }
			return false;
        }
    }
}
