/*
 * Shows one text box at a time over a region of a Grasshopper canvas and hands the accepted text
 * to a callback. A static weak reference tracks the open box, and Show closes any previous one.
 * Maintain, when called with the owning canvas, closes the box once the viewport projects the
 * region to a different screen rectangle. It also drops the reference once the box is no longer
 * showing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI.Base;
using Grasshopper.GUI.Canvas;

namespace BetterGhPanel.UI
{
    internal sealed class CanvasTextInput : GH_TextBoxInputBase
    {
        private static WeakReference<CanvasTextInput> _active;
        private Action<string> _accepted;
        private WeakReference<GH_Canvas> _canvas;
        private RectangleF _canvasBounds;
        private Rectangle _screenBounds;

        private CanvasTextInput(Action<string> accepted)
        {
            _accepted = accepted;
        }

        internal static void Show(GH_Canvas canvas, RectangleF canvasBounds, string current, Action<string> accepted)
        {
            CloseActive();
            Rectangle projected = Rectangle.Round(canvas.Viewport.ProjectRectangle(canvasBounds));
            Rectangle bounds = projected;
            // The box is at least 160 by 24 UI-scaled pixels but never larger than the client
            // area, and is then shifted inside it. E.g. at scale 1, client width 300, projected X
            // 250 and width 100 give width 160 and X 140.
            bounds.Width = Math.Min(canvas.ClientSize.Width, Math.Max(bounds.Width, Global_Proc.UiAdjust(160)));
            bounds.Height = Math.Min(canvas.ClientSize.Height, Math.Max(bounds.Height, Global_Proc.UiAdjust(24)));
            bounds.X = Math.Max(0, Math.Min(bounds.X, canvas.ClientSize.Width - bounds.Width));
            bounds.Y = Math.Max(0, Math.Min(bounds.Y, canvas.ClientSize.Height - bounds.Height));
            CanvasTextInput input = new CanvasTextInput(accepted)
            {
                Bounds = bounds,
                _canvas = new WeakReference<GH_Canvas>(canvas),
                _canvasBounds = canvasBounds,
                _screenBounds = projected
            };

            _active = new WeakReference<CanvasTextInput>(input);
            input.ShowTextInputBox(canvas, current ?? string.Empty, true, true);
        }

        protected override void HandleTextInputAccepted(string text)
        {
            CanvasTextInput self;
            // Only clears the shared reference if it still points at this box, so tracking of a
            // newer box survives.
            if (_active != null && _active.TryGetTarget(out self) && ReferenceEquals(self, this))
                _active = null;

            Action<string> callback = _accepted;
            // The callback is cleared before the call so it runs at most once.
            _accepted = null;
            if (callback != null)
                callback(text);
        }

        internal static void Maintain(GH_Canvas canvas)
        {
            CanvasTextInput active;
            if (_active == null || !_active.TryGetTarget(out active))
                return;

            if (!active.IsTextInput)
            {
                active._accepted = null;
                _active = null;
                return;
            }

            GH_Canvas owner;
            if (active._canvas != null
                && active._canvas.TryGetTarget(out owner)
                && ReferenceEquals(owner, canvas)
                && active._screenBounds != Rectangle.Round(canvas.Viewport.ProjectRectangle(active._canvasBounds)))
            {
                CloseActive();
            }
        }

        internal static void CloseActive()
        {
            CanvasTextInput active;
            if (_active != null && _active.TryGetTarget(out active))
            {
                // Clearing the callback first means any later acceptance of the hidden box passes
                // nothing to the caller.
                active._accepted = null;
                active.HideTextInputBox();
            }
            _active = null;
        }
    }
}
