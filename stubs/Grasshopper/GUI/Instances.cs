// Stand-in for Grasshopper's global objects.
using Grasshopper.GUI.Canvas;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_Canvas ActiveCanvas { get; set; }
    }

    public static class Global_Proc
    {
        /// <summary>Scales a size in pixels to the display; the stand-in's display has scale 1.</summary>
        public static int UiAdjust(int size) => size;
    }
}
