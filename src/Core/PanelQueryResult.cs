/*
 * Carries one query's answer: the snapshot it ran on, the Ids of the rows that passed, and
 * statistics over those same rows, as built at the end of PanelQueryEngine.Execute.
 */
using System.Collections.ObjectModel;

namespace BetterGhPanel.Core
{
    public sealed class PanelQueryResult
    {
        public PanelQueryResult(PanelSnapshot snapshot, ReadOnlyCollection<int> rowIds, PanelStatistics statistics)
        {
            Snapshot = snapshot;
            RowIds = rowIds;
            Statistics = statistics;
        }

        public PanelSnapshot Snapshot { get; }
        /// <summary>
        /// Positions in Snapshot.Rows, in view order.
        /// </summary>
        public ReadOnlyCollection<int> RowIds { get; }
        public PanelStatistics Statistics { get; }
    }
}
