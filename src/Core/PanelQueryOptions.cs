namespace BetterGhPanel.Core
{
    public sealed class PanelQueryOptions
    {
        /// <summary>
        /// Empty, not null, by default, as files and text boxes give it back, so an unchanged view
        /// compares equal.
        /// </summary>
        public string Search { get; set; } = "";
        public string TypeName { get; set; }
        public string BranchPath { get; set; }
        /// <summary>
        /// With a branch path, also matches every path below it.
        /// </summary>
        public bool BranchPrefix { get; set; }
        public bool OnlyInvalid { get; set; }
        public PanelSortMode SortMode { get; set; }

        public PanelQueryOptions Clone()
        {
            return (PanelQueryOptions)MemberwiseClone();
        }
    }
}
