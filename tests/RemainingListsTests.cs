/*
 * Checks the list-keeping classes through their First and Next cursor methods. Each test fills an
 * instance, walks it, then builds a fresh instance to see what reached the file. The end of a walk
 * is null, or for NotifyMsgs a message whose MessageId is null. Some tests delete or overwrite a
 * data file first, to show how a class starts from a missing or unreadable file. NotifyMsgs is
 * also checked across instances sharing one file, where Reload and the file's write time decide
 * what each instance sees.
 */
using System;
using System.IO;
using CymeVio;
using CymeVio.NotifyMsgs;
using Xunit;

namespace Security.Tests
{
    // The classes that keep a list in their file: agent logs, update history, notifications,
    // content templates and the activity log's preferences.
    public class RemainingListsTests
    {
        /// <summary>
        /// Builds an agent log entry with only LogData set, the one field these tests compare.
        /// </summary>
        private static AgentLogsEntry Log(string text)
        {
            return new AgentLogsEntry { LogData = text };
        }

        [Fact]
        public void AgentLogsAreQueuedWalkedRemovedAndSaved()
        {
            using (new DataFolder())
            {
                DatabaseLogs logs = new DatabaseLogs();
                // An empty list gives null from GetFirstAgentLog and false from RemoveAgentLog,
                // since there is no current entry to remove.
                Assert.Null(logs.GetFirstAgentLog());
                Assert.False(logs.RemoveAgentLog());
                foreach (string text in new[] { "a", "b", "c" })
                    Assert.True(logs.AddAgentLog(Log(text)));

                Assert.Equal("a", logs.GetFirstAgentLog().LogData);
                Assert.Equal("b", logs.GetNextAgentLog().LogData);
                // RemoveAgentLog drops the current entry, b, the one GetNextAgentLog returned
                // last. Save then writes the list, and the fresh instance reads a followed by c.
                Assert.True(logs.RemoveAgentLog());
                logs.Save();

                DatabaseLogs again = new DatabaseLogs();
                Assert.Equal("a", again.GetFirstAgentLog().LogData);
                Assert.Equal("c", again.GetNextAgentLog().LogData);
                Assert.Null(again.GetNextAgentLog());
            }
        }

        [Fact]
        public void RemovingTheCurrentEntryInAWalkGoesOnToTheNext()
        {
            using (new DataFolder())
            {
                DatabaseLogs logs = new DatabaseLogs();
                foreach (string text in new[] { "x", "y", "z" })
                    logs.AddAgentLog(Log(text));
                string handled = "";
                // Removing the current entry inside the loop skips nothing: GetNextAgentLog still
                // returns the entry after the removed one, so x, y and z are all handled and the
                // list ends empty.
                for (AgentLogsEntry log = logs.GetFirstAgentLog(); log != null; log = logs.GetNextAgentLog())
                {
                    handled += log.LogData;
                    Assert.True(logs.RemoveAgentLog());
                }
                Assert.Equal("xyz", handled);
                Assert.Null(logs.GetFirstAgentLog());

                NotifyMsgs msgs = new NotifyMsgs();
                foreach (string id in new[] { "L1", "L2", "L3" })
                    msgs.AddNewMessage(new ErrorMessage("E_service", MessageType.Information, id));
                // NotifyMsgs behaves the same way. Deleting the current message during the walk
                // still reaches every message, and a fresh instance then finds the file empty
                // without any save call.
                for (ErrorMessage msg = msgs.GetFirstMsg(); msg.MessageId != null; msg = msgs.GetNextMsg())
                    msgs.DeleteMessage();
                Assert.Null(new NotifyMsgs().GetFirstMsg().MessageId);
            }
        }

        [Fact]
        public void MissingAgentLogFileIsCreatedEmpty()
        {
            using (DataFolder data = new DataFolder())
            {
                // Once the file is deleted, constructing DatabaseLogs gives an empty list and
                // writes a new file at that path.
                File.Delete(data.File("msgstorage.xml"));
                Assert.Null(new DatabaseLogs().GetFirstAgentLog());
                Assert.True(File.Exists(data.File("msgstorage.xml")));
            }
        }

