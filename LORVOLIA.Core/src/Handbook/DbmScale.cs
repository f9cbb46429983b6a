/*
 * Converts raw readings to dBm by linear interpolation between calibration points. TryParse is the
 * only way to build an instance, so ToDbm can rely on points sorted by strictly ascending raw
 * value, with at least two of them. On failure TryParse returns null and puts the reason in error.
 */
using System.Globalization;

namespace LORVOLIA.Core.Handbook;

/// <summary>
/// Piecewise-linear conversion from a raw measurement to dBm, built from a handbook scale
/// string like "0:-130; 40:-90". Raw values outside the range are clamped to the nearest
/// endpoint.
/// </summary>
public sealed class DbmScale
{
    private readonly (double Raw, double Dbm)[] _points;

    private DbmScale((double Raw, double Dbm)[] points)
    {
        _points = points;
    }

    /// <summary>Parses "raw:dbm;raw:dbm;..."; null on error.</summary>
    public static DbmScale? TryParse(string text, out string error)
    {
        // Blank input returns null while error stays empty.
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var points = new List<(double Raw, double Dbm)>();
        // Empty segments are dropped, so "0:-130;;40:-90" still yields two points.
        foreach (var part in text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A second colon stays in the dBm part, so "1:2:3" fails to parse.
            var kv = part.Split(':', 2);
            if (kv.Length != 2
                || !double.TryParse(kv[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var raw)
                || !double.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var dbm))
            {
                error = $"Skala-Eintrag '{part}' ist kein Wert:Wert-Paar.";
                return null;
            }

            // An equal raw value counts as a duplicate and is rejected. This keeps the divisor (r1
            // - r0) in ToDbm above zero.
            if (points.Count > 0 && raw <= points[^1].Raw)
            {
                error = $"Skala-Rohwerte muessen streng aufsteigend sein (bei {raw}).";
                return null;
            }

            points.Add((raw, dbm));
        }

        if (points.Count < 2)
        {
            error = "Skala braucht mindestens zwei Wert:Wert-Paare.";
            return null;
        }

        return new DbmScale(points.ToArray());
    }

    /// <summary>Interpolates the raw value to dBm, clamping at both ends.</summary>
    public double ToDbm(double raw)
    {
        if (raw <= _points[0].Raw)
        {
            return _points[0].Dbm;
        }

        if (raw >= _points[^1].Raw)
        {
            return _points[^1].Dbm;
        }

        // Finds the first point whose raw value is at or above the input.
        for (var i = 1; i < _points.Length; i++)
        {
            if (raw > _points[i].Raw)
            {
                continue;
            }

            var (r0, d0) = _points[i - 1];
            var (r1, d1) = _points[i];
            // With "0:-130; 40:-90" and raw 10, this gives -130 + 10/40 * 40 = -120.
            return d0 + (raw - r0) / (r1 - r0) * (d1 - d0);
        }

        return _points[^1].Dbm;
    }
}
