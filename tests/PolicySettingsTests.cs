/*
 * Tests for the settings document of each policy, kept under Policies in a file named by the
 * policy GUID without dashes. A policy without a file starts from a default document whose root
 * carries its GUID, and Save writes the file. The tests select nodes and sub-nodes and get, set
 * and remove their attributes. They walk users and each user's device categories, ports and
 * devices, where add, move and remove calls act on the current item. Other tests save and read
 * volume-encryption settings, copy another policy's document, and reload what another instance
 * saved.
 */
using System.IO;
using System.Threading;
using CymeVio;
using CymeVio.DeviceData;
using Xunit;

namespace Security.Tests
{
    public class PolicySettingsTests
    {
        /// <summary>
        /// The shipped Data folder has a settings file for this GUID; OtherGuid has none.
        /// </summary>
        const string GeneralGuid = "6f1c2a3e-0b4d-4e5f-8a9b-1c2d3e4f5a6b";
        const string OtherGuid = "0a0b0c0d-1e1f-4a2b-8c3d-4e5f6a7b8c9d";

        /// <summary>
        /// Fills every field of a device. Only the ID and serial vary, so tests can tell devices
        /// apart and change one field.
        /// </summary>
        static PolicySettingsDeviceEntry Device(string id, string serial)
        {
            PolicySettingsDeviceEntry device = new PolicySettingsDeviceEntry();
            device.DeviceId = id;
            device.DeviceDescr = "USB stick " + id;
            device.VendorId = "0781";
            device.OriginalDeviceId = "orig-" + id;
            device.Serial = serial;
            device.HardwareId = "USB\\VID_0781";
            device.DeviceCategory = 2;
            device.DevicePorts = "1;3";
            device.Priority = 1;
            device.ReadAccess = 1;
            device.WriteAccess = 0;
            return device;
        }

        [Fact]
        public void APolicyWithoutAFileGetsTheDefaultDocumentAndSaveWritesIt()
        {
            using (var data = new DataFolder())
            {
                PolicySettings shipped = new PolicySettings(GeneralGuid);
                // The shipped document has a VolumeEncryption node, and the default document does
                // not, as checked below.
                Assert.True(shipped.SelectNode("VolumeEncryption"));

                PolicySettings settings = new PolicySettings(OtherGuid);
                // An empty name selects the root, whose guid attribute holds the policy GUID.
                Assert.True(settings.SelectNode(""));
                Assert.Equal(OtherGuid, settings.GetNodeProperty("guid"));
                Assert.True(settings.SelectNode("Users"));
                Assert.False(settings.SelectNode("VolumeEncryption"));
                string file = data.File("Policies/0a0b0c0d1e1f4a2b8c3d4e5f6a7b8c9d.xml");
                // The default document exists only in memory until Save writes it.
                Assert.False(File.Exists(file));
                Assert.True(settings.Save());
                Assert.True(File.Exists(file));
            }
        }

        [Fact]
        public void NodeAndSubNodePropertiesAreSetWalkedAndRemoved()
        {
            using (new DataFolder())
            {
                PolicySettings settings = new PolicySettings(GeneralGuid);
                Assert.False(settings.SelectNode("NoSuchNode"));
                Assert.True(settings.SelectNode("ControlledPorts"));
                // A missing node attribute reads as null, while missing sub-node and user
                // properties read as "".
                Assert.Null(settings.GetNodeProperty("enabled"));
                Assert.True(settings.SetNodeProperty("enabled", "1"));
                Assert.Equal("1", settings.GetNodeProperty("enabled"));

                // A sub-node cannot be added under a node the document lacks.
                Assert.False(settings.AddSubNode("NoSuchNode", "Port"));
                Assert.True(settings.AddSubNode("ControlledPorts", "Port"));
                // Each AddSubNode makes the new Port current, so this id goes to the first Port
                // and the next one to the second.
                settings.SetSubNodeProperty("id", "usb");
                Assert.True(settings.AddSubNode("ControlledPorts", "Port"));
                settings.SetSubNodeProperty("id", "firewire");
                // A null name sets the element's text instead of an attribute;
                // GetSubNodeProperty(null) reads it back.
                settings.SetSubNodeProperty(null, "text");
                // The check looks at the current sub-node, the firewire Port.
                Assert.True(settings.HasSubnodeProperty("id"));
                Assert.False(settings.HasSubnodeProperty("other"));

                Assert.True(settings.MoveFirstSubNode("Port"));
                Assert.Equal("usb", settings.GetSubNodeProperty("id"));
                Assert.True(settings.MoveNextSubNode("Port"));
                Assert.Equal("firewire", settings.GetSubNodeProperty("id"));
                Assert.Equal("text", settings.GetSubNodeProperty(null));
                Assert.Equal("", settings.GetSubNodeProperty("other"));
                // Past the last Port the walk returns false.
                Assert.False(settings.MoveNextSubNode("Port"));

                Assert.True(settings.MoveFirstSubNode("Port"));
                // Removes the current Port, usb, so firewire becomes the first and only one.
                Assert.True(settings.RemoveSubNode());
                Assert.Equal(1, settings.ChildSubNodesCount("Port"));
                Assert.True(settings.MoveFirstSubNode("Port"));
                Assert.Equal("firewire", settings.GetSubNodeProperty("id"));
            }
        }

