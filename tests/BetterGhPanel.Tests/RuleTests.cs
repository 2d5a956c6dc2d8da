/*
 * Checks the panel's rules directly on its core types: query filters, sorting, statistics and
 * cancellation, unit conversion and formatting, tree operations, snapshot capture, the session's
 * notifications, the component's saved settings, the canvas menu and panel sizing. Most cases run
 * PanelQueryEngine.Execute on one shared snapshot captured from Placed.Sample with no
 * cancellation. The component tests go through Placed so a real document can report whether it was
 * modified.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BetterGhPanel.Core;
using BetterGhPanel.Runtime;
using BetterGhPanel.UI;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Xunit;

namespace BetterGhPanel.Tests;

/// <summary>The rules the jobs rest on, each part's cases grouped.</summary>
public class RuleTests
{
    /// <summary>
    /// Captured once and shared; the out array of items is discarded here.
    /// </summary>
    private static readonly PanelSnapshot Sample = SnapshotCapture.Capture(Placed.Sample(), 1, out _);

    /// <summary>
    /// Returns display values in the result's order, so tests compare what the panel would list.
    /// </summary>
    private static List<string> Query(PanelSnapshot snapshot, PanelQueryOptions options) =>
        PanelQueryEngine.Execute(snapshot, options, CancellationToken.None).RowIds.Select(id => snapshot.Rows[id].DisplayValue).ToList();

    /// <summary>
    /// Comparison forms are expected to match numeric values only, so text, null and NaN drop out;
    /// "&lt;null" finds the null row, text search ignores case, a path text selects its branch, and
    /// blank search keeps all ten rows in source order.
    /// </summary>
    [Theory]
    [InlineData(">= 900", "900 1200")]
    [InlineData("<= 1", "1")]
    [InlineData("< 2.5", "1")]
    [InlineData("= 900", "900")]
    [InlineData("<null", "<null>")]
    [InlineData("HELLO", "hello")]
    [InlineData("{0;0}", "1 2.5 900")]
    [InlineData("Vec", "<0, 0, 1>")]
    [InlineData("   ", "1 2.5 900 hello True (1, 2, 3) <0, 0, 1> <null> NaN 1200")]
    public void Query_SearchForms(string search, string expected) =>
        Assert.Equal(expected, string.Join(" ", Query(Sample, new PanelQueryOptions { Search = search })));

    [Fact]
    public void Query_TypeBranchPrefixAndInvalidFilters()
    {
        // Exact path {0} matches no branch, while the prefix flag widens it to every branch under
        // {0}; OnlyInvalid keeps NaN but not the null row.
        Assert.Equal(new[] { "1", "900", "1200" }, Query(Sample, new PanelQueryOptions { TypeName = "Integer" }));
        Assert.Equal(3, Query(Sample, new PanelQueryOptions { BranchPath = "{0;1}" }).Count);
        Assert.Empty(Query(Sample, new PanelQueryOptions { BranchPath = "{0}" }));
        Assert.Equal(10, Query(Sample, new PanelQueryOptions { BranchPath = "{0}", BranchPrefix = true }).Count);
        Assert.Equal(new[] { "NaN" }, Query(Sample, new PanelQueryOptions { OnlyInvalid = true }));
    }

    [Fact]
    public void Query_SortPutsNumbersBeforeTextAndKeepsTiesInSourceOrder()
    {
        // Ids are 0:2, 1:"b", 2:1, 3:"a", 4:2.0. Ascending gives 2,0,4,3,1: numbers before text,
        // and the tie 2 and 2.0 keeps id 0 before 4. Descending gives 0,4,2,1,3: numbers still
        // first, ties still in source order, then "b" before "a".
        PanelSnapshot snapshot = SnapshotCapture.Capture(new GH_Structure<IGH_Goo>().With(new[] { 0 }, 2, "b", 1, "a", 2.0), 1, out _);
        List<int> Ids(PanelSortMode mode) => PanelQueryEngine.Execute(snapshot, new PanelQueryOptions { SortMode = mode }, CancellationToken.None).RowIds.ToList();
        Assert.Equal(new[] { 2, 0, 4, 3, 1 }, Ids(PanelSortMode.Ascending));
        Assert.Equal(new[] { 0, 4, 2, 1, 3 }, Ids(PanelSortMode.Descending));
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, Ids(PanelSortMode.SourceOrder));
    }

    [Fact]
    public void Query_StatisticsCountTheFilteredView()
    {
        // Only 1, 900 and 1200 pass, from branches {0;0} and {0;2}, so the mean is 2101 / 3, about
        // 700.333.
        PanelStatistics integers = PanelQueryEngine.Execute(Sample, new PanelQueryOptions { TypeName = "Integer" }, CancellationToken.None).Statistics;
        Assert.Equal((3, 2, 3, 0, 0, 1d, 1200d), (integers.ItemCount, integers.BranchCount, integers.NumericCount, integers.NullCount, integers.InvalidCount, integers.Minimum, integers.Maximum));
        Assert.Equal(2101 / 3d, integers.Mean!.Value, 9);
        Assert.Equal(new Dictionary<string, int> { ["Integer"] = 3 }, integers.TypeCounts);

        // A bare "<" is matched as text, so in {0;2} only "<0, 0, 1>" and "<null>" remain; with no
        // numbers, Minimum and Mean are null.
        PanelStatistics text = PanelQueryEngine.Execute(Sample, new PanelQueryOptions { BranchPath = "{0;2}", Search = "<" }, CancellationToken.None).Statistics;
        Assert.Equal((2, 1, 0, null, null), (text.ItemCount, text.NullCount, text.NumericCount, text.Minimum, text.Mean));
        // The snapshot's own counts span every row: seven type names, including Null.
        Assert.Equal(7, Sample.TypeCounts.Count);
    }

    [Fact]
    public void Query_StopsWhenCancelled()
    {
        using CancellationTokenSource cancelled = new();
        // The token is cancelled before the call, so the engine must throw at once; ThrowsAny also
        // accepts derived exceptions.
        cancelled.Cancel();
        Assert.ThrowsAny<OperationCanceledException>(() => PanelQueryEngine.Execute(Sample, new PanelQueryOptions(), cancelled.Token));
    }

    [Fact]
    public void Units_ConvertAndFormat()
    {
        // Each conversion is paired by index with an input, e.g. 1500 mm to 1.5 m and 180 degrees
        // to pi; rounding to nine places absorbs floating error.
        Assert.Equal(new[] { 1.5, 1500000, 0.0015, 1.5e6, 180, Math.Round(Math.PI, 9) }, new[] { PanelUnitConversion.MillimetersToMeters, PanelUnitConversion.MetersToMillimeters, PanelUnitConversion.SquareMillimetersToSquareMeters, PanelUnitConversion.SquareMetersToSquareMillimeters, PanelUnitConversion.RadiansToDegrees, PanelUnitConversion.DegreesToRadians }
            .Select((conversion, i) => Math.Round(PanelUnits.Convert(new[] { 1500, 1500, 1500, 1.5, Math.PI, 180 }[i], conversion), 9)));
        Assert.Equal(7, PanelUnits.ConversionCount);
        Assert.Equal("mm² → m²", PanelUnits.Label(PanelUnitConversion.SquareMillimetersToSquareMeters));
        // Format does not convert the value: 1234.5678 with radians-to-degrees prints as 1234.6
        // under G5 plus the target unit, and the German culture gives "1,5 m".
        Assert.Equal("1.500", PanelUnits.Format(1.5, PanelUnitConversion.None, 3, null, "G12"));
        Assert.Equal("2", PanelUnits.Format(1.5, PanelUnitConversion.None, 0, null, "G12"));
        Assert.Equal("1234.6 deg", PanelUnits.Format(1234.5678, PanelUnitConversion.RadiansToDegrees, -1, null, "G5"));
        Assert.Equal("1,5 m", PanelUnits.Format(1.5, PanelUnitConversion.MillimetersToMeters, -1, new System.Globalization.CultureInfo("de-DE"), "G12"));
    }

    [Fact]
    public void TreeOperations_TrimSimplifyFlattenReverseInOrder()
    {
        GH_Structure<IGH_Goo> source = new GH_Structure<IGH_Goo>().With(new[] { 0, 0, 5 }, "a", "b").With(new[] { 0, 1, 5 }, "c");
        // Depth 0 with every flag off returns the same tree instance.
        Assert.Same(source, PanelTreeOperations.Apply(source, 0, false, false, false));
        // Trimming one level turns {0;0;5} and {0;1;5} into {0;0} and {0;1}, and simplifying drops
        // the shared leading 0; adding flatten and reverse gives one branch c b a.
        Assert.Equal("{0} a b | {1} c", Placed.Text(PanelTreeOperations.Apply(source, 1, true, false, false)));
        Assert.Equal("{0} c b a", Placed.Text(PanelTreeOperations.Apply(source, 1, true, true, true)));
        Assert.Equal("{0} a b c", Placed.Text(PanelTreeOperations.Apply(source, 3, false, false, false)));
        Assert.Equal("{0;0;5} b a | {0;1;5} c", Placed.Text(PanelTreeOperations.Apply(source, 0, false, false, true)));
        // Only numeric items convert: 1500 mm becomes 1.5, the text stays and the path is kept.
        Assert.Equal("{0;0;5} 1.5 x", Placed.Text(PanelUnitOperations.Apply(new GH_Structure<IGH_Goo>().With(new[] { 0, 0, 5 }, 1500, "x"), PanelUnitConversion.MillimetersToMeters)));
    }

    /// <summary>
    /// An item whose TypeName throws, to check that capture survives a failing item.
    /// </summary>
    private sealed class Broken : IGH_Goo
    {
        public bool IsValid => true;
        public string TypeName => throw new InvalidOperationException();
    }

    [Fact]
    public void Capture_TypesNullInvalidAndFailingItems()
    {
        // Types fall back to the class name for the failing item, NumericValue keeps raw values
        // even with mm to m given, and NaN stays numeric. Rows 7, 8 and 10 are null or invalid,
        // but the null row counts as valid. The 1200 row is index 3 of {0;2}, and the appended {1}
        // branch holds one item. The items array runs parallel to the rows.
        PanelSnapshot snapshot = SnapshotCapture.Capture(Placed.Sample().With(new[] { 1 }, new Broken()), 7, out IGH_Goo[] items, PanelUnitConversion.MillimetersToMeters);
        Assert.Equal(new[] { "Integer", "Number", "Integer", "Text", "Boolean", "Point", "Vector", "Null", "Number", "Integer", "Broken" }, snapshot.Rows.Select(row => row.TypeName));
        Assert.Equal(new double?[] { 1, 2.5, 900, null, null, null, null, null, double.NaN, 1200, null }, snapshot.Rows.Select(row => row.NumericValue));
        Assert.Equal(new[] { 7, 8, 10 }, snapshot.Rows.Where(row => row.IsNull || !row.IsValid).Select(row => row.Id));
        Assert.True(snapshot.Rows[7].IsNull && snapshot.Rows[7].IsValid);
        Assert.Equal("<unavailable value>", snapshot.Rows[10].DisplayValue);
        Assert.Equal((3, 4, "{0;2}", 1), (snapshot.Rows[9].OriginalIndex, snapshot.Branches.Count, snapshot.Rows[9].Path, snapshot.Branches[3].ItemCount));
        Assert.Equal((11, null), (items.Length, items[7]));
        Assert.IsType<Broken>(items[10]);
    }

    [Fact]
    public void Session_DropsResultsAfterDisposeAndNotifiesOnlyRealChanges()
    {
        using Form host = new();
        // After Dispose, the sleep and DoEvents give a pending query time to finish, yet the
        // result must stay the initial one.
        host.Show();
        PanelSession disposed = new(null);
        PanelQueryResult initial = disposed.Result;
        disposed.AttachSnapshot(Sample);
        disposed.Dispose();
        Thread.Sleep(100);
        Application.DoEvents();
        Assert.Same(initial, disposed.Result);

        PanelSession session = new(null);
        int queries = 0;
        session.QueryChanged += (_, _) => queries++;
        // Two updates bring the revision to 2 but raise one event; by the test's name, the
        // unchanged default options raise nothing.
        session.UpdateQuery(new PanelQueryOptions());
        session.UpdateQuery(new PanelQueryOptions { SortMode = PanelSortMode.Descending });
        Assert.Equal((1, 2L), (queries, session.QueryRevision));
    }

    [Fact]
    public void Component_ReadReappliesViewWithoutMarkingModified()
    {
        // Reading saved settings re-applies the search without marking the document modified;
        // resetting after reading an empty chunk stays unmodified too, while choosing sort row 1
        // does mark it.
        Placed placed = new(Placed.Sample());
        GH_LooseChunk saved = new("Definition");
        saved.SetString("PanelSearch", "hello");
        placed.Component.Read(saved);
        placed.Settle();
        Assert.Equal("hello", placed.Options.Search);
        Assert.False(placed.Document.IsModified);
        placed.Component.Read(new GH_LooseChunk("Definition"));
        placed.Click("_reset");
        Assert.False(placed.Document.IsModified);
        placed.Choose("_sort", 1);
        Assert.True(placed.Document.IsModified);
    }

    [Fact]
    public void Component_ReadIgnoresBadSavedValues()
    {
        GH_LooseChunk saved = new("Definition");
        // Out-of-range values end as SourceOrder, no conversion, 440 by 400, 12 decimals and trim
        // depth 0.
        saved.SetInt32("PanelSort", 9);
        saved.SetInt32("PanelUnitConversion", 42);
        saved.SetInt32("PanelSize", 7);
        saved.SetInt32("PanelDecimalPlaces", 20);
        saved.SetInt32("PanelTrimDepth", -3);
        BetterPanelComponent component = new();
        component.Read(saved);
        Assert.Equal((PanelSortMode.SourceOrder, PanelUnitConversion.None, 440f, 400f, 12, 0), (component.Session.Options.SortMode, component.UnitConversion, component.CanvasWidth, component.CanvasHeight, component.DecimalPlaces, component.TrimDepth));
    }

    [Fact]
    public void Menu_CountsLabelsPagingAndClosing()
    {
        CanvasMenu menu = new();
        PanelQueryOptions options = new();
        // A checked label gains "✓ ".
        menu.Toggle(CanvasMenuKind.Type, Sample, options);
        Assert.Equal((9, "All types", "✓ Invalid only", "Num · Number", "Text"), (menu.Count, menu.Label(0, false), menu.Label(1, true), menu.Label(5, false), menu.Label(7, false)));
        Assert.Equal("Int/Num +5", CanvasMenu.TypeHint(PanelQueryEngine.Execute(Sample, options, CancellationToken.None), options));
        // Toggling another kind replaces the open menu; toggling the same kind twice leaves it
        // closed.
        menu.Toggle(CanvasMenuKind.Sort, Sample, options);
        Assert.Equal((3, "Value descending"), (menu.Count, menu.Label(2, false)));
        menu.Toggle(CanvasMenuKind.Units, Sample, options);
        Assert.Equal((9, "✓ mm → m", "Decimals: automatic", "Decimal places…  (3)"), (menu.Count, menu.Label(1, false, PanelUnitConversion.MillimetersToMeters), menu.Label(7, false, default, 3), menu.Label(8, false, default, 3)));
        menu.Toggle(CanvasMenuKind.Branch, Sample, options);
        Assert.Equal((5, "{0;1}   ·   3"), (menu.Count, menu.Label(3, false)));

        GH_Structure<IGH_Goo> tree = new();
        // Twelve branches of one item each, so the branch menu overflows.
        for (int branch = 0; branch < 12; branch++) tree.With(new[] { branch }, branch);
        menu.Close();
        menu.Toggle(CanvasMenuKind.Branch, SnapshotCapture.Capture(tree, 1, out _), options);
        RectangleF panel = new(0, 0, 360, 360), anchor = new(100, 25, 72, 21);
        // Within a 360 by 360 panel only 8 rows fit, 180 pixels high. A click near the bottom
        // right scrolls to offset 6 and selects nothing; a click 25 pixels below the top then
        // gives index 7, path {5}, and a click outside closes the menu.
        menu.Layout(panel, anchor, anchor, anchor);
        Assert.Equal((8, 180f), (menu.Visible, menu.Bounds.Height));
        Assert.False(menu.TrySelect(new PointF(menu.Bounds.Right - 5, menu.Bounds.Bottom - 5), out _));
        Assert.Equal(6, menu.Offset);
        Assert.True(menu.TrySelect(new PointF(menu.Bounds.X + 5, menu.Bounds.Y + 25), out int index));
        Assert.Equal((7, "{5}"), (index, menu.BranchPathAt(index)));
        Assert.False(menu.TrySelect(new PointF(0, 0), out _));
        Assert.Equal(CanvasMenuKind.None, menu.Kind);
        menu.Toggle(CanvasMenuKind.Sort, Sample, options);
        menu.Toggle(CanvasMenuKind.Sort, Sample, options);
        Assert.Equal(CanvasMenuKind.None, menu.Kind);
    }

    [Fact]
    public void PanelSize_ClampsAndFindsPresets()
    {
        // Widths clamp to 300 through 900, the height floor is 220, and NaN or infinity fall back
        // to 360. Preset lookup needs an exact size, so 381 by 320 gives -1; preset 2 is the 440
        // by 400 that bad saved sizes fall back to.
        Assert.Equal((300f, 900f, 360f, 220f, 360f), (CanvasPanelSize.Width(100), CanvasPanelSize.Width(1000), CanvasPanelSize.Height(float.NaN), CanvasPanelSize.Height(100), CanvasPanelSize.Width(float.PositiveInfinity)));
        Assert.Equal((1, -1, 440f, 400f), (CanvasPanelSize.PresetIndex(380, 320), CanvasPanelSize.PresetIndex(381, 320), CanvasPanelSize.PresetWidth(2), CanvasPanelSize.PresetHeight(2)));
    }
}
