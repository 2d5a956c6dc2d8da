/*
 * Holds four tree-tool bitmaps loaded once at type initialization and draws one of them centred in
 * a button rectangle. When the tool is active, it adds a filled, outlined background and a corner
 * dot.
 */
using System;
using System.Drawing;

namespace BetterGhPanel.UI
{
    internal static class TreeToolIcons
    {
        internal static readonly Bitmap Trim = PanelIcon.Load("BetterGhPanel.tree-tools.trim.png");
        internal static readonly Bitmap Simplify = PanelIcon.Load("BetterGhPanel.tree-tools.simplify.png");
        internal static readonly Bitmap Flatten = PanelIcon.Load("BetterGhPanel.tree-tools.flatten.png");
        internal static readonly Bitmap Reverse = PanelIcon.Load("BetterGhPanel.tree-tools.reverse.png");

        internal static void Draw(Graphics g, RectangleF bounds, Bitmap icon, bool active)
        {
            if (bounds.IsEmpty)
                return;
            if (active)
            {
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(210, 229, 207)))
                    g.FillRectangle(fill, bounds);
                using (Pen outline = new Pen(Color.FromArgb(100, 144, 98)))
                    g.DrawRectangle(outline, bounds.X, bounds.Y, bounds.Width, bounds.Height);
            }
            // The icon is at most 20 pixels and leaves a 2-pixel margin on the shorter side, e.g.
            // 30×24 bounds give 20, and 18×18 bounds give 14 centred at offset 2.
            float size = Math.Min(20.0f, Math.Min(bounds.Width, bounds.Height) - 4.0f);
            RectangleF target = new RectangleF(
                bounds.X + ((bounds.Width - size) / 2.0f),
                bounds.Y + ((bounds.Height - size) / 2.0f),
                size,
                size);
            g.DrawImage(icon, target);
            if (active)
            {
                // The 4-pixel dot ends 1 pixel inside the bottom-right corner.
                using (SolidBrush marker = new SolidBrush(Color.FromArgb(64, 109, 68)))
                    g.FillEllipse(marker, bounds.Right - 5.0f, bounds.Bottom - 5.0f, 4.0f, 4.0f);
            }
        }
    }
}
