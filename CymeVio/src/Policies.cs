/*
 * Keeps an in-memory copy of the policies XML file and lets callers look up, add, remove and edit
 * the Policy elements under ESECConfiguration/Policies, with a cursor over the current list of
 * policies. A named mutex serializes access to the file across processes. The constructor holds
 * the mutex only while it loads. Begin takes the mutex and reloads if the file changed, then
 * Commit (save, then release) or Cancel (reload, then release) gives it back. Edits made between
 * Begin and Commit exist only in memory until Commit saves them, and m_havingMutex, guarded by a
 * static lock object, records whether this instance holds the mutex.
 */
using System;
using System.Threading;

namespace CymeVio
{
	public class Policies
	{
		/// <summary>
		/// The Global\ prefix puts the name in the Windows global kernel namespace, so processes in
		/// every session contend for the same mutex.
		/// </summary>
		private const string mutexName = "Global\\ESEC_CRMI_PolicyClass";
		/// <summary>
		/// Static, so every instance shares one mutex; replacing it after an abandoned wait affects
		/// all instances.
		/// </summary>
		private static MutexClass mutex;
		private System.Globalization.CultureInfo cultinf;
		
		/// <summary>
		/// Cursor into policyNodes, set by the Move methods and read by GetProperty and
		/// SetProperty.
		/// </summary>
		private int m_currPolicyIndex=0;
		/// <summary>
		/// OLE Automation date of the last successful Load, compared with the file's write time by
		/// ReloadWithoutMutex.
		/// </summary>
		private double m_lastRead=0.0;
		/// <summary>
		/// Set after acquiring and cleared before or at release, so Commit and Cancel release only
		/// a mutex this instance holds.
		/// </summary>
		private bool m_havingMutex=false;
		private System.Xml.XmlDocument xmlDoc;
		/// <summary>
		/// Refreshed by Load and by every PolicyNodesCount call, so the cursor always indexes the
		/// latest selection.
		/// </summary>
		private System.Xml.XmlNodeList policyNodes;
		
		private static object mutexLockObject;
		
		
		public Policies ()
		{
			bool mutexHeld=false;
			bool fatalError=false;

			try
			{
				if(mutex == null)
					mutex = new MutexClass(mutexName);

				cultinf = new System.Globalization.CultureInfo("en-US", false);
				xmlDoc = new System.Xml.XmlDocument();
				
				if(mutexLockObject == null)
					mutexLockObject = new Object();
				
				try
				{
					// WaitOne can throw AbandonedMutexException when the previous owner exited
					// without releasing; the handler closes that handle, recreates the mutex and
					// waits again.
					mutex.WaitOne();					
				}
				catch(AbandonedMutexException)
				{
					mutex.CloseMutex();
					mutex = new MutexClass(mutexName);
					mutex.WaitOne();
				}
				
				lock(mutexLockObject)
				{
					m_havingMutex = true;					
				}
					
				mutexHeld=true;

				// Runs while the mutex is held, so no other holder can write the file during the
				// read.
				Load();

				lock(mutexLockObject)
				{
					m_havingMutex = false;
				}
				
				mutex.ReleaseMutex();
			}
			catch(System.Exception e)
			{
				GfiLogging.GFILog.LogError("Internal error occurred: " + e.Message);	
				fatalError=true;
			}
			finally
			{
				// Only on the error path; mutexHeld ensures the mutex is released only if it was
				// acquired.
				if(fatalError)
				{
					lock(mutexLockObject)
					{
						if(mutexHeld)
						{
							mutex.ReleaseMutex();
							m_havingMutex = false;
						}
					}					
				}
			}
		}
		
		private int PolicyNodesCount()
		{
			try
			{
				// Reselecting here makes the count reflect policies added or removed since the
				// last Load.
				policyNodes = xmlDoc.SelectNodes("ESECConfiguration/Policies/Policy");
				return policyNodes.Count;
				
			}
			catch(System.Exception e)
			{
				GfiLogging.GFILog.LogError("Internal error occurred: " + e.Message);	
				return 0;
			}
		}
		
