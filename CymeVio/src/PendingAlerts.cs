/*
 * Keeps an in-memory copy of an XML file that holds users with their pending message ids and
 * events with attributes, and reads and edits it under one named mutex shared by all instances.
 * The constructor loads the file once. Most methods take the mutex unless havingMutex shows it is
 * already held, work on m_xmlDoc, and release it in finally. Users and events are walked with
 * cursors: the GetFirst, GetNext and GoTo methods set m_currUser or m_currEvent, which
 * GetUserMessageIDs and the event property methods then read. Edits stay in memory until Save
 * writes the file; RemoveUser calls Save itself, and callers that need several calls to act as one
 * unit bracket them with WaitOne and ReleaseMutex.
 */
using System;
using System.Xml;
using GfiLogging;
namespace CymeVio
{
	public class PendingAlerts
	{
		/// <summary>
		/// The loaded document; all reads and edits act on this copy, and only Save writes it back
		/// to the file.
		/// </summary>
		private XmlDocument m_xmlDoc;
		/// <summary>
		/// User cursor, set by GetFirstUserNode, GetNextUserNode or GoToUserNode and read by
		/// GetUserMessageIDs; it stays null until one of them succeeds.
		/// </summary>
		private XmlNode m_currUser;
		/// <summary>
		/// Event cursor, set by the event navigation methods and read by GetEventProperty and
		/// SetEventProperty.
		/// </summary>
		private XmlNode m_currEvent;
		/// <summary>
		/// Node lists reselected on every read of UsersCount and EventsCount; the GetFirst and
		/// GetNext methods index into them.
		/// </summary>
		private XmlNodeList userNodes;
		private XmlNodeList eventNodes;
		/// <summary>
		/// Cursor positions within userNodes and eventNodes; the GetNext methods pre-increment them
		/// before comparing with the count.
		/// </summary>
		private int userIndex;
		private int eventIndex;
		/// <summary>
		/// Static, so every instance in the process shares one mutex object, which the first
		/// constructor creates.
		/// </summary>
		private static MutexClass mutex;
		/// <summary>
		/// True only between taking the mutex and the finally that releases it. A nested call, such
		/// as Save from RemoveUser, sees it set and skips taking the mutex. Its finally then does
		/// the single release and clears the flag, so the outer finally releases nothing.
		/// </summary>
		private bool havingMutex;
		/// <summary>
		/// Local time of the last load or save as an OLE Automation date (days as a double); it is
		/// compared with the file's last write time to tell whether another process has saved
		/// since.
		/// </summary>
		private double lastRead;
		/// <summary>
		/// Reselects the User elements on every read, so both the count and userNodes reflect edits
		/// made since the last read; a null list or any exception gives 0.
		/// </summary>
		public long UsersCount
		{
			get
			{
				long result;
				try
				{
					if (!this.havingMutex)
					{
						PendingAlerts.mutex.WaitOne();
						this.havingMutex = true;
					}
					// The path is relative to the document, so it matches only when the root
					// element is ESECConfiguration.
					this.userNodes = this.m_xmlDoc.SelectNodes("ESECConfiguration/Users/User");
					if (this.userNodes == null)
					{
						result = 0L;
					}
					else
					{
						result = this.userNodes.Count;
					}
				}
				catch (Exception ex)
				{
					GFILog.LogError("Error getting user count: " + ex.Message);
					result = 0L;
				}
				finally
				{
					if (this.havingMutex)
					{
						PendingAlerts.mutex.ReleaseMutex();
						this.havingMutex = false;
					}
				}
				return result;
			}
		}
		/// <summary>
		/// Works like UsersCount, but for Event elements, and refreshes eventNodes.
		/// </summary>
		public long EventsCount
		{
			get
			{
				long result;
				try
				{
					if (!this.havingMutex)
					{
						PendingAlerts.mutex.WaitOne();
						this.havingMutex = true;
					}
					this.eventNodes = this.m_xmlDoc.SelectNodes("ESECConfiguration/Events/Event");
					if (this.eventNodes == null)
					{
						result = 0L;
					}
					else
					{
						result = this.eventNodes.Count;
					}
				}
				catch (Exception ex)
				{
					GFILog.LogError("Error getting events count: " + ex.Message);
					result = 0L;
				}
				finally
				{
					if (this.havingMutex)
					{
						PendingAlerts.mutex.ReleaseMutex();
						this.havingMutex = false;
					}
				}
				return result;
			}
		}
		/// <summary>
		/// Takes the mutex for a caller that wants a series of calls to see one consistent file,
		/// reloading the file first if it changed on disk. havingMutex stays false here, so each
		/// call must be paired with ReleaseMutex.
		/// </summary>
		public void WaitOne()
		{
			// The calls below enter the mutex again (it is re-entrant) and release only their own entry.
			PendingAlerts.mutex.WaitOne();
			// Holding the lock, take in what others have saved since this instance read the file,
			// so that a Save under the lock does not write over it.
			if (this.lastRead < new System.IO.FileInfo(Config.AlertsXml).LastWriteTime.ToOADate())
			{
				// Load replaces the whole in-memory document, so any edits this instance made and
				// had not yet saved are lost.
				this.m_xmlDoc.Load(Config.AlertsXml);
				this.lastRead = DateTime.Now.ToOADate();
			}
		}
		/// <summary>
		/// Ends a WaitOne bracket and clears havingMutex.
		/// </summary>
		public void ReleaseMutex()
		{
			PendingAlerts.mutex.ReleaseMutex();
			this.havingMutex = false;
		}
		/// <summary>
		/// Loads the file under the mutex. If anything fails, the error is logged, the mutex is
		/// released, and the instance keeps an empty document with lastRead still 0, so later
		/// lookups return their not-found or error codes.
		/// </summary>
		public PendingAlerts()
		{
			try
			{
				this.m_xmlDoc = new XmlDocument();
				if (PendingAlerts.mutex == null)
				{
					PendingAlerts.mutex = new MutexClass("Global\\ESEC_CRMI_Alerts");
				}
				this.havingMutex = false;
				PendingAlerts.mutex.WaitOne();
				this.havingMutex = true;
				this.m_xmlDoc.Load(Config.AlertsXml);
				this.lastRead = DateTime.Now.ToOADate();
				PendingAlerts.mutex.ReleaseMutex();
				this.havingMutex = false;
			}
			catch (Exception ex)
			{
				GFILog.LogEntry(GFILogType.Error, "Internal error occurred: " + ex.Message);
				if (this.havingMutex)
				{
					PendingAlerts.mutex.ReleaseMutex();
					this.havingMutex = false;
				}
			}
		}
		/// <summary>
		/// Builds an XPath string literal that can hold any quotes in the value, so the value
		/// cannot end the literal early. For example, abc becomes "abc", a"b becomes 'a"b', and
		/// null or empty becomes "".
		/// </summary>
		private static string XPathLiteral(string value)
		{
			if (value == null)
			{
				value = "";
			}
			if (value.IndexOf('"') < 0)
			{
				return "\"" + value + "\"";
			}
			if (value.IndexOf('\'') < 0)
			{
				return "'" + value + "'";
			}
			// With both kinds of quote, each double quote is split out as its own single-quoted
			// piece: a"b'c becomes concat("a",'"',"b'c").
			return "concat(\"" + value.Replace("\"", "\",'\"',\"") + "\")";
		}
		/// <summary>
		/// Moves the cursor to the first user and returns its name, or "" when there are no users
		/// or on error. The count read takes and releases the mutex, and the cursor is set after
		/// that release.
		/// </summary>
		public string GetFirstUserNode()
		{
			string result;
			try
			{
				if (this.UsersCount < 1L)
				{
					result = "";
				}
				else
				{
					this.userIndex = 0;
					this.m_currUser = this.userNodes[0];
					// A User without a name attribute throws here; the exception is logged and
					// gives "", just as an empty list does.
					result = this.userNodes[0].Attributes["name"].Value;
				}
			}
			catch (Exception ex)
			{
				GFILog.LogEntry(GFILogType.Error, "Error getting  first user node: " + ex.Message);
				result = "";
			}
			return result;
		}
		/// <summary>
		/// Advances the cursor and returns "" once past the end. Because UsersCount reselects the
		/// list, the index applies to the current list. For example, with users A, B, C and the
		/// cursor on A at index 0, removing A makes the next call read index 1, which is now C, so
		/// B is skipped.
		/// </summary>
		public string GetNextUserNode()
		{
			string result;
			try
			{
				if (++this.userIndex >= this.UsersCount)
				{
					result = "";
				}
				else
				{
					this.m_currUser = this.userNodes[this.userIndex];
					result = this.userNodes[this.userIndex].Attributes["name"].Value;
				}
			}
			catch (Exception ex)
			{
				GFILog.LogEntry(GFILogType.Error, "Error getting the next user node: " + ex.Message);
				result = "";
			}
			return result;
		}
		/// <summary>
		/// Returns 1 and moves the cursor when the name matches; returns -1 when it is not found or
		/// on error, leaving the cursor unchanged.
		/// </summary>
		public int GoToUserNode(string username)
		{
			int result;
			try
			{
				if (!this.havingMutex)
				{
					PendingAlerts.mutex.WaitOne();
					this.havingMutex = true;
				}
				XmlNode xmlNode = this.m_xmlDoc.SelectSingleNode("ESECConfiguration/Users/User[@name=" + PendingAlerts.XPathLiteral(username) + "]");
				if (xmlNode == null)
				{
					result = -1;
				}
				else
				{
					this.m_currUser = xmlNode;
					result = 1;
				}
			}
			catch (Exception ex)
			{
				GFILog.LogError("Error getting user {0}: " + ex.Message, username);
				result = -1;
			}
			finally
			{
				if (this.havingMutex)
				{
					PendingAlerts.mutex.ReleaseMutex();
					this.havingMutex = false;
				}
			}
			return result;
		}
		/// <summary>
		/// Returns 1 when the user is added, 0 when it already exists, and -1 on error, for example
		/// when the file has no Users element. The new element exists only in memory until Save is
		/// called.
		/// </summary>
		public int AddUser(string username)
		{
			int result;
			try
			{
				if (!this.havingMutex)
				{
					PendingAlerts.mutex.WaitOne();
					this.havingMutex = true;
				}
				XmlNode xmlNode = this.m_xmlDoc.SelectSingleNode("ESECConfiguration/Users/User[@name=" + PendingAlerts.XPathLiteral(username) + "]");
				if (xmlNode != null)
				{
					GFILog.LogEntry(GFILogType.Warning, "User already exists!");
					result = 0;
				}
				else
				{
					XmlElement xmlElement = this.m_xmlDoc.CreateElement("User");
					XmlAttribute xmlAttribute = this.m_xmlDoc.CreateAttribute("name");
					xmlAttribute.Value = username;
					xmlElement.Attributes.Append(xmlAttribute);
					this.m_xmlDoc.SelectSingleNode("ESECConfiguration/Users").AppendChild(xmlElement);
					result = 1;
				}
			}
			catch (Exception ex)
			{
				GFILog.LogEntry(GFILogType.Error, "Error adding user {0}: " + ex.Message, username);
				result = -1;
			}
			finally
			{
				if (this.havingMutex)
				{
					PendingAlerts.mutex.ReleaseMutex();
					this.havingMutex = false;
				}
			}
			return result;
		}
		/// <summary>
		/// Removing the User element also removes its nested Message children. The result is -1
		/// when the user is not found, otherwise Save's 1 or -1; if Save fails, the node stays
		/// removed in memory.
		/// </summary>
		public int RemoveUser(string username)
		{
			int result;
			try
			{
				if (!this.havingMutex)
				{
					PendingAlerts.mutex.WaitOne();
					this.havingMutex = true;
				}
				XmlNode xmlNode = this.m_xmlDoc.SelectSingleNode("ESECConfiguration/Users/User[@name=" + PendingAlerts.XPathLiteral(username) + "]");
				if (xmlNode == null)
				{
					result = -1;
				}
				else
				{
					xmlNode.ParentNode.RemoveChild(xmlNode);
					// Runs while havingMutex is true, so Save uses the mutex already held and
					// performs the release itself.
					result = this.Save();
				}
			}
			catch (Exception ex)
			{
				GFILog.LogEntry(GFILogType.Error, "Error removing user {0}: " + ex.Message, username);
				result = -1;
			}
			finally
			{
				if (this.havingMutex)
				{
					PendingAlerts.mutex.ReleaseMutex();
					this.havingMutex = false;
				}
			}
			return result;
		}
		/// <summary>
		/// Returns the internalId of each Message under the current user, in document order. It
		/// returns null when there is no current user, the user has no messages, any Message lacks
		/// internalId, or on error, so null alone does not tell these cases apart.
		/// </summary>
		public string[] GetUserMessageIDs()
		{
			string[] result;
			try
			{
				if (!this.havingMutex)
				{
					PendingAlerts.mutex.WaitOne();
					this.havingMutex = true;
				}
				if (this.m_currUser == null)
				{
					result = null;
				}
				else
				{
					XmlNodeList messageNodes = this.m_currUser.SelectNodes("Message");
					if (messageNodes.Count == 0)
					{
						result = null;
					}
					else
					{
						string[] messageIds = new string[messageNodes.Count];
						for (int i = 0; i < messageNodes.Count; i++)
						{
							if (messageNodes[i].Attributes["internalId"] != null)
							{
								messageIds[i] = messageNodes[i].Attributes["internalId"].Value;
							}
							else
							{
								GFILog.LogEntry(GFILogType.Error, "Unable to find 'internalId' attribute for the current node!");
								// Returning from inside try still runs the finally block, so the
								// mutex is released.
								return null;
							}
						}
						result = messageIds;
					}
				}
			}
			catch (Exception ex)
			{
				GFILog.LogError("Error retieving message Ids for the current user: " + ex.Message);
				result = null;
			}
			finally
			{
				if (this.havingMutex)
				{
					PendingAlerts.mutex.ReleaseMutex();
					this.havingMutex = false;
				}
			}
			return result;
		}
		/// <summary>
		/// Returns 1 when the message is added, -1 when there is no such user, -2 when the id
		/// already exists under that user, and -3 on error; the edit stays in memory until Save.
		/// </summary>
		public int AddMessage(string username, string messageId)
		{
			int result;
			try
			{
				if (!this.havingMutex)
				{
					PendingAlerts.mutex.WaitOne();
					this.havingMutex = true;
				}
				XmlNode userNode = this.m_xmlDoc.SelectSingleNode("ESECConfiguration/Users/User[@name=" + PendingAlerts.XPathLiteral(username) + "]");
				if (userNode == null)
				{
					result = -1;
				}
				else
				{
					// Checks only this user's messages, so the same id may appear under several
					// users.
					XmlNode messageNode = this.m_xmlDoc.SelectSingleNode("ESECConfiguration/Users/User[@name=" + PendingAlerts.XPathLiteral(username) + "]/Message[@internalId=" + PendingAlerts.XPathLiteral(messageId) + "]");
					if (messageNode != null)
					{
						result = -2;
					}
					else
					{
						XmlElement xmlElement = this.m_xmlDoc.CreateElement("Message");
						XmlAttribute xmlAttribute = this.m_xmlDoc.CreateAttribute("internalId");
						xmlAttribute.Value = messageId;
						xmlElement.Attributes.Append(xmlAttribute);
						userNode.AppendChild(xmlElement);
						result = 1;
					}
				}
			}
			catch (Exception ex)
			{
				GFILog.LogEntry(GFILogType.Error, "Error adding message to user: " + ex.Message);
				result = -3;
			}
			finally
			{
				if (this.havingMutex)
				{
					PendingAlerts.mutex.ReleaseMutex();
					this.havingMutex = false;
				}
			}
			return result;
		}
		/// <summary>
		/// Uses the same codes as AddMessage, with -2 meaning the message was not found; it does
		/// not save.
		/// </summary>
		public int RemoveMessage(string username, string messageId)
		{
			int result;
			try
			{
				if (!this.havingMutex)
				{
					PendingAlerts.mutex.WaitOne();
					this.havingMutex = true;
				}
				XmlNode userNode = this.m_xmlDoc.SelectSingleNode("ESECConfiguration/Users/User[@name=" + PendingAlerts.XPathLiteral(username) + "]");
				if (userNode == null)
				{
					result = -1;
				}
				else
				{
					XmlNode messageNode = this.m_xmlDoc.SelectSingleNode("ESECConfiguration/Users/User[@name=" + PendingAlerts.XPathLiteral(username) + "]/Message[@internalId=" + PendingAlerts.XPathLiteral(messageId) + "]");
					if (messageNode == null)
					{
						result = -2;
					}
					else
					{
						userNode.RemoveChild(messageNode);
						result = 1;
					}
				}
			}
			catch (Exception ex)
			{
				GFILog.LogEntry(GFILogType.Error, "Error removing message from user: " + ex.Message);
				result = -3;
			}
			finally
			{
				if (this.havingMutex)
				{
					PendingAlerts.mutex.ReleaseMutex();
					this.havingMutex = false;
				}
			}
			return result;
		}
		/// <summary>
		/// Returns 1 with the cursor on the first event, or -1 when there are none or on error.
		/// </summary>
		public int GetFirstEventNode()
		{
			int result;
			try
			{
				if (this.EventsCount < 1L)
				{
					result = -1;
				}
				else
				{
					this.eventIndex = 0;
					this.m_currEvent = this.eventNodes[0];
					result = 1;
				}
			}
			catch (Exception ex)
			{
				GFILog.LogError("Unable to get the first event: " + ex.Message);
				result = -1;
			}
			return result;
		}
		/// <summary>
		/// Like GetNextUserNode, this reselects the list through EventsCount on every call, so the
		/// index applies to the current list.
		/// </summary>
		public int GetNextEventNode()
		{
			int result;
			try
			{
				if (++this.eventIndex >= this.EventsCount)
				{
					result = -1;
				}
				else
				{
					this.m_currEvent = this.eventNodes[this.eventIndex];
					result = 1;
				}
			}
			catch (Exception ex)
			{
				GFILog.LogError("Unable to get the next event: " + ex.Message);
				result = -1;
			}
			return result;
		}
		/// <summary>
		/// Returns 1 and moves the event cursor on a match; returns -1 when not found or on error,
		/// leaving the cursor unchanged.
		/// </summary>
		public int GoToEventNode(string internalId)
		{
			int result;
			try
			{
				if (!this.havingMutex)
				{
					PendingAlerts.mutex.WaitOne();
					this.havingMutex = true;
				}
				XmlNode xmlNode = this.m_xmlDoc.SelectSingleNode("ESECConfiguration/Events/Event[@internalId=" + PendingAlerts.XPathLiteral(internalId) + "]");
				if (xmlNode == null)
				{
					result = -1;
				}
				else
				{
					this.m_currEvent = xmlNode;
					result = 1;
				}
			}
			catch (Exception ex)
			{
				GFILog.LogError("Error selecting event node {0}: " + ex.Message, internalId);
				result = -1;
			}
			finally
			{
				if (this.havingMutex)
				{
					PendingAlerts.mutex.ReleaseMutex();
					this.havingMutex = false;
				}
			}
			return result;
		}
		/// <summary>
		/// Returns 1 when the event is added, 0 when the id already exists, and -1 on error; the
		/// change stays in memory until Save.
		/// </summary>
		public int AddEvent(string internalId)
		{
			int result;
			try
			{
				if (!this.havingMutex)
				{
					PendingAlerts.mutex.WaitOne();
					this.havingMutex = true;
				}
				XmlNode xmlNode = this.m_xmlDoc.SelectSingleNode("ESECConfiguration/Events/Event[@internalId=" + PendingAlerts.XPathLiteral(internalId) + "]");
				if (xmlNode != null)
				{
					GFILog.LogEntry(GFILogType.Warning, "Event already exists!");
					result = 0;
				}
				else
				{
					XmlElement xmlElement = this.m_xmlDoc.CreateElement("Event");
					XmlAttribute xmlAttribute = this.m_xmlDoc.CreateAttribute("internalId");
					xmlAttribute.Value = internalId;
					xmlElement.Attributes.Append(xmlAttribute);
					this.m_xmlDoc.SelectSingleNode("ESECConfiguration/Events").AppendChild(xmlElement);
					result = 1;
				}
			}
			catch (Exception ex)
			{
				GFILog.LogEntry(GFILogType.Error, "Error adding new event: " + ex.Message);
				result = -1;
			}
			finally
			{
				if (this.havingMutex)
				{
					PendingAlerts.mutex.ReleaseMutex();
					this.havingMutex = false;
				}
			}
			return result;
		}
		/// <summary>
		/// Returns "" when there is no current event, but null when the attribute is missing or on
		/// error. An attribute present with an empty value also gives "", so "" can mean either no
		/// current event or an empty value.
		/// </summary>
		public string GetEventProperty(string attrName)
		{
			string result;
			try
			{
				if (!this.havingMutex)
				{
					PendingAlerts.mutex.WaitOne();
					this.havingMutex = true;
				}
				if (this.m_currEvent == null)
				{
					result = "";
				}
				else
				{
					XmlAttribute xmlAttribute = this.m_currEvent.Attributes[attrName];
					if (xmlAttribute == null)
					{
						result = null;
					}
					else
					{
						result = xmlAttribute.Value;
					}
				}
			}
			catch (Exception ex)
			{
				GFILog.LogError("Error getting event property: " + ex.Message);
				result = null;
			}
			finally
			{
				if (this.havingMutex)
				{
					PendingAlerts.mutex.ReleaseMutex();
					this.havingMutex = false;
				}
			}
			return result;
		}
		/// <summary>
		/// Overwrites an existing attribute or appends a new one. It returns -1 when there is no
		/// current event or on error, such as an invalid attribute name, and the change stays in
		/// memory until Save.
		/// </summary>
		public int SetEventProperty(string attrName, string attrValue)
		{
			int result;
			try
			{
				if (!this.havingMutex)
				{
					PendingAlerts.mutex.WaitOne();
					this.havingMutex = true;
				}
				if (this.m_currEvent == null)
				{
					result = -1;
				}
				else
				{
					XmlAttribute xmlAttribute = this.m_currEvent.Attributes[attrName];
					if (xmlAttribute == null)
					{
						xmlAttribute = this.m_xmlDoc.CreateAttribute(attrName);
						this.m_currEvent.Attributes.Append(xmlAttribute);
					}
					xmlAttribute.Value = attrValue;
					result = 1;
				}
			}
			catch (Exception ex)
			{
				GFILog.LogEntry(GFILogType.Error, "Error setting event property: " + ex.Message);
				result = -1;
			}
			finally
			{
				if (this.havingMutex)
				{
					PendingAlerts.mutex.ReleaseMutex();
					this.havingMutex = false;
				}
			}
			return result;
		}
		/// <summary>
		/// Returns 1 when the event is removed and -1 when it is not found or on error; nothing is
		/// written until Save.
		/// </summary>
		public int RemoveEvent(string internalId)
		{
			int result;
			try
			{
				if (!this.havingMutex)
				{
					PendingAlerts.mutex.WaitOne();
					this.havingMutex = true;
				}
				XmlNode xmlNode = this.m_xmlDoc.SelectSingleNode("ESECConfiguration/Events/Event[@internalId=" + PendingAlerts.XPathLiteral(internalId) + "]");
				if (xmlNode == null)
				{
					result = -1;
				}
				else
				{
					xmlNode.ParentNode.RemoveChild(xmlNode);
					result = 1;
				}
			}
			catch (Exception ex)
			{
				GFILog.LogEntry(GFILogType.Error, "Error removing event {0}: " + ex.Message, internalId);
				result = -1;
			}
			finally
			{
				if (this.havingMutex)
				{
					PendingAlerts.mutex.ReleaseMutex();
					this.havingMutex = false;
				}
			}
			return result;
		}
		/// <summary>
		/// Returns 1 after writing, or -1 if the file changed on disk since lastRead or the write
		/// fails. For example, if this instance read at minute 0 and another process saved at
		/// minute 2, the write time exceeds lastRead and Save gives -1. After WaitOne reloads,
		/// lastRead is later than the write time and Save succeeds.
		/// </summary>
		public int Save()
		{
			int result;
			try
			{
				if (!this.havingMutex)
				{
					PendingAlerts.mutex.WaitOne();
					this.havingMutex = true;
				}
				// A file saved by another process since this instance read it is not written over;
				// WaitOne reads it again, so the changes can be made anew under the lock.
				if (this.lastRead < new System.IO.FileInfo(Config.AlertsXml).LastWriteTime.ToOADate())
				{
					throw new InvalidOperationException("the file was saved by another process since it was read");
				}
				this.m_xmlDoc.Save(Config.AlertsXml);
				// Set after the write, so the file's own new write time, which is at or before
				// this moment, does not trip the check on this instance's next Save.
				this.lastRead = DateTime.Now.ToOADate();
				result = 1;
			}
			catch (Exception ex)
			{
				GFILog.LogEntry(GFILogType.Error, "Error saving xml: " + ex.Message);
				result = -1;
			}
			finally
			{
				if (this.havingMutex)
				{
					PendingAlerts.mutex.ReleaseMutex();
					this.havingMutex = false;
				}
			}
			return result;
		}
	}
}
