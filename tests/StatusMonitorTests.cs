/*
 * Checks StatusMonitor settings for a page chosen by SelectPage, walked and changed through column
 * and panel cursors, and written by Save. It also checks that Reload on an older instance picks up
 * a newer file.
 */
using System;
using System.IO;
using CymeVio;
using Xunit;

namespace Security.Tests
{
    public class StatusMonitorTests
    {
        [Fact]
        public void PagesColumnsAndPanelsAreWalkedChangedSavedAndReloaded()
        {
            using (DataFolder data = new DataFolder())
            {
                StatusMonitor monitor = new StatusMonitor();
                // A new folder offers page 1 only; page 2 is refused.
                Assert.False(monitor.SelectPage("2"));
                Assert.True(monitor.SelectPage("1"));
                Assert.True(monitor.MoveFirstColumn());
                Assert.Equal("1", monitor.GetColumnProperty("id"));
                Assert.True(monitor.MoveFirstPanel());
                Assert.Equal("1", monitor.GetPanelProperty("id"));
                // A panel property never set reads as empty.
                Assert.Equal("", monitor.GetPanelProperty("visible"));
                monitor.SetColumnProperty("width", "200");
                monitor.SetPanelProperty("visible", "false");
                // Page 1 holds a single column and a single panel, so both MoveNext calls fail.
                Assert.False(monitor.MoveNextPanel());
                Assert.False(monitor.MoveNextColumn());
                Assert.True(monitor.Save());

                StatusMonitor again = new StatusMonitor();
                Assert.True(again.SelectPage("1"));
                Assert.True(again.MoveToColumn("1"));
                Assert.Equal("200", again.GetColumnProperty("width"));
                Assert.True(again.MoveToPanel("1"));
                Assert.False(again.MoveToPanel("2"));
                Assert.Equal("false", again.GetPanelProperty("visible"));
                again.SetPanelProperty("visible", "true");
                Assert.True(again.Save());

                // file times are coarse: mark the file as written after the first instance read it
                File.SetLastWriteTime(data.File("statusmonitor.xml"), DateTime.Now.AddMinutes(1));
                monitor.Reload();
                // After Reload the test chooses the page and cursors again before reading.
                monitor.SelectPage("1");
                monitor.MoveFirstColumn();
                monitor.MoveFirstPanel();
                Assert.Equal("true", monitor.GetPanelProperty("visible"));
            }
        }
    }
}
