using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using NLog;

namespace LORVOLIA.Core.Handbook;

/// <summary>
/// Request definition from XML
/// </summary>
public partial class RequestDefinition
{
    private static readonly NLog.Logger s_logger = LogManager.GetCurrentClassLogger();
    private string _frameTemplate = string.Empty;
    private List<ParameterDefinition> _parameters = new List<ParameterDefinition>();

    public string FrameTemplate
    {
        get { return _frameTemplate; }
        set { _frameTemplate = value; }
    }

    public List<ParameterDefinition> Parameters
    {
        get { return _parameters; }
        set { _parameters = value; }
    }

    public byte[] Build(string civAddress, params (string Name, object Value)[] parameters)
    {
        // This passes null for the encoding flag and forwards the same parameters.
        return Build(civAddress, null, parameters);
    }

    /// <summary>
    /// Builds the request bytes. {ADDR} takes the CI-V address and each declared parameter's
    /// {name} takes the caller's value, turned into its wire token by the parameter's value map
    /// or scaled and written in its format. The frame is sent as hex bytes when isHexEncoding is
    /// true, as ASCII when false; null decides from the template. Returns null when a value is
    /// missing or unmapped, or a placeholder is left over.
    /// </summary>
    public byte[]? Build(string? civAddress, bool? isHexEncoding, params (string Name, object Value)[] parameters)
    {
        string frame = FramePlaceholders.Apply(FrameTemplate, civAddress, null);
        foreach (ParameterDefinition parameter in Parameters)
        {
            var supplied = parameters.FirstOrDefault(p => string.Equals(p.Name, parameter.Name, StringComparison.OrdinalIgnoreCase));
            string? text = supplied.Name == null ? null : FormatParameter(parameter, supplied.Value);
            if (text == null)
            {
                s_logger.Warn("No usable value for parameter {Name} of frame {Frame}", parameter.Name, FrameTemplate);
                return null;
            }

            frame = frame.Replace("{" + parameter.Name + "}", text, StringComparison.OrdinalIgnoreCase);
        }

        if (FramePlaceholders.TryFindUnresolved(frame, out string placeholder))
        {
            s_logger.Warn("Unresolved placeholder {Placeholder} in frame {Frame}", placeholder, FrameTemplate);
            return null;
        }

        return (isHexEncoding ?? !LooksLikeHexFrame(frame)) ? ParseHexFrame(frame) : Encoding.ASCII.GetBytes(frame);
    }

    /// <summary>
    /// A mapped parameter yields the map key of its value (a bool counts as 1 or 0), or null when
    /// the map has no such value; any other value is scaled as value / Divisor * Multiplier + Offset
    /// when those differ from 1, 1 and 0, then written in the parameter's format.
    /// </summary>
    private static string? FormatParameter(ParameterDefinition parameter, object value)
    {
        if (parameter.ValueMap.Count > 0)
            return TryResolveMappedToken(parameter, value is bool flag ? (flag ? 1 : 0) : value, out string token) ? token : null;

        if ((parameter.Divisor != 1 || parameter.Multiplier != 1 || parameter.Offset != 0) && TryConvertToDouble(value, out double number))
            value = (long)Math.Round(number / parameter.Divisor * parameter.Multiplier + parameter.Offset);

        return FormatPlaceholderValue(value, parameter.Format);
    }

    private static bool LooksLikeHexFrame(string text)
    {
        // A template counts as plain hex only when it has a space and every token is exactly two
        // hex characters. Any '$', a single token with no spaces, or an odd token sends it down
        // the text path. An empty string returns false.
        if (text.Contains('$'))
            return true;

        if (!text.Contains(' ') && text.Length > 0)
            return true;

        string[] tokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (string token in tokens)
        {
            if (token.Length != 2 || !IsHexChars(token))
                return true;
        }

        return false;
    }

    private static bool IsHexChars(string text)
    {
        foreach (char c in text)
        {
            bool isHexDigit = (c >= '0' && c <= '9') ||
                              (c >= 'A' && c <= 'F') ||
                              (c >= 'a' && c <= 'f');
            if (!isHexDigit)
                return false;
        }
        return true;
    }

