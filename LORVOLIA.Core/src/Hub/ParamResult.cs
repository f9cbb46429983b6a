global using ExtractParamError = LORVOLIA.Core.Hub.ParamResult;
global using ParameterReadResult = LORVOLIA.Core.Hub.ParamResult;
global using ParamLookupResult = LORVOLIA.Core.Hub.ParamResult;
using System.Text.Json.Serialization;

namespace LORVOLIA.Core.Hub;

/// <summary>
/// Outcome of reading one request parameter. The parts of RadioGroup also call it
/// ParameterReadResult, ParamLookupResult and ExtractParamError, and Present also Success, Found and None.
/// </summary>
public enum ParamResult
{
    Present,
    Missing,
    Invalid,
    Success = Present,
    Found = Present,
    /// <summary>No extraction error: the value is present.</summary>
    None = Present,
    MissingKey = Missing,
}

/// <summary>A response result that wraps a value under "data".</summary>
public sealed record ResultEnvelope<T>([property: JsonPropertyName("data")] T Data);

/// <summary>A response result that carries only a message.</summary>
public sealed record MessageResult<T>([property: JsonPropertyName("message")] T Message);
