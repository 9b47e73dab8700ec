/*
 * Builds two modal Eto dialogs that list the layout items referencing a renamed or deleted entity
 * and return the user's choice as a DialogResult. The caller passes an entity kind, the name or
 * names, and a list of LayoutReferenceScanner.LayoutRef entries, and each entry becomes one row in
 * a ListBox. The rename dialog closes with Yes (update layout too) or No (rename only). The delete
 * dialog closes with Yes, Cancel, or No, and it offers No only when references exist. Both dialogs
 * switch to Topmost once shown.
 */
using Eto.Drawing;
using Eto.Forms;
using DalviZo.Core;

namespace DalviZo.UI
{
    /// <summary>
    /// v11 Unit 19 — 라벨 변경 시 cascade 다이얼로그 모음.
    /// 사용자는 Grid (라벨 정의) / Layout (references) 두 영역에서 이름을 변경할 수 있는데,
    /// 참조가 있는 상태에서 변경하면 참조 무결성이 깨진다.
    /// 이 클래스의 다이얼로그들은 변경 직전에 진입점으로 *영향받는 layout 항목 목록*을 표시하고,
    /// 사용자 선택에 따라 grid + layout 동시 갱신 또는 grid 단독 변경을 결정한다.
    /// 표시 직후 Topmost로 설정해 다른 창에 가려지지 않도록 한다.
    /// </summary>
    internal class LabelCascadeDialog : Dialog<DialogResult>
    {
        /// <summary>
        /// A null usages list is treated like an empty one: the count is 0 and the list box stays
        /// empty.
        /// </summary>
        public LabelCascadeDialog(string entityKind, string oldName, string newName,
                                  System.Collections.Generic.List<LayoutReferenceScanner.LayoutRef> usages)
        {
            Title = "Update Layout References?";
            ClientSize = new Size(480, 340);
            Resizable = false;

            var info = new Label
            {
                Text = $"{entityKind} renamed:  \"{oldName}\"  →  \"{newName}\"",
                Font = new Font(SystemFont.Bold, 10),
                TextColor = new Color(0.1f, 0.1f, 0.1f, 1.0f)
            };

            // With usages null, the ?? fallback gives 0, so the label reads "0 layout item(s)
            // reference ..." instead of throwing.
            int count = usages?.Count ?? 0;
            var countLabel = new Label
            {
                Text = $"{count} layout item(s) reference \"{oldName}\":",
                TextColor = Colors.DimGray
            };

            var list = new ListBox { Height = 130 };
            if (usages != null)
            {
                foreach (var u in usages)
                {
                    // Each reference becomes one row: Category left-aligned and padded to 16
                    // characters, Floor padded to 6, then Position. For example, a category of
                    // "Wall" is followed by 12 spaces.
                    list.Items.Add($"{u.Category,-16} {u.Floor,-6} {u.Position}");
                }
            }

            var question = new Label
            {
                Text = "Update layout data to use the new name?"
            };

            var yes = new Button { Text = "Yes, update layout" };
            var no = new Button { Text = "No, rename only" };

            yes.Click += (s, e) => Close(DialogResult.Yes);
            no.Click += (s, e) => Close(DialogResult.No);

            // Enter triggers Yes and the abort key triggers No, so dismissing by keyboard returns
            // No rather than updating the layout.
            DefaultButton = yes;
            AbortButton = no;

            // The null item with expand set to true is a stretching spacer that pushes No and Yes
            // to the right edge.
            var buttons = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Items = { new StackLayoutItem(null, true), no, yes }
            };

            // Only the list row has YScale, so any extra vertical space goes to the reference
            // list.
            Content = new DynamicLayout
            {
                Padding = new Padding(12),
                Spacing = new Size(0, 8),
                Rows =
                {
                    info,
                    countLabel,
                    new DynamicRow(new DynamicControl { Control = list, YScale = true }),
                    question,
                    buttons
                }
            };

