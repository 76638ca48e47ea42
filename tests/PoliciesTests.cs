/*
 * Tests for the policy list in toolcfg_policies.xml. Policies are added, changed and removed
 * between Begin and Commit, walked, and looked up by name to get a GUID or by GUID to get a name.
 * The tests also check that FixPolicyGuids adds dashes back to GUIDs, that RemovePolicy deletes
 * the policy's settings file under Policies, that Cancel leaves the file alone, and that Begin
 * rereads what another instance committed.
 */
using System.IO;
using System.Threading;
using CymeVio;
using Xunit;

namespace Security.Tests
{
    public class PoliciesTests
    {
        /// <summary>
        /// The GUID of the shipped policy named "General control".
        /// </summary>
        const string GeneralGuid = "6f1c2a3e-0b4d-4e5f-8a9b-1c2d3e4f5a6b";

        [Fact]
        public void AddedPolicyIsReadBackByANewInstance()
        {
            using (DataFolder data = new DataFolder())
            {
                Policies policies = new Policies();
                policies.Begin();
                Assert.Equal(1, policies.AddPolicy("Servers"));
                Assert.True(policies.Commit());

                Policies again = new Policies();
                // AddPolicy gave the new policy a GUID; lookup by name returns it, and it is not
                // empty.
                string guid = again.PolicyNameExists("Servers");
                Assert.False(string.IsNullOrEmpty(guid));
                Assert.Equal("Servers", again.PolicyIdExists(guid));
                Assert.Equal("General control", again.PolicyIdExists(GeneralGuid));
                // A name or GUID that is not found gives an empty string, not null.
                Assert.Equal("", again.PolicyNameExists("Nobody"));
                Assert.Equal("", again.PolicyIdExists("0"));

                // A commit that cannot write the file says so.
                policies.Begin();
                policies.AddPolicy("Lost");
                File.Delete(data.File("toolcfg_policies.xml"));
                // A directory with the file's name makes the write fail, so Commit returns false
                // instead of throwing.
                Directory.CreateDirectory(data.File("toolcfg_policies.xml"));
                Assert.False(policies.Commit());
            }
        }

        [Fact]
        public void PoliciesAreWalkedChangedFixedAndRemovedWithTheirSettingsFile()
        {
            using (var data = new DataFolder())
            {
                Policies policies = new Policies();
                policies.Begin();
                policies.AddPolicy("Servers");
                Assert.True(policies.MoveFirstPolicy());
                // The walk starts with the shipped policy and reaches the added one next.
                Assert.Equal("General control", policies.GetProperty("policyName"));
                Assert.True(policies.MoveNextPolicy());
                Assert.Equal("Servers", policies.GetProperty("policyName"));
                Assert.False(policies.MoveNextPolicy());
                Assert.False(policies.MoveToPolicy("Nobody"));
                // An attribute the policy lacks reads as an empty string.
                Assert.Equal("", policies.GetProperty("noSuchAttribute"));

                // A GUID written without dashes is given them back.
                Assert.True(policies.MoveToPolicy("Servers"));
                policies.SetProperty("policyGUID", "0123456789abcdef0123456789abcdef");
                policies.SetProperty("enableEmailEncryption", "1");
                // The first call changes the GUID and returns true. The second finds nothing left
                // to change and returns false. For example, 32 hex digits become groups of
                // 8-4-4-4-12.
                Assert.True(policies.FixPolicyGuids());
                Assert.False(policies.FixPolicyGuids());
                Assert.Equal("Servers", policies.PolicyIdExists("01234567-89ab-cdef-0123-456789abcdef"));

                Assert.Equal(1, policies.RemovePolicy("General control"));
                // Removing a policy that is already gone gives -1.
                Assert.Equal(-1, policies.RemovePolicy("General control"));
                // The settings file, named by the GUID without dashes, is deleted at once, before
                // Commit.
                Assert.False(File.Exists(data.File(@"Policies/6f1c2a3e0b4d4e5f8a9b1c2d3e4f5a6b.xml")));
                policies.Commit();

                Policies again = new Policies();
                // After the commit a new instance no longer finds the removed policy.
                Assert.Equal("", again.PolicyIdExists(GeneralGuid));
                Assert.True(again.MoveToPolicy("Servers"));
                Assert.Equal("1", again.GetProperty("enableEmailEncryption"));
            }
        }

        [Fact]
        public void CancelKeepsTheFileAndBeginReadsWhatAnotherInstanceCommitted()
        {
            using (new DataFolder())
            {
                Policies first = new Policies();
                first.Begin();
                first.AddPolicy("Cancelled");
                first.Cancel();
                // Cancel drops the change and leaves the file without "Cancelled".
                Assert.Equal("", new Policies().PolicyNameExists("Cancelled"));
                // a later Begin and Commit save nothing of what was cancelled
                first.Begin();
                first.Commit();
                Assert.Equal("", new Policies().PolicyNameExists("Cancelled"));

                Policies reader = new Policies();
                // The pause gives the writer's commit a file time later than the reader's read.
                Thread.Sleep(50);
                Policies writer = new Policies();
                writer.Begin();
                writer.AddPolicy("Laptops");
                writer.Commit();
                // Until it calls Begin, the reader keeps the list it loaded and does not see
                // "Laptops".
                Assert.Equal("", reader.PolicyNameExists("Laptops"));
                reader.Begin();
                Assert.NotEqual("", reader.PolicyNameExists("Laptops"));
                reader.Cancel();
            }
        }
    }
}
