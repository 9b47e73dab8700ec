// Stand-in for Grasshopper (Grasshopper.Kernel.GH_Document): the solver. It holds components, solves the expired
// ones in dependency order (sources before the components they feed), and handles expiry and scheduled solutions
// that arrive while a solution runs by acting on them right after it ends. Everything runs synchronously.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Grasshopper.Kernel
{
    public delegate void GH_ScheduleDelegate(GH_Document doc);

    public class GH_Document
    {
        private readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();
        private readonly object _solutionLock = new object();
        private readonly object _queueLock = new object();
        private readonly List<GH_DocumentObject> _expireAfter = new List<GH_DocumentObject>();
        private readonly List<GH_ScheduleDelegate> _scheduled = new List<GH_ScheduleDelegate>();
        private bool _recomputeAfter;
        private volatile bool _solving;

        public IList<IGH_DocumentObject> Objects => _objects.AsReadOnly();

        /// <summary>Adds an object (expired); with update, a solution runs at once.</summary>
        public bool AddObject(IGH_DocumentObject docObject, bool update)
        {
            if (!(docObject is GH_DocumentObject obj) || _objects.Contains(docObject)) return false;
            obj.Document = this;
            _objects.Add(obj);
            obj.ClearData();
            if (update)
            {
                NewSolution(false);
            }
            return true;
        }

        /// <summary>Removes an object, its wires into other objects, and calls its RemovedFromDocument.</summary>
        public bool RemoveObject(IGH_DocumentObject docObject, bool update)
        {
            if (!(docObject is GH_DocumentObject obj) || !_objects.Remove(docObject)) return false;
            foreach (var c in Downstream(obj).ToList())
            {
                foreach (var input in c.Params.Input)
                {
                    var kept = input.Sources.Where(s => ((GH_Param)s).Owner != obj).ToList();
                    if (kept.Count != input.Sources.Count)
                    {
                        input.RemoveAllSources();
                        kept.ForEach(input.AddSource);
                    }
                }
            }
            obj.RemovedFromDocument(this);
            obj.Document = null;
            if (update)
            {
                NewSolution(false);
            }
            return true;
        }

        /// <summary>The components with an input wired from one of obj's outputs.</summary>
        private IEnumerable<GH_Component> Downstream(GH_DocumentObject obj) =>
            _objects.OfType<GH_Component>().Where(c => c.Params.Input.Any(p => p.Sources.Any(s => ((GH_Param)s).Owner == obj)));

        /// <summary>Called by ExpireSolution: clears obj and everything downstream; during a solution, after it.</summary>
        internal void ExpireObject(GH_DocumentObject obj, bool recompute)
        {
            if (_solving)
            {
                lock (_queueLock)
                {
                    _expireAfter.Add(obj);
                    _recomputeAfter |= recompute;
                }
                return;
            }
            ExpireDownstream(obj, new HashSet<GH_DocumentObject>());
            if (recompute)
            {
                NewSolution(false);
            }
        }

        private void ExpireDownstream(GH_DocumentObject obj, HashSet<GH_DocumentObject> done)
        {
            if (!done.Add(obj)) return;
            obj.ClearData();
            foreach (var c in Downstream(obj).ToList())
            {
                ExpireDownstream(c, done);
            }
        }

        /// <summary>
        /// Solves every expired object (all of them with expireAll), sources first. Expiry and scheduled callbacks
        /// requested meanwhile are handled when it ends, and another pass runs if they asked for one.
        /// </summary>
        public void NewSolution(bool expireAll)
        {
            lock (_solutionLock)
            {
                if (expireAll)
                {
                    foreach (var obj in _objects.Cast<GH_DocumentObject>())
                    {
                        obj.ClearData();
                    }
                }
                bool again = true;
                while (again)
                {
                    _solving = true;
                    try
                    {
                        var visited = new HashSet<GH_DocumentObject>();
                        foreach (var obj in _objects.ToList())
                        {
                            SolveObject((GH_DocumentObject)obj, visited);
                        }
                    }
                    finally
                    {
                        _solving = false;
                    }

                    List<GH_DocumentObject> expire;
                    List<GH_ScheduleDelegate> scheduled;
                    lock (_queueLock)
                    {
                        expire = _expireAfter.ToList();
                        scheduled = _scheduled.ToList();
                        again = _recomputeAfter || scheduled.Count > 0;
                        _expireAfter.Clear();
                        _scheduled.Clear();
                        _recomputeAfter = false;
                    }
                    var done = new HashSet<GH_DocumentObject>();
                    foreach (var obj in expire)
                    {
                        ExpireDownstream(obj, done);
                    }
                    foreach (var callback in scheduled)
                    {
                        callback(this);
                    }
                }
            }
        }

        private void SolveObject(GH_DocumentObject obj, HashSet<GH_DocumentObject> visited)
        {
            if (!visited.Add(obj) || !(obj is GH_Component component)) return;
            foreach (var input in component.Params.Input)
            {
                foreach (GH_Param source in input.Sources)
                {
                    if (source.Owner != null && source.Owner.Document == this)
                    {
                        SolveObject(source.Owner, visited);
                    }
                }
            }
            if (component.Phase == GH_SolutionPhase.Blank)
            {
                component.Solve();
            }
        }

        /// <summary>
        /// Runs callback and then a solution. Synchronous: at once when no solution is running, else right after it.
        /// The delay is not waited.
        /// </summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            if (_solving)
            {
                lock (_queueLock)
                {
                    _scheduled.Add(callback ?? (d => { }));
                }
                return;
            }
            callback?.Invoke(this);
            NewSolution(false);
        }
    }
}