        [Fact]
        public void UsersAreAddedFoundChangedAndRemoved()
        {
            using (new DataFolder())
            {
                PolicySettings settings = new PolicySettings(GeneralGuid);
                // The shipped document has no users, so the walk cannot start.
                Assert.False(settings.MoveFirstUser());
                Assert.Equal(-1, settings.GetUserIndex("alice"));
                Assert.True(settings.AddNewUser("alice"));
                // A second user with the same name is refused.
                Assert.False(settings.AddNewUser("alice"));
                // A name with an apostrophe and double quotes must be stored and found again by
                // exact name.
                Assert.True(settings.AddNewUser("o'brien \"bob\""));
                // Indexes start at 0, so the second user is at 1.
                Assert.Equal(1, settings.GetUserIndex("o'brien \"bob\""));

                Assert.True(settings.MoveToUser(0));
                // With two users, index 2 is out of range and the call returns false.
                Assert.False(settings.MoveToUser(2));
                Assert.False(settings.HasUserProperty("access"));
                // Sets the property on alice, made current by MoveToUser(0).
                settings.SetUserProperty("access", "1");
                Assert.True(settings.HasUserProperty("access"));
                Assert.Equal("1", settings.GetUserProperty("access"));
                Assert.Equal("", settings.GetUserProperty("other"));

                Assert.True(settings.MoveFirstUser());
                // The user's name is stored in the attribute "name".
                Assert.Equal("alice", settings.GetUserProperty("name"));
                Assert.True(settings.MoveNextUser());
                Assert.False(settings.MoveNextUser());

                Assert.True(settings.RemoveUser("o'brien \"bob\""));
                Assert.False(settings.RemoveUser("o'brien \"bob\""));
                // One user is left after the removal.
                Assert.Equal(1, settings.UserNodesCount());
            }
        }