        /// <summary>
        /// Builds a history entry with every field set, so the round trip can check a date and the
        /// Notified flag as well as the name.
        /// </summary>
        private static UpdateHistoryEntry Update(string name)
        {
            return new UpdateHistoryEntry { Name = name, PatchNumber = "1", DateReleased = new DateTime(2024, 1, 2),
                DateInstalled = new DateTime(2024, 1, 3), Description = "fixes", Notified = true };
        }

        [Fact]
        public void UpdatesAreAddedToTheHistoryAndReadBack()
        {
            using (new DataFolder())
            {
                UpdateHistory history = new UpdateHistory();
                Assert.Null(history.GetFirstUpdate());
                history.AddUpdateToHistory(Update("first"));
                history.AddUpdateToHistory(Update("second"));
                history.Save();

                UpdateHistory again = new UpdateHistory();
                UpdateHistoryEntry first = again.GetFirstUpdate();
                Assert.Equal("first", first.Name);
                Assert.Equal(new DateTime(2024, 1, 3), first.DateInstalled);
                Assert.True(first.Notified);
                Assert.Equal("second", again.GetNextUpdate().Name);
                Assert.Null(again.GetNextUpdate());
            }
        }

        [Fact]
        public void WithoutAHistoryFileTheHistoryStartsEmpty()
        {
            using (DataFolder data = new DataFolder())
            {
                // With no history file the instance starts empty, and Save writes the file so that
                // a new instance reads the entry back.
                File.Delete(data.File("updatehistory.xml"));
                UpdateHistory history = new UpdateHistory();
                Assert.Null(history.GetFirstUpdate());
                history.AddUpdateToHistory(Update("first"));
                history.Save();
                Assert.Equal("first", new UpdateHistory().GetFirstUpdate().Name);
            }
        }

        [Fact]
        public void NotificationsAreAddedWalkedAndDeleted()
        {
            using (DataFolder data = new DataFolder())
            {
                NotifyMsgs msgs = new NotifyMsgs();
                // On an empty list GetFirstMsg returns a message object whose MessageId is null,
                // not a null reference.
                Assert.Null(msgs.GetFirstMsg().MessageId);
                // The four-argument constructor puts its last argument in Parameters. The message
                // is kept so its timestamp can be compared after the round trip.
                ErrorMessage added = new ErrorMessage("E_service", MessageType.Warning, "2", "PC01");
                msgs.AddNewMessage(added);
                for (int i = 3; i <= 6; i++)
                    msgs.AddNewMessage(new ErrorMessage("E_service", MessageType.Information, i.ToString()));

                ErrorMessage first = msgs.GetFirstMsg();
                Assert.Equal("2", first.MessageId);
                Assert.Equal(MessageType.Warning, first.MessageType);
                Assert.Equal("E_service", first.ModuleName);
                Assert.Equal("PC01", first.Parameters);
                // TimeStamp is compared as a number rounded to six decimal places, so differences
                // beyond that precision are allowed.
                Assert.Equal(added.TimeStamp, first.TimeStamp, 6);
                Assert.Equal("3", msgs.GetNextMsg().MessageId);
                // DeleteMessage removes the current message, 3, and reaches the file at once, as
                // the next instance built from the file no longer sees it.
                msgs.DeleteMessage();

                // Another instance sees the file as this one left it.
                NotifyMsgs other = new NotifyMsgs();
                Assert.Equal("2", other.GetFirstMsg().MessageId);
                Assert.Equal("4", other.GetNextMsg().MessageId);
                // DeleteFirstNMessages(2) drops 2 and 4, which leaves 5 and 6, and the add appends
                // 7 after them.
                other.DeleteFirstNMessages(2);
                other.AddNewMessage(new ErrorMessage("E_service", MessageType.Error, "7"));

                // msgs still holds its earlier copy of the list until Reload reads the file that
                // other changed.
                msgs.Reload();
                Assert.Equal("5", msgs.GetFirstMsg().MessageId);
                Assert.Equal("6", msgs.GetNextMsg().MessageId);
                Assert.Equal(MessageType.Error, msgs.GetNextMsg().MessageType);
                Assert.Null(msgs.GetNextMsg().MessageId);

                // Asking to delete 10 messages when only 3 exist simply empties the list.
                msgs.DeleteFirstNMessages(10);
                Assert.Null(msgs.GetFirstMsg().MessageId);
                msgs.AddNewMessage(added);
                // DeleteAllMessages empties the file as well, as a fresh instance shows.
                msgs.DeleteAllMessages();
                Assert.Null(new NotifyMsgs().GetFirstMsg().MessageId);

                // An add keeps what another instance added since this one read the file.
                NotifyMsgs late = new NotifyMsgs();
                msgs.AddNewMessage(new ErrorMessage("E_service", MessageType.Information, "8"));
                // Moving the write time ahead makes the file newer than it was when late read it.
                // late's add then keeps the 8 written meanwhile and appends 9 after it.
                File.SetLastWriteTime(data.File("notify.xml"), DateTime.Now.AddMinutes(1));
                late.AddNewMessage(new ErrorMessage("E_service", MessageType.Information, "9"));
                NotifyMsgs all = new NotifyMsgs();
                Assert.Equal("8", all.GetFirstMsg().MessageId);
                Assert.Equal("9", all.GetNextMsg().MessageId);
            }
        }

