/*
 * Shows a fixed-size dialog that reports a Type_ID rename from old to new, counts and lists the
 * layout references it is given, and closes with DialogResult.Yes or DialogResult.No depending on
 * which button is pressed. The constructor builds every control in one pass. BuildListItems turns
 * each reference into one padded text line for the list box. Yes is the default button and No is
 * the abort button, so Enter and Escape map to the two choices.
 */
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace DalviZo.UI
{
    /// <summary>
    /// v5.9.2: Dialog shown after the user picks a new Type_ID for a catalog rename.
    /// Reports how many layout members currently reference the OLD Type_ID and
    /// asks whether the layout should be updated to match. Returns Yes to update
    /// the layout as well, No for a catalog-only rename.
    /// </summary>
    internal class TypeIdRenameDialog : Dialog<DialogResult>
    {
        public TypeIdRenameDialog(string oldId, string newId, List<LayoutReferenceScanner.LayoutRef> usages)
        {
            Title = "Type_ID Rename";
            ClientSize = new Size(480, 350);
            Resizable = false;

            var infoLabel = new Label
            {
                Text = $"Rename '{oldId}' → '{newId}' in catalog.",
                Font = new Font(SystemFont.Bold)
            };
            infoLabel.Wrap = WrapMode.Word;

            // A null usage list counts as zero references, which matches BuildListItems returning
            // an empty list for null.
            int usageCount = usages?.Count ?? 0;
            var countLabel = new Label
            {
                Text = $"{usageCount} layout member(s) reference this Type_ID:"
            };
            countLabel.Wrap = WrapMode.Word;

            // The list box has a fixed height of 160 pixels, so long reference lists scroll
            // instead of growing the non-resizable window.
            var listBox = new ListBox { Height = 160, DataStore = BuildListItems(usages) };

            var question = new Label
            {
                Text = "Update Type_ID in layout members as well?"
            };
            question.Wrap = WrapMode.Word;

            var yesButton = new Button { Text = "Yes, update layout" };
            yesButton.Click += (s, e) => { Close(DialogResult.Yes); };
            var noButton = new Button { Text = "No, catalog only" };
            noButton.Click += (s, e) => { Close(DialogResult.No); };

            var buttons = new TableLayout
            {
                Spacing = new Eto.Drawing.Size(8, 0),
                Rows = {
                    new TableRow {
                        Cells = {
                            new TableCell { ScaleWidth = true },
                            new TableCell(yesButton, scaleWidth: false),
                            new TableCell(noButton, scaleWidth: false)
                        }
                    }
                }
            };

            // Every content row has ScaleHeight set to false, and the trailing empty row takes the
            // spare height, so the controls stay packed at the top of the 480x350 client area.
            Content = new TableLayout
            {
                Padding = new Eto.Drawing.Padding(16),
                Spacing = new Eto.Drawing.Size(0, 10),
                Rows = {
                    new TableRow(new TableCell(infoLabel, true)) { ScaleHeight = false },
                    new TableRow(new TableCell(countLabel, true)) { ScaleHeight = false },
                    new TableRow(new TableCell(listBox, true)) { ScaleHeight = false },
                    new TableRow(new TableCell(question, true)) { ScaleHeight = false },
                    new TableRow(new TableCell(buttons, true)) { ScaleHeight = false },
                    new TableRow { ScaleHeight = true }
                }
            };

            DefaultButton = yesButton;
            AbortButton = noButton;
            // Topmost is set only after the window has been shown, not in the initializer above.
            Shown += (s, e) => { Topmost = true; };
        }

        private static List<string> BuildListItems(List<LayoutReferenceScanner.LayoutRef> usages)
        {
            var items = new List<string>();
            if (usages == null) return items;
            foreach (var u in usages)
            {
                // Category is padded to 16 characters and Floor to 6, so the text lines up in
                // columns only when the list uses a fixed-width font. For example, Category "Beam"
                // becomes "Beam" followed by 12 spaces. Null fields become padded empty strings,
                // and longer values are not cut, so they push the later fields to the right.
                string cat = (u.Category ?? "").PadRight(16);
                string floor = (u.Floor ?? "").PadRight(6);
                string pos = u.Position ?? "";
                items.Add($"{cat} {floor} {pos}");
            }
            return items;
        }
    }
}
