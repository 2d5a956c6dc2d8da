using System.Collections.Generic;

namespace BetterGhPanel.Core
{
    /// <summary>
    /// Immutable capture of a tree: rows in branch order, the branches, and the conversion already
    /// applied to the values.
    /// </summary>
    public sealed class PanelSnapshot
    {
        public static readonly PanelSnapshot Empty = new PanelSnapshot(0, new PanelRow[0], new PanelBranch[0], PanelUnitConversion.None);

        public PanelSnapshot(long version, IReadOnlyList<PanelRow> rows, IReadOnlyList<PanelBranch> branches, PanelUnitConversion unitConversion)
        {
            Version = version;
            Rows = rows;
            Branches = branches;
            UnitConversion = unitConversion;
            TypeCounts = PanelStatistics.CountTypes(rows);
        }

        public long Version { get; }
        public IReadOnlyList<PanelRow> Rows { get; }
        public IReadOnlyList<PanelBranch> Branches { get; }
        public PanelUnitConversion UnitConversion { get; }
        /// <summary>
        /// Type name counts over all rows, unfiltered.
        /// </summary>
        public IReadOnlyDictionary<string, int> TypeCounts { get; }
    }
}
