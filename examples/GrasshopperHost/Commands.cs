// Lets a person drive the plug-in's windows through their own controls, one command a line: from the definition's
// "commands" list, then from standard input when the host is started with -i. After each command the host raises
// Idle and solves what expired, as Grasshopper does between a user's clicks, and prints what changed.
//   windows                       list the open windows
//   controls <win>                list a window's controls (number, type, text)
//   click <win> <ctl>             press a button, tick a check box or radio button
//   set <win> <ctl> <value>       type into a text box, set a number, check state, list/drop-down item, tab (number or
//                                 page text), or grid row(s) (e.g. "3", or "3 4 5": the selection a click or Ctrl+clicks make)
//   rows <win> <grid>             list a grid's (or tree grid's) rows with their cells
//   cell <win> <grid> <row> <column> <value>   edit a grid cell (column by header text), as the user's edit does
//   mouse <win> <ctl> <x> <y> [Primary|Alternate]   press and release a mouse button at that point of a control
//   key <win> <ctl> <key>          press a key on a control, e.g. Delete, Escape, D1, Control+Z
//   close <win>                   close a window
//   on <title> <step>             when a window of that title is next shown (a modal dialog), do one "user" step
//                                 on it, e.g. on "Update Layout References?" {"click":"Yes, update layout"}
//   file <path>                   answer the next file dialog (Eto or WinForms) with this path
//   answer <yes|no|ok|cancel>     answer the next message boxes
//   menu [<item>]                 list the editor's menu bar, or click one of its items (e.g. menu "About DalviZo")
//   report | rhino | quit         (quit, as the end of the run, closes the open windows)
// <win> is a number from "windows" or part of a title; <ctl> a number from "controls" or a control's text or ID.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Eto.Forms;
using Eto.Headless;

namespace GrasshopperHost
{
    public static class Commands
    {
        public static bool Run(string line, Action solveAndReport, Action report, Action rhino)
        {
            var args = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
            if (args.Count == 0) return true;
            Console.WriteLine($"> {line}");
            try
            {
                switch (args[0])
                {
                    case "quit": return false;
                    case "report": report(); return true;
                    case "rhino": rhino(); return true;
                    case "windows":
                        for (int i = 0; i < HeadlessPlatform.OpenWindows.Count; i++)
                            Console.WriteLine($"  {i}: {HeadlessPlatform.OpenWindows[i].Title}");
                        return true;
                    case "controls":
                        var all = Controls(Window(args[1]));
                        for (int i = 0; i < all.Count; i++)
                            Console.WriteLine($"  {i}: {all[i].GetType().Name} {Describe(all[i])}");
                        return true;
                    case "file":
                        var path = System.IO.Path.GetFullPath(args[1]);
                        DialogAnswers.Install(new[] { path });
                        HeadlessPlatform.DialogAnswer = d =>
                        {
                            HeadlessPlatform.DialogAnswer = null;
                            if (d is FileDialog f) f.FileName = path;
                            if (d is SelectFolderDialog s) s.Directory = path;
                            Console.WriteLine($"  file dialog answered: {path}");
                            return DialogResult.Ok;
                        };
                        return true;
                    case "answer":
                        HeadlessPlatform.MessageBoxAnswer = (DialogResult)Enum.Parse(typeof(DialogResult), args[1], true);
                        return true;
                    case "close": Window(args[1]).Close(); break;
                    case "on":
                        var step = Newtonsoft.Json.Linq.JObject.Parse(line.Substring(line.IndexOf('{')));
                        Action<Window> once = null;
                        once = w =>
                        {
                            if (w.Title != args[1]) return;
                            HeadlessPlatform.WindowShown -= once;
                            Console.WriteLine($"  {w.Title}: {Program.Step(w, step)}");
                        };
                        HeadlessPlatform.WindowShown += once;
                        return true;
                    case "menu": Menu(string.Join(" ", args.Skip(1))); break;
                    case "click": Click(Control(args[1], args[2])); break;
                    case "set": Set(Control(args[1], args[2]), string.Join(" ", args.Skip(3))); break;
                    case "rows":
                        var table = (Grid)Control(args[1], args[2]);
                        var items = Rows(table);
                        for (int i = 0; i < items.Count; i++)
                            Console.WriteLine($"  {i}: {string.Join(" | ", table.Columns.Select(k => Cell(k, items[i])))}");
                        return true;
                    case "cell": Cell((Grid)Control(args[1], args[2]), int.Parse(args[3]), args[4], string.Join(" ", args.Skip(5))); break;
                    case "mouse":
                        var target = Control(args[1], args[2]);
                        var at = new Eto.Drawing.PointF(float.Parse(args[3], System.Globalization.CultureInfo.InvariantCulture), float.Parse(args[4], System.Globalization.CultureInfo.InvariantCulture));
                        var button = args.Count > 5 ? (MouseButtons)Enum.Parse(typeof(MouseButtons), args[5], true) : MouseButtons.Primary;
                        HeadlessPlatform.Callback<Eto.Forms.Control.ICallback>(target).OnMouseDown(target, new MouseEventArgs(button, Keys.None, at));
                        HeadlessPlatform.Callback<Eto.Forms.Control.ICallback>(target).OnMouseUp(target, new MouseEventArgs(button, Keys.None, at));
                        break;
                    case "key":
                        var focused = Control(args[1], args[2]);
                        var key = (Keys)Enum.Parse(typeof(Keys), args[3].Replace('+', ','), true);
                        HeadlessPlatform.Callback<Eto.Forms.Control.ICallback>(focused).OnKeyDown(focused, new KeyEventArgs(key, KeyEventType.KeyDown));
                        break;
                    default: Console.WriteLine("  unknown command"); return true;
                }
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                Console.WriteLine($"  failed: {(ex.InnerException ?? ex).Message}");
                return true;
            }
            solveAndReport();
            return true;
        }

