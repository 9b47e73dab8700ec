// Stand-in for Grasshopper (Grasshopper.Kernel.IGH_DataAccess): what SolveInstance reads its inputs from and writes
// its outputs to. Item inputs give the value of the current iteration (longest list: the last item repeats),
// list inputs all their items, tree inputs the whole tree; values are cast into the T asked for.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public interface IGH_DataAccess
    {
        /// <summary>Index of the current SolveInstance call within this solution of the component.</summary>
        int Iteration { get; }
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int paramIndex, object data);
        bool SetDataList(int paramIndex, IEnumerable data);
        bool SetDataTree(int paramIndex, IGH_Structure tree);
    }

    internal class GH_ComponentDataAccess : IGH_DataAccess
    {
        private readonly GH_Component _component;
        private readonly List<List<IGH_Goo>> _inputItems;
        private readonly Dictionary<int, object> _pending = new Dictionary<int, object>();

        internal GH_ComponentDataAccess(GH_Component component, int iterationCount)
        {
            _component = component;
            IterationCount = iterationCount;
            // Each input is flattened into one list with its branch paths dropped. The iteration
            // count is then the longest item input, whereas Grasshopper matches item inputs branch
            // by branch.
            _inputItems = component.Params.Input.Cast<GH_Param>().Select(p => p.Data.FlattenData().ToList()).ToList();
        }

        internal int IterationCount { get; }

        public int Iteration { get; private set; }

        internal void Begin(int iteration)
        {
            Iteration = iteration;
            _pending.Clear();
        }

        private bool Cast<T>(IGH_Goo goo, out T value)
        {
            if (GH_GooCast.TryCast(goo, out value))
            {
                return true;
            }
            _component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {goo.TypeName} to {typeof(T).Name}");
            return false;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            if (index < 0 || index >= _inputItems.Count) return false;
            var items = _inputItems[index];
            if (items.Count == 0) return false;
            var access = _component.Params.Input[index].Access;
            var goo = access == GH_ParamAccess.item ? items[Math.Min(Iteration, items.Count - 1)] : items[0];
            if (goo == null || !Cast(goo, out T value)) return false;
            destination = value;
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            if (index < 0 || index >= _inputItems.Count) return false;
            var items = _inputItems[index];
            foreach (var goo in items)
            {
                if (goo != null && Cast(goo, out T value))
                {
                    list.Add(value);
                }
            }
            return items.Count > 0;
        }

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            tree = new GH_Structure<T>();
            if (index < 0 || index >= _inputItems.Count) return false;
            var data = ((GH_Param)_component.Params.Input[index]).Data;
            foreach (var path in data.Paths)
            {
                var branch = tree.EnsurePath(path);
                foreach (IGH_Goo goo in data.get_Branch(path))
                {
                    branch.Add(goo != null && Cast(goo, out T value) ? value : default);
                }
            }
            return true;
        }

        private GH_Param Output(int paramIndex) =>
            paramIndex >= 0 && paramIndex < _component.Params.Output.Count ? (GH_Param)_component.Params.Output[paramIndex] : null;

        public bool SetData(int paramIndex, object data)
        {
            var p = Output(paramIndex);
            if (p == null) return false;
            _pending[paramIndex] = new List<IGH_Goo> { p.CastOutput(data) };
            return true;
        }

        public bool SetDataList(int paramIndex, IEnumerable data)
        {
            var p = Output(paramIndex);
            if (p == null) return false;
            _pending[paramIndex] = data == null ? new List<IGH_Goo>() : data.Cast<object>().Select(p.CastOutput).ToList();
            return true;
        }

        public bool SetDataTree(int paramIndex, IGH_Structure tree)
        {
            if (Output(paramIndex) == null) return false;
            _pending[paramIndex] = tree;
            return true;
        }

        /// <summary>Moves what this iteration set into the outputs' VolatileData.</summary>
        internal void Commit()
        {
            foreach (var entry in _pending)
            {
                var p = Output(entry.Key);
                if (entry.Value is IGH_Structure tree)
                {
                    foreach (var path in tree.Paths)
                    {
                        var branch = p.Data.EnsurePath(path);
                        foreach (var item in tree.get_Branch(path))
                        {
                            branch.Add(p.CastOutput(item));
                        }
                    }
                }
                else
                {
                    // Outputs set per item go to {0}, or to {Iteration} for list outputs over
                    // several iterations. Grasshopper instead derives output paths from the branch
                    // paths of the inputs.
                    var path = p.Access != GH_ParamAccess.item && IterationCount > 1 ? new GH_Path(Iteration) : new GH_Path(0);
                    p.Data.AppendRange((List<IGH_Goo>)entry.Value, path);
                }
            }
            _pending.Clear();
        }
    }
}
