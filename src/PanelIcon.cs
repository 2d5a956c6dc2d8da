/*
 * Reads embedded image resources into bitmaps and builds the component icon once at 24×24, sharing
 * that instance.
 */
using System;
using System.Drawing;

namespace BetterGhPanel;

static class PanelIcon
{
    /// <summary>
    /// The copy detaches the result from the stream, which GDI+ otherwise needs kept open.
    /// </summary>
    internal static Bitmap Load(string resourceName)
    {
        using var stream = typeof(PanelIcon).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("Panel+ image resource is missing: " + resourceName);
        using var source = new Bitmap(stream);
        return new Bitmap(source);
    }
    /// <summary>
    /// Built on first use. Every Create call returns the same bitmap.
    /// </summary>
    static readonly Lazy<Bitmap> Icon = new Lazy<Bitmap>(() =>
    {
        using var source = Load("BetterGhPanel.icon.png");
        return new Bitmap(source, 24, 24);
    });

    public static Bitmap Create() => Icon.Value;
}
