// Answers the modal WinForms file dialogs that components open (E01-E03 open theirs on RhinoApp.Idle) as a user
// would: through the dialog's own controls. Under Mono a dialog is a form with a file-name box and a Save/Open
// button, or a folder tree and an OK button. The definition's "dialogs" list gives the answers in order (a file
// path, or a folder); the folder (or the file's folder) is made first, as a user would with "Make New Folder".
// With no answer left the dialog is cancelled, so the host never waits on a window nobody sees. A message box
// (About DalviZo) is printed and answered with its first button.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace GrasshopperHost
{
    public static class DialogAnswers
    {
        private static readonly Queue<string> Answers = new Queue<string>();
        private static readonly HashSet<Form> Answered = new HashSet<Form>();
        private static System.Windows.Forms.Timer _timer;

        /// <summary>Call on the thread that shows the dialogs; its timer ticks inside their modal loop.</summary>
        public static void Install(IEnumerable<string> answers)
        {
            foreach (var a in answers) Answers.Enqueue(Path.GetFullPath(a));
            if (_timer != null) return;
            _timer = new System.Windows.Forms.Timer { Interval = 200 };
            _timer.Tick += (s, e) => AnswerOpenDialog();
            _timer.Start();
        }

        private static void AnswerOpenDialog()
        {
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible && !Answered.Contains(f));
            if (form == null) return;
            Answered.Add(form);
            var controls = All(form).ToList();
            var buttons = controls.OfType<Button>().ToList();
            if (form.GetType().Name == "MessageBoxForm")
            {
                // Mono draws the message text rather than putting it in a control.
                var text = form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(form);
                Console.WriteLine($"message box '{form.Text}': {text?.ToString().Replace("\n", "\n      ")}");
                buttons.First().PerformClick();
                return;
            }
            if (Answers.Count == 0)
            {
                Console.WriteLine($"dialog '{form.Text}': cancelled (no answer left)");
                buttons.First(b => b.Text == "Cancel").PerformClick();
                return;
            }
            var answer = Answers.Dequeue();
            var tree = controls.OfType<TreeView>().FirstOrDefault();
            if (tree != null)
            {
                Directory.CreateDirectory(answer);
                tree.SelectedNode = FindFolder(tree, answer.TrimEnd('/'));
                buttons.First(b => b.Text == "OK").PerformClick();
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(answer));
                controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle != ComboBoxStyle.DropDownList).Text = answer;
                // Clicked after this tick returns: an "overwrite?" box opened by the click is then answered by a later tick.
                var accept = buttons.First(b => b.Text == "Save" || b.Text == "Open");
                form.BeginInvoke(new Action(accept.PerformClick));
            }
            Console.WriteLine($"dialog '{form.Text}': {answer}");
        }

        private static IEnumerable<Control> All(Control c) =>
            new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(All));

        private static IEnumerable<TreeNode> Nodes(TreeNodeCollection nodes) =>
            nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(Nodes(n.Nodes)));

        /// <summary>Opens the tree from its roots down to the folder (nodes fill in as they expand) and returns it.</summary>
        private static TreeNode FindFolder(TreeView tree, string folder)
        {
            foreach (TreeNode root in tree.Nodes)
            {
                root.Expand();
                foreach (TreeNode place in root.Nodes) place.Expand();
            }
            while (true)
            {
                var node = Nodes(tree.Nodes)
                    .Where(n => n.Tag is string p && p.StartsWith("/") && (folder + "/").StartsWith(p.TrimEnd('/') + "/"))
                    .OrderByDescending(n => ((string)n.Tag).Length).FirstOrDefault();
                if (node == null || ((string)node.Tag).TrimEnd('/') == folder || node.IsExpanded) return node;
                node.Expand();
            }
        }
    }
}
