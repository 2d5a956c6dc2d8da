/*
 * Holds one captured item in the form the query engine and the statistics read: text for search
 * and sorting, an optional number, and flags for null and invalid items.
 */
namespace BetterGhPanel.Core
{
    /// <summary>
    /// One item of the captured tree; Id is its position in the snapshot's rows.
    /// </summary>
    public sealed class PanelRow
    {
        public PanelRow(int id, int branchIndex, int originalIndex, string path, string typeName, string displayValue, double? numericValue, bool isNull, bool isValid)
        {
            Id = id;
            BranchIndex = branchIndex;
            OriginalIndex = originalIndex;
            Path = path;
            TypeName = typeName;
            DisplayValue = displayValue;
            NumericValue = numericValue;
            IsNull = isNull;
            IsValid = isValid;
        }

        public int Id { get; }
        public int BranchIndex { get; }
        public int OriginalIndex { get; }
        public string Path { get; }
        public string TypeName { get; }
        public string DisplayValue { get; }
        /// <summary>
        /// Null means the row has no number; numeric searches then reject it, and sorting places it
        /// after every numbered row.
        /// </summary>
        public double? NumericValue { get; }
        public bool IsNull { get; }
        public bool IsValid { get; }
    }
}
