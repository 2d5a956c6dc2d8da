// Stand-in for Grasshopper's canvas: a Windows Forms control that paints the document's objects
// under a viewport and passes mouse, tooltip, menu and undo input to them.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;

namespace Grasshopper.GUI.Canvas
{
    /// <summary>
    /// Grasshopper's canvas has more channels, such as groups and overlay; this stub paints only
    /// wires and objects.
    /// </summary>
    public enum GH_CanvasChannel { Wires, Objects }

    public enum GH_ObjectResponse { Ignore, Handled, Capture, Release }

    /// <summary>
    /// This viewport only zooms, with no pan offset, unlike Grasshopper's, which also translates
    /// the view.
    /// </summary>
    public sealed class GH_Viewport
    {
        public float Zoom { get; set; } = 1f;

        public RectangleF ProjectRectangle(RectangleF rectangle) =>
            new RectangleF(rectangle.X * Zoom, rectangle.Y * Zoom, rectangle.Width * Zoom, rectangle.Height * Zoom);

        public PointF UnprojectPoint(PointF point) => new PointF(point.X / Zoom, point.Y / Zoom);
    }

    public static class GH_CapsuleRenderEngine
    {
        public static void RenderInputGrip(Graphics graphics, float zoom, PointF point, bool colour) => RenderGrip(graphics, point);
        public static void RenderOutputGrip(Graphics graphics, float zoom, PointF point, bool colour) => RenderGrip(graphics, point);

        private static void RenderGrip(Graphics graphics, PointF point)
        {
            graphics.FillEllipse(Brushes.White, point.X - 3, point.Y - 3, 6, 6);
            graphics.DrawEllipse(Pens.Black, point.X - 3, point.Y - 3, 6, 6);
        }
    }

    public class GH_Canvas : Control
    {
        private readonly ToolTip _tooltip = new ToolTip();
        private IGH_Attributes _captured;
        private string _tip = string.Empty;

        public GH_Canvas()
        {
            SetStyle(ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            BackColor = Color.FromArgb(212, 214, 210);
        }

        public GH_Viewport Viewport { get; } = new GH_Viewport();
        public GH_Document Document { get; set; }
        public Graphics Graphics { get; private set; }

        /// <summary>Paints the wires of every object, then the objects, in canvas coordinates.</summary>
        public void Render(Graphics graphics)
        {
            if (Document == null) return;
            Graphics = graphics;
            graphics.ScaleTransform(Viewport.Zoom, Viewport.Zoom);
            foreach (GH_CanvasChannel channel in new[] { GH_CanvasChannel.Wires, GH_CanvasChannel.Objects })
                foreach (GH_DocumentObject obj in Document.Objects)
                    obj.Attributes.RenderToCanvas(this, channel);
        }

        protected override void OnPaint(PaintEventArgs e) => Render(e.Graphics);

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            HideTooltip();
            if (e.Button == MouseButtons.Right)
            {
                GH_DocumentObject target = Document?.Objects.LastOrDefault(obj => obj.Attributes.Bounds.Contains(Viewport.UnprojectPoint(e.Location)));
                ContextMenuStrip menu = new ContextMenuStrip();
                target?.AppendMenuItems(menu);
                if (menu.Items.Count > 0) menu.Show(this, e.Location);
                return;
            }
            if (Send(e, (attributes, args) => attributes.RespondToMouseDown(this, args)) == GH_ObjectResponse.Ignore)
                foreach (GH_DocumentObject obj in Document?.Objects ?? Enumerable.Empty<GH_DocumentObject>())
                    obj.Attributes.Selected = obj.Attributes.Bounds.Contains(Viewport.UnprojectPoint(e.Location));
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            Send(e, (attributes, args) => attributes.RespondToMouseMove(this, args));
            if (_captured == null && e.Button == MouseButtons.None) ShowTooltip(e.Location);
        }

        protected override void OnMouseUp(MouseEventArgs e) => Send(e, (attributes, args) => attributes.RespondToMouseUp(this, args));
        protected override void OnMouseDoubleClick(MouseEventArgs e) => Send(e, (attributes, args) => attributes.RespondToMouseDoubleClick(this, args));

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            Viewport.Zoom = Math.Max(0.2f, Math.Min(4f, Viewport.Zoom * (e.Delta > 0 ? 1.25f : 0.8f)));
            Invalidate();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.Z && Document?.Undo() != null) Invalidate();
        }

        /// <summary>
        /// Sends the event to the attributes that hold the capture, or else to those under the
        /// pointer; Capture and Release answers take and give back the capture.
        /// </summary>
        private GH_ObjectResponse Send(MouseEventArgs e, Func<IGH_Attributes, GH_CanvasMouseEvent, GH_ObjectResponse> respond)
        {
            GH_CanvasMouseEvent args = new GH_CanvasMouseEvent(e.Button, Viewport.UnprojectPoint(e.Location));
            IGH_Attributes target = _captured ?? Hit(args.CanvasLocation);
            if (target == null) return GH_ObjectResponse.Ignore;
            GH_ObjectResponse response = respond(target, args);
            if (response == GH_ObjectResponse.Capture) _captured = target;
            else if (response == GH_ObjectResponse.Release) _captured = null;
            return response;
        }

        /// <summary>Also when the pointer leaves for the tooltip itself, so it never hides the canvas.</summary>
        protected override void OnMouseLeave(EventArgs e) => HideTooltip();

        private void HideTooltip()
        {
            _tip = string.Empty;
            _tooltip.Hide(this);
        }

        private IGH_Attributes Hit(PointF point) =>
            Document?.Objects.Select(obj => obj.Attributes).LastOrDefault(attributes => attributes.Bounds.Contains(point));

        private void ShowTooltip(Point location)
        {
            PointF point = Viewport.UnprojectPoint(location);
            GH_TooltipDisplayEventArgs args = new GH_TooltipDisplayEventArgs();
            Hit(point)?.SetupTooltip(point, args);
            string tip = string.Join("\n", new[] { args.Title, args.Text, args.Description }.Where(text => !string.IsNullOrEmpty(text)));
            if (tip == _tip) return;
            HideTooltip();
            _tip = tip;
            if (tip.Length > 0) _tooltip.Show(tip, this, location.X + 16, location.Y + 16);
        }
    }
}

namespace Grasshopper.GUI
{
    public sealed class GH_CanvasMouseEvent
    {
        public GH_CanvasMouseEvent(MouseButtons button, PointF canvasLocation)
        {
            Button = button;
            CanvasLocation = canvasLocation;
        }

        public MouseButtons Button { get; }
        public PointF CanvasLocation { get; }
        public float CanvasX => CanvasLocation.X;
        public float CanvasY => CanvasLocation.Y;
    }

    public sealed class GH_TooltipDisplayEventArgs : EventArgs
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
    }
}
