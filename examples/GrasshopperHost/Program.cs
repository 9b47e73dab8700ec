// The start: does Grasshopper's part and no more. Loads the plug-ins from this folder, creates their GH_AssemblyInfo,
// runs their GH_AssemblyPriority loads, creates the editor and canvas, then solves the JSON definition in args[0]
// through the Grasshopper stand-in and prints outputs, runtime messages and the Rhino document's objects.
//   xvfb-run -a mono examples/GrasshopperHost/bin/Debug/net48/GrasshopperHost.exe definition.json [more.json ...]
// Several definitions are solved in turn against one Rhino document (as one Rhino session opening one after another);
// after each, the document's objects per layer are printed with what that solve added (+) and deleted (-).
// Definition: {"components":[{"id":"gen","component":"GenBuilding","inputs":{"BuildingDefinition":"Office, 5F, 4x3"}},
//              {"id":"v","component":"Validate","inputs":{"Data":"@gen.BuildingData","Open":true}}]}
// Components are found by Name or NickName, inputs by Name or NickName; "@id.Output" wires an output in; arrays give lists.
// Optional: "dialogs": [paths] answers the file dialogs opened on Idle (DialogAnswers.cs); "wait": seconds keeps it running.
// "user": [{"window": "<title>", "steps": [...]}] acts on a window shown while that file is solved, through its own controls,
// as a person would; steps in order: {"check": "<check box text>"}, {"set": "<label>", "to": "<text>"} (the text box after that
// label), {"click": "<button text>", "after": "<label>"} (waits until the button is enabled or the window closes),
// {"wait": "<text>"} (waits until a label or a message box shows it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;
using Rhino;

namespace GrasshopperHost
{
    public static class Program
    {
        // Speckle's assemblies come before its plug-in: Grasshopper has them loaded when the Speckle connector is installed.
        private static readonly string[] PluginFiles =
            { "DalviZo.dll", "Speckle.Sdk.dll", "Speckle.Objects.dll", "Speckle.Connectors.Grasshopper8.dll", "DalviZoSpeckleIntegration.dll" };
        private const int ListItemsShown = 3;
        private const int MaxIdleRounds = 10;