        [Fact]
        public void AUsersCategoriesPortsAndDevicesAreKept()
        {
            using (new DataFolder())
            {
                PolicySettings settings = new PolicySettings(GeneralGuid);
                // AddNewUser leaves alice current, so the category, port and device calls below
                // act on her without a move.
                settings.AddNewUser("alice");

                Assert.True(settings.AddNewUserDeviceCategory("2"));
                // A category ID the user already has is refused.
                Assert.False(settings.AddNewUserDeviceCategory("2"));
                // Applies to category 2, the one just added.
                settings.SetUserDeviceCategoryProperty("read", "1");
                Assert.True(settings.AddNewUserDeviceCategory("4"));
                Assert.True(settings.MoveFirstUserDeviceCategory());
                Assert.Equal("1", settings.GetUserDeviceCategoryProperty("read"));
                Assert.True(settings.MoveNextUserDeviceCategory());
                // A category's ID is stored as its "id" property.
                Assert.Equal("4", settings.GetUserDeviceCategoryProperty("id"));
                Assert.False(settings.MoveNextUserDeviceCategory());
                Assert.True(settings.RemoveUserDeviceCategory("2"));
                Assert.True(settings.MoveToUserDeviceCategory(0));
                // With 2 removed, index 0 is category 4.
                Assert.Equal("4", settings.GetUserDeviceCategoryProperty("id"));

                Assert.True(settings.AddNewUserPort("usb"));
                Assert.False(settings.AddNewUserPort("usb"));
                settings.SetUserPortProperty("write", "0");
                Assert.True(settings.MoveFirstUserPort());
                Assert.Equal("0", settings.GetUserPortProperty("write"));
                Assert.False(settings.MoveNextUserPort());
                Assert.True(settings.RemoveUserPort("usb"));
                // The only port was removed, so index 0 no longer exists.
                Assert.False(settings.MoveToUserPort(0));

                // A user without devices gives null, not an empty entry.
                Assert.Null(settings.GetFirstUserDevice());
                Assert.True(settings.AddNewUserDevice(Device("d1", "s1")));
                // A device ID the user already has is refused.
                Assert.False(settings.AddNewUserDevice(Device("d1", "s1")));
                Assert.True(settings.AddNewUserDevice(Device("d2", "s2")));
                Assert.Equal(2, settings.UserDeviceNodesCount());
                // Looks a device up by vendor and original device ID and returns its device ID, or
                // "" when there is none.
                Assert.Equal("d1", settings.DeviceExists("0781", "orig-d1"));
                Assert.Equal("", settings.DeviceExists("0781", "orig-d9"));
                Assert.True(settings.DeviceExists("d2"));

                PolicySettingsDeviceEntry changed = Device("d1", "s1");
                changed.WriteAccess = 1;
                // Only WriteAccess differs from the stored d1, and the update succeeds.
                Assert.True(settings.UpdateUserDevice(changed));
                // The same ID with a different serial is not updated, and the call returns false.
                Assert.False(settings.UpdateUserDevice(Device("d1", "other serial")));
                PolicySettingsDeviceEntry first = settings.GetFirstUserDevice();
                Assert.Equal("d1", first.DeviceId);
                Assert.Equal(1, first.WriteAccess);
                // The fields the update did not change, such as the ports, keep their values.
                Assert.Equal("1;3", first.DevicePorts);
                Assert.Equal("d2", settings.GetNextUserDevice().DeviceId);
                Assert.Null(settings.GetNextUserDevice());

                Assert.True(settings.RemoveUserDevice("d1"));
                Assert.False(settings.RemoveUserDevice("d1"));
                // Devices are indexed from 0; d2 moved to index 0 after d1 was removed, and index
                // 1 gives null.
                Assert.Equal("d2", settings.GetUserDevice(0).DeviceId);
                Assert.Null(settings.GetUserDevice(1));
            }
        }

        [Fact]
        public void VolumeEncryptionSettingsAreSavedAndReadBack()
        {
            using (new DataFolder())
            {
                PolicySettings settings = new PolicySettings(OtherGuid);
                PolicySettingsVolumeEncryptionSettings defaults = settings.GetVolumeEncryptionSettings();
                // The default document has no VolumeEncryption node, so the settings read as
                // disabled with Aes256.
                Assert.False(defaults.IsVolumeEncryptionEnabled);
                Assert.Equal(PolicySettingsVolumeEncryptionSettingsAlgorithm.Aes256, defaults.EncryptionMethod);

                PolicySettingsVolumeEncryptionSettings ve = new PolicySettingsVolumeEncryptionSettings();
                ve.IsVolumeEncryptionEnabled = true;
                ve.Operation = PolicySettingsVolumeEncryptionSettingsOperation.AllNotInList;
                ve.TravelerOperation = PolicySettingsVolumeEncryptionSettingsOperation.AllNotInList;
                ve.IsPasswordSecurityEnabled = true;
                ve.EncryptionMethod = PolicySettingsVolumeEncryptionSettingsAlgorithm.Aes128;
                ve.MinimumPasswordLength = 8;
                ve.RecoveryKey = "recover-me";
                ve.Users.Add(new PolicySettingsVolumeEncryptionSettingsUser { Name = "old", SID = "S-1-5-0" });
                // This first set stores the user "old", and the second set below must remove it.
                Assert.True(settings.SetVolumeEncryptionSettings(ve));
                // A second set replaces the user lists.
                ve.Users.Clear();
                ve.Users.Add(new PolicySettingsVolumeEncryptionSettingsUser { Name = "alice", SID = "S-1-5-1" });
                ve.Users.Add(new PolicySettingsVolumeEncryptionSettingsUser { Name = "bob", SID = "S-1-5-2" });
                ve.TravelerUsers.Add(new PolicySettingsVolumeEncryptionSettingsUser { Name = "carol" });
                Assert.True(settings.SetVolumeEncryptionSettings(ve));
                // Saving writes the settings so that a new instance can read them from the file.
                settings.Save();

                PolicySettingsVolumeEncryptionSettings read = new PolicySettings(OtherGuid).GetVolumeEncryptionSettings();
                Assert.True(read.IsVolumeEncryptionEnabled);
                Assert.True(read.IsPasswordSecurityEnabled);
                Assert.Equal(PolicySettingsVolumeEncryptionSettingsOperation.AllNotInList, read.Operation);
                Assert.Equal(PolicySettingsVolumeEncryptionSettingsOperation.AllNotInList, read.TravelerOperation);
                Assert.Equal(PolicySettingsVolumeEncryptionSettingsAlgorithm.Aes128, read.EncryptionMethod);
                Assert.Equal(8, read.MinimumPasswordLength);
                Assert.Equal("recover-me", read.RecoveryKey);
                // Only the users of the second set are kept, in the order they were added.
                Assert.Equal(new[] { "alice", "bob" }, read.Users.ConvertAll(u => u.Name));
                Assert.Equal("S-1-5-2", read.Users[1].SID);
                Assert.Equal("carol", read.TravelerUsers[0].Name);
                // A SID that was never set reads back as null.
                Assert.Null(read.TravelerUsers[0].SID);

                // With false, the test expects no users and AllInList, not the saved AllNotInList.
                PolicySettingsVolumeEncryptionSettings withoutObjects = new PolicySettings(OtherGuid).GetVolumeEncryptionSettings(false);
                Assert.Equal(PolicySettingsVolumeEncryptionSettingsOperation.AllInList, withoutObjects.Operation);
                Assert.Empty(withoutObjects.Users);
            }
        }

