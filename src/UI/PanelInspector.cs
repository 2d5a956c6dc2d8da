/*
 * Builds a resizable window for filtering, sorting and browsing the rows of a PanelSession's
 * current result, and for inspecting one row's address and full value. ApplyQuery writes control
 * edits into the session's query options; search typing is delayed by a 0.15 s debounce timer.
 * RefreshSession redraws the window once at construction and again whenever the session raises
 * Changed. The _updating flag keeps programmatic writes to the controls from firing new queries.
 * Comparing snapshot and result references decides when to rebuild the type list, clear the
 * inspected row and reload the row view.
 */
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using BetterGhPanel.Core;
using BetterGhPanel.Runtime;

namespace BetterGhPanel.UI;

/// <summary>
/// Window bound to one session; closing it unhooks the session handler and disposes the timer and
/// row view.
/// </summary>
public sealed class PanelInspector : Form
{
    private readonly PanelSession _session;
    private readonly TextBox _search;
    private readonly DropDown _types;
    private readonly DropDown _sort;
    private readonly CheckBox _invalid;
    private readonly TextBox _branch;
    private readonly Label _summary;
    private readonly Label _numbers;
    private readonly Label _typeCounts;
    private readonly Label _status;
    private readonly Label _address;
    private readonly TextArea _detail;
    private readonly Button _copy;
    private readonly VirtualRowView _rows;
    private readonly UITimer _debounce;
    private readonly NumericStepper _position;
    /// <summary>
    /// Sorted type names behind the type drop-down: drop-down index i maps to _typeNames[i - 1],
    /// and index 0 is "All types".
    /// </summary>
    private string[] _typeNames = new string[0];
    /// <summary>
    /// Snapshot the type list was last built from, so the list is rebuilt only when the snapshot
    /// reference changes or options change.
    /// </summary>
    private PanelSnapshot _typeSnapshot;
    /// <summary>
    /// Snapshot that the inspected row's source position belongs to.
    /// </summary>
    private PanelSnapshot _detailSnapshot;
    private PanelQueryResult _lastResult;
    /// <summary>
    /// Options and revision last copied into the controls by ReadOptions; RefreshSession compares
    /// against them to detect changes made outside this window.
    /// </summary>
    private PanelQueryOptions _observedOptions;
    private long _observedQueryRevision = -1;
    /// <summary>
    /// Source position of the inspected row, or -1 when nothing is inspected.
    /// </summary>
    private int _selectedSourcePosition = -1;
    /// <summary>
    /// Set while code writes to the controls, so their change handlers skip ApplyQuery.
    /// </summary>
    private bool _updating;
    private bool _closed;

