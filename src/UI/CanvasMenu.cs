/*
 * Holds the state of the panel's single open dropdown (type, sort, branch or units): its
 * rectangle, laid out against an anchor in 20-pixel rows, its scroll offset, click handling and
 * labels. Toggle sets the kind and snapshot, Layout places it and clamps the offset, and TrySelect
 * turns a click into a row index or a page step. Static helpers build short type summaries.
 */
using System;
using System.Drawing;
using System.Linq;
using BetterGhPanel.Core;

namespace BetterGhPanel.UI;

sealed class CanvasMenu
{
    /// <summary>
    /// The invalid-only filter takes precedence, then a chosen type. Otherwise it names the two
    /// most frequent types, breaking ties by ordinal name. For example, Number 10, Point 10, Curve
    /// 3, Text 1 gives "Num/Pt +2".
    /// </summary>
    internal static string TypeHint(PanelQueryResult result, PanelQueryOptions options)
    {
        if (options.OnlyInvalid) return "Invalid";
        if (options.TypeName != null) return ShortTypeName(options.TypeName);
        // Falls back to the snapshot's counts when the query statistics are empty.
        var counts = result.Statistics.TypeCounts.Count > 0 ? result.Statistics.TypeCounts : result.Snapshot.TypeCounts;
        if (counts.Count == 0) return "No data";
        var shown = counts.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal)
          .Take(2).Select(pair => ShortTypeName(pair.Key));
        return string.Join("/", shown) + (counts.Count > 2 ? " +" + (counts.Count - 2) : "");
    }

    internal static string TypeDetails(PanelQueryResult result)
    {
        var counts = result.Statistics.TypeCounts.Count > 0 ? result.Statistics.TypeCounts : result.Snapshot.TypeCounts;
        return string.Join(", ", counts.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal)
          .Select(pair => $"{pair.Key}: {pair.Value:N0}"));
    }

    /// <summary>
    /// Names not listed are returned unchanged.
    /// </summary>
    internal static string ShortTypeName(string name) => name switch {
        "Number" => "Num", "Integer" => "Int", "Boolean" => "Bool", "Point" => "Pt",
        "Vector" => "Vec", "Plane" => "Pln", "Line" => "Ln", "Curve" => "Crv", "Circle" => "Cir",
        "Rectangle" => "Rect", "Surface" => "Srf", "Extrusion" => "Extr", "Mesh Face" => "Face",
        "Point Cloud" => "Cloud", "Transform" => "Xform", "Geometry Group" => "Geo group", "Colour" => "Col",
        "Domain" => "Dom", "Domain²" => "Dom²", "Complex Number" => "Cplx", _ => name,
    };
    internal CanvasMenuKind Kind { get; private set; }
    internal RectangleF Bounds { get; private set; }
    internal int Offset { get; private set; }
    /// <summary>
    /// Type and branch lists have two fixed rows at indexes 0 and 1, so their entries start at
    /// index 2. The units list puts its two extra decimal rows after the conversions.
    /// </summary>
    internal int Count => Kind switch {
        CanvasMenuKind.Type => _types.Length + 2,
        CanvasMenuKind.Sort => SortLabels.Length,
        CanvasMenuKind.Branch => _snapshot.Branches.Count + 2,
        CanvasMenuKind.Units => PanelUnits.ConversionCount + 2,
        _ => 0
    };

    static readonly string[] SortLabels = { "Source order", "Value ascending", "Value descending" };

    internal void Close() => Kind = CanvasMenuKind.None;
    internal bool IsCurrent(PanelSnapshot snapshot) => ReferenceEquals(_snapshot, snapshot);
    /// <summary>
    /// Choosing the open kind again closes it. The type list also includes the active type filter
    /// when the snapshot lacks it, so that filter still appears.
    /// </summary>
    internal void Toggle(CanvasMenuKind kind, PanelSnapshot snapshot, PanelQueryOptions options)
    {
        Kind = Kind == kind ? CanvasMenuKind.None : kind;
        _snapshot = snapshot;
        Offset = 0;
        if (Kind == CanvasMenuKind.Type)
            _types = snapshot.TypeCounts.Keys.Concat(options.TypeName is not null && !snapshot.TypeCounts.ContainsKey(options.TypeName) ? new[] { options.TypeName } : Array.Empty<string>())
              .OrderBy(x => x, StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Rows that fit at 20 pixels each, minus one row kept for paging when not all fit, and at
    /// least 2. For example, height 180 with Count 12 gives 9 − 1 = 8.
    /// </summary>
    internal int Visible => Math.Min(Count, Math.Max(2, (int)(Bounds.Height / 20) - (Count * 20 > Bounds.Height ? 1 : 0)));

    internal void Layout(RectangleF panel, RectangleF type, RectangleF sort, RectangleF branch, RectangleF units = default)
    {
        if (Kind == CanvasMenuKind.None) return;
        var anchor = Kind == CanvasMenuKind.Type ? type : Kind == CanvasMenuKind.Sort ? sort : Kind == CanvasMenuKind.Units ? units : branch;
        float width = Math.Min(panel.Width - 18, Kind == CanvasMenuKind.Sort ? 145 : 235);
        if (Kind == CanvasMenuKind.Units)
        {
            // The units menu opens upward. Its height is the rows that fit between the anchor and
            // the panel top less a 31-pixel margin, at least 2 rows, right-aligned to the panel.
            int height = Math.Max(2, Math.Min(Count, (int)((anchor.Top - panel.Top - 31) / 20))) * 20;
            Bounds = new RectangleF(panel.Right - width - 9, anchor.Top - height - 2, width, height);
            Offset = Math.Max(0, Math.Min(Math.Max(0, Count - Visible), Offset));
            return;
        }
        // Other menus open below the anchor with 2 to 8 rows. One extra 20-pixel paging row is
        // added when Count exceeds that.
        int visible = Math.Max(2, Math.Min(8, (int)((panel.Bottom - 9 - anchor.Bottom - 19) / 20)));
        Bounds = new RectangleF(Math.Min(anchor.X, panel.Right - width - 9), anchor.Bottom + 2,
          width, Math.Min(visible, Count) * 20 + (Count > visible ? 20 : 0));
        // Clamping keeps the offset valid after the row count or size changes.
        Offset = Math.Max(0, Math.Min(Math.Max(0, Count - Visible), Offset));
    }

    /// <summary>
    /// A click outside closes the menu. A click in the paging row moves back a page on the left
    /// half and forward on the right half, and returns false.
    /// </summary>
    internal bool TrySelect(PointF point, out int index)
    {
        index = -1;
        if (!Bounds.Contains(point)) { Close(); return false; }
        int row = (int)((point.Y - Bounds.Y) / 20);
        if (Count > Visible && row >= Visible)
            Offset = Math.Max(0, Math.Min(Count - Visible, Offset + (point.X < Bounds.X + Bounds.Width / 2 ? -Visible : Visible)));
        else {
            index = Offset + row;
            return index >= 0 && index < Count;
        }
        return false;
    }

    internal string TypeNameAt(int index) => _types[index - 2];
    internal string BranchPathAt(int index) => _snapshot.Branches[index - 2].Path;

    internal string Label(int index, bool onlyInvalid, PanelUnitConversion conversion = default, int decimals = -1) => Kind switch
    {
        CanvasMenuKind.Units => index < PanelUnits.ConversionCount
            ? (index == (int)conversion ? "✓ " : "") + PanelUnits.Label((PanelUnitConversion)index)
            : index == PanelUnits.ConversionCount
                ? (decimals < 0 ? "✓ " : "") + "Decimals: automatic"
                : "Decimal places…" + (decimals >= 0 ? "  (" + decimals + ")" : ""),
        CanvasMenuKind.Type when index == 0 => "All types",
        CanvasMenuKind.Type when index == 1 => onlyInvalid ? "✓ Invalid only" : "Invalid only",
        CanvasMenuKind.Type => TypeNameAt(index) is var name && ShortTypeName(name) is var shortName && shortName != name
            ? shortName + " · " + name : name,
        CanvasMenuKind.Sort => SortLabels[index],
        _ when index == 0 => "All branches",
        _ when index == 1 => "Jump to exact path…",
        _ => _snapshot.Branches[index - 2] is var branch
            ? (branch.Path.Length <= 150 ? branch.Path : branch.Path[..149] + "…") + "   ·   " + branch.ItemCount.ToString("N0") : "",
    };

    PanelSnapshot _snapshot = PanelSnapshot.Empty;
    string[] _types = Array.Empty<string>();
}
