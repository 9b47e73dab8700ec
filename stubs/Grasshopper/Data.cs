// Stand-in for Grasshopper (Grasshopper.Kernel.Data): data trees. GH_Path is a branch address like {0;2},
// GH_Structure<T> keeps branches of goo in insertion order.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public class GH_Path
    {
        private readonly int[] _indices;

        public GH_Path(int index)
        {
            _indices = new[] { index };
        }

        public GH_Path(params int[] args)
        {
            _indices = (int[])args.Clone();
        }

        public int[] Indices => (int[])_indices.Clone();

        public GH_Path AppendElement(int element) => new GH_Path(_indices.Concat(new[] { element }).ToArray());

        public override bool Equals(object obj) => obj is GH_Path other && _indices.SequenceEqual(other._indices);

        public override int GetHashCode() => _indices.Aggregate(17, (h, i) => h * 31 + i);

        public override string ToString() => "{" + string.Join(";", _indices) + "}";
    }

    public interface IGH_Structure
    {
        IList<GH_Path> Paths { get; }
        int PathCount { get; }
        int DataCount { get; }
        IList get_Branch(GH_Path path);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
    }

    public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        private readonly List<GH_Path> _paths = new List<GH_Path>();
        private readonly Dictionary<GH_Path, List<T>> _branches = new Dictionary<GH_Path, List<T>>();

        /// <summary>
        /// Paths come back in the order their branches were first added; Grasshopper's own
        /// GH_Structure keeps its paths sorted.
        /// </summary>
        public IList<GH_Path> Paths => _paths.AsReadOnly();

        public int PathCount => _paths.Count;

        public int DataCount => _branches.Values.Sum(b => b.Count);

        public List<T> EnsurePath(GH_Path path)
        {
            if (!_branches.TryGetValue(path, out var branch))
            {
                branch = new List<T>();
                _branches.Add(path, branch);
                _paths.Add(path);
            }
            return branch;
        }

        public void Append(T data, GH_Path path)
        {
            EnsurePath(path).Add(data);
        }

        public void AppendRange(IEnumerable<T> data, GH_Path path)
        {
            EnsurePath(path).AddRange(data);
        }

        public IList get_Branch(GH_Path path) => _branches.TryGetValue(path, out var branch) ? branch : null;

        /// <summary>Every item, branch by branch.</summary>
        public IEnumerable<T> FlattenData() => _paths.SelectMany(p => _branches[p]);

        public IEnumerable<IGH_Goo> AllData(bool skipNulls) =>
            FlattenData().Cast<IGH_Goo>().Where(g => !skipNulls || g != null);

        public override string ToString() => $"{PathCount} branches, {DataCount} items";
    }
}
