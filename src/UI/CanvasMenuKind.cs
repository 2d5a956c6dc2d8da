/*
 * Enumerates the canvas menu kinds, with None meaning no menu.
 */
namespace BetterGhPanel.UI
{
    internal enum CanvasMenuKind { None, Type, Sort, Branch, Units }
}
