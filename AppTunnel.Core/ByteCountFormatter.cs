/*
 * Turns a byte count into a short size string with a unit suffix, always using invariant-culture
 * digits. The two public methods differ only in the unit label table they pass to the shared
 * private formatter.
 */
namespace AppTunnel.Core;

public static class ByteCountFormatter
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];
    private static readonly string[] RussianUnits = ["Б", "КБ", "МБ", "ГБ", "ТБ"];

    public static string Format(long bytes)
    {
        return Format(bytes, Units);
    }

    public static string FormatRussian(long bytes)
    {
        return Format(bytes, RussianUnits);
    }

    private static string Format(long bytes, string[] units)
    {
        if (bytes < 0)
        {
            bytes = 0;
        }

        // Below 1024 the raw integer is printed with the first unit and no decimals.
        if (bytes < 1024)
        {
            return $"{bytes.ToString(System.Globalization.CultureInfo.InvariantCulture)} {units[0]}";
        }

        var value = (double)bytes;
        var unitIndex = 0;
        // The loop stops at the last unit, so sizes past the TB range stay in TB with a larger
        // number.
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        // Values of 100 or more keep at most one decimal and smaller ones at most two, with
        // trailing zeros dropped by '#': 1536 gives 1.5 KB and 150000 gives 146.5 KB.
        var decimals = value >= 100 ? 1 : 2;
        var formatted = value.ToString($"0.{new string('#', decimals)}", System.Globalization.CultureInfo.InvariantCulture);
        return $"{formatted} {units[unitIndex]}";
    }
}
