using System;
using System.IO;

using System.Threading;
using System.Xml;                        // For xmlDocument
using GfiLogging;


namespace CymeVio.Settings
{
	/// <summary>
	/// Summary description for Miscellaneous.
	/// </summary>
	public class Miscellaneous
	{

		private const string mutexName = "Global\\ESEC_CRMI_MiscellaneousClass";
		private static MutexClass mutex;
		private static object mutexLockObject;
		private bool m_havingMutex;


		private XmlDocument xmlDoc;						// The xml	
		private double lastRead;						// Last access to the XML file
		private XmlNode currentNode;					// The current node to work on

		
		public Miscellaneous()
		{
			bool needReleaseMutex = false;
			bool exceptionOccurred = false;

			try
			{
				if (mutex == null)
				{
					mutex = new MutexClass(mutexName);
				} 
				if (mutexLockObject == null)
				{
					mutexLockObject = new System.Object();
				}


				try 
				{
					mutex.WaitOne();
				}
					// Mutex abandonned by another process
				catch (AbandonedMutexException)
				{
					mutex.CloseMutex();
					mutex = new MutexClass(mutexName);
					mutex.WaitOne();
				}

				lock (mutexLockObject)
				{
					m_havingMutex = true;
				}

				needReleaseMutex = true;

				xmlDoc = new XmlDocument();			// Create the XML document used to load the miscellaneous xml file
				xmlDoc.XmlResolver = null;
				Load();
				lock (mutexLockObject)
				{
					m_havingMutex = false;
				}
				mutex.ReleaseMutex();
			}
			catch (Exception e)
			{
				GFILog.LogError("Internal error occurred: " + e.Message);	
				exceptionOccurred = true;
			}
			finally
			{
				if (exceptionOccurred)
				{
					// release the lock
					lock (mutexLockObject)
					{
						if (needReleaseMutex)
						{
							mutex.ReleaseMutex();
							m_havingMutex = false;
						}
					}
				}
			}
		}




		/// <summary>
		/// This function sets the current module to Miscellaneous or Preferences
		/// </summary>
		/// <param name="moduleName">The specified module</param>
		/// <returns>True if successful, false if not</returns>
		public bool SetModule(string moduleName)
		{
			try
			{
				currentNode = xmlDoc.SelectSingleNode("ESECConfiguration/" + moduleName);
				if (currentNode != null)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			catch(Exception e)
			{
				GFILog.LogError("Error selecting section {0}: " + e.Message, moduleName);
				return false;
			}
		}


		/// <summary>
		/// Gets a specific property
		/// </summary>
		/// <param name="propertyName">The name of the property</param>
		/// <returns>The value of the proprty</returns>
		public string GetProperty(string propertyName)
		{
			try
			{
				if (propertyName == null || propertyName == "")
				{
					return "";
				}

				XmlNode tempNode = currentNode.SelectSingleNode(propertyName);
				return (tempNode.InnerText);
			}
			catch(Exception e)
			{
				GFILog.LogError("Error getting property {0}: " + e.Message, propertyName);
				return "";
			}
		}


		/// <summary>
		/// Sets a specific property
		/// </summary>
		/// <param name="propertyName">The name of the property</param>
		/// <param name="propertyValue">The value of the property</param>
		public void SetProperty(string propertyName, string propertyValue)
		{
			try
			{
				if (propertyName == null || propertyName == "")
				{
					return;
				}

				if (currentNode.SelectSingleNode(propertyName) == null)
				{
					XmlElement newNode = xmlDoc.CreateElement(propertyName);
					newNode.InnerText = propertyValue; 
					currentNode.AppendChild(newNode);
				}
				else
				{
					currentNode.SelectSingleNode(propertyName).InnerText = propertyValue;
				}
			}
			catch(Exception e)
			{
				GFILog.LogError("Error setting property {0}: " + e.Message, propertyName);
			}
		}


		/// <summary>
		/// This function loads the preferences xml
		/// </summary>
		private void Load()
		{
			try
			{
				xmlDoc.Load(Config.MiscellaneousXml);
				lastRead = DateTime.Now.ToOADate();
				if (currentNode != null) currentNode = xmlDoc.SelectSingleNode("ESECConfiguration/" + currentNode.Name);	// the chosen module in the new load
			}
			catch(Exception e)
			{
				GFILog.LogEntry(GFILogType.Error, "Unable to load xml: " + e.Message);
			}
		}


		/// <summary>
		/// This functions saves the preference xml
		/// </summary>
		/// <returns>true if successful, if not false if not</returns>
		private bool Save()
		{
			try
			{
				xmlDoc.Save(Config.MiscellaneousXml);		
				return true;
			}
			catch(Exception e)
			{
				GFILog.LogEntry(GFILogType.Error, "Error saving xml: " + e.Message);
				
				return false;
			}
		}


		/// <summary>
		/// This functions begins the modification process of the preferences xml
		/// </summary>
		public void Begin()
		{
			try
			{
				try 
				{
					mutex.WaitOne();
				}
					// Mutex abandonned by another process
				catch (AbandonedMutexException)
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
			catch(Exception e)
			{
				GFILog.LogEntry(GFILogType.Error, "Error in Miscellaneous Begin(): " + e.Message);
			}

		}

		/// <summary>
		/// This functions completes the modification process of the preferences xml
		/// </summary>
		public bool Commit()
		{
			bool saved = false;
			bool needReleaseMutex = false;

			try
			{
				lock (mutexLockObject)
				{
					// release the lock
					if (m_havingMutex)
					{
						saved = Save();							
						mutex.ReleaseMutex();
						m_havingMutex = false;
					}
				}
			}
			catch(Exception e)
			{
				GFILog.LogEntry(GFILogType.Error, "Error in Miscellaneous Commit(): " + e.Message);
				needReleaseMutex = true;
			}

			finally
			{
				if (needReleaseMutex)
				{
					// release the lock
					lock (mutexLockObject)
					{
						if (m_havingMutex)
						{
							mutex.ReleaseMutex();
							m_havingMutex = false;
						}
					}
				}

			}

			return saved;
		}


		/// <summary>
		/// This functions cancels the modification process of the preferences xml
		/// </summary>
		public void Cancel()
		{
			bool needReleaseMutex = false;
			bool releaseOK = false;
			
			try
			{
				if (m_havingMutex)
				{
					// drop the changes made since Begin
					Load();
					// release the lock
					lock (mutexLockObject)
					{
						m_havingMutex = false;
					}
					mutex.ReleaseMutex();
					releaseOK = true;
				}
			}
			catch(Exception e)
			{
				GFILog.LogEntry(GFILogType.Error, "Error in Miscellaneous Cancel(): " + e.Message);
				needReleaseMutex = true;
			}
			finally
			{
				if (needReleaseMutex)
				{
					// release the lock
					lock (mutexLockObject)
					{
						if (!releaseOK)
						{
							mutex.ReleaseMutex();
							m_havingMutex = false;
						}
					}

				}
			}

		}



		
		/// <summary>
		/// This functions loads the preferences xml without releasing the mutex
		/// </summary>
		private void ReloadWithoutMutex()
		{

			try
			{
				FileInfo miscellaneousXmlInfo = new FileInfo(Config.MiscellaneousXml);
				if (lastRead < miscellaneousXmlInfo.LastWriteTime.ToOADate())
				{
					Load();
				}
			}
			catch(Exception e)
			{
				GFILog.LogError("Error refreshing Xml: " + e.Message);
			}
		}




	}  // end of Miscellaneous class def

}   // end of namespace
