/*
 * Rebuilds a data tree by trimming path depth, then optionally simplifying, flattening and
 * reversing it, always in that order.
 */
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System.Linq;

namespace BetterGhPanel.Runtime
{
    internal static class PanelTreeOperations
    {
        internal static GH_Structure<IGH_Goo> Apply(
            GH_Structure<IGH_Goo> source,
            int trimDepth,
            bool simplify,
            bool flatten,
            bool reverse)
        {
            // With nothing to do, the same instance is returned rather than a copy; a negative
            // trimDepth skips this shortcut but keeps full paths.
            if (trimDepth == 0 && !simplify && !flatten && !reverse)
                return source;

            GH_Structure<IGH_Goo> transformed = new GH_Structure<IGH_Goo>();
            for (int i = 0; i < source.PathCount; i++)
            {
                int[] indices = source.Paths[i].Indices;
                // Drops the last trimDepth indices, e.g. {0;1;2} with trimDepth 1 becomes {0;1}.
                // Trimming all indices or more yields {0}, and branches landing on one path are
                // merged in source order.
                GH_Path path = trimDepth >= indices.Length
                    ? new GH_Path(0)
                    : new GH_Path(indices.Take(indices.Length - trimDepth).ToArray());
                transformed.EnsurePath(path);
                transformed.AppendRange(source.Branches[i], path);
            }
            if (simplify)
                transformed.Simplify(GH_SimplificationMode.CollapseAllOverlaps);
            if (flatten)
                transformed.Flatten(new GH_Path(0));
            if (reverse)
                transformed.Reverse();
            return transformed;
        }
    }
}