        private static Window Window(string which) =>
            int.TryParse(which, out int i) ? HeadlessPlatform.OpenWindows[i]
            : HeadlessPlatform.OpenWindows.Last(w => (w.Title ?? "").IndexOf(which, StringComparison.OrdinalIgnoreCase) >= 0);

        private static List<Control> Controls(Window w) => new[] { (Control)w }.Concat(w.Children).ToList();

        private static Control Control(string window, string which)
        {
            var all = Controls(Window(window));
            return int.TryParse(which, out int i) ? all[i] : all.First(c => c.ID == which || Text(c) == which);
        }

        private static string Text(Control c) => c is Button b ? b.Text : c is CheckBox k ? k.Text : c is Label l ? l.Text
            : c is TextControl t ? t.Text : c is RadioButton r ? r.Text : null;

        private static string Describe(Control c)
        {
            var text = Text(c);
            var s = text != null ? $"\"{text}\"" : "";
            if (c is ListControl list) s += $" [{string.Join(" | ", list.DataStore?.Cast<object>().Select(o => list.ItemTextBinding?.GetValue(o) ?? o?.ToString()) ?? Enumerable.Empty<string>())}] selected {list.SelectedIndex}";
            if (c is Grid grid) s += $" columns [{string.Join(" | ", grid.Columns.Select(k => k.HeaderText))}] rows {Rows(grid).Count}";
            if (c is TabControl tabs) s += $" [{string.Join(" | ", tabs.Pages.Select(p => p.Text))}] selected {tabs.SelectedIndex}";
            if (c is NumericStepper n) s += $" {n.Value}";
            if (c is SegmentedButton b) s += $" [{string.Join(" | ", b.Items.Select(i => i.Text))}] selected {b.SelectedIndex}";
            if (c is CheckBox box) s += $" {box.Checked}";
            if (!string.IsNullOrEmpty(c.ID)) s += $" id={c.ID}";
            return s;
        }

        private static void Click(Control c)
        {
            if (!c.Enabled) throw new InvalidOperationException($"{c.GetType().Name} \"{Text(c)}\" is disabled. {c.ToolTip}".Trim());
            if (c is Button b) b.PerformClick();
            else if (c is CheckBox k) k.Checked = !(k.Checked ?? false);
            else if (c is RadioButton r) r.Checked = true;
            else throw new InvalidOperationException($"{c.GetType().Name} can't be clicked");
        }

        private static IEnumerable<System.Windows.Forms.ToolStripMenuItem> MenuItems(System.Windows.Forms.ToolStripItemCollection items) =>
            items.OfType<System.Windows.Forms.ToolStripMenuItem>().SelectMany(i => new[] { i }.Concat(MenuItems(i.DropDownItems)));

