using BetterGhPanel.Core;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper.GUI.Canvas;
using Rhino.Geometry;
using GhColor = System.Drawing.Color;
using GhPoint = System.Drawing.PointF;
using GhRectangle = System.Drawing.RectangleF;
using Grasshopper;
using System;
using System.Windows.Forms;

namespace BetterGhPanel.UI
{
    /// <summary>
    /// Which canvas drop-down menu is open; None means no menu.
    /// </summary>
    internal enum CanvasMenuKind { None, Type, Sort, Branch, Units }
}