    private static string FormatPlaceholderValue(object value, string formatType)
    {
        string normalizedFormatType = formatType.ToUpperInvariant();
        return normalizedFormatType switch
        {
            "BCD5" => FormatBcd(Convert.ToInt64(value), 5, true),
            "BCD5_SIGNED" => FormatBcd(Convert.ToInt64(value), 5, false),
            "BCD4" => FormatBcd(Convert.ToInt64(value), 4, true),
            "BCD4_SIGNED" => FormatBcd(Convert.ToInt64(value), 4, false),
            "BCD2" => FormatBcd(Convert.ToInt64(value), 2, false),
            "BCD_FRQ" => FormatBcd(Convert.ToInt64(value)),
            "FBCD_FRQ" => (Convert.ToInt64(value) / 1000000.0).ToString("F6", CultureInfo.InvariantCulture),
            "FBCD_SWR" => Convert.ToInt64(value).ToString("D4"),
            "FWR" => Convert.ToInt64(value).ToString("D2"),
            "FALC" => Convert.ToInt64(value).ToString("D2"),
            "FLVL" => Convert.ToInt64(value).ToString("D3"),
            "DEC1" => Convert.ToInt64(value).ToString("D1"),
            "DEC5" => Convert.ToInt64(value).ToString("D5"),
            "DEC6" => Convert.ToInt64(value).ToString("D6"),
            "DEC8" => Convert.ToInt64(value).ToString("D8"),
            "DEC11" => Convert.ToInt64(value).ToString("D11"),
            "SIGNED" => FormatBcdWithSign(Convert.ToInt64(value), 5),
            "LOWN" => ToBoolValue(value) ? "01" : "02",
            "ON" => ToBoolValue(value) ? "1" : "0",
            "BOLN" => ToBoolValue(value) ? "true" : "false",
            "ARN" => ToBoolValue(value) ? "81" : "83",
            "STR" => value?.ToString() ?? string.Empty,
            "PADDED" => PadOrTruncate(value?.ToString(), 1) ?? string.Empty,
            "PADDED2" => PadOrTruncate(value?.ToString(), 2) ?? string.Empty,
            "BYTE3" => Convert.ToByte(value).ToString("D"),
            "BYTE" => Convert.ToByte(value).ToString("D"),
            "CHAR" => Convert.ToByte(value).ToString("D"),
            _ => value.ToString() ?? string.Empty
        };
    }

    private static bool TryResolveMappedToken(ParameterDefinition parameter, object value, out string mappedToken)
    {
        mappedToken = string.Empty;
        string normalizedValue = NormalizeMapValue(value?.ToString());

        // The search is a reverse lookup that returns the key of the first entry, in dictionary
        // order, whose normalized value matches. If several keys map to the same value, only that
        // first key is ever produced.
        foreach (var (key, mapValue) in parameter.ValueMap)
        {
            if (NormalizeMapValue(mapValue) == normalizedValue)
            {
                mappedToken = key;
                return true;
            }
        }

        return false;
    }

    internal static string NormalizeMapValue(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        // Parts are trimmed, mapped through the mode name mapper, sorted ordinally and re-joined,
        // so "USB, LSB" and "LSB,USB" compare equal. Null, empty or whitespace input gives an
        // empty string.
        return string.Join(
            ",",
            text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(part => RadioModeNameMapper.MapMode(part))
                .OrderBy(part => part, StringComparer.Ordinal));
    }

    private static bool ToBoolValue(object value)
    {
        if (value is bool boolValue)
            return boolValue;
        // Strings other than "1" or "true" in any letter case become false without throwing. Types
        // other than bool, string and int go through Convert.ToBoolean, which throws for values it
        // cannot convert.
        if (value is string s) return s == "1" ||
                                      s.Equals("true", StringComparison.OrdinalIgnoreCase);
        if (value is int intValue)
            return intValue != 0;

        return Convert.ToBoolean(value);
    }

    /// <summary>
    /// Pad or truncate string to fixed length
    /// </summary>
    private static string PadOrTruncate(string? text, int length)
    {
        // A null or empty input yields all spaces. For example, "AB" with length 1 gives "A", and
        // null with length 2 gives "  ".
        if (string.IsNullOrEmpty(text))
            return new string(' ', length);

        return text.Length > length ? text.Substring(0, length) : text.PadRight(length);
    }

