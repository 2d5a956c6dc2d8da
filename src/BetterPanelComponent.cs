/*
 * Implements a Grasshopper component that passes a generic data tree through optional trim,
 * simplify, flatten and reverse steps and then a unit conversion, outputs the result, and captures
 * a snapshot of it for an on-canvas view. The view's query (search, type, branch, sort,
 * invalid-only) lives in a lazily created PanelSession. While no session exists, the query is held
 * in _savedOptions, which is what Write persists and Read restores. Settings that change the
 * output record undo, mark the document modified and expire the solution. Settings that only
 * change the view just redraw the canvas.
 */
using System;
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using BetterGhPanel.Core;
using BetterGhPanel.Runtime;

namespace BetterGhPanel;

public sealed class BetterPanelComponent : GH_Component
{
    /// <summary>
    /// Filled by SnapshotCapture.Capture on every solve and indexed by row position in the
    /// session's detail resolver. Emptied when the session is released.
    /// </summary>
    IGH_Goo[] _sourceItems = Array.Empty<IGH_Goo>();
    /// <summary>
    /// Query options kept while no session exists. A new session is seeded from them.
    /// </summary>
    PanelQueryOptions _savedOptions = new PanelQueryOptions();
    internal float CanvasWidth { get; private set; } = 360f;
    internal float CanvasHeight { get; private set; } = 360f;
    /// <summary>
    /// Index of the preset whose width and height match exactly, or -1 for a custom size.
    /// </summary>
    internal int PreviewSize => BetterGhPanel.UI.CanvasPanelSize.PresetIndex(CanvasWidth, CanvasHeight);
    /// <summary>
    /// -1 means automatic formatting. SetUnits and Read clamp the value to -1..12.
    /// </summary>
    internal int DecimalPlaces { get; private set; } = -1;
    internal int TrimDepth { get; private set; }
    internal bool FlattenTree { get; private set; }
    internal bool ReverseTree { get; private set; }
    internal bool SimplifyTree { get; private set; }
    internal bool HasTreeOperations => TrimDepth > 0 || FlattenTree || ReverseTree || SimplifyTree;
    internal PanelUnitConversion UnitConversion { get; private set; }

    public BetterPanelComponent()
      : base("Panel+", "Panel+", "Inspect and manipulate typed data trees on the canvas. Tree tools and unit conversion change the output; filters, sorting and decimal formatting affect the view.", "Params", "Util") { }

    public override Guid ComponentGuid => new Guid("51DC646E-5F72-496A-8B40-628478541F44");
    protected override Bitmap Icon => PanelIcon.Create();

    public override GH_Exposure Exposure => GH_Exposure.primary;

    /// <summary>
    /// Created on first use and recreated after ReleaseSession. The resolver reads _sourceItems
    /// when it is called, so it sees the latest solve. It returns "&lt;null&gt;" for a null item
    /// and null for a position past the array.
    /// </summary>
    internal PanelSession Session {
        get {
            if (_session == null) {
                _session = new PanelSession(() => Instances.ActiveCanvas?.Invalidate());
                _session.SetDetailResolver(position =>
                    position < _sourceItems.Length
                        ? _sourceItems[position]?.ToString() ?? "<null>"
                        : null);
                // The seed query is applied before the QueryChanged handler is attached, so
                // seeding does not mark the document modified.
                _session.UpdateQuery(_savedOptions);
                _session.QueryChanged += (_, _) => { if (!_restoringView) OnPingDocument()?.Modified(); };
            }
            return _session;
        }
    }

    public override void CreateAttributes()
    {
        m_attributes = new BetterPanelAttributes(this);
    }

    /// <summary>
    /// Both values are clamped to 300..900 and 220..900. No undo is recorded here; the menu handler
    /// records it before calling.
    /// </summary>
    internal void SetCanvasSize(float width, float height)
    {
        CanvasWidth = BetterGhPanel.UI.CanvasPanelSize.Width(width);
        CanvasHeight = BetterGhPanel.UI.CanvasPanelSize.Height(height);
        Attributes.ExpireLayout();
        OnPingDocument()?.Modified();
        Instances.ActiveCanvas?.Invalidate();
    }

