/*
 * Draws a Grasshopper canvas component as a data panel and handles its mouse input. The panel has
 * a header with search, type, sort and branch controls, a scrollable list of rows grouped by
 * branch path, and a footer with statistics, tree-tool toggles and a units control. Layout derives
 * every drawing and hit rectangle from the pivot and the owner's canvas size. Render paints those
 * rectangles and records each drawn row in _rowHits. The mouse and tooltip handlers test the same
 * rectangles to scroll, resize, select, copy, open menus or change the session's query options, so
 * rows only respond after a Render of the current result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using Eto.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using BetterGhPanel.Core;
using BetterGhPanel.Runtime;
using BetterGhPanel.UI;

namespace BetterGhPanel;

internal sealed class BetterPanelAttributes : GH_ComponentAttributes
{
	/// <summary>
	/// Pairs the rectangle a row was drawn in with that row's index into Snapshot.Rows, not its
	/// position in RowIds. RenderRows rebuilds the list on every paint, and the mouse and tooltip
	/// handlers read it.
	/// </summary>
	private readonly struct RowHit
	{
		internal RowHit(RectangleF bounds, int sourcePosition) { Bounds = bounds; SourcePosition = sourcePosition; }
		internal RectangleF Bounds { get; }
		internal int SourcePosition { get; }
	}

	private const float RowHeight = 17;
	private const float BranchHeight = 15;
	/// <summary>
	/// Also used as the width of the four tree-tool buttons in the footer.
	/// </summary>
	private const float HeaderHeight = 22;
	private static readonly Color Ink = Color.FromArgb(49, 55, 53);
	private static readonly Color Muted = Color.FromArgb(120, 127, 123);
	private static readonly Color Accent = Color.FromArgb(77, 115, 94);

	private BetterPanelComponent PanelOwner => (BetterPanelComponent)Owner;
	/// <summary>
	/// Number of rows left after filtering and sorting, which is the length of the scrollable view.
	/// </summary>
	private int Count => PanelOwner.Session.Result.RowIds.Count;
	private readonly List<RowHit> _rowHits = new();
	private RectangleF _panel, _search, _type, _sort, _branch, _jump, _reset, _resize, _list, _track, _footer, _trim, _simplify, _flatten, _reverse, _units;
	/// <summary>
	/// _offset is the position in RowIds of the first drawn row. _shown is how many rows the last
	/// RenderRows fitted and stays 0 until the first paint.
	/// </summary>
	private int _offset, _shown;
	/// <summary>
	/// Last offset that still fills the list. For example, 100 rows with 20 shown gives 80; with
	/// nothing drawn yet, _shown counts as 1, giving 99.
	/// </summary>
	private int MaximumOffset => Math.Max(0, Count - Math.Max(1, _shown));
	/// <summary>
	/// The result object last painted. Reference comparisons with the session's current result
	/// detect a new query since that paint, when _rowHits may describe rows that are no longer
	/// there.
	/// </summary>
	private PanelQueryResult? _lastResult;
	private PanelSnapshot? _selectedSnapshot;
	/// <summary>
	/// A Snapshot.Rows index, or -1 for no selection; it is only meaningful together with
	/// _selectedSnapshot.
	/// </summary>
	private int _selectedPosition = -1;
	private readonly CanvasMenu _menu = new();
	private bool _resizing, _scrolling;
	private PointF _dragStart;
	private float _startWidth, _startHeight, _thumbGrab;
	/// <summary>
	/// The footer shows "Value copied" instead of the row range until this UTC time.
	/// </summary>
	private DateTime _copiedUntil;

	internal BetterPanelAttributes(BetterPanelComponent owner) : base(owner) { }

	/// <summary>
	/// Builds all rectangles from the pivot. The search box is 212 narrower than the panel, which
	/// leaves room for type (76), sort (43) and branch (72) plus three 3-pixel gaps. The four tool
	/// buttons start 101 left of the units box: 4 × 22 plus 3 gaps of 2 is 94, leaving a 7-pixel
	/// gap. The list starts 52 below the top and keeps at least 18 height.
	/// </summary>
	protected override void Layout()
	{
		_panel = new RectangleF(Pivot.X, Pivot.Y, PanelOwner.CanvasWidth, PanelOwner.CanvasHeight);
		m_innerBounds = _panel;
		float left = _panel.X + 4;
		_search = new(left + 2, _panel.Y + 25, _panel.Width - 212, RowHeight + 4);
		_type = new(_search.Right + 3, _search.Y, 76, RowHeight + 4);
		_sort = new(_type.Right + 3, _search.Y, 43, RowHeight + 4);
		_branch = new(_sort.Right + 3, _search.Y, 72, RowHeight + 4);
		_jump = new(_panel.Right - 50, _panel.Y + 2, 20, 18);
		_reset = new(_jump.Right + 4, _jump.Y, 20, 18);
		_footer = new(left + 2, _panel.Bottom - 36, _panel.Width - 12, 32);
		_units = new(_footer.Right - 85, _footer.Y + BranchHeight, 76, RowHeight);
		_trim = new(_units.Left - 101, _footer.Y + 14, HeaderHeight, 20);
		_simplify = new(_trim.Right + 2, _trim.Y, HeaderHeight, 20);
		_flatten = new(_simplify.Right + 2, _trim.Y, HeaderHeight, 20);
		_reverse = new(_flatten.Right + 2, _trim.Y, HeaderHeight, 20);
		_list = new(left, _panel.Y + 52, _panel.Width - 15, Math.Max(18, _panel.Height - 90));
		_track = new(_panel.Right - 8, _list.Y, 4, _list.Height);
		_resize = new(_panel.Right - 13, _panel.Bottom - 13, 13, 13);
		// Ports are placed after _panel is set, because their grips sit on its left and right
		// edges.
		PositionPorts(Owner.Params.Input, true);
		PositionPorts(Owner.Params.Output, false);
		// Widened 6 on each side so the port grips on the panel edges fall inside the component
		// bounds.
		Bounds = new RectangleF(_panel.X - 6, _panel.Y, _panel.Width + 12, _panel.Height);
		// Re-lays out an open menu so it follows the controls after a move or resize.
		LayoutMenu();
	}

	/// <summary>
	/// Installs PanelPortAttributes on any parameter that lacks them, then spaces the grips evenly
	/// below the header. For example, two inputs on a 222-high panel get (222 − 22) × 1/3 and ×
	/// 2/3, which is 66.7 and 133.3 below the header.
	/// </summary>
	private void PositionPorts(IList<IGH_Param> parameters, bool input)
	{
		for (int index = 0; index < parameters.Count; index++)
		{
			if (parameters[index].Attributes is not PanelPortAttributes attributes)
			{
				attributes = new PanelPortAttributes(parameters[index], this, input);
				parameters[index].Attributes = attributes;
			}
			PointF grip = new(input ? _panel.Left : _panel.Right, _panel.Y + HeaderHeight + (_panel.Height - HeaderHeight) * (index + 1) / (parameters.Count + 1));
			attributes.Place(grip);
		}
	}

	/// <summary>
	/// Wires go to the base renderer so connections still draw, and all panel content is drawn only
	/// on the Objects channel. Below 0.5 zoom only the frame and grips are drawn, matching the zoom
	/// check in the mouse handlers.
	/// </summary>
	protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
	{
		if (channel == GH_CanvasChannel.Wires)
		{
			base.Render(canvas, graphics, channel);
			return;
		}
		if (channel != GH_CanvasChannel.Objects) return;
		CanvasTextInput.Maintain(canvas);

		PanelSession session = PanelOwner.Session;
		PanelQueryResult result = session.Result;
		// A new result object means the query or snapshot changed, so scrolling restarts at the
		// top and any open menu is dropped.
		if (!ReferenceEquals(result, _lastResult))
		{
			// Source positions change when another input changes the
			// snapshot. Never carry a stale row onto different data.
			if (_selectedPosition >= 0 && (!ReferenceEquals(_selectedSnapshot, result.Snapshot) || !result.RowIds.Contains(_selectedPosition))) _selectedPosition = -1;
			_lastResult = result;
			_offset = 0;
			_menu.Close();
		}
		// Closes the menu whenever IsCurrent reports false for the session's current snapshot.
		if (!_menu.IsCurrent(session.Snapshot)) _menu.Close();

		using Font font = new("Arial", 11, FontStyle.Regular, GraphicsUnit.Pixel);
		using Font small = new("Arial", 10, FontStyle.Regular, GraphicsUnit.Pixel);
		using Font bold = new("Arial", 11, FontStyle.Bold, GraphicsUnit.Pixel);
		using Font mono = new(FontFamily.GenericMonospace, 10, FontStyle.Regular, GraphicsUnit.Pixel);
		using StringFormat trim = new() { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap, LineAlignment = StringAlignment.Center };

		Fill(graphics, Color.White, _panel);
		Fill(graphics, Accent, new RectangleF(_panel.X, _panel.Y, 3, HeaderHeight));
		Text(graphics, "P+", bold, Accent, new RectangleF(_panel.X + 8, _panel.Y + 1, 28, 20), trim);
		string items = result.Statistics.ItemCount == 1 ? "item" : "items";
		string branches = result.Statistics.BranchCount == 1 ? "branch" : "branches";
		Text(graphics, $"{result.Statistics.ItemCount:N0} {items}  ·  {result.Statistics.BranchCount:N0} {branches}", small, Muted, new RectangleF(_panel.X + 39, _panel.Y + 1, _panel.Width - 93, 20), trim);
		if (canvas.Viewport.Zoom >= 0.5f)
		{
			PanelQueryOptions options = session.Options;
			Control(graphics, _search, string.IsNullOrEmpty(options.Search) ? "Search / > 800…" : options.Search!, small, trim, !string.IsNullOrEmpty(options.Search));
			Control(graphics, _type, CanvasMenu.TypeHint(result, options) + " ▾", small, trim, options.TypeName is not null || options.OnlyInvalid);
			Control(graphics, _sort, options.SortMode == PanelSortMode.SourceOrder ? "Src ▾" : options.SortMode == PanelSortMode.Ascending ? "↑ ▾" : "↓ ▾", small, trim, options.SortMode != PanelSortMode.SourceOrder);
			Control(graphics, _branch, Short(options.BranchPath ?? "Paths", 80) + " ▾", mono, trim, options.BranchPath is not null);
			DrawViewAction(graphics, _jump, false);
			DrawViewAction(graphics, _reset, true);
			RenderRows(graphics, result, font, small, bold, mono, trim);
			RenderFooter(graphics, result, small, mono, trim);
			if (_menu.Kind != CanvasMenuKind.None) RenderMenu(graphics, small, mono, trim);
			using Pen grip = new(Color.FromArgb(165, 173, 166));
			graphics.DrawLine(grip, _panel.Right - 10, _panel.Bottom - 4, _panel.Right - 4, _panel.Bottom - 10);
			graphics.DrawLine(grip, _panel.Right - 6, _panel.Bottom - 4, _panel.Right - 4, _panel.Bottom - 6);
		}
		else
		{
			// Nothing is drawn in the list at this zoom, so old row rectangles must not stay
			// clickable.
			_rowHits.Clear(); _menu.Close();
		}

		using (Pen outline = new(Selected ? Accent : Color.FromArgb(164, 171, 164), Selected ? 1.5f : 1))
			graphics.DrawRectangle(outline, _panel.X, _panel.Y, _panel.Width, _panel.Height);
		foreach (IGH_Param input in Owner.Params.Input) GH_CapsuleRenderEngine.RenderInputGrip(graphics, canvas.Viewport.Zoom, input.Attributes.InputGrip, false);
		foreach (IGH_Param output in Owner.Params.Output) GH_CapsuleRenderEngine.RenderOutputGrip(graphics, canvas.Viewport.Zoom, output.Attributes.OutputGrip, false);
	}

	/// <summary>
	/// Walks RowIds from _offset until the list is full. In source order, a branch header is
	/// inserted whenever the path changes; in sorted views the path goes in its own column and the
	/// value column moves from 39 to 116. Stripes alternate on _shown, so they stay stable while
	/// scrolling. The clip is always restored, even if drawing throws.
	/// </summary>
	private void RenderRows(Graphics g, PanelQueryResult result, Font font, Font small, Font bold, Font mono, StringFormat trim)
	{
		_rowHits.Clear();
		_shown = 0;
		float y = _list.Y;
		string? lastPath = null;
		bool grouped = PanelOwner.Session.Options.SortMode == PanelSortMode.SourceOrder;
		bool showType = result.Statistics.TypeCounts.Count > 1 || PanelOwner.Session.Options.OnlyInvalid;
		using StringFormat valueTrim = new(trim) { Alignment = StringAlignment.Far };
		// Keeps _offset between 0 and the last row, which is looser than MaximumOffset; an empty
		// result gives 0.
		_offset = Math.Max(0, Math.Min(Math.Max(0, result.RowIds.Count - 1), _offset));
		System.Drawing.Drawing2D.GraphicsState state = g.Save();
		try
		{
			g.SetClip(_list, System.Drawing.Drawing2D.CombineMode.Intersect);
			for (int position = _offset; position < result.RowIds.Count; position++)
			{
				int row = result.RowIds[position];
				PanelRow item = result.Snapshot.Rows[row];
				if (grouped && item.Path != lastPath)
				{
					// A header is drawn only if one row also fits below it, so a branch label
					// never ends the list on its own.
					if (y + BranchHeight + RowHeight > _list.Bottom) break;
					Fill(g, Color.FromArgb(236, 241, 235), new RectangleF(_list.X, y, _list.Width, BranchHeight));
					Text(g, item.Path, mono, Accent, new RectangleF(_list.X + 6, y, _list.Width - 12, BranchHeight), trim);
					y += BranchHeight;
					lastPath = item.Path;
				}
				if (y + RowHeight > _list.Bottom) break;
				RectangleF rect = new(_list.X, y, _list.Width, RowHeight);
				// The selection is compared by snapshot row index, so it follows the row when
				// sorting moves it.
				Fill(g, row == _selectedPosition ? Color.FromArgb(216, 232, 219) : _shown % 2 == 0 ? Color.White : Color.FromArgb(247, 249, 246), rect);
				if (!item.IsValid) Fill(g, Color.FromArgb(180, 106, 67), new RectangleF(rect.X, rect.Y + 3, 2, rect.Height - 6));
				Text(g, item.OriginalIndex.ToString(System.Globalization.CultureInfo.InvariantCulture), mono, Muted, new RectangleF(rect.X + 6, y, 29, RowHeight), trim);
				float pathInset = 39;
				if (!grouped)
				{
					Text(g, item.Path, mono, Accent, new RectangleF(rect.X + 44, y, 68, RowHeight), trim);
					pathInset = 116;
				}
				Text(g, PanelOwner.DisplayValue(result.Snapshot, item), font, Ink, new RectangleF(rect.X + pathInset, y, rect.Width - pathInset - (showType ? 70 : 4), RowHeight), trim);
				if (showType) Text(g, CanvasMenu.ShortTypeName(item.TypeName), small, Muted, new RectangleF(rect.Right - 64, y, 60, RowHeight), valueTrim);
				_rowHits.Add(new RowHit(rect, row));
				_shown++;
				y += RowHeight;
			}
			// Tells apart "no input at all" from "everything filtered out".
			if (result.RowIds.Count == 0) Text(g, result.Snapshot.Rows.Count == 0 ? "Connect a tree to start exploring." : "No matching items. Clear a filter or Reset.", small, Muted, new RectangleF(_list.X + 6, _list.Y + 12, _list.Width - 12, HeaderHeight), trim);
		}
		finally
		{
			g.Restore(state);
		}
		// The scrollbar appears only when some rows did not fit.
		if (Count > _shown)
		{
			Fill(g, Color.FromArgb(232, 236, 229), _track);
			Fill(g, Color.FromArgb(153, 174, 156), Thumb());
		}
	}

	/// <summary>
	/// The first line shows min, max and mean when there are numeric values, and otherwise type,
	/// null and invalid counts. The status line shows, in order of priority, the query error, the
	/// busy notice, the copy notice, or the range. For example, offset 20 with 15 shown of 100
	/// gives "21–35/100".
	/// </summary>
	private void RenderFooter(Graphics g, PanelQueryResult result, Font small, Font mono, StringFormat trim)
	{
		PanelStatistics stats = result.Statistics;
		string first = stats.NumericCount > 0
			? $"min {Number(stats.Minimum, result.Snapshot)}   max {Number(stats.Maximum, result.Snapshot)}   avg {Number(stats.Mean, result.Snapshot)}"
			: $"{stats.TypeCounts.Count:N0} types   ·   {stats.NullCount:N0} null   ·   {stats.InvalidCount:N0} invalid";
		Text(g, first, mono, Ink, new RectangleF(_footer.X, _footer.Y, _footer.Width - 5, 14), trim);
		PanelSession session = PanelOwner.Session;
		// "tools" tells the user that the output differs from the source because a tree operation
		// or unit conversion is active.
		string scope = PanelOwner.HasTreeOperations || PanelOwner.UnitConversion != PanelUnitConversion.None ? "out: tools" : "out: source";
		string status = session.Error is not null ? "Query failed: " + Short(session.Error, 150) : session.IsBusy ? "Updating…" : DateTime.UtcNow < _copiedUntil ? "Value copied" : $"{(Count == 0 ? 0 : _offset + 1):N0}–{Math.Min(Count, _offset + _shown):N0}/{Count:N0} · {scope}";
		Text(g, status, small, Muted, new RectangleF(_footer.X, _footer.Y + BranchHeight, _trim.Left - _footer.X - 6, 14), trim);
		TreeToolIcons.Draw(g, _trim, TreeToolIcons.Trim, PanelOwner.TrimDepth > 0);
		TreeToolIcons.Draw(g, _simplify, TreeToolIcons.Simplify, PanelOwner.SimplifyTree);
		TreeToolIcons.Draw(g, _flatten, TreeToolIcons.Flatten, PanelOwner.FlattenTree);
		TreeToolIcons.Draw(g, _reverse, TreeToolIcons.Reverse, PanelOwner.ReverseTree);
		string unitLabel = PanelOwner.UnitConversion == PanelUnitConversion.None ? "Units" : PanelUnits.Label(PanelOwner.UnitConversion).Replace(" → ", "→");
		// Negative DecimalPlaces means automatic formatting, so no suffix is shown.
		string decimalLabel = PanelOwner.DecimalPlaces < 0 ? "" : $" · {PanelOwner.DecimalPlaces}dp";
		Control(g, _units, unitLabel + decimalLabel + " ▾", small, trim, PanelOwner.UnitConversion != PanelUnitConversion.None || PanelOwner.DecimalPlaces >= 0);
	}

	/// <summary>
	/// The thumb height is proportional to shown/Count, at least 20 and at most the track. For
	/// example, track 200, 10 shown of 100 gives 20; offset 45 of maximum 90 puts the top 180 × 45
	/// / 90 = 90 below the track start.
	/// </summary>
	private RectangleF Thumb()
	{
		float height = Math.Min(_track.Height, Math.Max(20, _track.Height * Math.Max(1, _shown) / Math.Max(1, Count)));
		float y = _track.Y + ((_track.Height - height) * _offset / Math.Max(1, MaximumOffset));
		return new RectangleF(_track.X, y, _track.Width, height);
	}

	/// <summary>
	/// Every scroll path goes through here, so the offset stays within [0, MaximumOffset].
	/// </summary>
	private void SetOffset(GH_Canvas canvas, int value) { _offset = Math.Max(0, Math.Min(MaximumOffset, value)); canvas.Invalidate(); }

	private void LayoutMenu() => _menu.Layout(_panel, _type, _sort, _branch, _units);

	/// <summary>
	/// Re-lays out before drawing, draws a 2-pixel offset shadow, then up to Visible labels of 20
	/// height starting at _menu.Offset. A pager row appears only when the items do not all fit.
	/// </summary>
	private void RenderMenu(Graphics g, Font small, Font mono, StringFormat trim)
	{
		LayoutMenu();
		Fill(g, Color.FromArgb(226, 230, 223), new RectangleF(_menu.Bounds.X + 2, _menu.Bounds.Y + 2, _menu.Bounds.Width, _menu.Bounds.Height));
		Fill(g, Color.FromArgb(253, 254, 251), _menu.Bounds);
		using (Pen border = new(Color.FromArgb(143, 158, 142))) g.DrawRectangle(border, _menu.Bounds.X, _menu.Bounds.Y, _menu.Bounds.Width, _menu.Bounds.Height);
		int visible = _menu.Visible;
		for (int i = 0; i < visible && i + _menu.Offset < _menu.Count; i++)
			Text(g, _menu.Label(i + _menu.Offset, PanelOwner.Session.Options.OnlyInvalid, PanelOwner.UnitConversion, PanelOwner.DecimalPlaces), _menu.Kind == CanvasMenuKind.Branch ? mono : small, Ink, new RectangleF(_menu.Bounds.X + 7, _menu.Bounds.Y + i * 20, _menu.Bounds.Width - 14, 20), trim);
		if (_menu.Count > visible)
		{
			float y = _menu.Bounds.Bottom - 20;
			Fill(g, Color.FromArgb(235, 241, 232), new RectangleF(_menu.Bounds.X, y, _menu.Bounds.Width, 20));
			Text(g, "‹ Previous", small, Accent, new RectangleF(_menu.Bounds.X + 7, y, _menu.Bounds.Width / 2 - 7, 20), trim);
			Text(g, "Next ›", small, Accent, new RectangleF(_menu.Bounds.X + _menu.Bounds.Width / 2, y, _menu.Bounds.Width / 2 - 7, 20), trim);
		}
	}

	/// <summary>
	/// Toggle is given the current snapshot and options, so the menu's items reflect the live data
	/// when it opens.
	/// </summary>
	private void OpenMenu(CanvasMenuKind kind, GH_Canvas canvas)
	{
		PanelSession session = PanelOwner.Session;
		_menu.Toggle(kind, session.Snapshot, session.Options);
		LayoutMenu();
		canvas.Invalidate();
	}

	/// <summary>
	/// The order of tests matters. An open menu takes every left click, either choosing an item or
	/// dismissing itself when it is stale. Next come resize, scrollbar, footer tools, header
	/// controls and finally row selection. Anything else, including other buttons and low zoom,
	/// falls through to the base behaviour.
	/// </summary>
	public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
	{
		if (sender.Viewport.Zoom < .5f || e.Button != System.Windows.Forms.MouseButtons.Left) return base.RespondToMouseDown(sender, e);
		PointF point = e.CanvasLocation;
		if (_menu.Kind != CanvasMenuKind.None)
		{
			if (!_menu.IsCurrent(PanelOwner.Session.Snapshot))
			{
				_menu.Close(); sender.Invalidate(); return GH_ObjectResponse.Handled;
			}
			if (_menu.TrySelect(point, out int index))
			{
				ChooseMenu(index, sender);
			}
			sender.Invalidate(); return GH_ObjectResponse.Handled;
		}
		if (_resize.Contains(point))
		{
			// Recorded before the drag starts, so one undo reverts the whole resize.
			PanelOwner.RecordUndoEvent("Resize Panel+");
			_resizing = true; _dragStart = point; _startWidth = _panel.Width; _startHeight = _panel.Height;
			return GH_ObjectResponse.Capture;
		}
		if (_track.Contains(point) && Count > _shown)
		{
			RectangleF thumb = Thumb();
			if (thumb.Contains(point)) { _scrolling = true; _thumbGrab = point.Y - thumb.Y; return GH_ObjectResponse.Capture; }
			// A click on the track beside the thumb pages by one screen of rows toward the click.
			SetOffset(sender, _offset + (point.Y < thumb.Y ? -Math.Max(1, _shown) : Math.Max(1, _shown)));
			return GH_ObjectResponse.Handled;
		}
		// Only non-negative whole numbers are applied; any other text is ignored.
		if (_trim.Contains(point)) { CanvasTextInput.Show(sender, _trim, PanelOwner.TrimDepth.ToString(), text => { if (int.TryParse(text, out int depth) && depth >= 0) PanelOwner.SetTreeOperations(depth, PanelOwner.FlattenTree, PanelOwner.ReverseTree, PanelOwner.SimplifyTree); }); return GH_ObjectResponse.Handled; }
		if (_simplify.Contains(point) || _flatten.Contains(point) || _reverse.Contains(point))
		{
			// Only the clicked toggle flips; the other operations are passed back unchanged.
			PanelOwner.SetTreeOperations(PanelOwner.TrimDepth, _flatten.Contains(point) ? !PanelOwner.FlattenTree : PanelOwner.FlattenTree, _reverse.Contains(point) ? !PanelOwner.ReverseTree : PanelOwner.ReverseTree, _simplify.Contains(point) ? !PanelOwner.SimplifyTree : PanelOwner.SimplifyTree);
			return GH_ObjectResponse.Handled;
		}
		if (_search.Contains(point)) { EditSearch(sender); return GH_ObjectResponse.Handled; }
		if (_units.Contains(point)) { OpenMenu(CanvasMenuKind.Units, sender); return GH_ObjectResponse.Handled; }
		if (_type.Contains(point)) { OpenMenu(CanvasMenuKind.Type, sender); return GH_ObjectResponse.Handled; }
		if (_sort.Contains(point)) { OpenMenu(CanvasMenuKind.Sort, sender); return GH_ObjectResponse.Handled; }
		if (_branch.Contains(point)) { OpenMenu(CanvasMenuKind.Branch, sender); return GH_ObjectResponse.Handled; }
		// The user enters a 1-based row number, and it is clamped to the last row. For example,
		// "50" gives offset 49, and "0" or "-3" go to the top.
		if (_jump.Contains(point)) { CanvasTextInput.Show(sender, _jump, (_offset + 1).ToString(), text => { if (!int.TryParse(text, out int row)) return; _offset = Math.Max(0, Math.Min(Math.Max(0, Count - 1), row <= 1 ? 0 : row - 1)); sender.Invalidate(); }); return GH_ObjectResponse.Handled; }
		if (_reset.Contains(point)) { PanelOwner.Session.ResetView(); return GH_ObjectResponse.Handled; }
		PanelQueryResult result = PanelOwner.Session.Result;
		// If the result changed since the last paint, the row rectangles are stale, so the click
		// only clears them and repaints instead of selecting the wrong row.
		if (_list.Contains(point) && !ReferenceEquals(_lastResult, result)) { _rowHits.Clear(); sender.Invalidate(); return GH_ObjectResponse.Handled; }
		foreach (RowHit hit in _rowHits)
			if (hit.Bounds.Contains(point) && hit.SourcePosition >= 0 && hit.SourcePosition < result.Snapshot.Rows.Count)
			{
				_selectedPosition = hit.SourcePosition;
				_selectedSnapshot = result.Snapshot;
				sender.Invalidate();
				return GH_ObjectResponse.Handled;
			}
		return base.RespondToMouseDown(sender, e);
	}

	/// <summary>
	/// The kind is read before Close because closing resets the menu. In the Units menu, indices
	/// below ConversionCount map directly to conversions, ConversionCount means automatic decimals
	/// (-1), and anything later prompts for 0–12 places. In the Type menu, 0 clears both filters, 1
	/// toggles invalid-only, and the rest pick a type. Sort indices cast straight to PanelSortMode.
	/// In the Branch menu, 0 clears the filter, 1 prompts for a path, and the rest pick a listed
	/// path.
	/// </summary>
	private void ChooseMenu(int index, GH_Canvas canvas)
	{
		if (index < 0 || index >= _menu.Count) return;
		CanvasMenuKind kind = _menu.Kind;
		_menu.Close();
		if (kind == CanvasMenuKind.Units)
		{
			if (index < PanelUnits.ConversionCount) PanelOwner.SetUnits((PanelUnitConversion)index, PanelOwner.DecimalPlaces);
			else if (index == PanelUnits.ConversionCount) PanelOwner.SetUnits(PanelOwner.UnitConversion, -1);
			else CanvasTextInput.Show(canvas, _units, Math.Max(0, PanelOwner.DecimalPlaces).ToString(), text => { if (int.TryParse(text, out int places) && places >= 0 && places <= 12) PanelOwner.SetUnits(PanelOwner.UnitConversion, places); });
			canvas.Invalidate(); return;
		}
		PanelQueryOptions options = PanelOwner.Session.Options;
		if (kind == CanvasMenuKind.Type)
		{
			if (index == 1) options.OnlyInvalid = !options.OnlyInvalid;
			else { options.TypeName = index == 0 ? null : _menu.TypeNameAt(index); if (index == 0) options.OnlyInvalid = false; }
		}
		else if (kind == CanvasMenuKind.Sort) options.SortMode = (PanelSortMode)index;
		else
		{
			if (index == 1)
			{
				// The callback reads Options again when the text is entered instead of reusing the
				// copy captured here. Blank text clears the branch filter.
				CanvasTextInput.Show(canvas, _branch, options.BranchPath ?? "{0}", text =>
				{
					PanelQueryOptions next = PanelOwner.Session.Options;
					next.BranchPath = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
					next.BranchPrefix = false;
					PanelOwner.Session.UpdateQuery(next);
				});
				canvas.Invalidate(); return;
			}
			options.BranchPath = index == 0 ? null : _menu.BranchPathAt(index);
			options.BranchPrefix = false;
		}
		PanelOwner.Session.UpdateQuery(options);
		canvas.Invalidate();
	}
	/// <summary>
	/// The entered text becomes the search string as typed and is applied through UpdateQuery.
	/// </summary>
	private void EditSearch(GH_Canvas canvas)
	{
		CanvasTextInput.Show(canvas, _search, PanelOwner.Session.Options.Search, text =>
		{
			PanelQueryOptions options = PanelOwner.Session.Options; options.Search = text; PanelOwner.Session.UpdateQuery(options);
		});
	}

	public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
	{
		// The new size is the starting size plus the drag distance. Layout runs again right away
		// so every rectangle follows the new size.
		if (_resizing) { PanelOwner.SetCanvasSize(_startWidth + e.CanvasX - _dragStart.X, _startHeight + e.CanvasY - _dragStart.Y); PerformLayout(); sender.Invalidate(); return GH_ObjectResponse.Capture; }
		// Maps the thumb top to an offset, and _thumbGrab keeps the grabbed point under the
		// cursor. For example, 160 of travel with a MaximumOffset of 80 and the thumb top 40 down
		// gives offset 20.
		if (_scrolling) { float travel = _track.Height - Thumb().Height; if (travel > 0) SetOffset(sender, (int)Math.Round((e.CanvasY - _track.Y - _thumbGrab) / travel * MaximumOffset)); return GH_ObjectResponse.Capture; }
		return base.RespondToMouseMove(sender, e);
	}

	public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
	{
		// Ends a resize or thumb drag and releases the mouse capture taken in RespondToMouseDown.
		if (_resizing || _scrolling) { _resizing = _scrolling = false; return GH_ObjectResponse.Release; }
		return base.RespondToMouseUp(sender, e);
	}

	/// <summary>
	/// A double-click on a current row copies its CopyValue through the Eto clipboard and starts a
	/// 3-second footer notice. A double-click on the search box or an empty part of the list opens
	/// the search editor.
	/// </summary>
	public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
	{
		if (sender.Viewport.Zoom < .5f) return base.RespondToMouseDoubleClick(sender, e);
		PanelQueryResult result = PanelOwner.Session.Result;
		if (_list.Contains(e.CanvasLocation) && !ReferenceEquals(_lastResult, result)) { _rowHits.Clear(); sender.Invalidate(); return GH_ObjectResponse.Handled; }
		foreach (RowHit hit in _rowHits)
		{
			if (hit.Bounds.Contains(e.CanvasLocation) && hit.SourcePosition >= 0 && hit.SourcePosition < result.Snapshot.Rows.Count)
			{
				using (Eto.Forms.Clipboard clipboard = new()) clipboard.Text = PanelOwner.CopyValue(result.Snapshot, hit.SourcePosition);
				_copiedUntil = DateTime.UtcNow.AddSeconds(3);
				sender.Invalidate(); return GH_ObjectResponse.Handled;
			}
		}
		if (_search.Contains(e.CanvasLocation) || _list.Contains(e.CanvasLocation)) { EditSearch(sender); return GH_ObjectResponse.Handled; }
		return base.RespondToMouseDoubleClick(sender, e);
	}

	/// <summary>
	/// The base tooltip is set up first, and a matching control replaces it. Row tooltips are used
	/// only when _rowHits belong to the current result; their value is cut to 997 characters plus
	/// an ellipsis.
	/// </summary>
	public override void SetupTooltip(PointF point, GH_TooltipDisplayEventArgs e)
	{
		base.SetupTooltip(point, e);
		if (_units.Contains(point))
		{
			e.Title = "Units and decimals"; e.Text = "Number and Integer values · conversion changes output";
			e.Description = "Choose length (mm ↔ m), area (mm² ↔ m²), or angle (rad ↔ deg) conversion. Decimal places (0–12 or automatic) format rows, copied values and statistics; output keeps full precision. Lengths are not areas. Geometry and text pass through unchanged.";
			return;
		}
		if (_trim.Contains(point) || _simplify.Contains(point) || _flatten.Contains(point) || _reverse.Contains(point))
		{
			e.Title = _trim.Contains(point) ? "Trim tree" : _simplify.Contains(point) ? "Simplify tree" : _flatten.Contains(point) ? "Flatten tree" : "Reverse tree";
			e.Text = (_trim.Contains(point) ? "Depth: " + PanelOwner.TrimDepth + " · " : "") + "Changes output · Trim → Simplify → Flatten → Reverse";
			e.Description = _trim.Contains(point) ? "Enter the number of trailing path levels to remove. Matching branches merge in source order. Fully trimmed paths become {0}. Enter 0 to disable." : _simplify.Contains(point) ? "Toggle removal of path indices shared by all branches." : _flatten.Contains(point) ? "Toggle merging all branches into {0}." : "Toggle reversing items within each output branch.";
			return;
		}
		if (_type.Contains(point) || _sort.Contains(point) || _branch.Contains(point))
		{
			PanelQueryOptions options = PanelOwner.Session.Options;
			e.Title = _type.Contains(point) ? "Filter by type" : _sort.Contains(point) ? "Sort this view" : "Filter by branch";
			e.Text = _type.Contains(point) ? CanvasMenu.TypeHint(PanelOwner.Session.Result, options) : _sort.Contains(point) ? options.SortMode.ToString() : (options.BranchPath ?? "All branches");
			e.Description = "Changes the panel view. Output retains the original tree unless a tree operation or unit conversion is active.";
			if (_type.Contains(point)) e.Description = (PanelOwner.Session.Result.RowIds.Count > 0 ? "Visible types: " : "Source types: ") + CanvasMenu.TypeDetails(PanelOwner.Session.Result) + "\n\n" + e.Description;
			return;
		}
		if (_reset.Contains(point)) { e.Title = "Reset panel view"; e.Description = "Clear search, type and branch filters, and value sorting. Tree tools stay active; use Reset tree tools in the component menu to disable them."; return; }
		if (_search.Contains(point)) { e.Title = "Search this view"; e.Text = "Press Enter to apply"; e.Description = "Search values, paths and types, or use numeric comparisons such as > 800 or <= 25."; return; }
		if (_jump.Contains(point)) { e.Title = "Jump to a row"; e.Text = "Position in the current filtered and sorted view"; e.Description = "Enter a row number starting at 1. The index beside each value remains its original index within its branch."; return; }
		if (_resize.Contains(point)) { e.Title = "Resize Panel+"; e.Text = "Drag this corner"; e.Description = "The panel size is saved with the Grasshopper definition."; return; }
		if (ReferenceEquals(_lastResult, PanelOwner.Session.Result))
			foreach (RowHit hit in _rowHits)
				if (hit.Bounds.Contains(point))
				{
					PanelRow row = PanelOwner.Session.Result.Snapshot.Rows[hit.SourcePosition];
					e.Title = row.Path + " [" + row.OriginalIndex + "]";
					e.Text = row.TypeName;
					string value = PanelOwner.DisplayValue(PanelOwner.Session.Result.Snapshot, row);
					e.Description = (value.Length > 1000 ? value[..997] + "…" : value) + "\n\nDouble-click to copy the full value.";
					return;
				}
	}

	private static void Fill(Graphics g, Color color, RectangleF bounds) { using SolidBrush brush = new(color); g.FillRectangle(brush, bounds); }

	/// <summary>
	/// Null draws as empty text, more than 256 characters become 253 plus an ellipsis, and line
	/// breaks become spaces so that the NoWrap format keeps one line.
	/// </summary>
	private static void Text(Graphics g, string? value, Font font, Color color, RectangleF bounds, StringFormat trim)
	{
		value ??= string.Empty;
		if (value.Length > 256) value = value[..253] + "…";
		value = value.Replace('\r', ' ').Replace('\n', ' ');
		using SolidBrush brush = new(color); g.DrawString(value, font, brush, bounds, trim);
	}

	/// <summary>
	/// An active control gets a tinted fill, an accent underline and accent text; an inactive one
	/// gets only a faint underline and muted text.
	/// </summary>
	private static void Control(Graphics g, RectangleF bounds, string value, Font font, StringFormat trim, bool active)
	{
		if (active) Fill(g, Color.FromArgb(227, 237, 223), bounds);
		using (Pen line = new(active ? Accent : Color.FromArgb(224, 229, 222)))
			g.DrawLine(line, bounds.X, bounds.Bottom - 1, bounds.Right, bounds.Bottom - 1);
		Text(g, value, font, active ? Accent : Muted, new RectangleF(bounds.X + 3, bounds.Y, bounds.Width - 6, bounds.Height), trim);
	}

	/// <summary>
	/// Reset draws a circular arrow; otherwise it draws a down arrow onto a bar for the jump
	/// button.
	/// </summary>
	private static void DrawViewAction(Graphics g, RectangleF bounds, bool reset)
	{
		float x = bounds.X + 5, y = bounds.Y + 4;
		using Pen pen = new(Muted, 1.2F);
		if (reset)
		{
			g.DrawArc(pen, x, y, 10, 10, 25, 295);
			g.DrawLine(pen, x + 9, y + 2, x + 9, y - 1);
			g.DrawLine(pen, x + 9, y + 2, x + 6, y + 2);
		}
		else
		{
			g.DrawLine(pen, x + 5, y, x + 5, y + 9);
			g.DrawLine(pen, x + 5, y + 9, x + 2, y + 6); g.DrawLine(pen, x + 5, y + 9, x + 8, y + 6);
			g.DrawLine(pen, x, y + 11, x + 10, y + 11);
		}
	}

	/// <summary>
	/// Missing statistics show as a dash; values are formatted with the snapshot's unit conversion
	/// and the owner's decimal places.
	/// </summary>
	private string Number(double? value, PanelSnapshot snapshot) => value is null ? "—" : PanelUnits.Format(value.Value, snapshot.UnitConversion, PanelOwner.DecimalPlaces, null, "G5");
	/// <summary>
	/// The result never exceeds maximum characters. For example, Short("abcdef", 4) gives "abc…".
	/// </summary>
	private static string Short(string text, int maximum) => text.Length > maximum ? text[..(maximum - 1)] + "…" : text;

	/// <summary>
	/// Keeps a port grip at the point given by Place. Layout rebuilds the 12×18 bounds around that
	/// stored point, so the base layout does not move it. Only the grip on the port's own side is
	/// overridden.
	/// </summary>
	private sealed class PanelPortAttributes : GH_LinkedParamAttributes
	{
		private readonly bool _input;
		private PointF _grip;

		internal PanelPortAttributes(IGH_Param owner, IGH_Attributes parent, bool input) : base(owner, parent) { _input = input; }

		internal void Place(PointF grip)
		{
			_grip = grip;
			Pivot = grip;
			Bounds = new RectangleF(grip.X - 6, grip.Y - 9, 12, 18);
		}

		protected override void Layout() => Bounds = new RectangleF(_grip.X - 6, _grip.Y - 9, 12, 18);
		public override PointF InputGrip => _input ? _grip : base.InputGrip;
		public override PointF OutputGrip => _input ? base.OutputGrip : _grip;
	}
}