        [Fact]
        public void ContentTemplatesAreSavedAndLoaded()
        {
            using (new DataFolder())
            {
                // ContentTemplates keeps its list in static state. Load replaces Templates from
                // the file, and Save writes whatever the list holds.
                ContentTemplates.Load();
                Assert.Empty(ContentTemplates.Templates);
                Guid id = Guid.NewGuid();
                ContentTemplates.Templates.Add(new ContentTemplates.Template
                {
                    Id = id, Name = "Cards", Description = "card numbers",
                    Type = ContentTemplates.TemplateType.Dictionary, Value = "visa\nmastercard"
                });
                ContentTemplates.Save();

                // Nulling the list makes the checks below come from what Load reads, not from the
                // object added above.
                ContentTemplates.Templates = null;
                ContentTemplates.Load();
                ContentTemplates.Template loaded = Assert.Single(ContentTemplates.Templates);
                Assert.Equal(id, loaded.Id);
                Assert.Equal("Cards", loaded.Name);
                Assert.Equal("card numbers", loaded.Description);
                Assert.Equal(ContentTemplates.TemplateType.Dictionary, loaded.Type);
                Assert.Equal("visa\nmastercard", loaded.Value);

                // A template that cannot be written leaves the file as it was.
                ContentTemplates.Templates.Add(new ContentTemplates.Template { Id = Guid.NewGuid() });
                ContentTemplates.Save();
                ContentTemplates.Load();
                // Load replaces the list in memory, so the unwritable template, which existed only
                // there, is gone as well.
                Assert.Equal("Cards", Assert.Single(ContentTemplates.Templates).Name);
            }
        }

        [Fact]
        public void ActivityLogPreferencesAreSavedAndLoaded()
        {
            using (DataFolder data = new DataFolder())
            {
                // Load is a static factory. With no saved preferences it returns empty, non-null
                // lists that entries can be added to directly.
                ActivityLogConfigurations config = ActivityLogConfigurations.Load();
                Assert.Empty(config.ColumnsInformation);
                config.ColumnsInformation.Add(new ColumnInfo("computer", "Computer", 2, true, 120));
                config.ApplicationsInfo.Add(new ApplicationInfo("notepad.exe", "Notepad"));
                Assert.True(config.Save());

                ActivityLogConfigurations again = ActivityLogConfigurations.Load();
                ColumnInfo column = Assert.Single(again.ColumnsInformation);
                // The ColumnInfo constructor arguments land in ColumnID, DisplayName,
                // DisplayIndex, Visible and Width in that order, and the joined string checks all
                // five in one assertion.
                Assert.Equal("computer Computer 2 True 120",
                    string.Join(" ", column.ColumnID, column.DisplayName, column.DisplayIndex, column.Visible, column.Width));
                Assert.Equal("Notepad", Assert.Single(again.ApplicationsInfo).DisplayName);

                // A file that is not XML does not throw; Load falls back to empty preferences.
                File.WriteAllText(data.File("activitylog.xml"), "not xml");
                Assert.Empty(ActivityLogConfigurations.Load().ColumnsInformation);
            }
        }
    }
}
