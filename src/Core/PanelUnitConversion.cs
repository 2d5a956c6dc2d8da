namespace BetterGhPanel.Core
{
    /// <summary>
    /// Unit conversion applied to Number and Integer values; the units menu lists these in enum
    /// order.
    /// </summary>
    public enum PanelUnitConversion
    {
        None,
        MillimetersToMeters,
        MetersToMillimeters,
        SquareMillimetersToSquareMeters,
        SquareMetersToSquareMillimeters,
        RadiansToDegrees,
        DegreesToRadians
    }
}