        /// <summary>Lists the editor's menu bar (no item given), or clicks the item and names the windows it shows.</summary>
        private static void Menu(string text)
        {
            var items = MenuItems(Grasshopper.Instances.DocumentEditor.MainMenuStrip.Items).ToList();
            if (text == "")
            {
                foreach (var i in items) Console.WriteLine($"  {(i.OwnerItem == null ? "" : "  ")}{i.Text}");
                return;
            }
            var item = items.First(i => string.Equals(i.Text, text, StringComparison.OrdinalIgnoreCase));
            Action<Window> shown = w => Console.WriteLine($"  window shown: {w.Title}");
            HeadlessPlatform.WindowShown += shown;
            try { item.PerformClick(); }
            finally { HeadlessPlatform.WindowShown -= shown; }
        }

        private static void Set(Control c, string value)
        {
            switch (c)
            {
                case NumericStepper n: n.Value = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture); break;
                case CheckBox k: k.Checked = bool.Parse(value); break;
                case Grid g:
                    if (g is TreeGridView tree) tree.SelectedItem = (ITreeGridItem)Rows(g)[int.Parse(value)];
                    else g.SelectedRows = value.Split(' ').Select(int.Parse).ToList();
                    HeadlessPlatform.Callback<Grid.ICallback>(g).OnSelectionChanged(g, EventArgs.Empty);
                    break;
                case SegmentedButton b:
                    b.SelectedIndex = int.TryParse(value, out int segment) ? segment : b.Items.IndexOf(b.Items.First(i => i.Text == value));
                    HeadlessPlatform.Callback<SegmentedButton.ICallback>(b).OnSelectedIndexesChanged(b, EventArgs.Empty);
                    break;
                case TabControl tabs:
                    tabs.SelectedIndex = int.TryParse(value, out int page) ? page : tabs.Pages.IndexOf(tabs.Pages.First(p => p.Text == value));
                    break;
                case ListControl list:
                    if (!int.TryParse(value, out int index))
                        index = list.DataStore.Cast<object>().Select(o => list.ItemTextBinding?.GetValue(o) ?? o?.ToString()).ToList().IndexOf(value);
                    list.SelectedIndex = index;
                    break;
                case TextControl t: t.Text = value; break;
                default: throw new InvalidOperationException($"{c.GetType().Name} takes no value");
            }
        }

        /// <summary>A grid's rows; a tree grid's rows in display order, its items' children under them.</summary>
        private static List<object> Rows(Grid grid)
        {
            IEnumerable<object> Tree(IEnumerable<object> items) =>
                items.SelectMany(i => new[] { i }.Concat(i is ITreeGridStore<ITreeGridItem> children ? Tree(Enumerable.Range(0, children.Count).Select(k => (object)children[k])) : Enumerable.Empty<object>()));
            if (grid is TreeGridView tree)
                return Tree(Enumerable.Range(0, tree.DataStore?.Count ?? 0).Select(k => (object)tree.DataStore[k])).ToList();
            return ((GridView)grid).DataStore?.Cast<object>().ToList() ?? new List<object>();
        }

        private static string Cell(GridColumn column, object item) => column.DataCell switch
        {
            TextBoxCell t => t.Binding?.GetValue(item),
            CheckBoxCell k => k.Binding?.GetValue(item)?.ToString(),
            ComboBoxCell b => b.Binding?.GetValue(item)?.ToString(),
            _ => ""
        };

        private static void Cell(Grid grid, int row, string header, string value)
        {
            int index = grid.Columns.IndexOf(grid.Columns.First(k => k.HeaderText == header));
            var column = grid.Columns[index];
            var item = Rows(grid)[row];
            var callback = HeadlessPlatform.Callback<Grid.ICallback>(grid);
            callback.OnCellEditing(grid, new GridViewCellEventArgs(column, row, index, item));
            switch (column.DataCell)
            {
                case TextBoxCell t: t.Binding.SetValue(item, value); break;
                case CheckBoxCell k: k.Binding.SetValue(item, bool.Parse(value)); break;
                case ComboBoxCell b: b.Binding.SetValue(item, value); break;
                default: throw new InvalidOperationException($"column {header} can't be edited");
            }
            callback.OnCellEdited(grid, new GridViewCellEventArgs(column, row, index, item));
        }
    }
}