    /// <summary>
    /// Formats a number as a sign character followed by its zero-padded decimal digits.
    /// </summary>
    /// <param name="value">The number to format</param>
    /// <param name="byteCount">Minimum number of digits</param>
    private static string FormatBcdWithSign(long value, int byteCount)
    {
        // Positive values and zero get a leading space, so the width stays fixed. For example, -42
        // gives "-00042" and 42 gives " 00042".
        string sign = value >= 0 ? " " : "-";
        long absoluteValue = Math.Abs(value);
        return sign + absoluteValue.ToString($"D{byteCount}");
    }

    /// <summary>
    /// Formats the absolute value as 2 BCD bytes followed by a sign byte.
    /// </summary>
    private static string FormatBcd(long value)
    {
        // Only four digits of the absolute value fit here, followed by a sign byte where "01"
        // means negative and "02" means zero or positive. For example, -150 gives "50 01 01".
        string digits = FormatBcd(Math.Abs(value), 2, true);
        string sign = value < 0 ? "01" : "02";
        return digits + " " + sign;
    }

    /// <summary>
    /// Formats a number as space separated BCD bytes (2 digits per byte),
    /// least significant byte first unless lsbFirst is false.
    /// </summary>
    private static string FormatBcd(long value, int byteCount, bool lsbFirst)
    {
        byte[] bcdBytes = new byte[byteCount];
        string digits = value.ToString().PadLeft(byteCount * 2, '0');
        // Only the low byteCount * 2 digits are kept, so higher digits are dropped without any
        // error. For example, 1234567 in 2 bytes keeps "4567".
        if (digits.Length > byteCount * 2) // Keep the last byteCount * 2 digits
        {
            digits = digits.Substring(digits.Length - byteCount * 2);
        }

        for (int i = 0; i < byteCount; i++)
        {
            int digitIndex = (byteCount - 1 - i) * 2;
            // Byte i takes the digit pair counted i pairs from the right, so bcdBytes[0] holds the
            // least significant pair. For 14250000 in 5 bytes the digits are "0014250000" and the
            // result is "00 50 25 14 00"; with lsbFirst false it is "00 14 25 50 00".
            int high = digits[digitIndex] - '0';
            int low = digits[digitIndex + 1] - '0';
            bcdBytes[i] = (byte)((high << 4) | low);
        }

        if (!lsbFirst)
            Array.Reverse(bcdBytes);

        return string.Join(" ", bcdBytes.Select(bcdByte => bcdByte.ToString("X2")));
    }

    /// <summary>
    /// Build byte array from frame template
    /// Returns null if parsing fails or template is invalid
    /// </summary>
    public static byte[] ParseHexFrame(string hexFrame)
    {
        try
        {
            // Empty input yields an empty array. Any token that is not a hex byte, including one
            // with a '$' prefix, is logged and turns the whole result into null.
            string[] hexValues = hexFrame.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            byte[] bytes = new byte[hexValues.Length];

            for (int i = 0; i < hexValues.Length; i++)
            {
                bytes[i] = Convert.ToByte(hexValues[i], 16);
            }

            return bytes;
        }
        catch (Exception ex)
        {
            s_logger.Warn(ex, "Goofy hex Value for Frame: {hexFrame}", hexFrame);
            return null;
        }
    }

    private static bool TryConvertToDouble(object value, out double result)
    {
        result = 0;

        // Null gives false and a result of 0.
        if (value == null)
            return false;

        TypeCode typeCode = Type.GetTypeCode(value.GetType());

        switch (typeCode)
        {
            case TypeCode.Byte:
            case TypeCode.SByte:
            case TypeCode.Int16:
            case TypeCode.UInt16:
            case TypeCode.Int32:
            case TypeCode.UInt32:
            case TypeCode.Int64:
            case TypeCode.UInt64:
            case TypeCode.Single:
            case TypeCode.Double:
            case TypeCode.Decimal:
                result = Convert.ToDouble(value);
                return true;

            case TypeCode.String:
                // Strings are parsed with the current culture. Types that are not listed, such as
                // bool and char, return false with a result of 0.
                return double.TryParse((string)value, out result);
        }

        return false;
    }
}

/// <summary>
/// Response definition from XML
/// </summary>
public class ResponseDefinition
{
    private static readonly NLog.Logger s_logger = LogManager.GetCurrentClassLogger();
    private string _pattern = string.Empty;
    private string _successIndicator = string.Empty;
    private bool _expectEcho;
    private bool _expectsResponse = true;
    private int _expectedLength;
    private List<ResponseFieldDefinition> _fields = new List<ResponseFieldDefinition>();

