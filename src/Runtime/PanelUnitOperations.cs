/*
 * Returns a copy of a data tree in which every number and integer item is passed through the
 * selected unit conversion, keeping all paths and all other items.
 */
using BetterGhPanel.Core;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace BetterGhPanel.Runtime
{
    internal static class PanelUnitOperations
    {
        internal static GH_Structure<IGH_Goo> Apply(GH_Structure<IGH_Goo> source, PanelUnitConversion conversion)
        {
            // No conversion returns the source instance itself.
            if (conversion == PanelUnitConversion.None)
                return source;
            GH_Structure<IGH_Goo> transformed = new GH_Structure<IGH_Goo>();
            for (int branchIndex = 0; branchIndex < source.PathCount; branchIndex++)
            {
                GH_Path path = new GH_Path(source.Paths[branchIndex]);
                // EnsurePath keeps empty branches present in the copy.
                transformed.EnsurePath(path);
                foreach (IGH_Goo item in source.Branches[branchIndex])
                {
                    IGH_Goo converted = item;
                    // Integers come back as GH_Number, so a converted tree holds no GH_Integer
                    // items; non-numeric items are appended as the same references.
                    if (item is GH_Number number)
                        converted = new GH_Number(PanelUnits.Convert(number.Value, conversion));
                    else if (item is GH_Integer integer)
                        converted = new GH_Number(PanelUnits.Convert(integer.Value, conversion));
                    transformed.Append(converted, path);
                }
            }
            return transformed;
        }
    }
}
