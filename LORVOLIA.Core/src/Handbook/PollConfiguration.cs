using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVOLIA.Core.Handbook;

/// <summary>
/// Defines polling intervals and command groups.
/// </summary>
public class PollConfiguration
{
    /// <summary>
    /// Defaults are 100, 500 and 200; no range is enforced, so zero or negative values pass through
    /// unchanged.
    /// </summary>
    public int EssentialInterval { get; set; } = 100;
    public int ExtendedInterval { get; set; } = 500;
    public int MeteringInterval { get; set; } = 200;
    public int? CommandTimeoutMs { get; set; }
    public int? MaxConsecutiveFailures { get; set; }
    
    public List<PollItem> EssentialPolls { get; set; } = new List<PollItem>();
    public List<PollItem> ExtendedPolls { get; set; } = new List<PollItem>();
    public List<PollItem> MeteringPolls { get; set; } = new List<PollItem>();
    
    // Accessors for command lists as plain strings
    public List<string> EssentialCommands 
    { 
        // Each read builds a new list, so adding to the returned list does not change
        // EssentialPolls; assign the property instead.
        get => EssentialPolls.Select(p => p.Command).ToList();
        // Setting replaces all essential polls with bare items, dropping any existing Updates and
        // Condition values.
        set => EssentialPolls = value.Select(c => new PollItem { Command = c }).ToList();
    }
    
    /// <summary>
    /// No ExtendedCommands accessor exists, so extended polls can only be set as PollItem objects.
    /// </summary>
    public List<string> MeteringCommands 
    { 
        get => MeteringPolls.Select(p => p.Command).ToList();
        set => MeteringPolls = value.Select(c => new PollItem { Command = c }).ToList();
    }
}

/// <summary>
/// Defines a poll item with an optional condition.
/// </summary>
public class PollItem
{
    /// <summary>
    /// Case-insensitive, so "frequencya" in Updates counts the same as "FrequencyA".
    /// </summary>
    private static readonly HashSet<string> ReceiveSignalUpdates = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "OperationStatus", "TransmitState", "OutputMode",
        "FrequencyLock", "FrequencyB", "FrequencyA"
    };

    public string Command { get; set; } = string.Empty;
    public List<string> Updates { get; set; } = new List<string>();
    public string? Condition { get; set; }
    
    /// <summary>
    /// Returns true if every update of this poll is a receive-signal key.
    /// </summary>
    public bool IsReceiveSignalPoll => Updates.Count > 0 && Updates.All(u => ReceiveSignalUpdates.Contains(u));
}
