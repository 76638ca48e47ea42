/*
 * Keeps notification messages in a shared XML file, with one Message element per entry under a
 * Messages element whose attributes hold module, timestamp, type, id and parameters. ErrorMessage
 * is the in-memory form of one entry. NotifyMsgs loads the file when constructed, then lets a
 * caller walk the entries with GetFirstMsg followed by repeated GetNextMsg. It can also delete the
 * current entry, the leading entries or all entries, and append new ones. Every public method
 * except Reload does its work while holding a named mutex shared by all instances, and each
 * writing method saves the whole document back to the file.
 */
using System;
using System.Xml;

using System.IO;
using GfiLogging;


namespace CymeVio.NotifyMsgs
{
	[Serializable]
	public struct ErrorMessage
	{
		public string ModuleName;
		/// <summary>
		/// Holds an OLE Automation date: whole days plus the time of day as a fraction, so 0.5 is
		/// twelve hours.
		/// </summary>
		public double TimeStamp;
		public MessageType MessageType;
		public string MessageId;
		public string Parameters;

		public ErrorMessage (string moduleName, MessageType messageType, string messageId)
		{
			ModuleName  = moduleName;
			TimeStamp	= DateTime.Now.ToOADate();
			MessageType = messageType;
			MessageId	= messageId;
			Parameters  = "";
		}

		public ErrorMessage (string moduleName, MessageType messageType, string messageId, string parameters)
		{
			ModuleName  = moduleName;
			TimeStamp	= DateTime.Now.ToOADate();
			MessageType = messageType;
			MessageId	= messageId;
			Parameters	= parameters; 
		}
	}

	public class NotifyMsgs
	{
		// The Xml document
		XmlDocument xmlDoc;				
		// The root node of the file
		string rootPath;				
		// Hold the nodes matching message tag
		XmlNodeList msgNodes;			
		// Last accessed message index
		int msgIndex;					
		// The time of last read
		double lastRead;
		// A mutex
		static MutexClass mutex;
		// true if acquired the mutex
		bool havingMutex;


		/// <summary>
		/// The constructor
		/// </summary>
		public NotifyMsgs()
		{
			try
			{
				xmlDoc = new XmlDocument();
				// With no resolver, loading does not fetch external DTDs or entities that the file
				// may reference.
				xmlDoc.XmlResolver = null;

				// Create the global named mutex. This mutex will serialize accesses to the file from different processes
				if (mutex == null) mutex = new MutexClass("Global\\ESEC_Crmi_NotifyMsgs");

				// Acuire the mutex to protect read access to the xml file
				havingMutex = false;
				// havingMutex becomes true only after WaitOne returns, so no release is attempted
				// for a wait that did not complete.
				mutex.WaitOne();
				havingMutex = true;
				Load();
				mutex.ReleaseMutex();
				havingMutex = false;

				// Every query and insert below builds its XPath from this path.
				rootPath = "ESECConfiguration/Messages";
			}
			catch(Exception e)
			{
				// Failures here are only logged, so the constructor never throws.
				GFILog.LogError("Internal error occurred: " + e.Message);
			}

		}


		/// <summary>
		/// Refreshes msgNodes as a side effect, so callers must call this before indexing msgNodes.
		/// </summary>
		private int MsgNodesCount()
		{
			msgNodes = xmlDoc.SelectNodes(rootPath + "/Message");
			return msgNodes.Count;
		}



		public ErrorMessage GetFirstMsg()
		{
			try
			{
				// Lock
				if (!havingMutex)
				{
					mutex.WaitOne();
					havingMutex = true;
				}

				if (MsgNodesCount() < 1)
				{
					// A default struct, with null strings and a zero timestamp, stands for "no
					// message".
					return new ErrorMessage();
				}

				msgIndex = 0;
				ErrorMessage message = new ErrorMessage();
				// If an attribute is missing, its indexer yields null and reading Value throws.
				// The catch below then returns a default struct.
				message.MessageId = msgNodes[msgIndex].Attributes["id"].Value;

				switch(msgNodes[msgIndex].Attributes["type"].Value)
				{
					case "Error":
					{
						message.MessageType = MessageType.Error;
						break;
					}
					case "Warning":
					{
						message.MessageType = MessageType.Warning;
						break;
					}
					case "Information":
					{
						message.MessageType = MessageType.Information;
						break;
					}
					default:
					{
						// An unknown type is only logged, and MessageType keeps its default value.
						GFILog.LogError("Unknown message type: {0}", msgNodes[msgIndex].Attributes["type"].Value);
						break;
					}
				}

				message.ModuleName = msgNodes[msgIndex].Attributes["module"].Value;
				message.Parameters = msgNodes[msgIndex].Attributes["parameters"].Value;
				message.TimeStamp = Utils.SafeConvertToDouble(msgNodes[msgIndex].Attributes["timestamp"].Value);

				return message;
			}
			catch(Exception e)
			{
				GFILog.LogError("Error getting the first message: " + e.Message);
				return new ErrorMessage();
			}
			finally
			{
				// Unlock
				if (havingMutex)
				{
					// This runs on the empty-list return and on exceptions as well, so the lock is
					// released on every exit path.
					mutex.ReleaseMutex();
					havingMutex = false;
				}
			}
		}