        public static int Main(string[] args)
        {
            bool interactive = args.Contains("-i");
            args = args.Where(a => a != "-i").ToArray();
            SetUpEtoPlatform();

            var types = LoadPlugins();
            foreach (var t in types.Where(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t)))
            {
                var info = (GH_AssemblyInfo)Activator.CreateInstance(t);
                Console.WriteLine($"Plug-in: {info.Name} {info.AssemblyVersion}");
            }
            foreach (var t in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t)))
            {
                var result = ((GH_AssemblyPriority)Activator.CreateInstance(t)).PriorityLoad();
                Console.WriteLine($"PriorityLoad {t.FullName}: {result}");
            }

            Instances.CreateDocumentEditor();
            Instances.CreateCanvas();
            // The editor window is shown, with the menus the plug-ins added, and painted once.
            Instances.DocumentEditor.Show();
            System.Windows.Forms.Application.DoEvents();

            if (args.Length == 0)
            {
                Console.WriteLine("usage: GrasshopperHost.exe definition.json");
                PrintOpenWindows();
                return 2;
            }

            var seen = new Dictionary<Guid, string>();
            foreach (var file in args)
            {
                if (args.Length > 1) Console.WriteLine($"== {file}");
                var doc = new GH_Document();
                var definition = JObject.Parse(File.ReadAllText(file));
                var user = ActAsUser(definition["user"] as JArray);
                var components = Build(doc, definition, types);
                doc.NewSolution(false);
                Report(components);

                // Idle handlers may expire components (re-solved here) or re-solve them at once; either way the
                // outputs are new structures, so a changed one means the report is printed again. A re-solve can
                // wait on the next Idle in turn (an export feeding an import), so Idle is raised until nothing changes.
                DialogAnswers.Install(definition["dialogs"]?.Values<string>() ?? Enumerable.Empty<string>());
                for (int round = 0; round < MaxIdleRounds; round++)
                {
                    var before = Outputs(components);
                    RhinoApp.RaiseIdle();
                    doc.NewSolution(false);
                    if (before.SequenceEqual(Outputs(components))) break;
                    Console.WriteLine("== After Idle: solved again");
                    Report(components);
                }

                // "wait": seconds keeps the host running, raising Idle, so that changes from outside (I03's Watch
                // on a file edited meanwhile) re-solve components; the report is printed again after each.
                var wait = DateTime.Now.AddSeconds((double?)definition["wait"] ?? 0);
                var last = Outputs(components);
                while (DateTime.Now < wait)
                {
                    System.Threading.Thread.Sleep(100);
                    Pump();
                    RhinoApp.RaiseIdle();
                    doc.NewSolution(false);
                    var now = Outputs(components);
                    if (last.SequenceEqual(now)) continue;
                    last = now;
                    Console.WriteLine("== Solved again");
                    Report(components);
                }
                seen = PrintRhinoObjects(seen);

                // A person's clicks and edits: the definition's "commands", then (-i, last file) standard input.
                var lines = (definition["commands"]?.Values<string>() ?? Enumerable.Empty<string>()).ToList();
                var shown = Outputs(components);
                Action solveAndReport = () =>
                {
                    Settle();
                    for (int round = 0; round < MaxIdleRounds; round++)
                    {
                        var before = Outputs(components);
                        RhinoApp.RaiseIdle();
                        doc.NewSolution(false);
                        if (before.SequenceEqual(Outputs(components))) break;
                    }
                    if (!shown.SequenceEqual(Outputs(components)))
                    {
                        Console.WriteLine("== Solved again");
                        Report(components);
                        shown = Outputs(components);
                    }
                    PrintOpenWindows();
                };
                Action rhino = () => seen = PrintRhinoObjects(seen);
                bool go = lines.All(l => Commands.Run(l, solveAndReport, () => Report(components), rhino));
                if (interactive && go && file == args.Last())
                {
                    string line;
                    while ((line = Console.ReadLine()) != null && Commands.Run(line, solveAndReport, () => Report(components), rhino)) { }
                }
                Eto.Headless.HeadlessPlatform.WindowShown -= user; // this file's "user" steps end with it
            }
            // The end of the run (or quit) closes the windows left open, as closing the application does, so their
            // closing code runs (e.g. the Grids Editor's .gh-editing marker is removed); a refused close stays listed.
            foreach (var w in Eto.Headless.HeadlessPlatform.OpenWindows.ToList())
            {
                Console.WriteLine($"closing window: {w.Title}");
                w.Close();
            }
            PrintOpenWindows();
            return 0;
        }

        private static List<object> Outputs(Dictionary<string, GH_Component> components) =>
            components.Values.SelectMany(c => c.Params.Output.Select(p => (object)p.VolatileData)).ToList();

        private static void SetUpEtoPlatform()
        {
            Eto.Headless.HeadlessPlatform.Setup();
            Eto.Headless.HeadlessPlatform.LoopThread = System.Threading.Thread.CurrentThread; // this thread runs posted UI work
        }

        private static readonly TimeSpan SettleQuiet = TimeSpan.FromMilliseconds(600);
        private static readonly TimeSpan SettleLimit = TimeSpan.FromSeconds(30);

        /// <summary>Runs the UI work posted to this thread once: WinForms' (an await's continuation, BeginInvoke) and Eto's
        /// (Invoke/AsyncInvoke from other threads); returns whether Eto work ran.</summary>
        private static bool Pump()
        {
            System.Windows.Forms.Application.DoEvents();
            return Eto.Headless.HeadlessPlatform.RunPosted();
        }

        /// <summary>Runs posted UI work, as Rhino's message loop does between a person's actions, until none is left and no
        /// pool thread (a background task or timer that may post more) has run for SettleQuiet, or SettleLimit has passed.</summary>
        private static void Settle()
        {
            var end = DateTime.UtcNow + SettleLimit;
            var quiet = DateTime.UtcNow + SettleQuiet;
            while (DateTime.UtcNow < quiet && DateTime.UtcNow < end)
            {
                System.Threading.ThreadPool.GetAvailableThreads(out int idle, out _);
                System.Threading.ThreadPool.GetMaxThreads(out int max, out _);
                if (Pump() || idle < max) quiet = DateTime.UtcNow + SettleQuiet;
                System.Threading.Thread.Sleep(10);
            }
        }

        private static int _messagesPrinted;

        private static void PrintOpenWindows()
        {
            foreach (var w in Eto.Headless.HeadlessPlatform.OpenWindows)
                Console.WriteLine($"window open: {w.Title}");
            foreach (var m in Eto.Headless.HeadlessPlatform.Messages.Skip(_messagesPrinted))
                Console.WriteLine($"message box: {m}");
            _messagesPrinted = Eto.Headless.HeadlessPlatform.Messages.Count;
        }

        private static readonly TimeSpan StepWait = TimeSpan.FromMinutes(6);

        /// <summary>Acts on the windows shown while this file is solved; returns the handler, to remove after the file.</summary>
        private static Action<Eto.Forms.Window> ActAsUser(JArray user)
        {
            if (user == null) return null;
            Action<Eto.Forms.Window> act = window =>
            {
                foreach (var entry in user.OfType<JObject>().Where(e => (string)e["window"] == window.Title))
                {
                    foreach (var step in entry["steps"].OfType<JObject>())
                        Console.WriteLine($"user: {window.Title}: {Step(window, step)}");
                }
            };
            Eto.Headless.HeadlessPlatform.WindowShown += act;
            return act;
        }

        /// <summary>One step on the window's own controls; returns what was done or seen.</summary>
        internal static string Step(Eto.Forms.Window window, JObject step)
        {
            // The controls in layout order, from the label named "after" on (all of them without it).
            List<Eto.Forms.Control> From(string label)
            {
                var all = window.Children.ToList();
                int at = label == null ? 0 : all.FindIndex(c => c is Eto.Forms.Label l && l.Text == label);
                return at < 0 ? new List<Eto.Forms.Control>() : all.Skip(at).ToList();
            }
            bool Until(Func<bool> done)
            {
                var end = DateTime.UtcNow + StepWait;
                while (!done() && Eto.Headless.HeadlessPlatform.OpenWindows.Contains(window) && DateTime.UtcNow < end)
                {
                    // Runs what the window's own handlers posted to this (UI) thread, as its message loop would.
                    Pump();
                    System.Threading.Thread.Sleep(50);
                }
                return done();
            }

            if (step["check"] != null)
            {
                var box = From(null).OfType<Eto.Forms.CheckBox>().FirstOrDefault(c => c.Text == (string)step["check"]);
                if (box == null) return $"no check box '{step["check"]}'";
                box.Checked = true;
                return $"checked '{box.Text}'";
            }
            if (step["set"] != null)
            {
                var box = From((string)step["set"]).FirstOrDefault(c => c is Eto.Forms.TextBox || c is Eto.Forms.PasswordBox) as Eto.Forms.TextControl;
                if (box == null) return $"no text box after '{step["set"]}'";
                box.Text = (string)step["to"];
                return $"set '{step["set"]}'";
            }
            if (step["click"] != null)
            {
                Eto.Forms.Button Find() => From((string)step["after"]).OfType<Eto.Forms.Button>()
                    .FirstOrDefault(b => b.Text == (string)step["click"] && b.Enabled);
                if (!Until(() => Find() != null))
                    return Eto.Headless.HeadlessPlatform.OpenWindows.Contains(window) ? $"no enabled button '{step["click"]}'" : "window closed";
                Find().PerformClick();
                return $"clicked '{step["click"]}'";
            }
            if (step["wait"] != null)
            {
                string Seen() => From(null).OfType<Eto.Forms.Label>().FirstOrDefault(l => l.Text.Contains((string)step["wait"]))?.Text
                    ?? Eto.Headless.HeadlessPlatform.Messages.ToList().FirstOrDefault(m => m.Contains((string)step["wait"]));
                return Until(() => Seen() != null) ? $"shows '{Seen()}'" : $"'{step["wait"]}' not seen";
            }
            return "unknown step " + step.ToString(Newtonsoft.Json.Formatting.None);
        }

        private static List<Type> LoadPlugins()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var types = new List<Type>();
            foreach (var file in PluginFiles)
            {
                var path = Path.Combine(dir, file);
                if (!File.Exists(path)) continue;
                var assembly = Assembly.LoadFrom(path);
                try
                {
                    types.AddRange(assembly.GetTypes());
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types.AddRange(ex.Types.Where(t => t != null));
                }
            }
            return types.Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null && Loads(t)).ToList();
        }

        /// <summary>False for a type whose fields need an assembly missing from this folder (Grasshopper skips it).</summary>
        private static bool Loads(Type t)
        {
            try
            {
                typeof(GH_Component).IsAssignableFrom(t);
                return true;
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }

        private static bool Named(string wanted, string name, string nickName) =>
            string.Equals(wanted, name, StringComparison.OrdinalIgnoreCase) || string.Equals(wanted, nickName, StringComparison.OrdinalIgnoreCase);

        /// <summary>Creates the definition's components (by id, in file order) and sets their inputs and wires.</summary>
        private static Dictionary<string, GH_Component> Build(GH_Document doc, JObject definition, List<Type> types)
        {
            var catalog = types.Where(t => typeof(GH_Component).IsAssignableFrom(t))
                .Select(t => (GH_Component)Activator.CreateInstance(t)).ToList();
            var components = new Dictionary<string, GH_Component>();
            var entries = (JArray)definition["components"];
            foreach (JObject entry in entries)
            {
                var wanted = (string)entry["component"];
                var proto = catalog.FirstOrDefault(c => Named(wanted, c.Name, c.NickName))
                    ?? throw new InvalidOperationException($"No component named {wanted}");
                var component = (GH_Component)Activator.CreateInstance(proto.GetType());
                components.Add((string)entry["id"], component);
                doc.AddObject(component, false);
            }
            foreach (JObject entry in entries)
            {
                var component = components[(string)entry["id"]];
                if (!(entry["inputs"] is JObject inputs)) continue;
                foreach (var input in inputs.Properties())
                {
                    var param = component.Params.Input.FirstOrDefault(p => Named(input.Name, p.Name, p.NickName))
                        ?? throw new InvalidOperationException($"{component.Name} has no input {input.Name}");
                    var values = input.Value is JArray array ? array.ToList() : new List<JToken> { input.Value };
                    var wires = values.Where(IsWire).ToList();
                    foreach (var wire in wires)
                    {
                        param.AddSource(FindOutput(components, ((string)wire).Substring(1)));
                    }
                    if (wires.Count == 0)
                    {
                        param.SetPersistentData(values.Select(ToValue).ToArray());
                    }
                }
            }
            return components;
        }

        private static bool IsWire(JToken token) => token.Type == JTokenType.String && ((string)token).StartsWith("@");

        private static IGH_Param FindOutput(Dictionary<string, GH_Component> components, string reference)
        {
            int dot = reference.IndexOf('.');
            if (dot < 0 || !components.TryGetValue(reference.Substring(0, dot), out var source))
            {
                throw new InvalidOperationException($"Bad wire @{reference}");
            }
            var name = reference.Substring(dot + 1);
            return source.Params.Output.FirstOrDefault(p => Named(name, p.Name, p.NickName))
                ?? throw new InvalidOperationException($"{source.Name} has no output {name}");
        }

        private static object ToValue(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.String: return (string)token;
                case JTokenType.Boolean: return (bool)token;
                case JTokenType.Integer: return (long)token is long l && l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : (double)l;
                case JTokenType.Float: return (double)token;
                case JTokenType.Null: return null;
                default: return token.ToString();
            }
        }

        private static void Report(Dictionary<string, GH_Component> components)
        {
            foreach (var entry in components)
            {
                var c = entry.Value;
                Console.WriteLine($"[{entry.Key}] {c.Name} ({c.NickName})");
                foreach (var output in c.Params.Output)
                {
                    var items = output.VolatileData.AllData(false).ToList();
                    if (items.Count == 1 && output.Access == GH_ParamAccess.item)
                    {
                        Console.WriteLine($"  {output.Name}: {Show(items[0])}");
                        continue;
                    }
                    Console.WriteLine($"  {output.Name}: {items.Count} items");
                    for (int i = 0; i < Math.Min(items.Count, ListItemsShown); i++)
                    {
                        Console.WriteLine($"    [{i}] {Show(items[i])}");
                    }
                }
                foreach (GH_RuntimeMessageLevel level in Enum.GetValues(typeof(GH_RuntimeMessageLevel)))
                {
                    foreach (var message in c.RuntimeMessages(level))
                    {
                        Console.WriteLine($"  message {c.NickName} {level}: {Indent(message)}");
                    }
                }
            }
        }

        private static string Show(IGH_Goo goo) => goo == null ? "<null>" : Indent(goo.ToString());

        private static string Indent(string text) => text?.Replace("\n", "\n      ");

        /// <summary>Prints the objects per layer (in layer path order) and, after the first printout, how many of them
        /// are new (+) and how many of the last printout's are gone (-); returns each object's layer for the next one.</summary>
        private static Dictionary<Guid, string> PrintRhinoObjects(Dictionary<Guid, string> previous)
        {
            var rhinoDoc = RhinoDoc.ActiveDoc;
            string LayerName(int i) => i >= 0 && i < rhinoDoc.Layers.Count ? rhinoDoc.Layers[i].FullPath : "(default)";
            var now = rhinoDoc.Objects.ToDictionary(o => o.Id, o => LayerName(o.Attributes.LayerIndex));
            if (now.Count == 0 && previous.Count == 0) return now;
            Console.WriteLine("Rhino document objects:");
            foreach (var name in now.Values.Concat(previous.Values).Distinct().OrderBy(n => n, StringComparer.Ordinal))
            {
                var objects = rhinoDoc.Objects.Where(o => now[o.Id] == name).ToList();
                var kinds = objects.Count == 0 ? "" : $" ({string.Join(", ", objects.GroupBy(o => o.Geometry?.GetType().Name ?? "null").Select(g => $"{g.Count()} {g.Key}"))})";
                var added = previous.Count == 0 ? 0 : objects.Count(o => !previous.ContainsKey(o.Id));
                var gone = previous.Count(p => p.Value == name && !now.ContainsKey(p.Key));
                var change = added + gone == 0 ? "" : $"  +{added} -{gone}";
                Console.WriteLine($"  {name}: {objects.Count}{kinds}{change}");
            }
            return now;
        }
    }
}
