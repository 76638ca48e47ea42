/*
 * Tests for the deployment history, which is kept in deployment.xml inside a temporary DataFolder
 * copy. Entries added through one Deployment instance are read by new instances, walked with
 * GetFirstDeployment and GetNextDeployment, deleted by position, inside a walk or all at once, and
 * read again with Reload once Touch has moved the file's write time ahead. Other tests cover a
 * truncated or missing file and two writers sharing the named mutex Global\ESEC_CRMI_Deployment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CymeVio.DeploymentHistory;
using Xunit;

namespace Security.Tests
{
    public class DeploymentTests
    {
        private static DeploymentEntry Entry(string computer, StatusType status, DeploymentType type)
        {
            // The message is built from the computer name so that each entry's message can be
            // checked against its own entry; the date is stored as a double.
            return new DeploymentEntry { Computer = computer, StatusType = status, DeploymentType = type, DeploymentMessage = "done " + computer, DeploymentDate = 40000.25 };
        }

        /// <summary>
        /// Walks from the first entry until GetNextDeployment returns null and collects the names
        /// in the order the instance gives them.
        /// </summary>
        private static List<string> Computers(Deployment deployment)
        {
            List<string> computers = new List<string>();
            for (DeploymentEntry e = deployment.GetFirstDeployment(); e != null; e = deployment.GetNextDeployment())
                computers.Add(e.Computer);
            return computers;
        }

        // File times are coarse: mark the file as written after the instance read it.
        private static void Touch(DataFolder data)
        {
            // Setting the time a minute ahead keeps it later than the instance's read, however
            // coarse the stored file times are.
            File.SetLastWriteTime(data.File("deployment.xml"), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void DeploymentsAreInsertedWalkedDeletedAndReloaded()
        {
            using (DataFolder data = new DataFolder())
            {
                Deployment deployment = new Deployment();
                // The fresh copy of the Data folder holds no deployments.
                Assert.Equal(0, deployment.DeploymentCount());
                Assert.True(deployment.InsertEntry(Entry("PC1", StatusType.Information, DeploymentType.Install)));
                Assert.True(deployment.InsertEntry(Entry("PC2", StatusType.Error, DeploymentType.Uninstall)));
                Assert.True(deployment.InsertEntry(Entry("PC3", StatusType.Warning, DeploymentType.Update)));
                Assert.Equal(3, deployment.DeploymentCount());

                // A second instance sees all three entries, so each InsertEntry has already
                // written the file and no separate save is needed.
                Deployment again = new Deployment();
                DeploymentEntry second = again.GetFirstDeployment();
                // The first call stops on PC1 and the second moves to PC2, the entry that is
                // checked.
                second = again.GetNextDeployment();
                // Comparing two arrays checks all five fields in one assert, including the double
                // date after it has been written and read back.
                Assert.Equal(new object[] { "PC2", StatusType.Error, DeploymentType.Uninstall, "done PC2", 40000.25 },
                    new object[] { second.Computer, second.StatusType, second.DeploymentType, second.DeploymentMessage, second.DeploymentDate });

                // Deleting the first 1 entry removes PC1, so entries are kept in insertion order.
                again.DeleteFirstNEntries(1);
                Assert.Equal(new[] { "PC2", "PC3" }, Computers(again));
                // The first instance still holds its three entries; it only sees the deletion
                // after Touch and Reload.
                Touch(data);
                deployment.Reload();
                Assert.Equal(new[] { "PC2", "PC3" }, Computers(deployment));

                // DeleteAllEntries clears the count at once, and the reload shows that the file
                // was emptied as well.
                deployment.DeleteAllEntries();
                Assert.Equal(0, deployment.DeploymentCount());
                Touch(data);
                deployment.Reload();
                Assert.Equal(0, deployment.DeploymentCount());
            }
        }

        [Fact]
        public void DeletingInAWalkRemovesTheEntriesTheWalkIsOn()
        {
            using (new DataFolder())
            {
                Deployment deployment = new Deployment();
                foreach (string computer in new[] { "PC1", "PC2", "PC3", "PC4" })
                    deployment.InsertEntry(Entry(computer, StatusType.None, DeploymentType.Install));
                // When PC2 is deleted, the next GetNextDeployment must still reach PC3, or PC3
                // would survive the walk.
                for (DeploymentEntry e = deployment.GetFirstDeployment(); e != null; e = deployment.GetNextDeployment())
                    if (e.Computer == "PC2" || e.Computer == "PC3")
                        deployment.DeleteEntry();
                // A new instance reads the file, so each DeleteEntry has been written.
                Assert.Equal(new[] { "PC1", "PC4" }, Computers(new Deployment()));
            }
        }

        [Fact]
        public void ABrokenOrMissingFileIsRebuiltAndUsed()
        {
            using (DataFolder data = new DataFolder())
            {
                // Unclosed XML: the insert still returns true, so the broken file is replaced and
                // not fatal.
                File.WriteAllText(data.File("deployment.xml"), "<ESECConfiguration");
                Assert.True(new Deployment().InsertEntry(Entry("PC1", StatusType.None, DeploymentType.Install)));
                // With the file gone, PC1 goes with it and the rebuilt file holds only PC2.
                File.Delete(data.File("deployment.xml"));
                Assert.True(new Deployment().InsertEntry(Entry("PC2", StatusType.None, DeploymentType.Install)));
                Assert.Equal(new[] { "PC2" }, Computers(new Deployment()));
            }
        }

        [Fact]
        public void AnInsertKeepsWhatOthersWroteAndWaitsForTheNamedLockOutsideItsOwnLock()
        {
            using (DataFolder data = new DataFolder())
            {
                Deployment first = new Deployment();
                Deployment second = new Deployment();
                Assert.True(first.InsertEntry(Entry("PC1", StatusType.None, DeploymentType.Install)));
                Touch(data);
                // The second instance read the file before PC1 was added; keeping PC1 shows that
                // an insert rereads a file written after its own read.
                Assert.True(second.InsertEntry(Entry("PC2", StatusType.None, DeploymentType.Install)));
                Assert.Equal(new[] { "PC1", "PC2" }, Computers(new Deployment()));

                // One thread holds the named lock, as the class's other methods do, while another
                // thread inserts; the holder then deletes through the class and lets go.
                ManualResetEventSlim held = new ManualResetEventSlim();
                // The named mutex can be entered again by the thread that owns it, so
                // first.DeleteAllEntries can run while the holder owns the lock.
                Thread holder = new Thread(() =>
                {
                    using (Mutex named = new Mutex(false, @"Global\ESEC_CRMI_Deployment"))
                    {
                        named.WaitOne();
                        held.Set();
                        Thread.Sleep(300);
                        first.DeleteAllEntries();
                        named.ReleaseMutex();
                    }
                }) { IsBackground = true };
                // The inserter must block until the holder lets go. If it ran earlier, its PC3
                // would be erased by DeleteAllEntries.
                Thread inserter = new Thread(() => second.InsertEntry(Entry("PC3", StatusType.None, DeploymentType.Install))) { IsBackground = true };
                holder.Start();
                // Waiting here makes sure the holder owns the mutex before the inserter starts.
                held.Wait();
                inserter.Start();
                // The five-second joins turn a deadlock into a failed assert instead of a hung
                // test run.
                Assert.True(holder.Join(5000));
                Assert.True(inserter.Join(5000));
                // Only PC3 is left, so the delete ran first and the insert ran after it.
                Assert.Equal(new[] { "PC3" }, Computers(new Deployment()));
            }
        }
    }
}