    public string Pattern
    {
        get { return _pattern; }
        set { _pattern = value; }
    }

    public string SuccessIndicator
    {
        get { return _successIndicator; }
        set { _successIndicator = value; }
    }

    public bool ExpectEcho
    {
        get { return _expectEcho; }
        set { _expectEcho = value; }
    }

    /// <summary>
    /// Expect a response for this request, most are except for the radios power down command 0x18 00 and maybe others
    /// </summary>
    public bool ExpectsResponse
    {
        get { return _expectsResponse; }
        set { _expectsResponse = value; }
    }

    public int ExpectedLength
    {
        get { return _expectedLength; }
        set { _expectedLength = value; }
    }

    public List<ResponseFieldDefinition> Fields
    {
        get { return _fields; }
        set { _fields = value; }
    }

    /// <summary>
    /// Check if response matches this definition's pattern (string-level)
    /// </summary>
    public bool CanParse(byte[] response)
    {
        if (string.IsNullOrEmpty(Pattern))
        {
            return false;
        }

        if (response == null || response.Length == 0)
        {
            return false;
        }
        // The reply is matched as ASCII text, so every byte above 0x7F decodes to '?' before
        // matching.
        string responseString = Encoding.ASCII.GetString(response);
        var regex = BuildPatternRegex(Pattern);
        return regex.IsMatch(responseString);
    }

    // Cache for compiled pattern regexes
    private CachedPatternRegex? _cachedPatternRegex;

    private Regex BuildPatternRegex(string pattern)
    {
        // This is a single-entry cache. It is reused only while Pattern is unchanged and rebuilt
        // whenever a different pattern arrives.
        if (_cachedPatternRegex is { } cached &&
            cached.Pattern == pattern)
            return cached.Regex;

        string processedPattern = Regex.Replace(pattern, @"\$\d+", ".n.n.n.n.${suffix}.");
        var regex = new Regex(@"^" + Regex.Escape(processedPattern).Replace(@"\.", ".n.n.n.n.${suffix}."), RegexOptions.CultureInvariant);
        _cachedPatternRegex = new CachedPatternRegex(pattern, regex);
        return regex;
    }

    /// <summary>
    /// Check if response is a successful ACK
    /// </summary>
    public bool IsSuccess(byte[] response, string terminator)
    {
        if (response == null || response.Length == 0)
            return false;

        // Check for xml specified success indicator - goofy hex xx xx xx  or Hex string $XY
        if (!string.IsNullOrEmpty(SuccessIndicator))
        {
            // Hex pattern case
            if (Encoding.ASCII.GetString(response).Contains(SuccessIndicator))
            {
                return true;
            }
            byte[] isGoofyFrame = RequestDefinition.ParseHexFrame(SuccessIndicator);
            if (isGoofyFrame != null && isGoofyFrame.Length > 0)
            {
                for (int i = 0; i < response.Length; i++)
                {
                    if (response[i] == isGoofyFrame[0])
                    {
                        // this is for the shitty Xiegu ACK, of just '$00' meaning OK received
                        return true;
                    }
                }
            }
        }

        // Goofy wants them in ASCII string $YX $NO mmm  XXXXXXXX
        if (Encoding.ASCII.GetString(response).Contains("$NO"))
        {
            return false;
        }
        // Once the checks above pass, any non-empty reply is reported as success.
        return CanParse(response) || response.Length > 0;
    }

    /// <summary>
    /// Parses the named field (name matched ignoring case); default when there is no such field.
    /// </summary>
    public T? Parse<T>(byte[] response, string fieldName)
    {
        var field = Fields.FirstOrDefault(f => f.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
        return field == null ? default : field.Parse<T>(response);
    }

    private sealed record CachedPatternRegex(string Pattern, Regex Regex);
}

/// <summary>
/// Response field definition - individual field in the response
/// </summary>
public partial class ResponseFieldDefinition
{
    private static readonly NLog.Logger s_logger = LogManager.GetCurrentClassLogger();
    private string _name = string.Empty;
    private string _type = string.Empty;
    private int _startIndex;
    private int _length;
    private string _format = string.Empty;
    private string? _mapRef;  // Reference to response map by name
    private Dictionary<string, string> _valueMap = new Dictionary<string, string>();
    private byte _mask;           // Bitmask for this field (applied after extraction)
    private byte[] _masks =Array.Empty<byte>();
    private bool _invert;          // Invert result (NOT operation)
    private int _multiplier = 1;   // Value multiplier (e.g., 18 for 1.8V steps)
    private int _offset;          // Value offset (e.g., -128 for -128dB steps)
    private SwrScale? _swrScale;   // SWR-specific configuration
    private DbmScale? _dbmScale;   // dBm-specific configuration
    private double? _divisor;      // Divide by this value (e.g., 40 for Xiegu)
    private double? _fullScale;    // Full scale value for percentage calculation
    private string _unit = "%";    // Unit for display (e.g., "watts", "%")
    private int? _ratedPowerWatts; // Rated power for converting percentage to watts

