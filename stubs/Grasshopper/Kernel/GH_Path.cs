// Stand-in for Grasshopper's data tree types: only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    /// <summary>A branch address, printed as {0;1}.</summary>
    public sealed class GH_Path : IEquatable<GH_Path>
    {
        public GH_Path(params int[] indices) { Indices = (int[])indices.Clone(); }
        public GH_Path(GH_Path other) : this(other.Indices) { }

        public int[] Indices { get; }
        public int Length => Indices.Length;

        public bool Equals(GH_Path other) => other != null && Indices.SequenceEqual(other.Indices);
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => Indices.Aggregate(17, (hash, index) => hash * 31 + index);
        public override string ToString() => "{" + string.Join(";", Indices) + "}";
    }

    public enum GH_SimplificationMode { CollapseAllOverlaps }

    /// <summary>A data tree: branches and their paths, kept in insertion order.</summary>
    public sealed class GH_Structure<T> where T : IGH_Goo
    {
        /// <summary>
        /// Grasshopper's GH_Structure keeps its paths sorted rather than in insertion order, so
        /// Paths and Branches may come in a different order there.
        /// </summary>
        private readonly List<GH_Path> _paths = new List<GH_Path>();
        private readonly List<List<T>> _branches = new List<List<T>>();
        private readonly Dictionary<GH_Path, List<T>> _lookup = new Dictionary<GH_Path, List<T>>();

        public IList<GH_Path> Paths => _paths.AsReadOnly();
        public IList<List<T>> Branches => _branches.AsReadOnly();
        public int PathCount => _paths.Count;
        public int DataCount => _branches.Sum(branch => branch.Count);

        public List<T> EnsurePath(GH_Path path)
        {
            if (!_lookup.TryGetValue(path, out List<T> branch))
            {
                branch = new List<T>();
                _lookup.Add(path, branch);
                _paths.Add(path);
                _branches.Add(branch);
            }
            return branch;
        }

        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);

        /// <summary>Puts every item, in branch order, into one branch.</summary>
        public void Flatten(GH_Path path)
        {
            if (PathCount == 0) return;
            List<T> items = _branches.SelectMany(branch => branch).ToList();
            Clear();
            AppendRange(items, path ?? new GH_Path(0));
        }

        /// <summary>Reverses the items within each branch.</summary>
        public void Reverse() => _branches.ForEach(branch => branch.Reverse());

        /// <summary>
        /// Removes each index position at which every path has the same value; a path keeps at
        /// least one index.
        /// </summary>
        public void Simplify(GH_SimplificationMode mode)
        {
            if (PathCount == 0) return;
            int shortest = _paths.Min(path => path.Length);
            List<int> shared = Enumerable.Range(0, shortest)
                .Where(position => _paths.All(path => path.Indices[position] == _paths[0].Indices[position])).ToList();
            if (shared.Count == shortest) shared.RemoveAt(shared.Count - 1);
            List<GH_Path> paths = _paths.ToList();
            List<List<T>> branches = _branches.ToList();
            Clear();
            for (int i = 0; i < paths.Count; i++)
                AppendRange(branches[i], new GH_Path(paths[i].Indices.Where((_, position) => !shared.Contains(position)).ToArray()));
        }

        private void Clear()
        {
            _paths.Clear();
            _branches.Clear();
            _lookup.Clear();
        }
    }
}
