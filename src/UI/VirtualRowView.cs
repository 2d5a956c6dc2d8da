/*
 * Draws a scrollable four-column grid of rows taken from a query result, painting only the rows
 * that fit the current viewport. Scrolling from the wheel, keys, track clicks and thumb drags all
 * passes through SetFirst, which clamps the top row, repaints and raises ViewportChanged. A click
 * or Enter resolves a view position to a snapshot row, records it as the selection and raises
 * RowSelected. Selection survives new results over the same snapshot object and is cleared when
 * the snapshot changes.
 */
using System;
using BetterGhPanel.Core;
using Eto.Drawing;
using Eto.Forms;

namespace BetterGhPanel.UI;

/// <summary>
/// Virtual table with a dedicated scrollbar.
/// </summary>
internal sealed class VirtualRowView : Drawable
{
	private const int HeaderHeight = 32, RowHeight = 28, ScrollWidth = 16;
	private readonly Font _font = new(SystemFont.Default, 11), _bold = new(SystemFont.Bold, 10);
	private static readonly Color Ink = Color.FromArgb(38, 52, 43), Muted = Color.FromArgb(105, 119, 108), Sage = Color.FromArgb(226, 237, 223);
	private PanelQueryResult? _result;
	private int _first, _selectedId = -1, _selectedSourcePosition = -1;
	private bool _dragging, _fontsDisposed;
	private float _dragOffset;
	public event Action<PanelRow>? RowSelected;
	public event EventHandler? ViewportChanged;
	public int FirstVisibleRow => _first;
	public int SelectedSourcePosition => _selectedSourcePosition;
	/// <summary>
	/// Counts whole rows below the header, never fewer than one; for a height of 200, (200 - 32) /
	/// 28 gives 6.
	/// </summary>
	public int VisibleRowCount => Math.Max(1, (Height - HeaderHeight) / RowHeight);
	private int Count => _result?.RowIds.Count ?? 0;
	/// <summary>
	/// Largest top row that still fills the viewport; 100 rows with 6 visible give 94, and a result
	/// that fits on screen gives 0.
	/// </summary>
	private int MaximumFirst => Math.Max(0, Count - VisibleRowCount);

	public VirtualRowView()
	{
		CanFocus = true;
		BackgroundColor = Colors.White;
		Paint += PaintRows;
		// Re-clamps the top row, because a taller view lowers MaximumFirst.
		SizeChanged += (s, e) => SetFirst(_first);
		// Each wheel unit scrolls three rows, and a positive delta moves toward the top.
		MouseWheel += (s, e) => { SetFirst(_first - (int)Math.Round(e.Delta.Height * 3)); e.Handled = true; };
		MouseDown += SelectOrScroll;
		// Dragging stops as soon as the primary button is seen released, even if MouseUp was
		// missed.
		MouseMove += (s, e) => { if (_dragging && e.Buttons.HasFlag(MouseButtons.Primary)) ScrollFromThumb(e.Location.Y - _dragOffset); else _dragging = false; };
		MouseUp += (s, e) => { _dragging = false; Invalidate(); };
		MouseLeave += (s, e) => { _dragging = false; Invalidate(); };
		KeyDown += Navigate;
	}

	public void SetResult(PanelQueryResult result, bool resetPosition)
	{
		// Compares snapshots by reference, so a refiltered result over the same snapshot keeps the
		// selection.
		if (!ReferenceEquals(_result?.Snapshot, result?.Snapshot)) ClearSelection();
		_result = result;
		SetFirst(resetPosition ? 0 : _first);
	}

	public void JumpToRow(int zeroBasedRow) => SetFirst(zeroBasedRow);

	public void ClearSelection()
	{
		_selectedId = _selectedSourcePosition = -1;
		Invalidate();
	}

	protected override void Dispose(bool disposing)
	{
		// The flag keeps the fonts from being disposed twice. Paint is unhooked first so no later
		// paint uses a disposed font.
		if (disposing && !_fontsDisposed)
		{
			_fontsDisposed = true;
			Paint -= PaintRows;
			_font.Dispose();
			_bold.Dispose();
		}
		base.Dispose(disposing);
	}

	private void SetFirst(int value)
	{
		// Clamps to the range 0 to MaximumFirst; with MaximumFirst 94, a request for 120 becomes
		// 94 and one for -5 becomes 0.
		_first = Math.Max(0, Math.Min(MaximumFirst, value));
		Invalidate();
		ViewportChanged?.Invoke(this, EventArgs.Empty);
	}

	private RectangleF Thumb()
	{
		// Thumb length follows the visible share of the rows, at least 30 and at most the track; a
		// track of 168 with 6 of 100 rows visible gives 10.08, raised to 30.
		float track = Math.Max(1, Height - HeaderHeight), thumb = Math.Min(track, Math.Max(30, track * VisibleRowCount / Math.Max(1, Count)));
		return new RectangleF(Width - ScrollWidth + 3, HeaderHeight + (track - thumb) * _first / Math.Max(1, MaximumFirst), 10, thumb);
	}

	private void ScrollFromThumb(float top)
	{
		var thumb = Thumb();
		// Reverses the position mapping in Thumb. When the thumb fills the track, there is no
		// travel and nothing scrolls.
		float travel = Height - HeaderHeight - thumb.Height;
		if (travel > 0) SetFirst((int)Math.Round((top - HeaderHeight) / travel * MaximumFirst));
	}