    /// <summary>
    /// A negative depth becomes 0. The early return for unchanged settings avoids an empty undo
    /// record.
    /// </summary>
    internal void SetTreeOperations(int trimDepth, bool flatten, bool reverse, bool simplify)
    {
        trimDepth = Math.Max(0, trimDepth);
        if (TrimDepth == trimDepth && FlattenTree == flatten && ReverseTree == reverse && SimplifyTree == simplify)
            return;
        // Reverse alone does not count as a structure change, so a reverse-only toggle keeps the
        // current branch filter.
        var structureChanged = TrimDepth != trimDepth || FlattenTree != flatten || SimplifyTree != simplify;
        RecordUndoEvent("Panel+ tree tools");
        TrimDepth = trimDepth;
        FlattenTree = flatten;
        ReverseTree = reverse;
        SimplifyTree = simplify;
        if (structureChanged) {
            var options = Session.Options;
            // After a trim, flatten or simplify change, the branch filter is cleared so the view
            // starts on all branches of the new tree.
            options.BranchPath = null;
            options.BranchPrefix = false;
            Session.UpdateQuery(options);
        }
        OnPingDocument()?.Modified();
        ExpireSolution(true);
        Instances.ActiveCanvas?.Invalidate();
    }

    /// <summary>
    /// An undefined conversion falls back to None. Decimals are clamped, e.g. 20 becomes 12 and -5
    /// becomes -1. Only a unit change expires the solution; a decimals-only change just redraws.
    /// </summary>
    internal void SetUnits(PanelUnitConversion conversion, int decimals)
    {
        if (!Enum.IsDefined(typeof(PanelUnitConversion), conversion)) conversion = PanelUnitConversion.None;
        decimals = Math.Max(-1, Math.Min(12, decimals));
        var recompute = UnitConversion != conversion;
        if (!recompute && DecimalPlaces == decimals) return;
        RecordUndoEvent("Panel+ units and decimals");
        UnitConversion = conversion;
        DecimalPlaces = decimals;
        OnPingDocument()?.Modified();
        if (recompute) ExpireSolution(true);
        Instances.ActiveCanvas?.Invalidate();
    }

    /// <summary>
    /// A numeric row is reformatted only when a conversion or fixed decimals apply; otherwise the
    /// captured text is used. The conversion is taken from the snapshot, so the label follows the
    /// data as captured rather than a setting changed since.
    /// </summary>
    internal string DisplayValue(PanelSnapshot snapshot, PanelRow row)
    {
        return row.NumericValue != null
            && (snapshot.UnitConversion != PanelUnitConversion.None || DecimalPlaces >= 0)
          ? PanelUnits.Format(row.NumericValue.Value, snapshot.UnitConversion, DecimalPlaces, null, "G12")
          : row.DisplayValue;
    }