		/// <summary>
		/// Moves the cursor one entry forward. If GetFirstMsg was never called, msgIndex starts at
		/// 0, so the first call returns the entry at index 1.
		/// </summary>
		public ErrorMessage GetNextMsg()
		{
			try
			{
				// Lock
				if (!havingMutex)
				{
					mutex.WaitOne();
					havingMutex = true;
				}

				// msgIndex is incremented before MsgNodesCount refreshes msgNodes, so the lookup
				// below uses the fresh list. Example: with 2 entries, after GetFirstMsg the calls
				// give index 1 and then 2, and 2 returns a default struct. Later calls keep
				// incrementing and keep returning a default struct.
				if (((++msgIndex) >= MsgNodesCount()))
				{
					return new ErrorMessage();
				}

			
				ErrorMessage message = new ErrorMessage();
				message.MessageId = msgNodes[msgIndex].Attributes["id"].Value;

				switch(msgNodes[msgIndex].Attributes["type"].Value)
				{
					case "Error":
					{
						message.MessageType = MessageType.Error;
						break;
					}
					case "Warning":
					{
						message.MessageType = MessageType.Warning;
						break;
					}
					case "Information":
					{
						message.MessageType = MessageType.Information;
						break;
					}
					default:
					{
						GFILog.LogError("Unknown message type: {0}", msgNodes[msgIndex].Attributes["type"].Value);
						break;
					}
				}

				message.ModuleName = msgNodes[msgIndex].Attributes["module"].Value;
				message.Parameters = msgNodes[msgIndex].Attributes["parameters"].Value;
				message.TimeStamp = Utils.SafeConvertToDouble(msgNodes[msgIndex].Attributes["timestamp"].Value);

				return message;
			}
			catch(Exception e)
			{
				GFILog.LogError("Error getting the next message: " + e.Message);
				return new ErrorMessage();
			}
			finally
			{
				// Unlock
				if (havingMutex)
				{
					mutex.ReleaseMutex();
					havingMutex = false;
				}
			}

		}


		public void AddNewMessage (ErrorMessage message)
		{
			try
			{
				// Lock
				if (!havingMutex)
				{
					mutex.WaitOne();
					havingMutex = true;
				}
				// Take in what other processes have written since the last read
				Reload();

				XmlElement tempNode = xmlDoc.CreateElement("Message");
				XmlAttribute tempAttribute;

				tempAttribute = xmlDoc.CreateAttribute("module");
				tempAttribute.Value = message.ModuleName;
				tempNode.Attributes.Append(tempAttribute);

				tempAttribute = xmlDoc.CreateAttribute("timestamp");
				// double.ToString uses the current culture's number format.
				tempAttribute.Value = message.TimeStamp.ToString();
				tempNode.Attributes.Append(tempAttribute);

				tempAttribute = xmlDoc.CreateAttribute("type");
				switch(message.MessageType)
				{
					case MessageType.Information:
					{
						tempAttribute.Value = "Information";
						break;
					}
					case MessageType.Warning:
					{
						tempAttribute.Value = "Warning";
						break;
					}
					case MessageType.Error:
					{
						tempAttribute.Value = "Error";
						break;
					}
					default:
					{
						GFILog.LogError("Unknown message type: {0}", message.MessageType.ToString());
						break;
					}
				}
				tempNode.Attributes.Append(tempAttribute);

				tempAttribute = xmlDoc.CreateAttribute("id");
				tempAttribute.Value = message.MessageId;
				tempNode.Attributes.Append(tempAttribute);

				tempAttribute = xmlDoc.CreateAttribute("parameters");
				tempAttribute.Value = message.Parameters;
				tempNode.Attributes.Append(tempAttribute);

				// If the root path is missing, this throws. The error is logged and nothing is
				// saved.
				xmlDoc.SelectSingleNode(rootPath).AppendChild(tempNode);

				xmlDoc.Save(Config.NotifyXml);
				// lastRead is set after Save, so the file's new write time is not later than
				// lastRead and the next Reload skips re-reading this instance's own write.
				lastRead = DateTime.Now.ToOADate();
			}
			catch(Exception e)
			{
				GFILog.LogError("Error adding a new message: " + e.Message);
			}
			finally
			{
				try
				{
					// Unlock

					if (havingMutex)
					{
						mutex.ReleaseMutex();
						havingMutex = false;
					}
				}
				catch (Exception e)
				{
					// A failed release is logged rather than rethrown, so callers never see an
					// exception from this method.
					GFILog.LogEntry(GFILogType.Error, "Error releasing mutex :" + e.Message);
				}
			}
		}