    public PanelInspector(PanelSession session)
    {
        _session = session ?? throw new System.ArgumentNullException(nameof(session));
        Title = "Panel+ · Data inspector";
        ClientSize = new Size(920, 690);
        MinimumSize = new Size(720, 520);
        Resizable = true;
        BackgroundColor = Color.FromArgb(246, 249, 243);
        Padding = new Padding(18);
        _search = new TextBox
        {
            PlaceholderText = "Search values, or try > 800",
            ToolTip = "Text search, or numeric comparisons: >, >=, <, <=, ="
        };
        // Entry order must match the numeric values of PanelSortMode, because the selected index
        // is cast to and from that enum.
        _sort = new DropDown { DataStore = new[] { "Source order", "Value ↑", "Value ↓" }, SelectedIndex = 0, Width = 160 };
        _types = new DropDown { DataStore = new[] { "All types" }, SelectedIndex = 0, Width = 150 };
        _invalid = new CheckBox { Text = "Invalid only" };
        _branch = new TextBox
        {
            PlaceholderText = "All branches · enter {0;2;4}",
            ToolTip = "Enter an exact branch path and press Enter. Clear to show all branches."
        };
        _summary = new Label { Font = SystemFonts.Cached(SystemFont.Bold, 12) };
        _numbers = new Label { TextColor = Color.FromArgb(77, 97, 79) };
        _typeCounts = new Label { TextColor = Color.FromArgb(105, 119, 108) };
        _status = new Label { TextColor = Color.FromArgb(105, 119, 108) };
        _address = new Label { Text = "Select an item to inspect its original address and full value.", Font = SystemFonts.Cached(SystemFont.Bold, 11) };
        _detail = new TextArea { ReadOnly = true, Wrap = true, Height = 95 };
        _copy = new Button { Text = "Copy value", Enabled = false };
        _rows = new VirtualRowView();
        // Interval is in seconds, so a search runs 150 ms after the last keystroke.
        _debounce = new UITimer { Interval = 0.15 };
        // MaxValue is raised to the row count in RefreshSession.
        _position = new NumericStepper
        {
            MinValue = 1,
            MaxValue = 1,
            DecimalPlaces = 0,
            Width = 115,
            ToolTip = "Jump to a 1-based row in the current view."
        };

        var reset = new Button { Text = "Reset view", ToolTip = "Clear filters and sorting. Original data always passes through unchanged." };
        var gotoBranch = new Button { Text = "Go to branch" };
        var gotoRow = new Button { Text = "Go to row" };
        var controls = new TableLayout
        {
            Spacing = new Size(8, 8),
            Rows =
            {
                new TableRow(new TableCell(_search, true), _types, _sort, reset),
                new TableRow(new TableCell(_branch, true), gotoBranch, _invalid, null)
            }
        };
        var summaryPanel = new TableLayout
        {
            Spacing = new Size(0, 6),
            Padding = new Padding(0, 8, 0, 6),
            Rows = { new TableRow(_summary), new TableRow(_numbers), new TableRow(_typeCounts) }
        };
        var footer = new TableLayout
        {
            Spacing = new Size(8, 0),
            Rows =
            {
                new TableRow(new TableCell(_status, true), new Label { Text = "Row", VerticalAlignment = VerticalAlignment.Center }, _position, gotoRow)
            }
        };
        var inspector = new TableLayout
        {
            Spacing = new Size(8, 0),
            Rows = { new TableRow(new TableCell(_address, true), _copy) }
        };
        Content = new TableLayout
        {
            Spacing = new Size(0, 10),
            Rows =
            {
                new TableRow(new Label
                {
                    Text = "PANEL+   /   EXPLORE YOUR TREE",
                    Font = SystemFonts.Cached(SystemFont.Bold, 11),
                    TextColor = Color.FromArgb(77, 97, 79)
                }),
                new TableRow(controls),
                new TableRow(summaryPanel),
                new TableRow(_rows) { ScaleHeight = true },
                new TableRow(footer),
                new TableRow(inspector),
                new TableRow(_detail),
                new TableRow(new Label
                {
                    Text = "Filters and sorting affect this view. Output preserves the original typed tree.",
                    Font = SystemFonts.Cached(SystemFont.Default, 10),
                    TextColor = Color.FromArgb(105, 119, 108)
                })
            }
        };

        // Restarting the timer on each keystroke means only a pause in typing triggers ApplyQuery.
        _search.TextChanged += (s, e) =>
        {
            if (_updating) return;
            _debounce.Stop();
            _debounce.Start();
        };
        // Stopping first makes the timer fire once per pause rather than repeatedly.
        _debounce.Elapsed += (s, e) => { _debounce.Stop(); ApplyQuery(); };
        _types.SelectedIndexChanged += (s, e) => { if (!_updating) ApplyQuery(); };
        _sort.SelectedIndexChanged += (s, e) => { if (!_updating) ApplyQuery(); };
        _invalid.CheckedChanged += (s, e) => { if (!_updating) ApplyQuery(); };
        // The branch box is applied only on Enter or the button, never while typing.
        _branch.KeyDown += (s, e) =>
        {
            if (e.Key != Keys.Enter) return;
            ApplyQuery();
            e.Handled = true;
        };
        gotoBranch.Click += (s, e) => ApplyQuery();
        reset.Click += (s, e) => Reset();
        // Converts the 1-based stepper value to a 0-based row index, so 5 jumps to row 4.
        gotoRow.Click += (s, e) => _rows.JumpToRow((int)_position.Value - 1);
        _position.KeyDown += (s, e) =>
        {
            if (e.Key != Keys.Enter) return;
            _rows.JumpToRow((int)_position.Value - 1);
            e.Handled = true;
        };
        _rows.RowSelected += InspectRow;
        _rows.ViewportChanged += (s, e) => UpdatePosition();
        _copy.Click += (s, e) =>
        {
            using var clipboard = new Clipboard();
            clipboard.Text = _detail.Text ?? string.Empty;
        };
        _session.Changed += SessionChanged;
        // _closed is set first so any later Changed event or ApplyQuery call is ignored.
        Closed += (s, e) =>
        {
            _closed = true;
            _session.Changed -= SessionChanged;
            _debounce.Stop();
            _debounce.Dispose();
            _rows.Dispose();
        };
        // At this point _typeNames is empty, so the type drop-down falls back to "All types" until
        // RefreshSession builds the list.
        ReadOptions();
        RefreshSession();
    }