    public string Name
    {
        get { return _name; }
        set { _name = value; }
    }

    public string Type
    {
        get { return _type; }
        set { _type = value; }
    }

    public int StartIndex
    {
        get { return _startIndex; }
        set { _startIndex = value; }
    }

    public int Length
    {
        get { return _length; }
        set { _length = value; }
    }

    public string Format
    {
        get { return _format; }
        set { _format = value; }
    }

    public string? MapRef
    {
        get { return _mapRef; }
        set { _mapRef = value; }
    }

    public Dictionary<string, string> ValueMap
    {
        get { return _valueMap; }
        set { _valueMap = value; }
    }

    public byte Mask
    {
        get { return _mask; }
        set { _mask = value; }
    }

    public byte[] Masks
    {
        get { return _masks; }
        set { _masks = value; }
    }

    public bool Invert
    {
        get { return _invert; }
        set { _invert = value; }
    }

    public int Multiplier
    {
        get { return _multiplier; }
        set { _multiplier = value; }
    }

    public int Offset
    {
        get { return _offset; }
        set { _offset = value; }
    }

    public SwrScale? SwrScale
    {
        get { return _swrScale; }
        set { _swrScale = value; }
    }

    public DbmScale? DbmScale
    {
        get { return _dbmScale; }
        set { _dbmScale = value; }
    }

    public double? Divisor
    {
        get { return _divisor; }
        set { _divisor = value; }
    }

    public double? FullScale
    {
        get { return _fullScale; }
        set { _fullScale = value; }
    }

    public string Unit
    {
        get { return _unit; }
        set { _unit = value; }
    }

    public int? RatedPowerWatts
    {
        get { return _ratedPowerWatts; }
        set { _ratedPowerWatts = value; }
    }

    public object? Parse(byte[] response)
    {
        // A start index past the end of the reply yields null instead of throwing.
        if (StartIndex >= response.Length)
            return null;

        object? value = null;
        string format = Format.ToUpperInvariant();

        if (format.StartsWith("BCD") || format == "FBCD_FRQ" || format == "FLAGS")
        {
            value = ParseBcd(response);
        }
        else if (format.StartsWith("FBCD"))
        {
            value = ParseFbcd(response);
        }
        else if (format == "FRQ" || format == "FRQ_3")
        {
            value = ParseBcdFrq(response);
        }
        else if (format == "BYTE3" || format == "BYTE")
        {
            value = ParseByte(response);
        }
        else if (format == "CHAR")
        {
            value = ParseAsciiChar(response);
        }
        else if (format == "MASKED")
        {
            value = ParseFlaggedField(response);
        }
        else if (format == "BITMASK")
        {
            bool bitValue = (response[StartIndex] & Mask) != 0;
            value = Invert ? !bitValue : bitValue;
        }
        else
        {
            value = ParseBcd(response);
        }

        // Scaling applies only to integer results, as value * Multiplier + Offset. For example, a
        // raw 16 with Multiplier 18 and Offset 0 gives 288. Strings, bools and nulls pass through
        // unscaled.
        if (value is long longValue)
        {
            value = (longValue * Multiplier) + Offset;
        }
        else if (value is int intValue)
        {
            value = (intValue * Multiplier) + Offset;
        }

        // The order of these steps matters: divisor, then SWR scale, then dBm scale, then map
        // lookup. Each step receives the previous step's output.
        value = ApplyDivisor(value);
        value = ApplySwrScale(value);
        value = ApplyDbmScale(value);
        value = ApplyValueMap(value);

        return value;
    }

