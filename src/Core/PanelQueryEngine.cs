/*
 * Execute builds the search predicate once, then walks the snapshot's rows in order and skips any
 * row that fails the type, branch, invalid or search test. It checks the token for cancellation on
 * every row and again after sorting. The result keeps only the row Ids, in view order, together
 * with statistics over the rows that passed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace BetterGhPanel.Core
{
    /// <summary>
    /// Filters and sorts a snapshot's rows: search, type, branch and invalid filters, then the sort
    /// mode; statistics count the rows that pass.
    /// </summary>
    public static class PanelQueryEngine
    {
        private static readonly string[] Operators = { ">=", "<=", ">", "<", "=" };

        public static PanelQueryResult Execute(PanelSnapshot snapshot, PanelQueryOptions options, CancellationToken token)
        {
            Func<PanelRow, bool> search = SearchFilter(options.Search);
            List<PanelRow> rows = new List<PanelRow>();
            foreach (PanelRow row in snapshot.Rows)
            {
                token.ThrowIfCancellationRequested();
                // A null type or branch option means no filter; a given one is compared exactly
                // and case-sensitively.
                if (options.TypeName != null && row.TypeName != options.TypeName)
                    continue;
                // With BranchPrefix, '{0;1}' becomes '{0;1;', which matches '{0;1;2}' but not
                // '{0;10}'.
                if (options.BranchPath != null && row.Path != options.BranchPath
                    && !(options.BranchPrefix && row.Path.StartsWith(options.BranchPath.TrimEnd('}') + ";", StringComparison.Ordinal)))
                    continue;
                if (options.OnlyInvalid && row.IsValid)
                    continue;
                if (search(row))
                    rows.Add(row);
            }
            if (options.SortMode != PanelSortMode.SourceOrder)
            {
                int direction = options.SortMode == PanelSortMode.Descending ? -1 : 1;
                // Numbers come before text in both directions; ties keep their source order.
                rows.Sort((a, b) =>
                {
                    // A row with a number gives false here, and false sorts before true; direction
                    // is applied only on the next line, so numbered rows stay first either way.
                    int order = (a.NumericValue == null).CompareTo(b.NumericValue == null);
                    if (order == 0)
                        order = direction * (a.NumericValue is double x && b.NumericValue is double y ? x.CompareTo(y) : string.CompareOrdinal(a.DisplayValue, b.DisplayValue));
                    // List.Sort is not stable, so this Id tie-break is what keeps equal rows in
                    // source order.
                    return order != 0 ? order : a.Id.CompareTo(b.Id);
                });
            }
            token.ThrowIfCancellationRequested();
            List<int> ids = rows.ConvertAll(row => row.Id);
            return new PanelQueryResult(snapshot, ids.AsReadOnly(), new PanelStatistics(rows));
        }

        /// <summary>
        /// An operator followed by a number compares NumericValue, and rows without a number fail;
        /// any other text matches values, paths and type names, ignoring case.
        /// </summary>
        private static Func<PanelRow, bool> SearchFilter(string search)
        {
            string text = search?.Trim() ?? string.Empty;
            if (text.Length == 0)
                return row => true;
            foreach (string op in Operators)
            {
                // Only a parseable number after the operator selects a comparison: '>= 2.5'
                // compares against 2.5, while '>abc' finds no number and falls through to the text
                // search.
                if (text.StartsWith(op, StringComparison.Ordinal)
                    && double.TryParse(text.Substring(op.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out double limit))
                {
                    return row => row.NumericValue is double value && Compare(value, op, limit);
                }
            }
            return row => Contains(row.DisplayValue, text) || Contains(row.Path, text) || Contains(row.TypeName, text);
        }

        private static bool Compare(double value, string op, double limit)
        {
            switch (op)
            {
                case ">=": return value >= limit;
                case "<=": return value <= limit;
                case ">": return value > limit;
                case "<": return value < limit;
                default: return value == limit;
            }
        }

        private static bool Contains(string value, string text)
        {
            return value != null && value.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
