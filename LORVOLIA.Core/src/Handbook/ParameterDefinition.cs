using System.Collections.Generic;

namespace LORVOLIA.Core.Handbook;

/// <summary>
/// Defines how to parse a response value.
/// </summary>
public class ParameterDefinition
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Format { get; set; } = string.Empty;
    /// <summary>
    /// Defaults of 1 and 0 leave a raw value unchanged until a handbook overrides them.
    /// </summary>
    public int Divisor { get; set; } = 1;
    public int Multiplier { get; set; } = 1;
    public int Offset { get; set; } = 0;
    /// <summary>
    /// Unit defaults to "Hz" even for parameters that are not frequencies.
    /// </summary>
    public string Unit { get; set; } = "Hz";
    
    /// <summary>Rated power in watts for power-related parameters</summary>
    public int? RatedPowerWatts { get; set; }
    
    /// <summary>Minimum valid value</summary>
    public int? MinValue { get; set; }
    
    /// <summary>Maximum valid value</summary>
    public int? MaxValue { get; set; }
    
    /// <summary>Reference to a shared value map</summary>
    public string? MapRef { get; set; }
    
    /// <summary>Direct inline value map</summary>
    public Dictionary<string, string> ValueMap { get; set; } = new();
}