            // Topmost is applied in Shown, after the window exists, so the dialog stays above
            // other windows while it waits.
            Shown += (s, e) => { Topmost = true; };
        }
    }

    /// <summary>
    /// v11.5 — 삭제 cascade 다이얼로그. 영향받는 layout 참조를 보여주고 grid+layout 동반 삭제 여부를 묻는다.
    /// - Yes: grid + layout 함께 삭제
    /// - No: grid만 삭제 (참조가 있을 때만 버튼 표시)
    /// - Cancel: 삭제 미수행
    /// </summary>
    internal class DeleteCascadeDialog : Dialog<DialogResult>
    {
        /// <summary>
        /// Unlike the rename dialog, this one also accepts zero references and then changes its
        /// wording and buttons.
        /// </summary>
        public DeleteCascadeDialog(string entityKind, string entityName,
                                   System.Collections.Generic.List<LayoutReferenceScanner.LayoutRef> usages)
        {
            Title = $"Delete {entityKind}?";
            ClientSize = new Size(500, 380);
            Resizable = false;

            var info = new Label
            {
                Text = $"Delete {entityKind}: \"{entityName}\"",
                Font = new Font(SystemFont.Bold, 10),
                TextColor = new Color(0.1f, 0.1f, 0.1f, 1.0f)
            };

            // The count drives every branch below: when it is above 0, the texts, the label color
            // and the extra No button change.
            int count = usages?.Count ?? 0;
            var countLabel = new Label
            {
                Text = count > 0
                    ? $"{count} layout item(s) reference \"{entityName}\" and will be affected:"
                    : $"No layout items reference \"{entityName}\".",
                TextColor = count > 0 ? new Color(0.7f, 0.2f, 0f, 1f) : Colors.DimGray
            };

            var list = new ListBox { Height = 140 };
            if (usages != null)
            {
                foreach (var u in usages)
                {
                    list.Items.Add($"{u.Category,-16} {u.Floor,-6} {u.Position}");
                }
            }

            var question = new Label
            {
                Text = count > 0
                    ? "Delete the related layout data as well?\n(Recommended: Yes to keep data consistent)"
                    : "Proceed with deletion?",
                Wrap = WrapMode.Word
            };

            // 버튼: Yes=grid+layout 삭제 / No=grid만 삭제 (참조가 있을 때만) / Cancel=삭제 미수행
            var yes = new Button { Text = count > 0 ? "Delete grid + layout data" : "Delete" };
            var abort = new Button { Text = "Cancel" };
            // With no references, no stays null, so only Delete (Yes) and Cancel are offered.
            var no = count > 0 ? new Button { Text = "Delete grid only (not recommended)" } : null;

            yes.Click += (s, e) => Close(DialogResult.Yes);
            abort.Click += (s, e) => Close(DialogResult.Cancel);
            // The handler is attached only when the button was created, because no is null when
            // the count is 0.
            if (no != null) no.Click += (s, e) => Close(DialogResult.No);

            DefaultButton = yes;
            // Here the abort key returns Cancel, while in the rename dialog it returns No.
            AbortButton = abort;

            // The buttons are added one by one because no may be null. The order is spacer,
            // optional No, Cancel, Yes.
            var buttonsLayout = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6 };
            buttonsLayout.Items.Add(new StackLayoutItem(null, true));
            if (no != null) buttonsLayout.Items.Add(no);
            buttonsLayout.Items.Add(abort);
            buttonsLayout.Items.Add(yes);

            Content = new DynamicLayout
            {
                Padding = new Padding(12),
                Spacing = new Size(0, 8),
                Rows =
                {
                    info,
                    countLabel,
                    new DynamicRow(new DynamicControl { Control = list, YScale = true }),
                    question,
                    buttonsLayout
                }
            };

            // Topmost is set once the dialog is shown, as in the rename dialog.
            Shown += (s, e) => { Topmost = true; };
        }
    }
}