	private void SelectOrScroll(object? sender, MouseEventArgs e)
	{
		if (!e.Buttons.HasFlag(MouseButtons.Primary)) return;
		Focus();
		if (e.Location.X >= Width - ScrollWidth)
		{
			var thumb = Thumb();
			// The offset keeps the grab point under the cursor while dragging. A click elsewhere
			// in the track pages one viewport toward the click.
			if (e.Location.Y >= thumb.Top && e.Location.Y <= thumb.Bottom) { _dragging = true; _dragOffset = e.Location.Y - thumb.Top; }
			else SetFirst(_first + (e.Location.Y < thumb.Top ? -VisibleRowCount : VisibleRowCount));
			e.Handled = true;return;
		}
		if (e.Location.Y < HeaderHeight || _result is null) return;
		int position = _first + (int)((e.Location.Y - HeaderHeight) / RowHeight);
		SelectPosition(position);
		e.Handled = true;
	}
	private void SelectPosition(int position)
	{
		if (_result is null || position < 0 || position >= Count) return;
		// RowIds maps a view position to a snapshot row index. The index is kept for callers, and
		// the row Id drives the highlight.
		var row = _result.Snapshot.Rows[_result.RowIds[position]];
		_selectedSourcePosition = _result.RowIds[position]; _selectedId = row.Id; RowSelected?.Invoke(row); Invalidate();
	}
	private void Navigate(object? sender, KeyEventArgs e)
	{
		switch (e.Key)
		{
			case Keys.Home: SetFirst(0); break;
			case Keys.End: SetFirst(MaximumFirst); break;
			case Keys.PageUp: SetFirst(_first - VisibleRowCount); break;
			case Keys.PageDown: SetFirst(_first + VisibleRowCount); break;
			case Keys.Up: SetFirst(_first - 1); break;
			case Keys.Down: SetFirst(_first + 1); break;
			// Enter selects the top visible row, not the highlighted one.
			case Keys.Enter: SelectPosition(_first); break;
			default: return;
		}
		e.Handled = true;
	}
	private void PaintRows(object? sender, PaintEventArgs e)
	{
		var g = e.Graphics;
		int viewportWidth = Math.Max(1, Width - ScrollWidth),
			branchWidth = Math.Min(180, Math.Max(120, viewportWidth / 5)),
			indexWidth = 72,
			typeWidth = 115,
			valueX = branchWidth + indexWidth + typeWidth,
			displayedRows = VisibleRowCount + 1;
		g.FillRectangle(Colors.White, 0, 0, Width, Height);
		g.FillRectangle(Sage, 0, 0, viewportWidth, HeaderHeight);
		DrawCell(g, "BRANCH", 0, 0, branchWidth, HeaderHeight, true);
		DrawCell(g, "INDEX", branchWidth, 0, indexWidth, HeaderHeight, true);
		DrawCell(g, "TYPE", branchWidth + indexWidth, 0, typeWidth, HeaderHeight, true);
		DrawCell(g, "VALUE", valueX, 0, viewportWidth - valueX, HeaderHeight, true);
		if (_result is null || Count == 0) g.DrawText(_font, Muted, 18, HeaderHeight + 24, _result is null ? "Connect a tree to inspect its data." : "No items match this view. Reset or adjust the filters.");
		else for (int end = Math.Min(Count, _first + displayedRows), position = _first; position < end; position++)
		{
				var item = _result.Snapshot.Rows[_result.RowIds[position]];
				int top = HeaderHeight + (position - _first) * RowHeight;
				if (item.Id == _selectedId) g.FillRectangle(Sage, 0, top, viewportWidth, RowHeight);
				else if ((position & 1) != 0) g.FillRectangle(Color.FromArgb(248, 250, 247), 0, top, viewportWidth, RowHeight);
				DrawCell(g, item.Path, 0, top, branchWidth, RowHeight, false);
				DrawCell(g, item.OriginalIndex.ToString(), branchWidth, top, indexWidth, RowHeight, false);
				DrawCell(g, item.TypeName, branchWidth + indexWidth, top, typeWidth, RowHeight, false);
				DrawCell(g, item.DisplayValue, valueX, top, viewportWidth - valueX, RowHeight, false);
				// Invalid rows get a narrow bar at the left edge.
				if (!item.IsValid) g.FillRectangle(Color.FromArgb(191, 95, 59), 0, top + 3, 3, 22);
			}
		// The scrollbar is drawn only when there are rows beyond the viewport.
		if (MaximumFirst > 0)
		{
			g.FillRectangle(Color.FromArgb(243, 246, 241), viewportWidth, HeaderHeight, ScrollWidth, Height - HeaderHeight);
			g.FillRectangle(_dragging ? Ink : Color.FromArgb(160, 181, 154), Thumb());
		}
		g.DrawLine(Color.FromArgb(215, 225, 211), 0, HeaderHeight, viewportWidth, HeaderHeight);
	}
	private void DrawCell(Graphics g, string text, int x, int y, int width, int height, bool header)
	{
		if (width <= 10) return;
		text ??= string.Empty;
		// Long text is cut before measuring, which bounds the cost of the search below.
		if (text.Length > 256) text = text[..253] + "…";
		text = text.Replace('\r', ' ').Replace('\n', ' ');
		var font = header ? _bold : _font;
		var maxWidth = width - 18;
		if (g.MeasureString(font, text).Width > maxWidth)
		{
			// A binary search finds the longest prefix that fits with an ellipsis. The candidate
			// rounds up so the loop always narrows, and if nothing fits only the ellipsis is
			// drawn.
			int low = 0, high = text.Length;
			while (low < high)
			{
				int candidate = (low + high + 1) / 2;
				if (g.MeasureString(font, text[..candidate] + "…").Width <= maxWidth) low = candidate; else high = candidate - 1;
			}
			text = text[..low] + "…";
		}
		// Text is inset by 9 pixels, half of the 18 reserved from the width, and centred on the
		// line height.
		g.DrawText(font, header ? Muted : Ink, x + 9, y + (height - font.LineHeight) / 2, text);
	}
}
