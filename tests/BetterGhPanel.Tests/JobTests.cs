/*
 * Drives the panel plug-in through the stub Grasshopper kernel, one xUnit fact per feature. Most
 * facts place a component over a data tree, often the ten-item sample in branches {0;0}, {0;1} and
 * {0;2}. They then act on it as a user would, with clicks, menu choices and typed text, and assert
 * on the shown values, the output tree, private fields read by name and the document. Undo,
 * context changes and removal go through GH_Document, and undo solves again at once. Pump lets
 * background queries finish by running the Windows Forms message loop.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BetterGhPanel.Core;
using BetterGhPanel.Runtime;
using BetterGhPanel.UI;
using GH_IO.Serialization;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Xunit;

namespace BetterGhPanel.Tests;

/// <summary>One test a job, in the order of the plan's list.</summary>
public class JobTests
{
    /// <summary>
    /// Single throws unless exactly one type matches, so a second GH_AssemblyInfo or GH_Component
    /// subclass in the assembly fails this fact, just as a missing one does.
    /// </summary>
    [Fact]
    public void Load_HostFindsInfoAndComponent()
    {
        var types = typeof(BetterGhPanelInfo).Assembly.GetTypes();
        var info = (GH_AssemblyInfo)Activator.CreateInstance(types.Single(type => type.IsSubclassOf(typeof(GH_AssemblyInfo))));
        Assert.Equal("better-gh-panel", info.Name);
        Assert.StartsWith("Fast tree inspection", info.Description);
        Assert.Equal(new Size(24, 24), info.Icon.Size);
        Assert.Equal(new Guid("C7C9B948-DDA8-4729-90EA-71EB09C1A0B2"), info.Id);
        Assert.Equal("0.1.0", info.AssemblyVersion);
        Assert.Equal(typeof(BetterPanelComponent), types.Single(type => type.IsSubclassOf(typeof(GH_Component))));
    }

    [Fact]
    public void Place_DrawsGroupedRowsStatisticsAndGrips()
    {
        Placed empty = new();
        Assert.Empty(empty.Result.Snapshot.Rows);
        Assert.Equal(0, empty.Field<int>("_shown"));

        Placed placed = new(Placed.Sample());
        Assert.Equal(new Size(24, 24), placed.Component.Icon_24x24.Size);
        Assert.True(placed.Component.Params.Input.Single().Optional);
        Assert.Single(placed.Component.Params.Output);
        // The input grip sits at x 0 and y = 22 + 169 = 191.
        Assert.Equal(new PointF(0, 22 + 338 / 2f), placed.Component.Params.Input[0].Attributes.InputGrip);
        PanelStatistics statistics = placed.Result.Statistics;
        // Of the ten items only 1, 2.5, 900 and 1200 enter the numeric figures, so the mean is
        // 2103.5 / 4 = 525.875 and the minimum is 1. NaN and the non-numbers are left out of these
        // figures, yet ItemCount still counts all ten.
        Assert.Equal((10, 3, 1d, 1200d, 2103.5 / 4), (statistics.ItemCount, statistics.BranchCount, statistics.Minimum, statistics.Maximum, statistics.Mean));
        Assert.Equal(10, placed.Field<int>("_shown"));
    }

    [Fact]
    public void Solve_OutputsInputUnchangedWithNoTool()
    {
        GH_Structure<IGH_Goo> input = Placed.Sample();
        Placed placed = new(input);
        // Assert.Same checks identity, so with no tree tool the input tree must reach the output
        // uncopied.
        Assert.Same(input, placed.Component.Params.Output[0].VolatileData);
        Assert.Equal(10, placed.Result.RowIds.Count);
    }

    [Fact]
    public void Search_MatchesValuesPathsTypesAndComparisons()
    {
        Placed placed = new(Placed.Sample());
        // Each search clicks the search control again before typing its text.
        placed.Click("_search");
        // A leading comparison matches numbers by value: of the sample, only 900 and 1200 exceed
        // 800.
        placed.Type("> 800");
        Assert.Equal(new[] { "900", "1200" }, placed.Values);
        placed.Click("_search");
        // Text in path form keeps the items of that branch.
        placed.Type("{0;1}");
        Assert.Equal(new[] { "hello", "True", "(1, 2, 3)" }, placed.Values);
        placed.Click("_search");
        // A type name matches items by their type: only the vector is a Vector.
        placed.Type("vector");
        Assert.Equal(new[] { "<0, 0, 1>" }, placed.Values);
        placed.Click("_search");
        placed.Type("nothing like it");
        Assert.Empty(placed.Result.RowIds);

        // Double-clicking a row opens the text box too.
        placed.DoubleClick(placed.Row(3));
        Assert.True(placed.TextBoxOpen);
    }

    [Fact]
    public void TypeMenu_FiltersInvalidOrOneType()
    {
        Placed placed = new(Placed.Sample());
        // Entry 1 keeps only invalid items, and NaN is the sole invalid one in the sample.
        placed.Choose("_type", 1);
        Assert.Equal(new[] { "NaN" }, placed.Values);
        placed.Choose("_type", 0);
        Assert.Equal(10, placed.Values.Count);
        // Entry 5 is Number, which keeps 2.5 and NaN but not 1, 900 or 1200, so those three sample
        // values are Integer items.
        placed.Choose("_type", 5);
        Assert.Equal("Number", placed.Options.TypeName);
        Assert.Equal(new[] { "2.5", "NaN" }, placed.Values);
    }

    [Fact]
    public void SortMenu_OrdersByValue()
    {
        Placed placed = new(Placed.Sample());
        placed.Choose("_sort", 2);
        // Descending puts the numbers first, from 1200 down, with NaN below every number. The
        // other items follow by their shown text in descending ordinal order, from hello down to
        // (1, 2, 3).
        Assert.Equal(new[] { "1200", "900", "2.5", "1", "NaN", "hello", "True", "<null>", "<0, 0, 1>", "(1, 2, 3)" }, placed.Values);
        placed.Choose("_sort", 1);
        // Ascending also keeps the numbers ahead of the text items, now with NaN as the lowest
        // number and (1, 2, 3) as the lowest text.
        Assert.Equal(new[] { "NaN", "1", "2.5", "900", "1200", "(1, 2, 3)" }, placed.Values.Take(6));
        placed.Choose("_sort", 0);
        Assert.Equal("1", placed.Values[0]);
    }

    [Fact]
    public void BranchMenu_PicksJumpsAndPages()
    {
        Placed placed = new(Placed.Sample());
        // Branch entries 0 and 1 are all branches and a typed path, so entry 2 is the first
        // branch, {0;0}, with 1, 2.5 and 900.
        placed.Choose("_branch", 2);
        Assert.Equal(new[] { "1", "2.5", "900" }, placed.Values);
        placed.Choose("_branch", 1);
        placed.Type("{0;2}");
        Assert.Equal(4, placed.Values.Count);
        placed.Choose("_branch", 0);
        Assert.Equal(10, placed.Values.Count);

        GH_Structure<IGH_Goo> many = new();
        // Twelve branches, {0} to {11} with one integer each, are more than the menu shows at
        // once, so it pages.
        for (int branch = 0; branch < 12; branch++) many.With(new[] { branch }, branch);
        Placed paged = new(many);
        paged.Click("_branch");
        RectangleF menu = paged.Field<CanvasMenu>("_menu").Bounds;
        paged.Down(new PointF(menu.Right - 10, menu.Bottom - 10));
        Assert.Equal(6, paged.Field<CanvasMenu>("_menu").Offset);
        paged.Down(new PointF(menu.X + 10, menu.Y + 10));
        // At Offset 6 the top entry is entry 6, which after the two fixed entries is branch index
        // 4, that is {4}.
        Assert.Equal("{4}", paged.Options.BranchPath);
    }

    [Fact]
    public void UnitsMenu_ConvertsOutputAndFormatsDecimals()
    {
        Placed placed = new(new GH_Structure<IGH_Goo>().With(new[] { 0 }, 1500, 2.5, "x"));
        // Units entry 1 divides numbers by 1000 in the output, 1500 to 1.5 and 2.5 to 0.0025, and
        // shows them with an m suffix. Text passes through as it was.
        placed.Choose("_units", 1);
        Assert.Equal("{0} 1.5 0.0025 x", placed.Output);
        PanelSnapshot snapshot = placed.Result.Snapshot;
        Assert.Equal("1.5 m", placed.Component.DisplayValue(snapshot, snapshot.Rows[0]));
        // The entry after the conversions asks for decimal places. A value of 3 changes only the
        // display, to 1.500 m, and the output tree stays as it was.
        placed.Choose("_units", PanelUnits.ConversionCount + 1);
        placed.Type("3");
        Assert.Equal("1.500 m", placed.Component.DisplayValue(snapshot, snapshot.Rows[0]));
        Assert.Equal("{0} 1.5 0.0025 x", placed.Output);
        placed.Choose("_units", PanelUnits.ConversionCount + 1);
        // A value of 13 is refused, and the earlier 3 stays.
        placed.Type("13");
        Assert.Equal(3, placed.Component.DecimalPlaces);
        // The entry at ConversionCount sets DecimalPlaces back to -1.
        placed.Choose("_units", PanelUnits.ConversionCount);
        Assert.Equal(-1, placed.Component.DecimalPlaces);
    }

    [Fact]
    public void TreeTools_ChangeOutputAndClearBranchFilter()
    {
        Placed placed = new(new GH_Structure<IGH_Goo>().With(new[] { 0, 0 }, "a", "b").With(new[] { 0, 1 }, "c"));
        placed.Choose("_branch", 2);
        placed.Click("_trim");
        // Trim depth 1 drops the last index, so {0;0} and {0;1} merge into {0}, and the branch
        // filter chosen just before is cleared.
        placed.Type("1");
        Assert.Equal("{0} a b c", placed.Output);
        Assert.Null(placed.Options.BranchPath);
        placed.Click("_trim");
        placed.Type("0");
        // Simplify removes the shared first index, so {0;0} and {0;1} become {0} and {1}.
        placed.Click("_simplify");
        Assert.Equal("{0} a b | {1} c", placed.Output);
        // Flatten then puts every item into the one branch {0}.
        placed.Click("_flatten");
        Assert.Equal("{0} a b c", placed.Output);
        // Reverse turns a b c into c b a within that branch.
        placed.Click("_reverse");
        Assert.Equal("{0} c b a", placed.Output);
    }

    [Fact]
    public void Navigate_ScrollbarJumpAndReset()
    {
        GH_Structure<IGH_Goo> tree = new();
        for (int i = 0; i < 100; i++) tree.With(new[] { 0 }, i);
        Placed placed = new(tree);
        // A hundred items in one branch show fifteen rows at a time.
        Assert.Equal(15, placed.Field<int>("_shown"));
        RectangleF track = placed.Field<RectangleF>("_track");
        // A click low on the track pages down one screen, moving the offset from 0 to 15.
        placed.Down(new PointF(track.X + 2, track.Bottom - 2));
        Assert.Equal(15, placed.Field<int>("_offset"));

        PointF thumb = Placed.Middle(placed.Thumb);
        Assert.Equal(GH_ObjectResponse.Capture, placed.Down(thumb));
        // Dragging the thumb past the end of the track clamps the offset at 100 - 15 = 85, the
        // last full screen.
        placed.Move(new PointF(thumb.X, track.Bottom + 50));
        Assert.Equal(85, placed.Field<int>("_offset"));
        Assert.Equal(GH_ObjectResponse.Release, placed.Up(thumb));

        placed.Click("_jump");
        // The jump box takes a 1-based item number, so 50 gives offset 49.
        placed.Type("50");
        Assert.Equal(49, placed.Field<int>("_offset"));

        placed.Choose("_sort", 2);
        // Reset returns the sort, set to descending just before, to source order.
        placed.Click("_reset");
        Assert.Equal(PanelSortMode.SourceOrder, placed.Options.SortMode);
    }

    [Fact]
    public void SelectAndDoubleClick_CopiesFullValue()
    {
        // The copy goes through Eto's clipboard, so the stub platform with its Windows Forms
        // clipboard is initialized first.
        Eto.Platform.Initialize(new Rhino.UI.EtoPlatform());
        Placed placed = new(new GH_Structure<IGH_Goo>().With(new[] { 0 }, 1, 0.1 + 0.2));
        placed.Down(placed.Row(1));
        Assert.Equal(1, placed.Field<int>("_selectedPosition"));
        placed.DoubleClick(placed.Row(1));
        // 0.1 + 0.2 is copied at round-trip precision, 0.30000000000000004, not as a rounded
        // display value.
        using (Eto.Forms.Clipboard clipboard = new()) Assert.Equal("0.30000000000000004", clipboard.Text);
        Assert.True(placed.Field<DateTime>("_copiedUntil") > DateTime.UtcNow);
    }

    [Fact]
    public void Tooltips_DescribeEveryControlAndRow()
    {
        Placed placed = new(Placed.Sample());
        string[] controls = { "_search", "_type", "_sort", "_branch", "_jump", "_reset", "_resize", "_trim", "_simplify", "_flatten", "_reverse", "_units" };
        var titles = controls.Select(control => Tip(placed, placed.Center(control))).ToList();
        // Each of the twelve controls needs its own tooltip title, and none of them may show the
        // component's name.
        Assert.Equal(controls.Length, titles.Distinct().Count());
        Assert.DoesNotContain(placed.Component.Name, titles);
        // A row's title is its branch path followed by the item's index in that branch, so Row(1)
        // gives {0;0} [1].
        Assert.Equal("{0;0} [1]", Tip(placed, placed.Row(1)));
    }

    /// <summary>
    /// Returns the title the attributes fill in for a point, starting from empty event args.
    /// </summary>
    private static string Tip(Placed placed, PointF point)
    {
        GH_TooltipDisplayEventArgs e = new();
        placed.Attributes.SetupTooltip(point, e);
        return e.Title;
    }

    [Fact]
    public void Resize_CornerDragAndSizePresets()
    {
        Placed placed = new(Placed.Sample());
        PointF corner = placed.Center("_resize");
        Assert.Equal(GH_ObjectResponse.Capture, placed.Down(corner));
        placed.Move(new PointF(corner.X + 40, corner.Y + 30));
        Assert.Equal(GH_ObjectResponse.Release, placed.Up(corner));
        // Dragging the corner by 40 and 30 from the starting 360 by 360 gives 400 by 390.
        Assert.Equal((400f, 390f), (placed.Component.CanvasWidth, placed.Component.CanvasHeight));
        // A size that matches no preset checks Custom.
        Assert.True(placed.MenuItem("Canvas panel size", "Custom").Checked);

        placed.MenuItem("Canvas panel size", "Small").PerformClick();
        Assert.Equal((320f, 240f), (placed.Component.CanvasWidth, placed.Component.CanvasHeight));
        Assert.True(placed.MenuItem("Canvas panel size", "Small").Checked);
        Assert.False(placed.MenuItem("Canvas panel size", "Custom").Checked);
        // With no tree tool set, Reset tree tools is disabled.
        Assert.False(placed.MenuItem("Reset tree tools").Enabled);
    }

    [Fact]
    public void SaveAndReopen_RestoresViewSizeToolsAndUnitsUnmodified()
    {
        Placed placed = new(Placed.Sample());
        placed.Component.SetTreeOperations(1, true, true, true);
        placed.Component.SetCanvasSize(500, 410);
        placed.Component.Session.UpdateQuery(new PanelQueryOptions { Search = "a", TypeName = "Text", BranchPath = "{0}", BranchPrefix = true, OnlyInvalid = true, SortMode = PanelSortMode.Descending });
        placed.Component.SetUnits(PanelUnitConversion.DegreesToRadians, 4);
        GH_LooseChunk saved = new("Definition");
        placed.Component.Write(saved);

        GH_LooseChunk file = new("Definition");
        // Round-trips the saved chunk through XML, so the read sees what a file would hold.
        file.Deserialize_Xml(saved.Serialize_Xml());
        GH_Document document = new();
        BetterPanelComponent opened = new();
        document.AddObject(opened);
        // Read comes after AddObject, as it does when a file opens, and before the Open context
        // change and the solve.
        opened.Read(file);
        document.ChangeContext(GH_DocumentContext.Open);
        document.NewSolution(false);

        PanelQueryOptions options = opened.Session.Options;
        Assert.Equal(("a", "Text", "{0}", true, true, PanelSortMode.Descending), (options.Search, options.TypeName, options.BranchPath, options.BranchPrefix, options.OnlyInvalid, options.SortMode));
        Assert.Equal((500f, 410f, 1, true, true, true), (opened.CanvasWidth, opened.CanvasHeight, opened.TrimDepth, opened.FlattenTree, opened.ReverseTree, opened.SimplifyTree));
        Assert.Equal((PanelUnitConversion.DegreesToRadians, 4), (opened.UnitConversion, opened.DecimalPlaces));
        // Neither reading nor the open and solve that follow may mark the document modified.
        Assert.False(document.IsModified);
    }

    [Fact]
    public void Undo_RestoresToolsUnitsAndSize()
    {
        Placed placed = new(Placed.Sample());
        placed.Click("_flatten");
        placed.Choose("_units", 1);
        placed.MenuItem("Canvas panel size", "Large").PerformClick();
        // Undo takes the newest record first, here the size change, and returns its name.
        Assert.Equal("Panel preview size", placed.Document.Undo());
        // The width goes back from the Large preset to 360.
        Assert.Equal(360f, placed.Component.CanvasWidth);
        placed.Document.Undo();
        Assert.Equal(PanelUnitConversion.None, placed.Component.UnitConversion);
        // Undoing the units brings back the unconverted numbers while flatten still holds, so all
        // ten items sit in {0}. Points and vectors print as 1,2,3 and 0,0,1 in this text.
        Assert.Equal("{0} 1 2.5 900 hello True 1,2,3 0,0,1 <null> NaN 1200", placed.Output);
        placed.Document.Undo();
        // The last undo removes flatten, so the output matches the sample tree's text.
        Assert.Equal(Placed.Text(Placed.Sample()), placed.Output);
    }

    [Fact]
    public void Lifecycle_OpenAndRemoveDropSessionLockClosesTextBox()
    {
        Placed placed = new(Placed.Sample());
        PanelSession first = placed.Component.Session;
        // Moving to Open empties the old session's snapshot and gives the component a new session.
        placed.Document.ChangeContext(GH_DocumentContext.Open);
        Assert.Same(PanelSnapshot.Empty, first.Snapshot);
        Assert.NotSame(first, placed.Component.Session);

        placed.Click("_search");
        Assert.True(placed.TextBoxOpen);
        // Lock closes an open text box.
        placed.Document.ChangeContext(GH_DocumentContext.Lock);
        Assert.False(placed.TextBoxOpen);

        PanelSession second = placed.Component.Session;
        // Removing the component from the document empties the current session's snapshot too.
        placed.Document.RemoveObject(placed.Component);
        Assert.Same(PanelSnapshot.Empty, second.Snapshot);
    }

    [Fact]
    public void BackgroundQuery_BusyUntilDoneAndFailureShown()
    {
        using Form host = new();
        // A shown form gives InvokeOnUiThread a host to post to, so results arrive through the
        // message loop that Pump runs.
        host.Show();
        PanelSession session = new(null);
        session.AttachSnapshot(SnapshotCapture.Capture(Placed.Sample(), 1, out _));
        // Attaching a snapshot starts a query at once, so the session is busy before Pump runs.
        Assert.True(session.IsBusy);
        Pump(session);
        Assert.Equal(10, session.Result.RowIds.Count);

        PanelRow broken = new(0, 0, 0, null!, "Text", "x", null, false, true);
        session.AttachSnapshot(new PanelSnapshot(2, new[] { broken }, new PanelBranch[0], PanelUnitConversion.None));
        // The row attached here has null where the other rows hold a value, and the branch-prefix
        // filter makes the query over it fail.
        session.UpdateQuery(new PanelQueryOptions { BranchPath = "{0}", BranchPrefix = true });
        Pump(session);
        Assert.NotNull(session.Error);
        // A failed query sets Error and keeps the previous ten-row result.
        Assert.Equal(10, session.Result.RowIds.Count);
    }

    /// <summary>
    /// Runs the message loop in 5 ms steps, at most 2000 times (about ten seconds), and stops early
    /// once the session is idle. If the session is still busy after that, Pump returns anyway and
    /// the caller's asserts decide.
    /// </summary>
    internal static void Pump(PanelSession session)
    {
        for (int i = 0; i < 2000 && session.IsBusy; i++)
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(5);
        }
    }
}
