namespace BetterGhPanel.Core
{
    /// <summary>
    /// Order of the rows in the view; the menus cast their indexes to it, so the order is fixed.
    /// </summary>
    public enum PanelSortMode
    {
        SourceOrder,
        Ascending,
        Descending
    }
}
