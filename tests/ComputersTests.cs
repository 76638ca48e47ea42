/*
 * Checks the Computers list, read from toolcfg_computers.xml that starts with the one shipped
 * computer. Changes between Begin and Commit are saved and Cancel drops them; lookups by GUID and
 * by name, which ignore case, must return the same stored object after adds, updates and GUID
 * changes, and refused changes must leave the list and both lookups as they were. Results: 1 for
 * success, -1 for an add that clashes, -2 for removing an unknown computer and -3 for an update
 * that is refused.
 */
using System.Collections.Generic;
using System.IO;
using CymeVio;
using Xunit;

namespace Security.Tests
{
    public class ComputersTests
    {
        // The shipped computer and policy.
        private const string Ws01 = "0a1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c4d";
        private const string Policy = "6f1c2a3e-0b4d-4e5f-8a9b-1c2d3e4f5a6b";
        /// <summary>
        /// GUIDs for the computers the tests add or move to.
        /// </summary>
        private const string Server = "11111111-2222-4333-8444-555555555555";
        private const string Laptop = "66666666-7777-4888-9999-000000000000";

        private static List<string> Names(Computers computers, string policyGuid)
        {
            List<string> names = new List<string>();
            // Walks the computers that have the given policy; an empty GUID lists them all, as the
            // first test's count of three shows.
            for (Computer c = computers.GetFirstComputer(policyGuid); c != null; c = computers.GetNextComputer(policyGuid))
                names.Add(c.ComputerName);
            return names;
        }

        [Fact]
        public void ComputersAreListedFoundChangedAndCommitted()
        {
            using (new DataFolder())
            {
                Computers computers = new Computers();
                Assert.Equal(1, computers.GetComputerCount());
                // Both lookups give the very object held in the list; the name lookup ignores
                // case.
                Assert.Same(computers.GetComputerAt(0), computers.GetComputerByName("workstation01"));
                Assert.Equal("WORKSTATION01", computers.GetComputerByGuid(Ws01).ComputerName);

                computers.Begin();
                Assert.Equal(1, computers.AddComputer(new Computer { ComputerGuid = Server, ComputerName = "SERVER01" }));
                // a policy GUID without dashes is put right by FixPolicyGuids
                Assert.Equal(1, computers.AddComputer(new Computer { ComputerGuid = Laptop, ComputerName = "LAPTOP01", PolicyGuid = Policy.Replace("-", "") }));
                // The change is made on a clone so that it reaches the list only through
                // UpdateComputer.
                Computer server = (Computer)computers.GetComputerByName("server01").Clone();
                server.PolicyGuid = Policy.Replace("-", "");
                server.PendingDeployment = true;
                Assert.Equal(1, computers.UpdateComputer(server));
                Assert.True(computers.FixPolicyGuids());
                // Once the dashes are put back, the shipped computer and both added ones count as
                // having a policy.
                Assert.Equal(3, computers.GetComputerCountWithAssignedPolicies());
                Assert.Equal(new[] { "WORKSTATION01", "SERVER01", "LAPTOP01" }, Names(computers, ""));
                Assert.Equal(1, computers.RemoveComputer(Laptop));
                // The second removal finds nothing and returns -2; updating the removed computer
                // gives -3.
                Assert.Equal(-2, computers.RemoveComputer(Laptop));
                Assert.Equal(-3, computers.UpdateComputer(new Computer { ComputerGuid = Laptop, ComputerName = "LAPTOP01" }));
                computers.Commit();

                Computers again = new Computers();
                // Only the dashed form is found, so both computers are listed under the policy
                // after the fix was saved.
                Assert.Equal(new[] { "WORKSTATION01", "SERVER01" }, Names(again, Policy));
                Assert.True(again.GetComputerByGuid(Server).PendingDeployment);
                Assert.False(again.ComputerIdExists(Laptop));

                // Cancel keeps the file as it was
                again.Begin();
                again.RemoveComputer(Server);
                again.Cancel();
                again.Begin();
                // The empty Begin and Commit after Cancel write what is held in memory, so the
                // last check also shows that Cancel undid the removal in memory, not only on disk.
                again.Commit();
                Assert.True(new Computers().ComputerNameExists("Server01"));
            }
        }

        [Fact]
        public void ComputerGuidChangeKeepsTheNewGuidInTheListAndSavesIt()
        {
            using (new DataFolder())
            {
                Computers computers = new Computers();
                computers.Begin();
                Computer changed = (Computer)computers.GetComputerByGuid(Ws01).Clone();
                changed.ComputerGuid = Server;
                // Returns true and keeps the same object, now found under the new GUID and no
                // longer under the old one.
                Assert.True(computers.ComputerGuidChange(Ws01, changed));
                Computer stored = computers.GetComputerAt(0);
                Assert.Equal(Server, stored.ComputerGuid);
                Assert.Same(stored, computers.GetComputerByGuid(Server));
                Assert.Same(stored, computers.GetComputerByName("WORKSTATION01"));
                Assert.False(computers.ComputerIdExists(Ws01));
                computers.Commit();

                Assert.Equal(Server, new Computers().GetComputerByName("WORKSTATION01").ComputerGuid);
            }
        }