    private void ReadOptions()
    {
        var options = _session.Options;
        _updating = true;
        _search.Text = options.Search ?? string.Empty;
        _branch.Text = options.BranchPath ?? string.Empty;
        _sort.SelectedIndex = (int)options.SortMode;
        _invalid.Checked = options.OnlyInvalid;
        // A null or unknown type maps to index 0; otherwise the drop-down index is offset by one
        // for the "All types" entry.
        int typeIndex = options.TypeName == null ? -1 : System.Array.IndexOf(_typeNames, options.TypeName);
        _types.SelectedIndex = typeIndex < 0 ? 0 : typeIndex + 1;
        _observedOptions = options;
        _observedQueryRevision = _session.QueryRevision;
        _updating = false;
    }

    /// <summary>
    /// Reads every control into the session's options and hands them to UpdateQuery; the redraw
    /// happens later through RefreshSession.
    /// </summary>
    private void ApplyQuery()
    {
        if (_closed || _updating) return;
        _debounce.Stop();
        var options = _session.Options;
        options.Search = _search.Text ?? string.Empty;
        // Example: with _typeNames {"A","B","C"} and index 3, the filter is "C"; index 0 or an
        // out-of-range index means no type filter.
        options.TypeName = _types.SelectedIndex > 0 && _types.SelectedIndex <= _typeNames.Length
            ? _typeNames[_types.SelectedIndex - 1] : null;
        // Max guards against -1 when the drop-down has no selection.
        options.SortMode = (PanelSortMode)System.Math.Max(0, _sort.SelectedIndex);
        // A blank branch box means all branches; otherwise the trimmed text is an exact path,
        // since BranchPrefix is always false here.
        options.BranchPath = string.IsNullOrWhiteSpace(_branch.Text) ? null : _branch.Text.Trim();
        options.BranchPrefix = false;
        options.OnlyInvalid = _invalid.Checked == true;
        _session.UpdateQuery(options);
    }

    /// <summary>
    /// Clears the controls under _updating so none of their handlers query, then makes one
    /// ResetView call.
    /// </summary>
    private void Reset()
    {
        _debounce.Stop();
        _updating = true;
        _search.Text = string.Empty;
        _branch.Text = string.Empty;
        _types.SelectedIndex = 0;
        _sort.SelectedIndex = 0;
        _invalid.Checked = false;
        _updating = false;
        _session.ResetView();
    }

    private void SessionChanged(object sender, System.EventArgs e)
    {
        if (!_closed) RefreshSession();
    }

