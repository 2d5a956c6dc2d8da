// Stand-in for Grasshopper's document: its objects, solutions, modified flag, context changes and
// undo records.
using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;

namespace Grasshopper.Kernel
{
    public enum GH_DocumentContext { Open, Lock }

    public sealed class GH_Document
    {
        private readonly List<Tuple<GH_DocumentObject, GH_LooseChunk>> _undo = new List<Tuple<GH_DocumentObject, GH_LooseChunk>>();

        public List<GH_DocumentObject> Objects { get; } = new List<GH_DocumentObject>();
        public bool IsModified { get; private set; }
        public event EventHandler ModifiedChanged;
        public event EventHandler SolutionEnd;

        public void AddObject(GH_DocumentObject obj)
        {
            obj.Document = this;
            Objects.Add(obj);
        }

        public void RemoveObject(GH_DocumentObject obj)
        {
            Objects.Remove(obj);
            obj.RemovedFromDocument(this);
            obj.Document = null;
        }

        public void Modified()
        {
            IsModified = true;
            ModifiedChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// This stub ignores expireAllObjects and recomputes every component each time, then raises
        /// SolutionEnd. Grasshopper solves only expired objects.
        /// </summary>
        public void NewSolution(bool expireAllObjects)
        {
            foreach (GH_Component component in Objects.OfType<GH_Component>().ToList())
                component.ComputeData();
            SolutionEnd?.Invoke(this, EventArgs.Empty);
        }

        public void ChangeContext(GH_DocumentContext context)
        {
            foreach (GH_DocumentObject obj in Objects.ToList())
                obj.DocumentContextChanged(this, context);
        }

        internal void RecordUndoEvent(string name, GH_DocumentObject obj)
        {
            GH_LooseChunk state = new GH_LooseChunk(name);
            obj.Write(state);
            _undo.Add(Tuple.Create(obj, state));
        }

        /// <summary>Reads back the state kept by the last undo record, then solves; returns its name.</summary>
        public string Undo()
        {
            if (_undo.Count == 0) return null;
            Tuple<GH_DocumentObject, GH_LooseChunk> record = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            record.Item1.Read(record.Item2);
            Modified();
            record.Item1.ExpireSolution(true);
            return record.Item2.Name;
        }
    }
}
