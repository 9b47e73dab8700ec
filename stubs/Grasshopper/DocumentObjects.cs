// Stand-in for Grasshopper (Grasshopper.Kernel): the object hierarchy under GH_Component
// (GH_InstanceDescription -> GH_DocumentObject -> GH_ActiveObject), its attributes, exposure,
// runtime messages and expiry, and the preview arguments passed to DrawViewport*.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rhino.Display;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Only two exposure values exist in this stub; Grasshopper's GH_Exposure defines more tiers,
    /// such as tertiary, which this stub lacks.
    /// </summary>
    public enum GH_Exposure
    {
        primary,
        secondary
    }

    /// <summary>Ordered by severity: an object's RuntimeMessageLevel is its most severe message.</summary>
    public enum GH_RuntimeMessageLevel
    {
        Blank,
        Remark,
        Warning,
        Error
    }

    /// <summary>Blank: expired or never solved; Computed: solved; Failed: not solved (missing input data).</summary>
    public enum GH_SolutionPhase
    {
        Blank,
        Computed,
        Failed
    }

    /// <summary>
    /// Only the selection flag exists in this stub; Grasshopper's attributes also carry layout and
    /// drawing members such as Bounds and Pivot.
    /// </summary>
    public interface IGH_Attributes
    {
        bool Selected { get; set; }
    }

    public class GH_Attributes : IGH_Attributes
    {
        public bool Selected { get; set; }
    }

    /// <summary>
    /// Only the display pipeline exists in this stub; Grasshopper's preview arguments also carry
    /// default preview colours and materials.
    /// </summary>
    public interface IGH_PreviewArgs
    {
        DisplayPipeline Display { get; }
    }

    public abstract class GH_InstanceDescription
    {
        protected GH_InstanceDescription(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
    }

    public interface IGH_DocumentObject
    {
        string Name { get; }
        string NickName { get; }
        Guid ComponentGuid { get; }
        IGH_Attributes Attributes { get; }
        void ExpireSolution(bool recompute);
        GH_Document OnPingDocument();
        void RemovedFromDocument(GH_Document document);
    }

    public abstract class GH_DocumentObject : GH_InstanceDescription, IGH_DocumentObject
    {
        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        public abstract Guid ComponentGuid { get; }

        public virtual GH_Exposure Exposure => GH_Exposure.primary;

        protected virtual Bitmap Icon => null;

        public IGH_Attributes Attributes { get; set; } = new GH_Attributes();

        /// <summary>Set by GH_Document.AddObject.</summary>
        internal GH_Document Document { get; set; }

        public GH_Document OnPingDocument() => Document;

        /// <summary>
        /// Marks this object and everything downstream of it as expired (data cleared). With recompute, a new solution
        /// runs at once, or right after the running one when called during a solution.
        /// </summary>
        public virtual void ExpireSolution(bool recompute)
        {
            if (Document == null)
            {
                ClearData();
                return;
            }
            Document.ExpireObject(this, recompute);
        }

        /// <summary>Drops the results of the last solution.</summary>
        internal virtual void ClearData()
        {
        }

        public virtual void RemovedFromDocument(GH_Document document)
        {
        }

        public virtual bool Write(GH_IO.Serialization.GH_IWriter writer) => true;

        public virtual bool Read(GH_IO.Serialization.GH_IReader reader) => true;

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text);
            if (click != null)
            {
                item.Click += click;
            }
            item.Enabled = enabled;
            item.Checked = @checked;
            menu.Items.Add(item);
            return item;
        }
    }

    public abstract class GH_ActiveObject : GH_DocumentObject
    {
        private readonly Dictionary<GH_RuntimeMessageLevel, List<string>> _messages = new Dictionary<GH_RuntimeMessageLevel, List<string>>();

        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        /// <summary>A locked (disabled) object is not solved.</summary>
        public bool Locked { get; set; }

        public GH_SolutionPhase Phase { get; internal set; } = GH_SolutionPhase.Blank;

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            lock (_messages)
            {
                if (!_messages.TryGetValue(level, out var list))
                {
                    list = new List<string>();
                    _messages.Add(level, list);
                }
                if (!list.Contains(text))
                {
                    list.Add(text);
                }
            }
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            lock (_messages)
            {
                return _messages.TryGetValue(level, out var list) ? list.ToList() : new List<string>();
            }
        }

        /// <summary>The most severe level among the current messages (Blank when there are none).</summary>
        public GH_RuntimeMessageLevel RuntimeMessageLevel
        {
            get
            {
                lock (_messages)
                {
                    return _messages.Where(m => m.Value.Count > 0).Select(m => m.Key).DefaultIfEmpty(GH_RuntimeMessageLevel.Blank).Max();
                }
            }
        }

        internal override void ClearData()
        {
            Phase = GH_SolutionPhase.Blank;
            ClearRuntimeMessages();
        }

        public void ClearRuntimeMessages()
        {
            lock (_messages)
            {
                _messages.Clear();
            }
        }
    }
}
