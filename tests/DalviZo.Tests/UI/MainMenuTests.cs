/*
 * Checks that the plug-in's load hook adds exactly one DalviZo menu, even when it runs both before
 * and after the document editor exists. It also checks that clicking the menu's items opens the
 * expected windows on the headless platform. The tests share global Grasshopper instances and
 * platform events, which is why the class sits in the Global collection.
 */
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Eto.Headless;
using Grasshopper;
using Xunit;
using WinForms = System.Windows.Forms;

namespace DalviZo.Tests.UI
{
    /// <summary>The DalviZo menu, installed by the plug-in's load hook in the editor that the host creates afterwards.</summary>
    [Collection("Global")]
    public class MainMenuTests
    {
        private static WinForms.ToolStripMenuItem[] DalviZoMenus() =>
            Instances.DocumentEditor.MainMenuStrip.Items.OfType<WinForms.ToolStripMenuItem>().Where(i => i.Text == "DalviZo").ToArray();

        /// <summary>
        /// Single fails if the menu is missing or duplicated, or if no item has the given text.
        /// </summary>
        private static WinForms.ToolStripMenuItem Item(string text) =>
            DalviZoMenus().Single().DropDownItems.OfType<WinForms.ToolStripMenuItem>().Single(i => i.Text == text);

        [Fact]
        public void TheLoadHookInstallsTheMenuOnceAndItsItemsOpenTheirWindows()
        {
            HeadlessPlatform.Setup();
            // The first load runs with no editor yet; the second, after the editor and canvas
            // exist, must not add another menu.
            new DalviZoPriority().PriorityLoad();
            Instances.CreateDocumentEditor();
            Instances.CreateCanvas();
            new DalviZoPriority().PriorityLoad();
            Instances.CreateCanvas();

            Assert.Single(DalviZoMenus());
            Assert.Equal(new[] { "Welcome Guide", "AI Setup...", "MCP Setup...", "Documentation Site", "AI Terms of Use", "License Status...", "About DalviZo" },
                DalviZoMenus()[0].DropDownItems.OfType<WinForms.ToolStripMenuItem>().Select(i => i.Text));

            var shown = new List<Window>();
            // This baseline count ensures that only messages raised by the clicks below are
            // checked.
            var messages = HeadlessPlatform.Messages.Count;
            System.Action<Window> seen = w =>
            {
                shown.Add(w);
                // Runs the self-test while the window is being shown, which produces the one new
                // message read below.
                if (w.Title == "MCP Setup Helper") w.Children.OfType<Button>().Single(b => b.Text == "Run Self-Test").PerformClick();
            };
            HeadlessPlatform.WindowShown += seen;
            try
            {
                Item("Welcome Guide").PerformClick();
                Item("MCP Setup...").PerformClick();
                Item("License Status...").PerformClick();
            }
            finally
            {
                // Unsubscribed in finally so the handler does not outlive this test.
                HeadlessPlatform.WindowShown -= seen;
            }

            Assert.Equal(new[] { "Welcome to DalviZo", "MCP Setup Helper", "DalviZo License Status" }, shown.Select(w => w.Title));
            Assert.Contains(shown[0].Children.OfType<Label>(), l => l.Text.Contains("Generate Building Information (GenBuilding)"));
            var selftest = HeadlessPlatform.Messages.Skip(messages).Single();
            Assert.StartsWith("MCP Self-Test OK: Exit code: 0", selftest);
            Assert.Contains("self-test passed", selftest);
        }
    }
}
