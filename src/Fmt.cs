using System.Globalization;

namespace Daltarel.Core;

// Locale-free number formatting: identifiers, logs and exports must never
// depend on the user's culture.
public static class Fmt
{
    // Trailing zeros trimmed; always '.' separator. Absolute zero only, never "-0".
    public static string Number(double v, int digits = 2)
    {
        var s = v.ToString("F" + digits, CultureInfo.InvariantCulture);
        // With two digits, 1.5 gives "1.5", 3.0 gives "3", and -0.001 gives "-0.00", then "-0",
        // returned as "0".
        if (s.Contains('.')) s = s.TrimEnd('0').TrimEnd('.');
        return s == "-0" ? "0" : s;
    }
}