        [Fact]
        public void UpdateComputerKeepsTheStoredComputerInTheLookups()
        {
            using (new DataFolder())
            {
                Computers computers = new Computers();
                Computer stored = computers.GetComputerAt(0);

                // a rename: found by GUID
                Computer changed = (Computer)stored.Clone();
                changed.ComputerName = "WORKSTATION02";
                // Matched by its unchanged GUID; the name lookup is moved to the new name.
                Assert.Equal(1, computers.UpdateComputer(changed));
                Assert.Same(stored, computers.GetComputerByName("workstation02"));
                Assert.False(computers.ComputerNameExists("WORKSTATION01"));

                // a new GUID: found by name
                changed = (Computer)stored.Clone();
                changed.ComputerGuid = Server;
                // Matched by its unchanged name; the GUID lookup is moved to the new GUID.
                Assert.Equal(1, computers.UpdateComputer(changed));
                Assert.Same(stored, computers.GetComputerByGuid(Server));
                Assert.False(computers.ComputerIdExists(Ws01));
            }
        }

        [Fact]
        public void RefusedChangesLeaveTheListAndTheLookupsAsTheyWere()
        {
            using (new DataFolder())
            {
                Computers computers = new Computers();
                computers.Begin();
                Assert.Equal(1, computers.AddComputer(new Computer { ComputerGuid = Server, ComputerName = "SERVER01" }));
                Computer stored = computers.GetComputerByGuid(Ws01);

                // an add that clashes by GUID or by name is refused and not kept
                Assert.Equal(-1, computers.AddComputer(new Computer { ComputerGuid = Laptop, ComputerName = "server01" }));
                Assert.Equal(-1, computers.AddComputer(new Computer { ComputerGuid = Server, ComputerName = "LAPTOP01" }));
                // Neither refused add is counted, so the list holds the shipped computer and
                // SERVER01.
                Assert.Equal(2, computers.GetComputerCount());
                Assert.False(computers.ComputerIdExists(Laptop));
                Assert.False(computers.ComputerNameExists("LAPTOP01"));

                // a GUID or a name that another computer has is refused, and the computer stays found
                Computer changed = (Computer)stored.Clone();
                changed.ComputerGuid = Server;
                // A GUID that another computer has is refused with false, and the old GUID still
                // finds the stored object.
                Assert.False(computers.ComputerGuidChange(Ws01, changed));
                Assert.Same(stored, computers.GetComputerByGuid(Ws01));
                changed = (Computer)stored.Clone();
                changed.ComputerName = "SERVER01";
                // A clashing name is refused with -3; the other computer keeps its name.
                Assert.Equal(-3, computers.UpdateComputer(changed));
                Assert.Same(stored, computers.GetComputerByName("WORKSTATION01"));
                Assert.Equal("SERVER01", computers.GetComputerByGuid(Server).ComputerName);
                computers.Commit();

                Assert.Equal(2, new Computers().GetComputerCount());
            }
        }

        [Fact]
        public void FixPolicyGuidsPassesOverComputersWithoutAPolicy()
        {
            using (new DataFolder())
            {
                Computers computers = new Computers();
                computers.Begin();
                // The stored object is changed directly to give a computer without a policy, which
                // FixPolicyGuids must pass over while fixing the other.
                computers.GetComputerAt(0).PolicyGuid = "";
                computers.AddComputer(new Computer { ComputerGuid = Laptop, ComputerName = "LAPTOP01", PolicyGuid = Policy.Replace("-", "") });
                Assert.True(computers.FixPolicyGuids());
                Assert.Equal(Policy, computers.GetComputerByGuid(Laptop).PolicyGuid);
                // Cancel drops all of this test's changes.
                computers.Cancel();
            }
        }

        [Fact]
        public void ACorruptFileIsRecoveredFromTheTempFile()
        {
            using (DataFolder data = new DataFolder())
            {
                // The temp copy holds the good content, while the main file is cut short so it can
                // no longer be read.
                File.Copy(data.File("toolcfg_computers.xml"), data.File("toolcfg_computers.xml_temp"));
                File.WriteAllText(data.File("toolcfg_computers.xml"), "<ArrayOfComputer");
                // Loading falls back to the temp file, the second instance reads the recovered
                // file, and the temp file is gone.
                Assert.Equal("WORKSTATION01", new Computers().GetComputerByGuid(Ws01).ComputerName);
                Assert.Equal(1, new Computers().GetComputerCount());
                Assert.False(File.Exists(data.File("toolcfg_computers.xml_temp")));
            }
        }
    }
}