        /// <summary>
        /// Collects the current user's device IDs, separated by spaces; a user without devices
        /// gives "".
        /// </summary>
        static string Devices(PolicySettings settings)
        {
            string ids = "";
            for (PolicySettingsDeviceEntry device = settings.GetFirstUserDevice(); device != null; device = settings.GetNextUserDevice())
                ids += device.DeviceId + " ";
            return ids.Trim();
        }

        [Fact]
        public void CopiedSettingsKeepTheirOwnGuidAndGiveTheUsersTheOtherPolicysDevices()
        {
            using (new DataFolder())
            {
                PolicySettings source = new PolicySettings(OtherGuid);
                source.AddNewUser("alice");
                source.AddNewUserDevice(Device("copied1", "s1"));
                source.AddNewUserDevice(Device("copied2", "s3"));
                // The source must be saved, because CopyPolicySettings reads the other policy's
                // file.
                source.Save();

                PolicySettings settings = new PolicySettings(GeneralGuid);
                settings.AddNewUser("alice");
                settings.AddNewUserDevice(Device("own1", "s2"));
                Assert.Equal("own1", Devices(settings));

                // An empty GUID names no policy, so nothing is copied.
                Assert.False(settings.CopyPolicySettings(""));
                // The copy replaces the user alice and her device own1 with the source's alice and
                // devices.
                Assert.True(settings.CopyPolicySettings(OtherGuid));
                // the walk is on the copied document's users at once
                Assert.Equal("copied1 copied2", Devices(settings));
                Assert.True(settings.SelectNode(""));
                // The copied document keeps this policy's GUID at its root, not the source's.
                Assert.Equal(GeneralGuid, settings.GetNodeProperty("guid"));
                Assert.True(settings.MoveFirstUser());
                // Moving to the first user again reaches the copied alice and the same two
                // devices.
                Assert.Equal("copied1 copied2", Devices(settings));
                Assert.True(settings.DeviceExists("copied1"));
            }
        }

        [Fact]
        public void ReloadReadsWhatAnotherInstanceSaved()
        {
            using (new DataFolder())
            {
                PolicySettings first = new PolicySettings(GeneralGuid);
                first.AddNewUser("alice");
                first.AddNewUserDevice(Device("d1", "s1"));
                first.Save();
                // The reader loads the file after the first save and has d1.
                PolicySettings reader = new PolicySettings(GeneralGuid);
                Assert.True(reader.MoveFirstUser());
                Assert.Equal("d1", Devices(reader));
                // The pause gives the writer's save a file time later than the reader's read.
                Thread.Sleep(50);
                PolicySettings writer = new PolicySettings(GeneralGuid);
                Assert.True(writer.MoveFirstUser());
                writer.AddNewUserDevice(Device("d9", "s9"));
                Assert.True(writer.Save());

                reader.Reload();
                // After Reload the reader's current user has both d1 and d9, so the writer's
                // device was read in.
                Assert.Equal("d1 d9", Devices(reader));
            }
        }
    }
}
