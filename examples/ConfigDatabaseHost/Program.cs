// Does the console's part for the ConfigDatabase plug-in: a window that creates each [PagePart] page
// of the ConfigDatabase assembly, gives it its place (a tab of its own, filling it) and shows it.
using System;
using System.Reflection;
using System.Windows.Forms;
using LandetroAppFramework;
using LandetroAppFramework.UI;

namespace ConfigDatabaseHost
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Form console = new Form();
            console.Text = "ConfigDatabase host";
            console.ClientSize = new System.Drawing.Size(640, 420);
            TabControl pages = new TabControl();
            pages.Dock = DockStyle.Fill;
            foreach (Type type in Assembly.Load("ConfigDatabase").GetTypes())
            {
                if (!typeof(PageControl).IsAssignableFrom(type) || !type.IsDefined(typeof(PagePartAttribute), false))
                    continue;
                PageControl page = (PageControl)Activator.CreateInstance(type);
                page.Framework = console;
                page.Dock = DockStyle.Fill;
                TabPage tab = new TabPage(type.Name);
                tab.Controls.Add(page);
                pages.TabPages.Add(tab);
            }
            console.Controls.Add(pages);
            Application.Run(console);
        }
    }
}
