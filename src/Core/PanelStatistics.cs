/*
 * A single pass in the constructor fills every count, so each set of rows needs its own instance.
 * Branches are counted as distinct BranchIndex values.
 */
using System.Collections.Generic;

namespace BetterGhPanel.Core
{
    /// <summary>
    /// Counts over the rows that pass a query; Minimum, Maximum and Mean leave NaN out and are null
    /// when no row holds a number.
    /// </summary>
    public sealed class PanelStatistics
    {
        public PanelStatistics(IReadOnlyList<PanelRow> rows)
        {
            HashSet<int> branches = new HashSet<int>();
            double sum = 0;
            foreach (PanelRow row in rows)
            {
                branches.Add(row.BranchIndex);
                if (row.IsNull)
                    NullCount++;
                if (!row.IsValid)
                    InvalidCount++;
                if (row.NumericValue is double value && !double.IsNaN(value))
                {
                    NumericCount++;
                    sum += value;
                    // Minimum and Maximum start null, so the first number sets both.
                    Minimum = Minimum == null || value < Minimum ? value : Minimum;
                    Maximum = Maximum == null || value > Maximum ? value : Maximum;
                }
            }
            ItemCount = rows.Count;
            BranchCount = branches.Count;
            // For numbers 1, NaN and 5, NumericCount is 2 and Mean is 3; with no numbers Mean
            // stays null.
            Mean = NumericCount > 0 ? sum / NumericCount : (double?)null;
            TypeCounts = CountTypes(rows);
        }

        public int ItemCount { get; }
        public int BranchCount { get; }
        public int NullCount { get; }
        public int InvalidCount { get; }
        public int NumericCount { get; }
        public double? Minimum { get; }
        public double? Maximum { get; }
        public double? Mean { get; }
        public IReadOnlyDictionary<string, int> TypeCounts { get; }

        /// <summary>
        /// Shared with PanelSnapshot; TypeName must not be null, since Dictionary rejects null
        /// keys.
        /// </summary>
        internal static IReadOnlyDictionary<string, int> CountTypes(IReadOnlyList<PanelRow> rows)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (PanelRow row in rows)
            {
                // A missing name leaves count at 0, so the first row of a type stores 1.
                counts.TryGetValue(row.TypeName, out int count);
                counts[row.TypeName] = count + 1;
            }
            return counts;
        }
    }
}