    private void RefreshSession()
    {
        var result = _session.Result;
        var snapshot = _session.Snapshot;
        var options = _session.Options;
        // A bumped revision or any differing field means options changed elsewhere, so the
        // controls are reloaded and a pending debounce is dropped.
        bool optionsChanged = _observedQueryRevision != _session.QueryRevision
            || !SameOptions(_observedOptions, options);
        if (optionsChanged)
        {
            _debounce.Stop();
            ReadOptions();
        }
        if (!ReferenceEquals(snapshot, _typeSnapshot) || optionsChanged)
        {
            _typeSnapshot = snapshot;
            _updating = true;
            string selected = _session.Options.TypeName;
            var names = snapshot == null
                ? System.Linq.Enumerable.Empty<string>()
                : snapshot.TypeCounts.Keys;
            // A selected type absent from the snapshot is kept in the list so the filter isn't
            // lost; it is labelled "(0 in source)".
            if (selected != null && !names.Contains(selected, System.StringComparer.Ordinal))
                names = names.Concat(new[] { selected });
            // Ordinal sort gives a fixed order that the index mapping in ApplyQuery and
            // ReadOptions relies on.
            _typeNames = names
                .OrderBy(x => x, System.StringComparer.Ordinal)
                .ToArray();
            _types.DataStore = new[] { "All types" }.Concat(_typeNames.Select(x =>
                Abbreviate(x, 48) + (snapshot != null && snapshot.TypeCounts.ContainsKey(x) ? string.Empty : " (0 in source)"))).ToArray();
            int selectedType = System.Array.IndexOf(_typeNames, selected);
            _types.SelectedIndex = selectedType < 0 ? 0 : selectedType + 1;
            _updating = false;
        }
        // A new snapshot invalidates the inspected source position, so the detail pane is cleared.
        if (!ReferenceEquals(_detailSnapshot, snapshot))
        {
            _detailSnapshot = snapshot;
            ClearDetail();
        }
        if (!ReferenceEquals(result, _lastResult))
        {
            // The inspected row survives a new result only if that result comes from the same
            // snapshot and still contains its source position.
            if (_selectedSourcePosition >= 0 &&
                (result == null || !ReferenceEquals(result.Snapshot, _detailSnapshot) ||
                 !result.RowIds.Contains(_selectedSourcePosition)))
            {
                ClearDetail();
            }
            _lastResult = result;
            _rows.SetResult(result, true);
        }
        var statistics = result?.Statistics;
        _summary.Text = statistics == null
            ? "Waiting for connected data"
            : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                "{0:N0} items   ·   {1:N0} branches   ·   {2:N0} null   ·   {3:N0} invalid",
                statistics.ItemCount, statistics.BranchCount, statistics.NullCount, statistics.InvalidCount);
        _numbers.Text = statistics == null || statistics.NumericCount == 0
            ? "Numeric statistics appear when this view contains numbers."
            : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                "{0:N0} numbers   ·   Min {1}   ·   Max {2}   ·   Mean {3}",
                statistics.NumericCount, FormatNumber(statistics.Minimum), FormatNumber(statistics.Maximum), FormatNumber(statistics.Mean));
        // Only the eight largest type counts are shown, split into two lines of four.
        var types = statistics == null
            ? null
            : statistics.TypeCounts.OrderByDescending(x => x.Value).Take(8).ToArray();
        var typeLabels = types == null
            ? new string[0]
            : types.Select(x => Abbreviate(x.Key, 12) + " " + x.Value.ToString("N0")).ToArray();
        _typeCounts.Text = string.Join("   ·   ", typeLabels.Take(4));
        if (typeLabels.Length > 4) _typeCounts.Text += "\n" + string.Join("   ·   ", typeLabels.Skip(4));
        // Example: 11 distinct types adds "… + 3 more types".
        if (statistics != null && statistics.TypeCounts.Count > 8)
            _typeCounts.Text += "\n… + " + (statistics.TypeCounts.Count - 8).ToString("N0") + " more types";
        _typeCounts.ToolTip = types == null ? string.Empty : string.Join("\n", types.Select(x => Abbreviate(x.Key, 128) + ": " + x.Value.ToString("N0")));
        // At least 1 because MinValue is 1; an empty view disables the stepper instead.
        _position.MaxValue = System.Math.Max(1, result?.RowIds.Count ?? 0);
        _position.Enabled = result != null && result.RowIds.Count > 0;
        UpdatePosition();
    }

    /// <summary>
    /// Example: 100 rows, FirstVisibleRow 95, VisibleRowCount 10 gives "Showing 96–100 of 100",
    /// because last is clamped to count.
    /// </summary>
    private void UpdatePosition()
    {
        int count = _lastResult?.RowIds.Count ?? 0;
        int first = count == 0 ? 0 : _rows.FirstVisibleRow + 1;
        int last = System.Math.Min(count, _rows.FirstVisibleRow + _rows.VisibleRowCount);
        string error = _session.Error;
        _status.ToolTip = error ?? string.Empty;
        // An error takes priority over the busy message. Errors over 130 characters are cut to 127
        // plus an ellipsis.
        _status.Text = error != null && error.Length > 0
            ? "View failed: " + (error.Length > 130 ? error.Substring(0, 127) + "…" : error)
            : (_session.IsBusy
                ? "Updating view…"
                : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    "Showing {0:N0}–{1:N0} of {2:N0}   ·   Scroll / Home / End", first, last, count));
    }

    /// <summary>
    /// Records the snapshot alongside the selection so RefreshSession can later tell whether the
    /// selection still applies.
    /// </summary>
    private void InspectRow(PanelRow row)
    {
        _detailSnapshot = _lastResult?.Snapshot;
        _selectedSourcePosition = _rows.SelectedSourcePosition;
        _address.Text = Abbreviate(row.Path, 48) + " [" + row.OriginalIndex + "]   ·   " + Abbreviate(row.TypeName, 24) +
            (row.IsValid ? string.Empty : "   ·   invalid");
        _address.ToolTip = row.Path + " [" + row.OriginalIndex + "]   ·   " + row.TypeName;
        // The full value is fetched from the session by snapshot and source position rather than
        // taken from the row.
        _detail.Text = _session.GetDisplayValue(_detailSnapshot, _selectedSourcePosition);
        _copy.Enabled = true;
    }

    /// <summary>
    /// Resets the selection marker to -1 and empties the inspector, disabling copy.
    /// </summary>
    private void ClearDetail()
    {
        _selectedSourcePosition = -1;
        _rows.ClearSelection();
        _address.Text = "Select an item to inspect its original address and full value.";
        _address.ToolTip = string.Empty;
        _detail.Text = string.Empty;
        _copy.Enabled = false;
    }

    private static string FormatNumber(double? value)
    {
        // G6 keeps six significant digits, so 3.14159265 shows as 3.14159; a null value shows as a
        // dash.
        return value?.ToString("G6", System.Globalization.CultureInfo.CurrentCulture) ?? "—";
    }

    private static string Abbreviate(string text, int maximumLength)
    {
        // The result never exceeds maximumLength. With a limit of 48, a 50-character text becomes
        // 47 characters plus "…".
        return text.Length <= maximumLength ? text : text.Substring(0, maximumLength - 1) + "…";
    }

    private static bool SameOptions(PanelQueryOptions previous, PanelQueryOptions current)
    {
        // A null previous value returns false, forcing a reload. Strings are compared by value
        // with ==.
        return previous != null && previous.Search == current.Search &&
            previous.TypeName == current.TypeName && previous.BranchPath == current.BranchPath &&
            previous.BranchPrefix == current.BranchPrefix && previous.OnlyInvalid == current.OnlyInvalid &&
            previous.SortMode == current.SortMode;
    }
}
