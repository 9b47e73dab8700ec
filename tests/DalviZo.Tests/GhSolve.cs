/*
 * Drives Grasshopper components without the canvas. Add creates a component, sets persistent data
 * on its named inputs and places it in a document. Wire connects an output to an input, and a
 * solution on the document then fills the outputs' volatile data, which Out reads back as plain
 * values. Solve is Add plus one solution in a new document for a single unwired component, and
 * parameters are matched by either Name or NickName.
 */
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace DalviZo.Tests
{
    /// <summary>Puts components into a Grasshopper document, as the host does, and reads their results.</summary>
    public static class GhSolve
    {
        public static T Add<T>(GH_Document doc, params (string input, object value)[] inputs) where T : GH_Component, new()
        {
            var c = new T();
            // Persistent data is set before the component joins the document, so the first
            // solution already sees it.
            foreach (var (input, value) in inputs) Input(c, input).SetPersistentData(value);
            doc.AddObject(c, false);
            return c;
        }

        public static T Solve<T>(params (string input, object value)[] inputs) where T : GH_Component, new()
        {
            var doc = new GH_Document();
            var c = Add<T>(doc, inputs);
            // The false argument asks for a solution without expiring every object first.
            doc.NewSolution(false);
            return c;
        }

        public static IGH_Param Input(GH_Component c, string name) =>
            c.Params.Input.First(p => p.Name == name || p.NickName == name);

        public static void Wire(GH_Component from, string output, GH_Component to, string input) =>
            Input(to, input).AddSource(from.Params.Output.First(p => p.Name == output || p.NickName == output));

        /// <summary>
        /// Null items are skipped, and each goo is unwrapped to its script value so tests can
        /// compare plain objects.
        /// </summary>
        public static object[] Out(GH_Component c, string name) =>
            c.Params.Output.First(p => p.Name == name || p.NickName == name).VolatileData.AllData(true)
                .Select(g => g is IGH_Goo goo ? goo.ScriptVariable() : g).ToArray();

        /// <summary>
        /// Returns null when the output holds no data.
        /// </summary>
        public static object Out1(GH_Component c, string name) => Out(c, name).FirstOrDefault();
    }
}
