/*
 * Tests for the detected-computers list. Changes are made between Begin and Commit, and new
 * instances read the committed records back. The tests walk the list with GetFirstComputer and
 * GetNextComputer, check by GUID or name whether a computer exists, and remove the current
 * computer, one by GUID, or all of them, including removals made during a walk.
 */
using CymeVio;
using Xunit;

namespace Security.Tests
{
    public class DetectedComputersTests
    {
        private static Computer Detected(string guid, string name)
        {
            // Every field gets a value that differs from its default, so the read-back below shows
            // that each one was stored.
            return new Computer { ComputerGuid = guid, ComputerName = name, PolicyGuid = "6f1c2a3e-0b4d-4e5f-8a9b-1c2d3e4f5a6b",
                LastDeployment = 40000.5, PendingDeployment = true, DeploymentType = 2, ScheduleDeployment = 40001.25 };
        }

        [Fact]
        public void DetectedComputersAreAddedWalkedFoundRemovedAndCommitted()
        {
            using (new DataFolder())
            {
                DetectedComputers detected = new DetectedComputers();
                // The fresh folder holds no detected computers, so the first call returns null and
                // does not throw.
                Assert.Null(detected.GetFirstComputer());
                detected.Begin();
                Assert.True(detected.AddComputer(Detected("guid-1", "PC1")));
                Assert.True(detected.AddComputer(Detected("guid-2", "PC2")));
                Assert.True(detected.AddComputer(Detected("guid-3", "PC3")));
                detected.Commit();

                DetectedComputers again = new DetectedComputers();
                Computer first = again.GetFirstComputer();
                // All seven fields come back as written, including the bool, the int and both
                // doubles.
                Assert.Equal(new object[] { "guid-1", "PC1", "6f1c2a3e-0b4d-4e5f-8a9b-1c2d3e4f5a6b", 40000.5, true, 2, 40001.25 },
                    new object[] { first.ComputerGuid, first.ComputerName, first.PolicyGuid, first.LastDeployment, first.PendingDeployment, first.DeploymentType, first.ScheduleDeployment });
                Assert.Equal("PC2", again.GetNextComputer().ComputerName);
                Assert.Equal("PC3", again.GetNextComputer().ComputerName);
                // Moving past the last computer gives null, which ends a for-loop walk.
                Assert.Null(again.GetNextComputer());
                Assert.True(again.ComputerGuidExists("guid-2"));
                Assert.True(again.ComputerNameExists("PC3"));
                Assert.False(again.ComputerNameExists("PC9"));

                again.Begin();
                again.GetFirstComputer();
                // Removes guid-1, the computer that GetFirstComputer just made current.
                Assert.True(again.RemoveCurrentComputer());
                Assert.True(again.RemoveComputerByGuid("guid-3"));
                // A second removal of the same GUID finds nothing and returns false.
                Assert.False(again.RemoveComputerByGuid("guid-3"));
                again.Commit();

                DetectedComputers third = new DetectedComputers();
                // After the commit only PC2 is left of the three.
                Assert.Equal("PC2", third.GetFirstComputer().ComputerName);
                Assert.Null(third.GetNextComputer());
                third.Begin();
                // RemoveAllComputers and AddComputer go into the same transaction, so after the
                // commit PC4 is the only computer left.
                Assert.True(third.RemoveAllComputers());
                Assert.True(third.AddComputer(Detected("guid-4", "PC4")));
                third.Commit();
                Assert.Equal("PC4", new DetectedComputers().GetFirstComputer().ComputerName);
            }
        }

        [Fact]
        public void RemovingTheCurrentComputerInAWalkGoesOnToTheNext()
        {
            using (new DataFolder())
            {
                DetectedComputers detected = new DetectedComputers();
                detected.Begin();
                foreach (string name in new[] { "A", "B", "C", "D", "E" })
                    detected.AddComputer(Detected("guid-" + name, name));
                // After C is removed, GetNextComputer must return D and not skip it; otherwise D
                // would survive the commit.
                for (Computer c = detected.GetFirstComputer(); c != null; c = detected.GetNextComputer())
                    if (c.ComputerName == "C" || c.ComputerName == "D")
                        Assert.True(detected.RemoveCurrentComputer());
                detected.Commit();

                Assert.False(new DetectedComputers().ComputerNameExists("D"));
                // E is past both removals and is kept.
                Assert.True(new DetectedComputers().ComputerNameExists("E"));
            }
        }
    }
}