    /// <summary>
    /// Parses the field and converts the result to T; default when nothing was parsed. Throws
    /// when the value cannot be converted (for example a mapped mode name asked for as int).
    /// </summary>
    public T? Parse<T>(byte[] response) => Parse(response) switch
    {
        T typed => typed,
        IConvertible convertible => (T)Convert.ChangeType(convertible, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture),
        _ => default,
    };

    /// <summary>
    /// The field's bytes, StartIndex for Length bytes (at least one); null when they run past the
    /// end of the reply.
    /// </summary>
    private byte[]? FieldBytes(byte[] response)
    {
        int end = StartIndex + Math.Max(1, Length);
        return StartIndex < 0 || end > response.Length ? null : response[StartIndex..end];
    }

    /// <summary>
    /// Given the reply, reads the field as a number: packed BCD for BCD and FLAGS formats (least
    /// significant byte first unless the format is big endian), decimal text such as
    /// "00014074000" for "ascii" (or no format, when the text is a number), else an unsigned
    /// binary number, so a one-byte "D2" field 0x25 reads 37.
    /// </summary>
    private object? ParseBcd(byte[] response)
    {
        if (FieldBytes(response) is not { } bytes)
            return null;

        string format = Format.ToUpperInvariant();
        if (format.Contains("BCD") || format == "FLAGS")
            return ParseBcd(bytes, !format.StartsWith("BIG"));

        if (format is "" or "ASCII" &&
            long.TryParse(Encoding.ASCII.GetString(bytes), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long number))
            return number;

        return format == "ASCII" ? null : bytes.Aggregate(0L, (total, b) => (total << 8) | b);
    }

    /// <summary>
    /// Reads the field as fixed-width decimal text (the F formats, e.g. "0015" or "14.074000"): a
    /// whole number as long, else a double; null when the text is not a number.
    /// </summary>
    private object? ParseFbcd(byte[] response)
    {
        if (FieldBytes(response) is not { } bytes)
            return null;

