/*
 * Checks that ComputerGroups adds, finds, changes and removes groups within Begin and Commit, and
 * that a new instance reads the committed result.
 */
using CymeVio;
using Xunit;

namespace Security.Tests
{
    public class ComputerGroupsTests
    {
        [Fact]
        public void GroupsAreAddedFoundChangedRemovedAndCommitted()
        {
            using (new DataFolder())
            {
                // a name with both kinds of quote is still found
                const string Lab = "Lab 'A' \"east\"";
                ComputerGroups groups = new ComputerGroups();
                groups.Begin();
                // AddGroup returns 1 when a group is added.
                Assert.Equal(1, groups.AddGroup(Lab));
                Assert.Equal(1, groups.AddGroup("Laptops"));
                // The lookup returns the group's GUID, and an empty string when no group has that
                // name, as the last check relies on.
                string guid = groups.GroupNameExists("Laptops");
                Assert.Equal("Laptops", groups.GroupIdExists(guid));
                // Makes Laptops the current group, so SetProperty writes to it.
                Assert.True(groups.MoveToGroup("Laptops"));
                groups.SetProperty("DefaultPolicy", "6f1c2a3e-0b4d-4e5f-8a9b-1c2d3e4f5a6b");
                Assert.NotEqual("", groups.GroupNameExists(Lab));
                Assert.Equal(1, groups.RemoveGroup(Lab));
                // Removing a group that is gone returns -1.
                Assert.Equal(-1, groups.RemoveGroup(Lab));
                groups.Commit();

                ComputerGroups again = new ComputerGroups();
                Assert.True(again.MoveFirstGroup());
                Assert.Equal(guid, again.GetProperty("groupGUID"));
                Assert.Equal("6f1c2a3e-0b4d-4e5f-8a9b-1c2d3e4f5a6b", again.GetProperty("DefaultPolicy"));
                // Only Laptops was committed, so there is no second group.
                Assert.False(again.MoveNextGroup());
                Assert.Equal("", again.GroupNameExists(Lab));
            }
        }
    }
}
