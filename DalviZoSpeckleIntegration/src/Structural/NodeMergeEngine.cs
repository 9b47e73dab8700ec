/*
 * Deduplicates member end points into shared MbpNode instances by snapping coordinates to a grid
 * of the given tolerance and keying a dictionary on the resulting integer triple. GetOrCreate
 * returns the node already stored for a cell or creates one with a sequential name and
 * applicationId; TryFind only looks up.
 */
using System;
using System.Collections.Generic;
using Speckle.Objects.Geometry;

namespace DalviZo.SpeckleIntegration.Structural
{
    /// <summary>
    /// 部材端部ノードの自動抽出と 1mm 許容の重複判定ロジック。
    /// 同一端点座標は同一 Node インスタンスに解決する (Node-Element 位置の厳密一致)。
    /// </summary>
    public class NodeMergeEngine
    {
        private readonly double _tolerance;
        private readonly Dictionary<(long, long, long), MbpNode> _nodes = new();
        private int _nextIdSeq = 1;

        public NodeMergeEngine(double toleranceMm = 1.0)
        {
            // A zero or negative tolerance falls back to 1.0, so the division in Quantize always
            // uses a positive divisor.
            if (toleranceMm <= 0.0) toleranceMm = 1.0;
            _tolerance = toleranceMm;
        }

        public IReadOnlyCollection<MbpNode> Nodes => _nodes.Values;
        public int Count => _nodes.Count;

        public MbpNode GetOrCreate(double x, double y, double z, string? suggestedName = null)
        {
            var key = Quantize(x, y, z);
            if (_nodes.TryGetValue(key, out var existing)) return existing;

            // The first call for a cell decides the name; later calls with another suggestedName
            // get the existing node back unchanged. applicationId always uses the sequence, so the
            // third node created is node_0003 even when named.
            var node = new MbpNode
            {
                name = !string.IsNullOrWhiteSpace(suggestedName) ? suggestedName! : $"N_{_nextIdSeq:D4}",
                basePoint = new Point(x, y, z, "mm"),
                restraint = MbpRestraint.Free(),
                applicationId = $"node_{_nextIdSeq:D4}",
            };
            _nodes[key] = node;
            _nextIdSeq++;
            return node;
        }

        public MbpNode? TryFind(double x, double y, double z)
        {
            var key = Quantize(x, y, z);
            return _nodes.TryGetValue(key, out var n) ? n : null;
        }

        /// <summary>
        /// With tolerance 1.0, x 1000.4 rounds to 1000 and 1000.6 to 1001, so two points merge only
        /// when every coordinate rounds to the same integer.
        /// </summary>
        private (long, long, long) Quantize(double x, double y, double z)
        {
            return (
                (long)Math.Round(x / _tolerance),
                (long)Math.Round(y / _tolerance),
                (long)Math.Round(z / _tolerance));
        }
    }
}
