/*
 * Drives the settings classes that edit a file in place, LandetroComms, Licensing and Updates, and
 * checks each change through a second, fresh instance. The comms test walks options, services with
 * their properties, and templates through cursor methods, then saves both to another path and to
 * its own file. The other two tests use Touch to make a file newer than an instance's last read,
 * since Reload and Begin rely on the write time to notice another instance's write.
 */
using System;
using System.IO;
using CymeVio;
using Xunit;

namespace Security.Tests
{
    // The classes that change a settings file in place: comms, licensing and updates.
    public class RemainingSettingsTests
    {
        // Marks a file as written after every read so far, as a write by another process would.
        private static void Touch(string path)
        {
            File.SetLastWriteTime(path, DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void CommsOptionsServicesAndTemplatesAreChangedAndSaved()
        {
            using (DataFolder data = new DataFolder())
            {
                LandetroComms comms = new LandetroComms();
                // Each section in the starting file has a single entry, so the Next call right
                // after First returns false.
                Assert.True(comms.Configuration.MoveFirstOption());
                Assert.Equal("SaveMessagesPath", comms.Configuration.GetOptionAttribute("name"));
                Assert.False(comms.Configuration.MoveNextOption());
                Assert.True(comms.Configuration.MoveToOptionByName("SaveMessagesPath"));
                // Setters act on the entry the last Move call selected, and the values stay in
                // memory until a save.
                comms.Configuration.SetOptionAttribute("value", @"C:\sms");

                Assert.True(comms.Services.MoveFirstService());
                Assert.False(comms.Services.MoveNextService());
                Assert.True(comms.Services.MoveToServiceByName("Email"));
                comms.Services.SetServiceAttribute("enabled", "1");
                // The property cursor methods take the service name again rather than using the
                // current service.
                Assert.True(comms.Services.MoveFirstProperty("Email"));
                Assert.Equal("Server", comms.Services.GetPropertyAttribute("name"));
                Assert.False(comms.Services.MoveNextProperty());
                // Properties are matched by id; Email holds only property 1, which is named
                // Server.
                Assert.False(comms.Services.MoveToPropertyById("Email", "2"));
                Assert.True(comms.Services.MoveToPropertyById("Email", "1"));
                // The two SetPropProperty values and the SetPropertyAttribute label are stored on
                // the current property and read back separately by the fresh instance.
                comms.Services.SetPropProperty("value", "mail.example.com");
                comms.Services.SetPropProperty("port", "25");
                comms.Services.SetPropertyAttribute("label", "SMTP server");

                Assert.True(comms.Templates.MoveFirstTemplate());
                Assert.False(comms.Templates.MoveNextTemplate());
                Assert.True(comms.Templates.MoveToTemplateByName("default"));
                comms.Templates.SetTemplateAttribute("id", "10");
                // The text holds a newline and percent markers, and the round trip below shows
                // both come back unchanged.
                comms.Templates.SetTemplateProperty("text", "Alert on %computer%\nline two");

                string copy = data.File("copy.xml");
                // Saving to another path writes the edits there and leaves the instance's own file
                // without them. A path inside a folder that does not exist returns false instead
                // of throwing.
                Assert.True(comms.SaveToAlternativeLocation(copy));
                Assert.DoesNotContain("mail.example.com", File.ReadAllText(comms.GetXMLPath()));
                Assert.Contains("mail.example.com", File.ReadAllText(copy));
                Assert.False(comms.SaveToAlternativeLocation(data.File(@"missing\copy.xml")));
                // SaveUpdates returns 0 once the file is written; the end of this test shows -1
                // when it cannot be.
                Assert.Equal(0, comms.SaveUpdates());

                LandetroComms again = new LandetroComms();
                Assert.True(again.Configuration.MoveToOptionByName("SaveMessagesPath"));
                Assert.Equal(@"C:\sms", again.Configuration.GetOptionAttribute("value"));
                Assert.True(again.Services.MoveToServiceByName("Email"));
                Assert.Equal("1", again.Services.GetServiceAttribute("enabled"));
                Assert.True(again.Services.MoveToPropertyByName("Email", "Server"));
                Assert.Equal("mail.example.com", again.Services.GetPropProperty("value"));
                Assert.Equal("25", again.Services.GetPropProperty("port"));
                Assert.Equal("SMTP server", again.Services.GetPropertyAttribute("label"));
                Assert.True(again.Templates.MoveToTemplateByName("default"));
                Assert.Equal("10", again.Templates.GetTemplateAttribute("id"));
                Assert.Equal("Alert on %computer%\nline two", again.Templates.GetTemplateProperty("text"));

                // Reload reads the file again only once it has been written since.
                again.Templates.SetTemplateProperty("text", "unsaved");
                // The unsaved edit survives this Reload because the file has not been written
                // since it was read.
                again.Reload();
                Assert.Equal("unsaved", again.Templates.GetTemplateProperty("text"));
                Touch(again.GetXMLPath());
                again.Reload();
                Assert.True(again.Templates.MoveToTemplateByName("default"));
                Assert.Equal("Alert on %computer%\nline two", again.Templates.GetTemplateProperty("text"));

                // A save that cannot write the file says so.
                File.Delete(again.GetXMLPath());
                // A directory standing at the file's path makes the write fail.
                Directory.CreateDirectory(again.GetXMLPath());
                Assert.Equal(-1, again.SaveUpdates());
            }
        }

        [Fact]
        public void LicenceKeyAndFreewareModeAreStored()
        {
            using (DataFolder data = new DataFolder())
            {
                Licensing licensing = new Licensing();
                // With no stored key GetLicenseKey gives an empty string, and freeware mode reads
                // as off.
                Assert.Equal("", licensing.GetLicenseKey());
                Assert.False(licensing.GetFreewareMode());

                Licensing other = new Licensing();
                // Each setter returns 1 and reaches the file without a separate save call. The key
                // is stored as given, even one that is not a valid key.
                Assert.Equal(1, other.SetLicenseKey("not-a-key"));
                Assert.Equal(1, other.SetFreewareMode(true));
                Assert.True(other.GetFreewareMode());

                // licensing read the file before other wrote it, so the write time is pushed ahead
                // to make Reload read the file again.
                Touch(data.File("toolcfg_licensing.xml"));
                licensing.Reload();
                Assert.Equal("not-a-key", licensing.GetLicenseKey());
                Assert.True(licensing.GetFreewareMode());
                // SetFreewareMode(false) also reaches the file, since a new instance reads the
                // mode back as off.
                Assert.Equal(1, licensing.SetFreewareMode(false));
                Assert.False(new Licensing().GetFreewareMode());

                File.WriteAllText(data.File("toolcfg_licensing.xml"), "<ESECConfiguration />");
                licensing = new Licensing();
                // In a file that lacks the licensing settings, SetLicenseKey returns 0.
                Assert.Equal(0, licensing.SetLicenseKey("not-a-key"));
            }
        }

        [Fact]
        public void UpdatePropertiesAreCommittedOrCancelled()
        {
            using (DataFolder data = new DataFolder())
            {
                Updates updates = new Updates();
                // An unset property reads as an empty string.
                Assert.Equal("", updates.GetProperty("LastCheck"));
                updates.Begin();
                // The value includes angle brackets, and the read below shows they are stored as
                // text and come back unchanged.
                Assert.True(updates.SetProperty("LastCheck", "2024-01-02 <10:00>"));
                updates.Commit();
                Assert.Equal("2024-01-02 <10:00>", new Updates().GetProperty("LastCheck"));

                updates.Begin();
                updates.SetProperty("LastCheck", "cancelled");
                // Cancel drops the pending change, and the empty Begin and Commit after it leave
                // the earlier value in place.
                updates.Cancel();
                updates.Begin();
                updates.Commit();
                Assert.Equal("2024-01-02 <10:00>", new Updates().GetProperty("LastCheck"));

                // Begin reads the file again once another instance has committed to it.
                Updates other = new Updates();
                other.Begin();
                other.SetProperty("LastCheck", "other");
                other.Commit();
                // updates last read the file before other committed, so Touch makes the file look
                // newer and the next Begin reads it again.
                Touch(data.File("toolcfg_updates.xml"));
                updates.Begin();
                Assert.Equal("other", updates.GetProperty("LastCheck"));
                // Cancel closes the Begin without writing, since nothing was changed here.
                updates.Cancel();
            }
        }
    }
}
