/*
 * Flattens a data tree into panel rows and branch descriptors, branch by branch, with one row per
 * item numbered in capture order. The out array holds the original items in the same order, so a
 * row's position indexes its source item. Each row gets a type name, a validity flag and a text
 * summary, and numbers and integers also keep their value as a double.
 */
using BetterGhPanel.Core;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BetterGhPanel.Runtime
{
    internal static class SnapshotCapture
    {
        public static PanelSnapshot Capture(
            GH_Structure<IGH_Goo> tree,
            long version,
            out IGH_Goo[] sourceItems,
            PanelUnitConversion conversion = PanelUnitConversion.None)
        {
            List<PanelRow> rows = new List<PanelRow>(tree.DataCount);
            List<PanelBranch> branches = new List<PanelBranch>(tree.PathCount);
            List<IGH_Goo> items = new List<IGH_Goo>(tree.DataCount);

            for (int branch = 0; branch < tree.PathCount; branch++)
            {
                string path = tree.Paths[branch].ToString();
                List<IGH_Goo> values = tree.Branches[branch];
                branches.Add(new PanelBranch(branch, path, values.Count));

                for (int index = 0; index < values.Count; index++)
                {
                    IGH_Goo goo = values[index];
                    string type;
                    string summary;
                    double? numeric;
                    bool valid = true;
                    try
                    {
                        type = goo?.TypeName ?? "Null";
                        // A null item yields null here, which is not false, so null items count as
                        // valid; they are flagged separately by the goo == null argument.
                        valid = goo?.IsValid != false;
                        summary = FormatSummary(goo, out numeric);
                    }
                    catch (Exception)
                    {
                        // If reading the item throws, the row keeps the runtime type name and a
                        // placeholder summary and is marked invalid, rather than aborting the
                        // capture.
                        type = goo?.GetType().Name ?? "Null";
                        summary = "<unavailable value>";
                        numeric = null;
                        valid = false;
                    }
                    rows.Add(new PanelRow(rows.Count, branch, index, path, type, summary, numeric, goo == null, valid));
                    items.Add(goo);
                }
            }
            sourceItems = items.ToArray();
            // The conversion is only recorded on the snapshot; item values here are not converted.
            return new PanelSnapshot(version, rows, branches, conversion);
        }

        private static string FormatSummary(IGH_Goo goo, out double? numeric)
        {
            numeric = null;
            if (goo == null)
                return "<null>";
            if (goo is GH_Number gNumber)
            {
                numeric = gNumber.Value;
                // G12 with the invariant culture gives up to twelve significant digits with a dot
                // separator, e.g. 1/3 prints as 0.333333333333.
                return gNumber.Value.ToString("G12", CultureInfo.InvariantCulture);
            }
            if (goo is GH_Integer gInteger)
            {
                numeric = gInteger.Value;
                return gInteger.Value.ToString(CultureInfo.InvariantCulture);
            }
            if (goo is GH_String gText)
                return gText.Value ?? "<null text>";
            if (goo is GH_Boolean gBoolean)
                return gBoolean.Value ? "True" : "False";
            // Points print as (x, y, z) and vectors as <x, y, z>, each to eight significant
            // digits; any other type shows as its type name in angle brackets.
            if (goo is GH_Point gPoint)
                return string.Format(CultureInfo.InvariantCulture, "({0:G8}, {1:G8}, {2:G8})", gPoint.Value.X, gPoint.Value.Y, gPoint.Value.Z);
            if (goo is GH_Vector gVector)
                return string.Format(CultureInfo.InvariantCulture, "<{0:G8}, {1:G8}, {2:G8}>", gVector.Value.X, gVector.Value.Y, gVector.Value.Z);
            return "<" + goo.TypeName + ">";
        }
    }
}
