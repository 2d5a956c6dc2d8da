/*
 * Builds a one-component Grasshopper document on an 800 by 800 canvas, feeds a tree straight into
 * the first input and solves it. Each mouse, menu and text helper sends its event to the
 * component's attributes and then calls Settle. Settle waits for the session's background query
 * and renders, so asserts see a finished result and fresh layout rectangles. Controls are found by
 * reading private fields and methods of the attributes through reflection. Tests in the assembly
 * never run in parallel.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BetterGhPanel.Core;
using BetterGhPanel.UI;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BetterGhPanel.Tests;

/// <summary>
/// A Panel+ component placed in a document and driven as Grasshopper drives it: solutions, paints,
/// mouse events on its attributes, text box entries and component menu items.
/// </summary>
internal sealed class Placed
{
    /// <summary>
    /// One document, component and canvas per instance, so each test gets its own state.
    /// </summary>
    internal readonly GH_Document Document = new();
    internal readonly BetterPanelComponent Component = new();
    internal readonly GH_Canvas Canvas = new() { Size = new Size(800, 800) };

    internal Placed(GH_Structure<IGH_Goo>? input = null)
    {
        // The component joins the document before the canvas shows it and before its input is
        // filled; then one solution runs and Settle waits for its query.
        Document.AddObject(Component);
        Canvas.Document = Document;
        // The tree is set as volatile data rather than wired from a source parameter, so the
        // solution reads it as given.
        Component.Params.Input[0].VolatileData = input;
        Document.NewSolution(false);
        Settle();
    }

    internal BetterPanelAttributes Attributes => (BetterPanelAttributes)Component.Attributes;
    internal PanelQueryResult Result => Component.Session.Result;
    internal PanelQueryOptions Options => Component.Session.Options;
    /// <summary>
    /// Maps the query's row ids back to snapshot rows, so values come out in the query's filtered
    /// and sorted order.
    /// </summary>
    internal List<string> Values => Result.RowIds.Select(id => Result.Snapshot.Rows[id].DisplayValue).ToList();
    internal string Output => Text(Component.Params.Output[0].VolatileData);

    /// <summary>Waits for the background query, then paints.</summary>
    internal void Settle()
    {
        // Polls up to 2000 times at 5 ms, about ten seconds, and renders even if the session is
        // still busy then; the offscreen render is what refreshes the layout fields read below.
        for (int i = 0; i < 2000 && Component.Session.IsBusy; i++) Thread.Sleep(5);
        using Bitmap bitmap = new(Canvas.Width, Canvas.Height);
        using Graphics graphics = Graphics.FromImage(bitmap);
        Canvas.Render(graphics);
    }

    /// <summary>
    /// A renamed or missing field makes GetField return null, so the call fails with
    /// NullReferenceException instead of a reflection error.
    /// </summary>
    internal T Field<T>(string name) => (T)typeof(BetterPanelAttributes).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Attributes);
    internal RectangleF Thumb => (RectangleF)typeof(BetterPanelAttributes).GetMethod("Thumb", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Attributes, null);
    internal PointF Center(string control) => Middle(Field<RectangleF>(control));
    internal static PointF Middle(RectangleF r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);
    /// <summary>
    /// Traced: shown 0 lands at list.Y + 23 and each further row 17 lower, so shown 2 gives list.Y
    /// + 57, 60 pixels in from the list's left edge.
    /// </summary>
    internal PointF Row(int shown) => new(Field<RectangleF>("_list").X + 60, Field<RectangleF>("_list").Y + 15 + shown * 17 + 8);

    /// <summary>
    /// Every event is a left-button event at a canvas point; the response is returned only after
    /// the following settle.
    /// </summary>
    internal GH_ObjectResponse Down(PointF point) => Settled(Attributes.RespondToMouseDown(Canvas, new GH_CanvasMouseEvent(MouseButtons.Left, point)));
    internal GH_ObjectResponse Move(PointF point) => Settled(Attributes.RespondToMouseMove(Canvas, new GH_CanvasMouseEvent(MouseButtons.Left, point)));
    internal GH_ObjectResponse Up(PointF point) => Settled(Attributes.RespondToMouseUp(Canvas, new GH_CanvasMouseEvent(MouseButtons.Left, point)));
    internal GH_ObjectResponse DoubleClick(PointF point) => Settled(Attributes.RespondToMouseDoubleClick(Canvas, new GH_CanvasMouseEvent(MouseButtons.Left, point)));
    /// <summary>
    /// A click is a single mouse down at the control's centre, with no matching up.
    /// </summary>
    internal GH_ObjectResponse Click(string control) => Down(Center(control));

    private GH_ObjectResponse Settled(GH_ObjectResponse response)
    {
        Settle();
        return response;
    }

    /// <summary>Opens a canvas menu and clicks its row at the given index.</summary>
    internal void Choose(string control, int index)
    {
        Click(control);
        // Read after the click has settled and painted, so the bounds belong to the menu just
        // opened; index 1 hits menu.Y + 30.
        RectangleF menu = Field<CanvasMenu>("_menu").Bounds;
        Down(new PointF(menu.X + 10, menu.Y + index * 20 + 10));
    }

    internal bool TextBoxOpen => Canvas.Controls.OfType<TextBox>().Any();

    /// <summary>Types into the open text box and presses Enter.</summary>
    internal void Type(string text)
    {
        TextBox box = Canvas.Controls.OfType<TextBox>().Single();
        box.Text = text;
        // OnKeyDown is protected, so it is invoked by reflection to raise the box's KeyDown with
        // Enter.
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(box, new object[] { new KeyEventArgs(Keys.Enter) });
        Settle();
    }

    /// <summary>
    /// A fresh strip is filled on each call, then each text in the path picks exactly one item;
    /// Single throws if a text is missing or repeated, and an empty path returns null.
    /// </summary>
    internal ToolStripMenuItem MenuItem(params string[] path)
    {
        ContextMenuStrip menu = new();
        Component.AppendMenuItems(menu);
        ToolStripItemCollection items = menu.Items;
        ToolStripMenuItem item = null!;
        foreach (string text in path)
        {
            item = items.OfType<ToolStripMenuItem>().Single(candidate => candidate.Text == text);
            items = item.DropDownItems;
        }
        return item;
    }

    /// <summary>10 items in 3 branches: integers, numbers, text, a boolean, a point, a vector, a null and NaN.</summary>
    internal static GH_Structure<IGH_Goo> Sample() => new GH_Structure<IGH_Goo>()
        .With(new[] { 0, 0 }, 1, 2.5, 900)
        .With(new[] { 0, 1 }, "hello", true, new Point3d(1, 2, 3))
        .With(new[] { 0, 2 }, new Vector3d(0, 0, 1), null, double.NaN, 1200);

    /// <summary>
    /// Prints each branch as its path and items, branches joined by " | "; a null item prints
    /// "&lt;null&gt;", e.g. "{0;0} 1 2.5 900".
    /// </summary>
    internal static string Text(GH_Structure<IGH_Goo> tree) =>
        string.Join(" | ", tree.Paths.Select((path, i) => path + " " + string.Join(" ", tree.Branches[i].Select(item => item?.ToString() ?? "<null>"))));
}

internal static class Trees
{
    /// <summary>
    /// Adds every value to the same path of the given tree and returns that tree for chaining;
    /// plain values are wrapped in goo, null and goo pass through, and any other type throws
    /// InvalidCastException.
    /// </summary>
    internal static GH_Structure<IGH_Goo> With(this GH_Structure<IGH_Goo> tree, int[] path, params object?[] values)
    {
        foreach (object? value in values)
            tree.Append(value switch
            {
                int integer => new GH_Integer(integer),
                double number => new GH_Number(number),
                string text => new GH_String(text),
                bool boolean => new GH_Boolean(boolean),
                Point3d point => new GH_Point(point),
                Vector3d vector => new GH_Vector(vector),
                _ => (IGH_Goo?)value,
            }, new GH_Path(path));
        return tree;
    }
}