        string text = Encoding.ASCII.GetString(bytes).Trim();
        if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long whole))
            return whole;
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? number : null;
    }

    /// <summary>
    /// Reads a signed BCD offset, the inverse of the BCD_FRQ request format: BCD digit bytes,
    /// least significant first, then a sign byte where 01 means negative ("50 01 01" is -150).
    /// </summary>
    private long? ParseBcdFrq(byte[] response)
    {
        if (FieldBytes(response) is not { Length: > 1 } bytes)
            return null;

        long value = ParseBcd(bytes[..^1], true);
        return bytes[^1] == 0x01 ? -value : value;
    }

    /// <summary>Divides a number by Divisor when one is set; anything else passes through.</summary>
    private object? ApplyDivisor(object? value)
        => Divisor is double divisor && divisor != 0 && value is long or int or double ? Convert.ToDouble(value) / divisor : value;

    /// <summary>Turns a raw number into an SWR ratio, capped at <see cref="SwrScale.MaxRatio"/>.</summary>
    private object? ApplySwrScale(object? value)
        => SwrScale is { } scale && value is long or int or double ? Math.Min(scale.ToRatio(Convert.ToDouble(value)), SwrScale.MaxRatio) : value;

    /// <summary>Turns a raw number into dBm through the field's scale.</summary>
    private object? ApplyDbmScale(object? value)
        => DbmScale is { } scale && value is long or int or double ? scale.ToDbm(Convert.ToDouble(value)) : value;

    /// <summary>
    /// Replaces the value by its entry in ValueMap (e.g. 2 becomes "USB"); an unmapped value
    /// passes through unchanged.
    /// </summary>
    private object? ApplyValueMap(object? value)
        => value != null && ValueMap.Count > 0 &&
           TryResolveMappedValue(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty, out string mapped) ? mapped : value;

    /// <summary>
    /// Parse field as a single byte (for flag fields e.g. TRANSMIT, SPLIT, VFO)
    /// Returns null if index is out of bounds
    /// </summary>
    private int? ParseByte(byte[] response)
    {
        if (StartIndex >= response.Length)
            return null;

        return response[StartIndex];
    }

    /// <summary>
    /// Parse field as a single character and return its code as a string.
    /// Returns null if index is out of bounds
    /// </summary>
    private string ParseAsciiChar(byte[] response)
    {
        if (StartIndex >= response.Length)
            return null;

        // The result is the byte's decimal code as text, so 'A' gives "65".
        return response[StartIndex].ToString("D");
    }

    private string ParseFlaggedField(byte[] response)
    {
        // A Length of 0 or less is treated as one byte. A range running past the end of the reply
        // yields null.
        int length = Math.Max(1, Length);
        int end = StartIndex + length;
        if (StartIndex < 0 || end > response.Length)
            return null;

        byte[] raw = response[StartIndex..end];
        // Masks are applied byte by byte. Bytes beyond the end of Masks are kept unmasked.
        for (int i = 0; i < raw.Length && i < Masks.Length; i++)
        {
            raw[i] = (byte)(raw[i] & Masks[i]);
        }

        // The map is looked up first with spaced uppercase hex such as "0A 01". For a single byte
        // it is then looked up with the decimal text, such as "10". If neither matches, the hex
        // text itself is returned.
        string rawText = string.Join(" ", raw.Select(value => value.ToString("X2")));
        if (TryResolveMappedValue(rawText, out string mapped))
            return mapped;

        if (length == 1)
        {
            var byteText = raw[0].ToString(CultureInfo.InvariantCulture);
            if (TryResolveMappedValue(byteText, out mapped))
                return mapped;
        }

        return rawText;
    }

    private bool TryResolveMappedValue(string rawText, out string mappedValue)
    {
        // Lookups run exact first, then upper case, then lower case, and finally a full
        // case-insensitive scan, so map keys may use any letter case.
        if (ValueMap.TryGetValue(rawText, out mappedValue))
            return true;

        if (ValueMap.TryGetValue(rawText.ToUpperInvariant(), out mappedValue))
            return true;

        if (ValueMap.TryGetValue(rawText.ToLowerInvariant(), out mappedValue))
            return true;

        foreach (var mapEntry in ValueMap)
        {
            if (mapEntry.Key.Equals(rawText, StringComparison.OrdinalIgnoreCase))
            {
                mappedValue = mapEntry.Value;
                return true;
            }
        }

        mappedValue = string.Empty;
        return false;
    }

    /// <summary>
    /// Parse BCD (Binary Coded Decimal) bytes to integer value
    /// Each byte contains 2 hex digits: high nibble is high digit, low nibble is low digit
    /// LSB first order (bytes are in reverse significance order)
    /// </summary>
    private static long ParseBcd(byte[] bytes, bool lsbFirst)
    {
        // The inverse of the BCD formatter. When lsbFirst is true, bytes 00 50 25 14 00 read back
        // as 14250000. Each nibble is taken as a digit without checking that it is below 10.
        byte[] ordered = lsbFirst
            ? bytes
            : bytes.Reverse().ToArray();

        long value = 0;
        long multiplier = 1;

        foreach (byte b in ordered)
        {
            int low = b & 0x0F;
            int high = (b & 0xF0) >> 4;

            value += low * multiplier;
            multiplier *= 10;

            value += high * multiplier;
            multiplier *= 10;
        }

        return value;
    }
}

/// <summary>
/// Sequence step for multi-step commands
/// </summary>
public class SequenceStep
{
    private string _name = string.Empty;
    private string _condition = string.Empty;
    private RequestDefinition _request = new RequestDefinition();
    private ResponseDefinition _response = new ResponseDefinition();
    private int _delayAfterMs;

    public string Name
    {
        get { return _name; }
        set { _name = value; }
    }

    public string Condition
    {
        get { return _condition; }
        set { _condition = value; }
    }

    public RequestDefinition Request
    {
        get { return _request; }
        set { _request = value; }
    }

    public ResponseDefinition Response
    {
        get { return _response; }
        set { _response = value; }
    }

    public int DelayAfterMs
    {
        get { return _delayAfterMs; }
        set { _delayAfterMs = value; }
    }

    /// <summary>
    /// Build bytes for this sequence step
    /// </summary>
    public byte[] BuildRequest(string civAddress, params (string Name, object Value)[] parameters)
    {
        // The parameters pass unchanged to this step's request, using its default encoding.
        return Request.Build(civAddress, parameters);
    }

    public byte[] BuildRequest(string civAddress, bool isHexEncoding, params (string Name, object Value)[] parameters)
    {
        return Request.Build(civAddress, isHexEncoding, parameters);
    }
}
