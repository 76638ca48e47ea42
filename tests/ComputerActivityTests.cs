/*
 * Checks that ComputerActivityHistory keeps its entries in order, persists inserts and deletions
 * made between Begin and Commit, and that a walk with GetFirstActivity and GetNextActivity ends
 * with null.
 */
using System.Collections.Generic;
using CymeVio;
using Xunit;

namespace Security.Tests
{
    public class ComputerActivityTests
    {
        private static List<string> Messages(ComputerActivityHistory history)
        {
            List<string> messages = new List<string>();
            for (ComputerActivityEntry e = history.GetFirstActivity(); e != null; e = history.GetNextActivity())
                messages.Add(e.ActivityMessage);
            return messages;
        }

        private static ComputerActivityHistory WithEntries(params string[] messages)
        {
            ComputerActivityHistory history = new ComputerActivityHistory();
            history.Begin();
            for (int i = 0; i < messages.Length; i++)
                Assert.True(history.InsertEntry(new ComputerActivityEntry(messages[i], 40000.5 + i)));
            history.Commit();
            // A fresh instance is returned, so each test works on what Commit saved and not on the
            // writer's memory.
            return new ComputerActivityHistory();
        }

        [Fact]
        public void ActivityIsInsertedCountedWalkedAndDeleted()
        {
            using (new DataFolder())
            {
                ComputerActivityHistory history = WithEntries("m1", "m2", "m3", "m4");
                Assert.Equal(4, history.ActivityCount());
                Assert.Equal(40000.5, history.GetFirstActivity().ActivityDate);
                Assert.Equal(new[] { "m1", "m2", "m3", "m4" }, Messages(history));

                history.Begin();
                history.DeleteFirstNEntries(3);
                // The deletion is already seen by the same instance before Commit.
                Assert.Equal(new[] { "m4" }, Messages(history));
                history.Commit();
                Assert.Equal(new[] { "m4" }, Messages(new ComputerActivityHistory()));

                history.Begin();
                history.DeleteAllEntries();
                Assert.Equal(0, history.ActivityCount());
                history.Commit();
                Assert.Equal(0, new ComputerActivityHistory().ActivityCount());
            }
        }

        [Fact]
        public void DeletingInAWalkRemovesTheEntriesTheWalkIsOn()
        {
            using (new DataFolder())
            {
                ComputerActivityHistory history = WithEntries("m1", "m2", "m3", "m4");
                history.Begin();
                // m2 and m3 are next to each other, so DeleteEntry on m2 must leave the walk able
                // to reach m3 and delete it too.
                for (ComputerActivityEntry e = history.GetFirstActivity(); e != null; e = history.GetNextActivity())
                    if (e.ActivityMessage == "m2" || e.ActivityMessage == "m3")
                        history.DeleteEntry();
                history.Commit();
                Assert.Equal(new[] { "m1", "m4" }, Messages(new ComputerActivityHistory()));
            }
        }
    }
}
