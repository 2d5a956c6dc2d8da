// Stand-in for Grasshopper's object attributes: layout, drawing, mouse and tooltip hooks that the
// canvas calls.
using System.Drawing;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.Kernel
{
    public interface IGH_Attributes
    {
        RectangleF Bounds { get; set; }
        PointF Pivot { get; set; }
        bool Selected { get; set; }
        PointF InputGrip { get; }
        PointF OutputGrip { get; }
        void ExpireLayout();
        void PerformLayout();
        void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel);
        GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e);
        void SetupTooltip(PointF canvasPoint, GH_TooltipDisplayEventArgs e);
    }

    public abstract class GH_Attributes<T> : IGH_Attributes
    {
        private bool _layoutExpired = true;

        protected GH_Attributes(T owner) { Owner = owner; }

        public T Owner { get; }
        public RectangleF Bounds { get; set; }
        public PointF Pivot { get; set; }
        public bool Selected { get; set; }
        public virtual PointF InputGrip => new PointF(Bounds.Left, Bounds.Top + Bounds.Height / 2);
        public virtual PointF OutputGrip => new PointF(Bounds.Right, Bounds.Top + Bounds.Height / 2);

        public void ExpireLayout() => _layoutExpired = true;

        public void PerformLayout()
        {
            Layout();
            _layoutExpired = false;
        }

        protected virtual void Layout() { }

        /// <summary>Lays out first when the layout has expired.</summary>
        public void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel)
        {
            if (_layoutExpired) PerformLayout();
            Render(canvas, canvas.Graphics, channel);
        }

        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) { }
        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual void SetupTooltip(PointF canvasPoint, GH_TooltipDisplayEventArgs e) { }
    }
}

namespace Grasshopper.Kernel.Attributes
{
    /// <summary>
    /// Layout and Render are left empty here, so a component that does not override them is never
    /// sized or drawn; Grasshopper's component attributes lay out and draw the capsule with its
    /// parameters.
    /// </summary>
    public class GH_ComponentAttributes : GH_Attributes<GH_Component>
    {
        protected RectangleF m_innerBounds;

        public GH_ComponentAttributes(GH_Component owner) : base(owner) { }

        public override void SetupTooltip(PointF canvasPoint, GH_TooltipDisplayEventArgs e)
        {
            e.Title = Owner.Name;
            e.Description = Owner.Description;
        }
    }

    public class GH_LinkedParamAttributes : GH_Attributes<IGH_Param>
    {
        /// <summary>
        /// The parent attributes are ignored here, while Grasshopper keeps them as the parameter's
        /// parent.
        /// </summary>
        public GH_LinkedParamAttributes(IGH_Param owner, IGH_Attributes parent) : base(owner) { }
    }
}
