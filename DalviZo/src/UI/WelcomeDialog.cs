using Eto.Drawing;
using Eto.Forms;

namespace DalviZo.UI
{
    /// <summary>
    /// Welcome guide opened from the DalviZo menu: how to use the plug-in from its components,
    /// from a first building to the exports.
    /// </summary>
    public class WelcomeDialog : Dialog<bool>
    {
        /// <summary>
        /// Modal guide with no inputs. Every exit path closes with false, so the bool result
        /// carries nothing.
        /// </summary>
        public WelcomeDialog()
        {
            Title = "Welcome to DalviZo";
            Padding = new Padding(20);
            MinimumSize = new Size(620, 420);
            Resizable = true;

            var layout = new DynamicLayout { Spacing = new Size(5, 8) };
            layout.AddRow(new Label
            {
                Text = "Welcome to DalviZo",
                Font = new Font(SystemFont.Bold, 12),
            });
            layout.AddRow(new Label
            {
                Text = "Every step is a component on the DalviZo tab; wire BuildingData from one to the next.",
                Font = new Font(SystemFont.Default, 9),
                TextColor = Colors.DarkGray,
                Wrap = WrapMode.Word,
            });
            // An empty row leaves a gap between the intro text and the first step.
            layout.AddRow();

            AddStep(layout, "1. Start a building",
                "Generate Building Information (GenBuilding): type e.g. \"Office, 5F, 4x3\".\n" +
                "Or import one: Excel Import, CSV Import, JSON Import (Watch reloads on change).\n" +
                "Or describe it: AI Building Generator (AIGen); set your keys under DalviZo > AI Setup...");
            AddStep(layout, "2. Check and edit",
                "Validate Building Data (Validate) and Data Viewer show what is wrong or missing.\n" +
                "Data, Catalog, Layout, Grids, Levels, Load Setting and Building Frame editors open their windows;\n" +
                "Diff & Approval lets you accept changes one by one.");
            AddStep(layout, "3. Build the model",
                "Build Model (Build), Structural Model (StrModel), Generate 3D Grid (Grid3D),\n" +
                "Generate Plans (Plans) and Generate Sections (Sections).");
            AddStep(layout, "4. Export",
                "Excel, CSV, JSON, IFC and STB Export; BuildingData → Speckle for the Speckle Publish component.");
            AddStep(layout, "Licence",
                "License Manager (License) shows your licence: a new install runs a 14-day trial with all Pro features.");

            var closeButton = new Button { Text = "Close", Width = 100 };
            // The only way out. The result is false whether the dialog is closed by click, Enter
            // or Escape.
            closeButton.Click += (_, __) => Close(false);

            layout.AddRow();
            // The null first cell leaves an empty column ahead of the Close button in its row.
            layout.AddRow(new TableLayout
            {
                Spacing = new Size(10, 10),
                Rows = { new TableRow(null, closeButton) },
            });

            Content = layout;
            // Enter and Escape both trigger Close, so the keyboard always dismisses the dialog.
            DefaultButton = closeButton;
            AbortButton = closeButton;
        }

        /// <summary>
        /// Each step adds two rows: a bold title at 10 pt, then word-wrapped body text at 9 pt.
        /// </summary>
        private static void AddStep(DynamicLayout layout, string title, string text)
        {
            layout.AddRow(new Label { Text = title, Font = new Font(SystemFont.Bold, 10) });
            layout.AddRow(new Label { Text = text, Font = new Font(SystemFont.Default, 9), Wrap = WrapMode.Word });
        }
    }
}
