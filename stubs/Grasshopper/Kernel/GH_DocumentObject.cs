// Stand-in for Grasshopper's document objects: identity, attributes, document link, undo, menu and
// persistence hooks.
using System;
using System.Drawing;
using System.Windows.Forms;
using GH_IO.Serialization;

namespace Grasshopper.Kernel
{
    public enum GH_Exposure { primary }

    public abstract class GH_DocumentObject
    {
        protected IGH_Attributes m_attributes;

        /// <summary>
        /// Nickname, category and subCategory are ignored in this stub, whereas Grasshopper keeps
        /// them.
        /// </summary>
        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; }
        public string Description { get; }
        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;
        public IGH_Attributes Attributes { get => m_attributes; set => m_attributes = value; }
        internal GH_Document Document { get; set; }

        public abstract void CreateAttributes();
        public GH_Document OnPingDocument() => Document;
        /// <summary>Keeps the object's state, as Write gives it, for the document's undo.</summary>
        public void RecordUndoEvent(string name) => Document?.RecordUndoEvent(name, this);
        /// <summary>With recompute, the document runs a new solution.</summary>
        public virtual void ExpireSolution(bool recompute)
        {
            if (recompute) Document?.NewSolution(false);
        }
        public virtual void RemovedFromDocument(GH_Document document) { }
        public virtual void DocumentContextChanged(GH_Document document, GH_DocumentContext context) { }
        public virtual void AppendMenuItems(ToolStripDropDown menu) => Menu_AppendItem(menu, Name).Image = Icon_24x24;
        /// <summary>
        /// Write and Read store and read nothing here, while Grasshopper's base writes and reads
        /// the object's name and instance details.
        /// </summary>
        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click = null, bool enabled = true, bool @checked = false)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = @checked };
            if (click != null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }

        public static void Menu_AppendSeparator(ToolStrip menu) => menu.Items.Add(new ToolStripSeparator());
    }
}
