/*
 * Clamps canvas panel dimensions and maps the three named presets to fixed sizes.
 */
using System;

namespace BetterGhPanel.UI;

static class CanvasPanelSize
{
    internal const float DefaultWidth = 360f;
    internal const float DefaultHeight = 360f;
    internal static readonly string[] PresetNames = { "Small", "Medium", "Large" };

    internal static float Width(float value) => Clamp(value, DefaultWidth, 300f);
    internal static float Height(float value) => Clamp(value, DefaultHeight, 220f);

    /// <summary>
    /// The presets are Small 320×240, Medium 380×320 and Large 440×400.
    /// </summary>
    internal static float PresetWidth(int index) => 320 + index * 60;
    internal static float PresetHeight(int index) => 240 + index * 80;

    /// <summary>
    /// Uses exact float equality, so any other size returns -1.
    /// </summary>
    internal static int PresetIndex(float width, float height)
    {
        for (int option = 0; option < PresetNames.Length; option++)
            if (width == PresetWidth(option) && height == PresetHeight(option)) return option;
        return -1;
    }

    /// <summary>
    /// NaN or infinity returns the 360 default. Otherwise the value is clamped, e.g. a width of 100
    /// becomes 300 and a height of 1000 becomes 900.
    /// </summary>
    static float Clamp(float value, float fallback, float minimum)
    {
        return float.IsNaN(value) || float.IsInfinity(value) ? fallback : Math.Max(minimum, Math.Min(900f, value));
    }
}
