/*
 * Holds one branch's index, path text and item count, the kind of entry a PanelSnapshot keeps in
 * Branches.
 */
namespace BetterGhPanel.Core
{
    public sealed class PanelBranch
    {
        public PanelBranch(int index, string path, int itemCount)
        {
            Index = index;
            Path = path;
            ItemCount = itemCount;
        }

        public int Index { get; }
        public string Path { get; }
        public int ItemCount { get; }
    }
}
