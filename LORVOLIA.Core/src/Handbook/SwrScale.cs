using System.Globalization;

namespace LORVOLIA.Core.Handbook;

/// <summary>
/// Parsed SWR-meter scale descriptor (§6.4.4, TASK-0289..0293). Grammar:
/// <c>{log10|refl}:KA5260</c> — either <c>raw = KA × Log10(SWR)</c>
/// → <c>10^(raw/KA)</c>, or <c>raw = KA × (SWR−1)/(SWR+1)</c> →
/// <c>(1+refl)/(1−refl)</c>. Purity per §3.1.
/// </summary>
public sealed class SwrScale
{
    /// <summary>Ratio cap for displayed band marks: 99.9+ (§6.4.4.3).</summary>
    public const double MaxRatio = 99.9;

    private readonly ScaleKind kind;
    private readonly double constant;

    private SwrScale(ScaleKind kind, double constant)
    {
        this.kind = kind;
        this.constant = constant;
    }

    /// <summary>Scale family.</summary>
    public ScaleKind Kind => this.kind;

    /// <summary>The KA gain (normally 5260 — §6.4.6).</summary>
    public double Constant => this.constant;

    /// <summary>
    /// Parses a descriptor; null with an error on malformed input or non-positive
    /// K.
    /// </summary>
    public static SwrScale? TryParse(string? text, out string error)
    {
        // Error stays empty when the input is null or blank, so callers can tell "no scale given"
        // from a malformed one.
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Split at the FIRST colon only — a scale name/constant can never
        // legitimately contain one, but this matches the host's own split and
        // is the conservative choice for malformed input.
        var parts = text.Split(':', 2);
        // A text with no colon yields one part and is refused here; "log10:" yields two parts and
        // fails the number parse below.
        if (parts.Length != 2)
        {
            error = "malformed SWR scale '" + text + "' — expected Scale:K";
            return null;
        }

        // The scale name is matched case-insensitively, so "LOG10" and " Refl " both parse; the
        // error message still quotes the text as given.
        var scale = parts[0].Trim().ToLowerInvariant();
        ScaleKind kind;
        switch (scale)
        {
            case "log10":
                kind = ScaleKind.Log10;
                break;
            case "refl":
                kind = ScaleKind.ReflectionCoefficient;
                break;
            default:
                error = "unknown SWR scale '" + parts[0] + "' — expected log10 or refl";
                return null;
        }

        // Invariant culture keeps "5260.5" valid on hosts whose locale uses a comma decimal
        // separator.
        if (!double.TryParse(
            parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var kVal))
        {
            error = "malformed SWR scale constant K '" + parts[1] + "'";
            return null;
        }

        // K divides every reading in ToRatio, so zero and negative values are refused here rather
        // than producing infinities or inverted scales.
        if (kVal <= 0)
        {
            error = "SWR scale constant K " + parts[1] + " must be > 0";
            return null;
        }

        // The only construction path, so every instance has a recognised kind and K > 0.
        return new SwrScale(kind, kVal);
    }

    /// <summary>
    /// Converts a raw scale reading to SWR (DarkSDR transfer functions,
    /// mirrored): Log10 → 10^(raw/K); ReflectionCoefficient → raw clamped to
    /// ≤ 0.9999, then (1+refl)/(1−refl).
    /// </summary>
    public double ToRatio(double raw) => this.Kind switch
    {
        // KA5260 idiom: raw = K · log10(SWR) -> SWR = 10^(raw/K).
        ScaleKind.Log10 => Math.Pow(10.0, raw / this.Constant),

        ScaleKind.ReflectionCoefficient =>
            (1.0 + Math.Min(raw / this.Constant, 0.9999)) /
            (1.0 - Math.Min(raw / this.Constant, 0.9999)),
        _ => 1.0
    };

    /// <summary>The two scale families (§6.4.4.4).</summary>
    public enum ScaleKind
    {
        /// <summary>
        /// Log10 example with K = 5260: raw 1583.4 gives 10^(1583.4/5260) ≈ 2.0.
        /// </summary>
        Log10,
        /// <summary>
        /// Refl example with K = 5260: raw 1753.3 gives refl ≈ 0.3333 and SWR (1.3333/0.6667) =
        /// 2.0; the 0.9999 clamp caps the result near 19999 instead of dividing by zero.
        /// </summary>
        ReflectionCoefficient
    }
}
