/*
 * Turns a pair of timestamps or a byte count into short human-readable text for diagnostic
 * descriptions. The two helpers are stateless and independent. Sizes step in binary units of 1024
 * and are formatted with two decimals in the invariant culture, so the output reads the same under
 * any machine culture.
 */
using System.Globalization;
using System.Text;

namespace Ixvidor.Diagnostics.Internal;

/// <summary>A small helper class that takes care of some common tasks when formatting diagnostic descriptions.</summary>
internal static class DiagnosticDescriptionFormatter
{
    /// <summary>
    /// Formats a duration into human-reading length string.
    /// </summary>
    /// <param name="started">The start date.</param>
    /// <param name="ended">The end date.</param>
    /// <returns>Returns a string that represents the duration between the specified dates.</returns>
    public static string FormatDurationToString(DateTimeOffset started, DateTimeOffset ended)
    {
        // A reversed range gives an empty string rather than a negative duration.
        if (ended < started) return string.Empty;

        TimeSpan duration = ended - started;
        var builder = new StringBuilder();
        // Each unit is written only when it is nonzero, but milliseconds always are, so 1h 0m 5s
        // 20ms becomes "1h 5s 20ms" and equal timestamps give "0ms".
        if (duration.Days > 0) builder.Append($"{duration.Days}d ");
        if (duration.Hours > 0) builder.Append($"{duration.Hours}h ");
        if (duration.Minutes > 0) builder.Append($"{duration.Minutes}m ");
        if (duration.Seconds > 0) builder.Append($"{duration.Seconds}s ");
        builder.Append($"{duration.Milliseconds}ms");
        return builder.ToString();
    }

    /// <summary>
    /// Formats the size into a human-readable value.
    /// </summary>
    /// <param name="value">The size value.</param>
    public static string FormatSizeToString(long value)
    {
        // Each unit is 1024 times the previous one, so 1536 bytes is 1.5 KB and prints as
        // "1.50KB".
        const decimal OneKilobyte = 1024;
        const decimal OneMegabyte = OneKilobyte * 1024;
        const decimal OneGigabyte = OneMegabyte * 1024;
        const decimal OneTerabyte = OneGigabyte * 1024;
        const decimal OnePetabyte = OneTerabyte * 1024;
        const decimal OneExabyte = OnePetabyte * 1024;

        decimal decimalBytes = value;

        // Values under 1024, including zero and negatives, fall to the default arm, so 512 gives
        // "512.00B". The EB arm has no upper bound and catches everything from 1024 PB up.
        return decimalBytes switch
        {
            >= OneKilobyte and < OneMegabyte => $"{(decimalBytes / OneKilobyte).ToString("F2", CultureInfo.InvariantCulture)}KB",
            >= OneMegabyte and < OneGigabyte => $"{(decimalBytes / OneMegabyte).ToString("F2", CultureInfo.InvariantCulture)}MB",
            >= OneGigabyte and < OneTerabyte => $"{(decimalBytes / OneGigabyte).ToString("F2", CultureInfo.InvariantCulture)}GB",
            >= OneTerabyte and < OnePetabyte => $"{(decimalBytes / OneTerabyte).ToString("F2", CultureInfo.InvariantCulture)}TB",
            >= OnePetabyte and < OneExabyte => $"{(decimalBytes / OnePetabyte).ToString("F2", CultureInfo.InvariantCulture)}PB",
            >= OneExabyte => $"{(decimalBytes / OneExabyte).ToString("F2", CultureInfo.InvariantCulture)}EB",
            _ => $"{decimalBytes.ToString("F2", CultureInfo.InvariantCulture)}B",
        };
    }
}
