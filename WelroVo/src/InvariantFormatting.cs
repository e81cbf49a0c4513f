/*
 * Formats float and double values as text under the invariant culture, so the decimal separator is
 * the same on every machine; both overloads use the same logic.
 */
using System;
using System.Globalization;

internal static class InvariantFormatting
{
    public static string ToInvariantString(
        this float value,
        string format)
    {
        string series;
        try
        {
            // A null or empty format means default formatting, e.g. 1.5 gives "1.5".
            if (string.IsNullOrEmpty(format))
                series = value.ToString((IFormatProvider)NumberFormatInfo.InvariantInfo);
            else
                series = value.ToString(format, (IFormatProvider)NumberFormatInfo.InvariantInfo);
        }
        catch
        {
            // Any exception from the custom format, such as a FormatException, falls back to
            // default invariant text instead of propagating.
            series = value.ToString((IFormatProvider) NumberFormatInfo.InvariantInfo);
        }

        return series;
    }

    public static string ToInvariantString(
        this double value,
        string format)
    {
        string series;
        try
        {
            if (string.IsNullOrEmpty(format))
                series = value.ToString((IFormatProvider)NumberFormatInfo.InvariantInfo);
            else
                series = value.ToString(format, (IFormatProvider)NumberFormatInfo.InvariantInfo);
        }
        catch
        {
            series = value.ToString((IFormatProvider) NumberFormatInfo.InvariantInfo);
        }

        return series;
    }
}