    /// <summary>
    /// Uses the same condition as DisplayValue. Non-numeric rows, and rows with no formatting, are
    /// copied through the session's display value.
    /// </summary>
    internal string CopyValue(PanelSnapshot snapshot, int position)
    {
        var row = snapshot.Rows[position];
        return row.NumericValue != null
            && (snapshot.UnitConversion != PanelUnitConversion.None || DecimalPlaces >= 0)
          ? DisplayValue(snapshot, row)
          : Session.GetDisplayValue(snapshot, position);
    }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddGenericParameter("Data", "D", "Any typed data tree to inspect", GH_ParamAccess.tree);
        // With an optional input, a missing tree becomes an empty one in SolveInstance instead of
        // a failed solve.
        p.Param(0).Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddGenericParameter("Data", "D", "Typed tree after Trim → Simplify → Flatten → Reverse → unit conversion. Filters, sorting and decimal formatting do not change output precision.", GH_ParamAccess.tree);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        if (!da.GetDataTree(0, out GH_Structure<IGH_Goo> tree)) tree = new GH_Structure<IGH_Goo>();
        // The tree steps run before unit conversion, matching the order given in the output
        // description.
        tree = PanelTreeOperations.Apply(tree, TrimDepth, SimplifyTree, FlattenTree, ReverseTree);
        tree = PanelUnitOperations.Apply(tree, UnitConversion);
        da.SetDataTree(0, tree);
        // Each snapshot gets a fresh, increasing version. _sourceItems is replaced here before the
        // session receives the snapshot.
        var snapshot = SnapshotCapture.Capture(tree, ++_version, out _sourceItems, UnitConversion);
        Session.AttachSnapshot(snapshot);
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        ReleaseSession();
        base.RemovedFromDocument(document);
    }

    /// <summary>
    /// On Open the session is released with its options saved. Lock only closes any active text
    /// input.
    /// </summary>
    public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
    {
        if (context == GH_DocumentContext.Open) ReleaseSession();
        else if (context == GH_DocumentContext.Lock) BetterGhPanel.UI.CanvasTextInput.CloseActive();
        base.DocumentContextChanged(document, context);
    }

    /// <summary>
    /// Options are copied before Dispose, so the next Session access restores the same query.
    /// </summary>
    void ReleaseSession()
    {
        BetterGhPanel.UI.CanvasTextInput.CloseActive();
        if (_session != null) _savedOptions = _session.Options;
        _session?.Dispose();
        _session = null;
        _sourceItems = Array.Empty<IGH_Goo>();
    }

    protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        GH_DocumentObject.Menu_AppendSeparator(menu);
        GH_DocumentObject.Menu_AppendItem(menu, "Reset panel view", (_, _) => Session.ResetView());
        GH_DocumentObject.Menu_AppendItem(menu, "Reset tree tools", (_, _) => SetTreeOperations(0, false, false, false), HasTreeOperations);
        var size = GH_DocumentObject.Menu_AppendItem(menu, "Canvas panel size");
        for (int option = 0; option < BetterGhPanel.UI.CanvasPanelSize.PresetNames.Length; option++) {
            // The handler needs its own copy of the index. A C# for-loop variable is shared, so
            // without the copy every handler would see the final value, 3.
            var preset = option;
            GH_DocumentObject.Menu_AppendItem(size.DropDown, BetterGhPanel.UI.CanvasPanelSize.PresetNames[option],
              (_, _) => { RecordUndoEvent("Panel preview size"); SetCanvasSize(BetterGhPanel.UI.CanvasPanelSize.PresetWidth(preset), BetterGhPanel.UI.CanvasPanelSize.PresetHeight(preset)); },
              true, PreviewSize == preset);
        }
        // Custom has no action and is disabled. It is only checked when the size matches no
        // preset.
        GH_DocumentObject.Menu_AppendItem(size.DropDown, "Custom", (_, _) => { }, false, PreviewSize < 0);
    }

    public override bool Write(GH_IWriter writer)
    {
        // Reads from the live session if there is one, otherwise from the saved options. Null
        // strings are written as "".
        var options = _session?.Options ?? _savedOptions;
        writer.SetString("PanelSearch", options.Search ?? "");
        writer.SetString("PanelType", options.TypeName ?? "");
        writer.SetString("PanelBranch", options.BranchPath ?? "");
        writer.SetBoolean("PanelPrefix", options.BranchPrefix);
        writer.SetBoolean("PanelInvalid", options.OnlyInvalid);
        writer.SetInt32("PanelSort", (int)options.SortMode);
        // A custom size is stored as preset 1. The exact dimensions follow in
        // PanelWidth/PanelHeight, which Read applies after the preset.
        writer.SetInt32("PanelSize", PreviewSize < 0 ? 1 : PreviewSize);
        writer.SetSingle("PanelWidth", CanvasWidth);
        writer.SetSingle("PanelHeight", CanvasHeight);
        writer.SetInt32("PanelTrimDepth", TrimDepth);
        writer.SetBoolean("PanelFlatten", FlattenTree);
        writer.SetBoolean("PanelReverse", ReverseTree);
        writer.SetBoolean("PanelSimplify", SimplifyTree);
        writer.SetInt32("PanelUnitConversion", (int)UnitConversion);
        writer.SetInt32("PanelDecimalPlaces", DecimalPlaces);
        return base.Write(writer);
    }

    /// <summary>
    /// Every key is optional and falls back to the default declared above. Empty type and branch
    /// strings become null, meaning no filter. An unknown sort value becomes SourceOrder.
    /// </summary>
    public override bool Read(GH_IReader reader)
    {
        string search = "", type = "", branch = "";
        bool hasPrefix = false, invalid = false;
        int sort = 0, size = 1;
        reader.TryGetString("PanelSearch", ref search);
        reader.TryGetString("PanelType", ref type);
        reader.TryGetString("PanelBranch", ref branch);
        reader.TryGetBoolean("PanelPrefix", ref hasPrefix);
        reader.TryGetBoolean("PanelInvalid", ref invalid);
        reader.TryGetInt32("PanelSort", ref sort);
        var hasSize = reader.TryGetInt32("PanelSize", ref size);
        _savedOptions = new PanelQueryOptions {
            Search = search,
            TypeName = string.IsNullOrEmpty(type) ? null : type,
            BranchPath = string.IsNullOrEmpty(branch) ? null : branch,
            BranchPrefix = hasPrefix,
            OnlyInvalid = invalid,
            SortMode = Enum.IsDefined(typeof(PanelSortMode), sort) ? (PanelSortMode)sort : PanelSortMode.SourceOrder
        };
        // Keeps an out-of-range stored preset index within 0..2.
        size = Math.Max(0, Math.Min(BetterGhPanel.UI.CanvasPanelSize.PresetNames.Length - 1, size));
        // When PanelSize is present the preset sets the base size, e.g. 1 gives 380×320. Without
        // it the base is 360×360. Stored width and height then override the base and are clamped.
        var width = hasSize ? BetterGhPanel.UI.CanvasPanelSize.PresetWidth(size) : BetterGhPanel.UI.CanvasPanelSize.DefaultWidth;
        var height = hasSize ? BetterGhPanel.UI.CanvasPanelSize.PresetHeight(size) : BetterGhPanel.UI.CanvasPanelSize.DefaultHeight;
        reader.TryGetSingle("PanelWidth", ref width);
        reader.TryGetSingle("PanelHeight", ref height);
        CanvasWidth = BetterGhPanel.UI.CanvasPanelSize.Width(width);
        CanvasHeight = BetterGhPanel.UI.CanvasPanelSize.Height(height);
        int trimDepth = 0, unitConversion = 0, decimals = -1;
        bool flatten = false, reverse = false, simplify = false;
        reader.TryGetInt32("PanelTrimDepth", ref trimDepth);
        reader.TryGetBoolean("PanelFlatten", ref flatten);
        reader.TryGetBoolean("PanelReverse", ref reverse);
        reader.TryGetBoolean("PanelSimplify", ref simplify);
        TrimDepth = Math.Max(0, trimDepth);
        FlattenTree = flatten;
        ReverseTree = reverse;
        SimplifyTree = simplify;
        reader.TryGetInt32("PanelUnitConversion", ref unitConversion);
        reader.TryGetInt32("PanelDecimalPlaces", ref decimals);
        UnitConversion = Enum.IsDefined(typeof(PanelUnitConversion), unitConversion) ? (PanelUnitConversion)unitConversion : PanelUnitConversion.None;
        DecimalPlaces = Math.Max(-1, Math.Min(12, decimals));
        // The flag stops the QueryChanged handler from marking the document modified while saved
        // options are applied. The finally block clears it even if UpdateQuery throws.
        _restoringView = true;
        try { _session?.UpdateQuery(_savedOptions); } finally { _restoringView = false; }
        var result = base.Read(reader);
        // Canvas size may have changed, so the attributes must recompute their bounds.
        Attributes?.ExpireLayout();
        return result;
    }

    PanelSession? _session;
    long _version;
    bool _restoringView;
}
