// Stand-in for Grasshopper's text input box: a TextBox laid over the canvas; Enter accepts,
// Escape or leaving closes it.
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.GUI.Base
{
    public abstract class GH_TextBoxInputBase
    {
        private TextBox _box;

        public Rectangle Bounds { get; set; }
        public bool IsTextInput => _box != null;

        /// <summary>
        /// Bounds is used as control pixels with no zoom applied, and limitToBoundary is ignored,
        /// whereas Grasshopper's text box is placed and sized through the canvas transform.
        /// </summary>
        public void ShowTextInputBox(GH_Canvas canvas, string text, bool selectAll, bool limitToBoundary)
        {
            HideTextInputBox();
            TextBox box = new TextBox { Bounds = Bounds, Text = text };
            box.KeyDown += (sender, e) =>
            {
                if (e.KeyCode != Keys.Enter && e.KeyCode != Keys.Escape) return;
                e.SuppressKeyPress = true;
                string accepted = box.Text;
                HideTextInputBox();
                if (e.KeyCode == Keys.Enter) HandleTextInputAccepted(accepted);
                canvas.Invalidate();
            };
            box.Leave += (sender, e) => HideTextInputBox();
            _box = box;
            canvas.Controls.Add(box);
            box.Focus();
            if (selectAll) box.SelectAll();
        }

        public void HideTextInputBox()
        {
            TextBox box = _box;
            _box = null;
            if (box == null) return;
            Control canvas = box.Parent;
            canvas?.Controls.Remove(box);
            canvas?.Focus();
            box.Dispose();
        }

        protected abstract void HandleTextInputAccepted(string text);
    }
}
