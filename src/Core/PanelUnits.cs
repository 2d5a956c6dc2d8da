/*
 * Labels and Targets are read by casting a PanelUnitConversion to int, so both arrays must stay in
 * enum order. A value is converted with Convert and then handed to Format, which appends the
 * target unit. For example, 1500 with MillimetersToMeters gives 1.5, and two decimals format it as
 * '1.50 m'.
 */
using System;
using System.Globalization;

namespace BetterGhPanel.Core
{
    public static class PanelUnits
    {
        private static readonly string[] Labels = { "None", "mm → m", "m → mm", "mm² → m²", "m² → mm²", "rad → deg", "deg → rad" };
        private static readonly string[] Targets = { "", "m", "mm", "m²", "mm²", "deg", "rad" };

        /// <summary>
        /// Every conversion, None included.
        /// </summary>
        public static int ConversionCount => Labels.Length;

        public static string Label(PanelUnitConversion conversion)
        {
            // A value outside the enum's range throws IndexOutOfRangeException.
            return Labels[(int)conversion];
        }

        public static double Convert(double value, PanelUnitConversion conversion)
        {
            switch (conversion)
            {
                case PanelUnitConversion.MillimetersToMeters: return value / 1000.0;
                case PanelUnitConversion.MetersToMillimeters: return value * 1000.0;
                case PanelUnitConversion.SquareMillimetersToSquareMeters: return value / 1000000.0;
                case PanelUnitConversion.SquareMetersToSquareMillimeters: return value * 1000000.0;
                // For Math.PI this gives 180.
                case PanelUnitConversion.RadiansToDegrees: return value * 180.0 / Math.PI;
                case PanelUnitConversion.DegreesToRadians: return value * Math.PI / 180.0;
                default: return value;
            }
        }

        /// <summary>
        /// Formats a value that is already converted: decimals 0 to 12 give that many decimal places,
        /// -1 uses automaticFormat; an active conversion appends its target unit.
        /// </summary>
        public static string Format(double value, PanelUnitConversion conversion, int decimals, IFormatProvider provider, string automaticFormat)
        {
            // Any negative decimals value uses automaticFormat, and values above 12 are capped, so
            // 15 gives 'F12'; a null provider means the invariant culture.
            string text = value.ToString(decimals >= 0 ? "F" + Math.Min(12, decimals) : automaticFormat, provider ?? CultureInfo.InvariantCulture);
            return conversion == PanelUnitConversion.None ? text : text + " " + Targets[(int)conversion];
        }
    }
}