		public void DeleteAllMessages()
		{
			try
			{					
				// Lock
				if (!havingMutex)
				{
					mutex.WaitOne();
					havingMutex = true;
				}

				XmlNode messagesNode = xmlDoc.SelectSingleNode(rootPath);
				while (messagesNode.FirstChild != null) messagesNode.RemoveChild(messagesNode.FirstChild);

				xmlDoc.Save(Config.NotifyXml);
			}
			catch(Exception e)
			{
				GFILog.LogEntry(GFILogType.Error, "Unable to delete all messages: " +e.Message);
			}
			finally
			{
				try
				{
					// Unlock
					if (havingMutex)
					{
						mutex.ReleaseMutex();
						havingMutex = false;
					}
				}
				catch (Exception e)
				{
					GFILog.LogEntry(GFILogType.Error, "Error releasing mutex :" + e.Message);
				}
			}

		}

	  

		/// <summary>
		/// Removes the entry at msgIndex, which is the one most recently returned by GetFirstMsg or
		/// GetNextMsg.
		/// </summary>
		public void DeleteMessage()
		{
			try
			{
				// Lock
				if (!havingMutex)
				{
					mutex.WaitOne();
					havingMutex = true;
				}


				XmlNodeList messageNodes = xmlDoc.SelectNodes(rootPath + "/Message");
				messageNodes[msgIndex].ParentNode.RemoveChild(messageNodes[msgIndex]);
				// Stepping back makes the next GetNextMsg land on the entry that shifted into the
				// freed slot. Example: deleting at index 2 leaves msgIndex at 1, and GetNextMsg
				// then returns the old index 3 entry, which is now at 2.
				msgIndex--;
				xmlDoc.Save(Config.NotifyXml);
			}
			catch(Exception e)
			{
				GFILog.LogEntry(GFILogType.Error, "Error deleting current message: " + e.Message);
			}
			finally
			{
				try
				{
					// Unlock
					if (havingMutex)
					{
						mutex.ReleaseMutex();
						havingMutex = false;
					}
				}
				catch (Exception e)
				{
					GFILog.LogEntry(GFILogType.Error, "Error releasing mutex :" + e.Message);
				}
			}
		}

		public void DeleteFirstNMessages(int n)
		{
			try
			{
				// Zero or a negative count returns before locking, and the finally block sees
				// havingMutex false.
				if (n <= 0)
				{
					return;
				}

				// Lock
				if (!havingMutex)
				{
					mutex.WaitOne();
					havingMutex = true;
				}
				Reload();
					
				XmlNode messagesNode = xmlDoc.SelectSingleNode(rootPath);
				XmlNodeList messageNodes = messagesNode.SelectNodes("Message");
				// Clamps to the available count. Example: n = 5 with 3 entries removes 3.
				if (messageNodes.Count < n) n = messageNodes.Count;
				for (int i = 0; i < n; i++)
				{
					// Each removal shifts the list, so the first remaining Message is always the
					// next one to remove.
					XmlNode firstMessage = messagesNode.SelectSingleNode("Message");
					messagesNode.RemoveChild(firstMessage);
				}
	
				xmlDoc.Save(Config.NotifyXml);
			}
			catch(Exception e)
			{
				// If the failure happens after the clamp, the logged count is the clamped n.
				GFILog.LogEntry(GFILogType.Error, "Error deleting first {0} messages: " +e.Message, n.ToString());
			}
			finally
			{
				try
				{
					// Unlock
					if (havingMutex)
					{
						mutex.ReleaseMutex();
						havingMutex = false;
					}
				}
				catch (Exception e)
				{
					GFILog.LogEntry(GFILogType.Error, "Error releasing mutex :" + e.Message);
				}
			}
		}



		private void Load ()
		{
			try
			{
				xmlDoc.Load(Config.NotifyXml);
				// lastRead advances only when the load succeeds.
				lastRead = DateTime.Now.ToOADate();
			}
			catch(Exception e)
			{
				GFILog.LogError("Error loading NotifyMsgs xml file: " + e.Message);
			}
		}



		/// <summary>
		/// Re-reads the file only when it was written after the last read. Example: if lastRead is
		/// 100.25 and the write time converts to 100.5, Load runs. Reload takes no lock itself, and
		/// AddNewMessage and DeleteFirstNMessages call it while holding the mutex.
		/// </summary>
		public void Reload()
		{
			try
			{
				FileInfo notifyXmlInfo = new FileInfo(Config.NotifyXml);
				if (lastRead < notifyXmlInfo.LastWriteTime.ToOADate())
				{
					Load();
				}
			}
			catch (Exception e)
			{
				GFILog.LogError("Error reloading NotifyMsgs xml file: " + e.Message);
			}
		}




	} // end of NotifyMsgs class def
}
