/*
 * Tests for the pending-alerts store, which reports results as int codes: 1 for done, 0 for a user
 * already present, -1 for an unknown user, the end of a walk or a refused save, and -2 for a
 * duplicate or missing message. Changes are saved only by Save. The second test takes the named
 * mutex Global\ESEC_CRMI_Alerts across several calls and shows that a save made without it fails
 * when another instance has written the file since.
 */
using System;
using System.Threading;
using CymeVio;
using Xunit;

namespace Security.Tests
{
    public class PendingAlertsTests
    {
        [Fact]
        public void UsersMessagesAndEventsAreKeptAndSaved()
        {
            using (new DataFolder())
            {
                PendingAlerts alerts = new PendingAlerts();
                Assert.Equal(1, alerts.AddUser("alice"));
                // Adding alice again returns 0, not an error code.
                Assert.Equal(0, alerts.AddUser("alice"));
                Assert.Equal(1, alerts.AddUser("bob"));
                Assert.Equal(1, alerts.AddMessage("alice", "11"));
                // The same message ID for the same user gives -2, and a user who was never added
                // gives -1.
                Assert.Equal(-2, alerts.AddMessage("alice", "11"));
                Assert.Equal(-1, alerts.AddMessage("carol", "11"));
                Assert.Equal(1, alerts.AddMessage("alice", "12"));
                Assert.Equal(1, alerts.AddEvent("11"));
                Assert.Equal(1, alerts.AddEvent("12"));
                // Makes event 12 current, so that SetEventProperty sets its type.
                Assert.Equal(1, alerts.GoToEventNode("12"));
                Assert.Equal(1, alerts.SetEventProperty("type", "3"));
                Assert.Equal(1, alerts.Save());

                PendingAlerts again = new PendingAlerts();
                Assert.Equal(2, again.UsersCount);
                Assert.Equal("alice", again.GetFirstUserNode());
                Assert.Equal(new[] { "11", "12" }, again.GetUserMessageIDs());
                Assert.Equal("bob", again.GetNextUserNode());
                // GetUserMessageIDs returns null for bob, who has no messages, rather than an
                // empty array.
                Assert.Null(again.GetUserMessageIDs());
                // Past the last user the walk returns an empty string, not null.
                Assert.Equal("", again.GetNextUserNode());
                Assert.Equal(1, again.GetFirstEventNode());
                // Event 11 never got a type, so its property reads as null.
                Assert.Null(again.GetEventProperty("type"));
                Assert.Equal(1, again.GetNextEventNode());
                Assert.Equal("3", again.GetEventProperty("type"));
                // The event walk returns 1 for each node and -1 once it passes the last one.
                Assert.Equal(-1, again.GetNextEventNode());

                Assert.Equal(1, again.RemoveMessage("alice", "11"));
                // Removing a message that is already gone gives -2.
                Assert.Equal(-2, again.RemoveMessage("alice", "11"));
                Assert.Equal(1, again.RemoveEvent("11"));
                Assert.Equal(1, again.RemoveUser("bob"));
                // After bob is removed, moving to him gives -1.
                Assert.Equal(-1, again.GoToUserNode("bob"));
                Assert.Equal(1, again.GoToUserNode("alice"));
                Assert.Equal(new[] { "12" }, again.GetUserMessageIDs());
                Assert.Equal(1, again.Save());

                PendingAlerts third = new PendingAlerts();
                Assert.Equal(1, third.UsersCount);
                // What is left: alice with message 12, and event 12.
                Assert.Equal(1, third.EventsCount);
            }
        }

        [Fact]
        public void ACallersLockHoldsAcrossCallsUntilItsReleaseMutex()
        {
            using (new DataFolder())
            {
                PendingAlerts alerts = new PendingAlerts();
                // The lock taken here is held across the next calls; each call does not release
                // it.
                alerts.WaitOne();
                Assert.Equal(1, alerts.AddUser("alice"));
                Assert.Equal(1, alerts.AddMessage("alice", "11"));
                // While this thread holds the lock, another thread cannot take the named mutex.
                Assert.False(RemainingUtilitiesTests.FreeForAnotherThread("Global\\ESEC_CRMI_Alerts"));
                Assert.Equal(1, alerts.Save());
                alerts.ReleaseMutex();
                Assert.True(RemainingUtilitiesTests.FreeForAnotherThread("Global\\ESEC_CRMI_Alerts"));

                // A save does not write over what another instance saved since this one read the
                // file; under the lock, the file is read again and the save keeps both.
                PendingAlerts late = new PendingAlerts();
                // The pause gives alerts.Save a file time later than the time late read the file.
                Thread.Sleep(50);
                alerts.AddUser("bob");
                alerts.Save();
                Assert.Equal(1, late.AddUser("carol"));
                // late did not hold the lock, and the file changed after its read, so its save is
                // refused with -1.
                Assert.Equal(-1, late.Save());
                Assert.Equal(-1, late.RemoveUser("alice"));
                // The refused save left the file with alice and bob only.
                Assert.Equal(2, new PendingAlerts().UsersCount);
                late.WaitOne();
                // carol counts as new again, so taking the lock reread the file and dropped late's
                // unsaved change.
                Assert.Equal(1, late.AddUser("carol"));
                Assert.Equal(1, late.Save());
                late.ReleaseMutex();
                // Alice, bob and carol, so the save under the lock kept what alerts wrote.
                Assert.Equal(3, new PendingAlerts().UsersCount);
            }
        }
    }
}