		/// If the policyName exists it returns it's unique identifier; ortherwise it returns an empty string
		public string PolicyNameExists(string policyName)
		{	
			try
			{
				// Returns the GUID of the first matching Policy; a match without a policyGUID
				// attribute throws, is logged, and yields "".
				System.Xml.XmlNode node = xmlDoc.SelectSingleNode("ESECConfiguration/Policies/Policy[@policyName=" + ComputerGroups.XPathLiteral(policyName) + "]");
				if(node == null)
					return "";
				
				return node.Attributes["policyGUID"].Value;			
			}
			catch(System.Exception e)
			{
				GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error,
						            "Unable to determine whether policy with name {0} exists: " + e.Message, policyName);	
				return "";
			}
		}
		
		/// If the policyGuid exists it returns it's name otherwise it returns an empty string
		public string PolicyIdExists(string policyGuid)
		{
			try
			{
				// The GUID is placed between double quotes exactly as passed.
				System.Xml.XmlNode node = xmlDoc.SelectSingleNode("ESECConfiguration/Policies/Policy[@policyGUID=\"" + policyGuid + "\"]");
				if(node == null)
					return "";
				
				return node.Attributes["policyName"].Value;
			}
			catch(System.Exception e)
			{
				GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error,
						            "Unable to determine whether policy with id {0} exists: " + e.Message, policyGuid);	
				return "";
			}
		}
		
		/// Adds a policy and returns 
		/// -1 if error
		/// 1 if success
		public int AddPolicy(string policyName)
		{
			try
			{
				// No duplicate check is made, so a second policy with an existing name is appended
				// and the name lookups find the first one; a missing Policies element throws and
				// gives -1.
				System.Xml.XmlElement elem = xmlDoc.CreateElement("Policy");
				
				System.Xml.XmlAttribute attr = xmlDoc.CreateAttribute("policyGUID");
				// The default Guid format is 36 characters with hyphens, e.g.
				// 1b4e28ba-2fa1-11d2-883f-0016d3cca427.
				attr.Value = System.Guid.NewGuid().ToString();
				elem.Attributes.Append(attr);

				attr = xmlDoc.CreateAttribute("policyName");
				attr.Value = policyName;
				elem.Attributes.Append(attr);

				(xmlDoc.SelectSingleNode("ESECConfiguration/Policies")).AppendChild(elem);
				return 1;
			}
			catch(System.Exception e)
			{
				GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error,
						            "Unable to add policy {0}: " + e.Message, policyName);	
				
				return -1;				
			}
		}
		
		/// Removes a policy and returns 
		/// -1 if error
		/// 1 if success
		public int RemovePolicy(string policyName)
		{
			try
			{				
				System.Xml.XmlNode node = xmlDoc.SelectSingleNode("ESECConfiguration/Policies/Policy[@policyName=" + ComputerGroups.XPathLiteral(policyName) + "]");
				// The file name uses the GUID without hyphens, e.g.
				// 1b4e28ba2fa111d2883f0016d3cca427.xml; an unknown name leaves node null, which
				// throws and returns -1.
				string guid = node.Attributes["policyGUID"].Value.Replace("-","");
				node.ParentNode.RemoveChild(node);
				
				// The file is deleted on disk at once, while the node removal only reaches the
				// disk when Commit saves.
				if(System.IO.File.Exists(Config.PoliciesFolder + guid + ".xml"))
					System.IO.File.Delete(Config.PoliciesFolder + guid + ".xml");
				
				return 1;
			}
			catch(System.Exception e)
			{
				GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error,
						            "Error removing policy {0}: " + e.Message, policyName);	
				
				return -1;				
			}			
		}
		
		/// Moves to the first policy (key id) and returns
		/// false if there are no policies
		public bool MoveFirstPolicy()
		{
			try
			{
				// With no policies the cursor is left where it was.
				if(this.PolicyNodesCount() < 1)
					return false;
				
				m_currPolicyIndex = 0;
				
				return true;
			}
			catch(System.Exception e)
			{
				GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error,
						            "Unable to get the first policy: " + e.Message);
				return false;
			}
		}
		
		/// Moves to the next policy and returns
		/// false if there is not a next policy
		public bool MoveNextPolicy()
		{
			try
			{				
				// The index is incremented before the check; with 3 policies, 0→1 and 1→2 return
				// true, 2→3 returns false and leaves the cursor at 3.
				if((++m_currPolicyIndex) >= PolicyNodesCount())
					return false;
					
				return true;				
			}
			catch(System.Exception e)
			{
				GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error,
						            "Unable to select the next policy: " + e.Message);
				return false;
			}
		}
		
		public bool MoveToPolicy(string policyName)
		{
			try
			{
				// The count is re-evaluated, and policyNodes reselected, on each pass; the
				// comparison is exact and case-sensitive, and the first match wins.
				for(int i = 0;i < this.PolicyNodesCount();i++)
				{
					if(policyNodes.Item(i).Attributes["policyName"].Value == policyName)
					{
						m_currPolicyIndex = i;
						return true;
					}
				}
				return false;
			}
			catch(System.Exception e)
			{
				GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error,
						            "Unable to select the policy {0}: " + e.Message, policyName);
				return false;
			}			
		}
		
		
		/// Gets an attribute of the policy
		public string GetProperty(string propertyName)
		{
			try
			{	
				// An out-of-range cursor makes Item return null, and a missing attribute gives a
				// null indexer result; either throws, is logged, and yields "".
				return policyNodes.Item(m_currPolicyIndex).Attributes[propertyName].Value;
			}
			catch(System.Exception e)
			{
				GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, 
							    "Unable to get property {0}: " + e.Message, propertyName);				
				return "";
			}
		}
		
		/// Sets a policy attribute value eg. SetProperty("enableEmailEncryption", "1")	
		public void SetProperty(string propertyName, string propertyValue)
		{
			try
			{
				System.Xml.XmlAttribute attrib = policyNodes.Item(m_currPolicyIndex).Attributes[propertyName];
				
				// A missing attribute is created on the current policy; the value stays in memory
				// until Commit.
				if(attrib == null)
				{
					attrib = xmlDoc.CreateAttribute(propertyName);
					policyNodes.Item(m_currPolicyIndex).Attributes.Append(attrib);
				}
				
				attrib.Value = propertyValue;
			}
			catch(System.Exception e)
			{
				GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error,
						            "Unable to set property {0}: " + e.Message, propertyName);							
			}
		}
		
		/// <summary>
		/// On success the mutex is still held on return, so each Begin must be followed by Commit
		/// or Cancel; if waiting fails, the flag stays false and Commit later saves nothing.
		/// </summary>
		public void Begin()
		{
			try
			{
				try
				{
					mutex.WaitOne();					
				}
				catch(AbandonedMutexException)
				{
					mutex.CloseMutex();
					mutex = new MutexClass(mutexName);
					mutex.WaitOne();
				}

				lock(mutexLockObject)
				{
					m_havingMutex = true;					
				}

				// Reloads only when the file was written after the last read, keeping unsaved
				// edits otherwise.
				ReloadWithoutMutex();
			}
			catch(System.Exception e)
			{
				GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error,
						            "Error in Policies Begin(): " + e.Message);
			}
		}
		
		/// Saves the changes and releases the lock; returns false when nothing was saved
		public bool Commit()
		{
			bool fatalError=false;
			bool saved=false;
			
			try
			{
				lock(mutexLockObject)
				{
					if(m_havingMutex)
					{
						// Save catches its own errors, so the mutex is released even when saving
						// fails, and the return value reports the outcome.
						saved = Save();
						mutex.ReleaseMutex();
						m_havingMutex = false;
					}			
				}
			}
			catch(System.Exception e)
			{
				GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error,
						            "Error in Policies Commit(): " + e.Message);

				fatalError=true;
			}
			finally
			{
				if(fatalError)
				{
					lock(mutexLockObject)
					{
						if(m_havingMutex)
						{
							mutex.ReleaseMutex();
							m_havingMutex = false;
						}
					}
				}
			}
			return saved;
		}
		
		public void Cancel()
		{
			bool fatalError=false;
			bool releasedMutex=false;
			
			try
			{
				if(m_havingMutex)
				{
					// drop the changes made since Begin
					Load();
					lock(mutexLockObject)
					{
						m_havingMutex = false;					
					}

					// The flag is cleared before release so that the error path below does not
					// release twice.
					mutex.ReleaseMutex();
					releasedMutex=true;
				}
			}
			catch(System.Exception e)
			{
				GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error,
						            "Error in Policies Cancel(): " + e.Message);

				fatalError=true;
			}
			finally
			{
				// Releases only when the failure happened before the mutex was given back.
				if(fatalError && !releasedMutex)
				{
					lock(mutexLockObject)
					{
						mutex.ReleaseMutex();
						m_havingMutex = false;
					}
				}
			}
		}
		
		private void ReloadWithoutMutex()
		{
			try
			{
				System.IO.FileInfo fi = new System.IO.FileInfo(Config.PoliciesXml);

				// OADate counts days with the time as a fraction, e.g. noon is a whole day number
				// plus 0.5; both values are local times, so a later write gives a larger number.
				if(m_lastRead < fi.LastWriteTime.ToOADate())
					Load();
			}
			catch(System.Exception e)
			{
				GfiLogging.GFILog.LogError("Error refreshing Xml: " + e.Message);
			}
		}
		
		private void Load()
		{
			try
			{			
				xmlDoc.Load(Config.PoliciesXml);
				// Recorded only after a successful load, so a failed load keeps the old time and
				// the next Begin retries.
				m_lastRead = System.DateTime.Now.ToOADate();			
				policyNodes = xmlDoc.SelectNodes("ESECConfiguration/Policies/Policy");	// all policies of the new load
			}
			catch(System.Exception e)
			{
				GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error, 
							    "Unable to load xml file: " + e.Message);
			}
		}
		
		private bool Save()
		{
			try
			{
				// Overwrites the whole file; Commit calls it only while holding the mutex.
				xmlDoc.Save(Config.PoliciesXml);
				return true;
			}
			catch(System.Exception e)
			{
				GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error,
						            "Error while saving xml: " + e.Message);
				return false;
			}
		}
		
		/// <summary>
		/// Rewrites hyphenless policy GUIDs in memory only and takes no mutex, so changes persist
		/// only through Begin and Commit; returns true if any was rewritten, false on a missing
		/// attribute even when earlier rewrites already happened.
		/// </summary>
		public bool FixPolicyGuids()
		{
			try
			{
				bool changed = false;
				string guid;
				Utils u = new Utils();
				System.Xml.XmlNodeList policies = xmlDoc.SelectNodes("ESECConfiguration/Policies/Policy");
				foreach(System.Xml.XmlNode policy in policies)
				{
					guid = policy.Attributes["policyGUID"].Value;
					
					// Only values without a hyphen are passed by ref to
					// Utils.ConvertGuidToLinesFormat, whose result is written back to the
					// attribute.
					if(!guid.Contains("-"))
					{
						GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Information,
						            "Fixing policy guid: " + guid);
						
						u.ConvertGuidToLinesFormat(ref guid);
						policy.Attributes["policyGUID"].Value = guid;
						changed = true;
					}
				}

				return changed;
			}
			catch(System.Exception e)
			{
				GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Error,
						            "Error while fixing policy guids: " + e.Message);
				return false;
			}
		}	
	}
}
