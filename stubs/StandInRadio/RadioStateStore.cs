// Stand-in for a radio device, for tests and tries: not the real device.
namespace StandInRadio;

/// <summary>The two VFOs of the stand-in radio.</summary>
public enum Vfo
{
    A = 0,
    B = 1,
}

/// <summary>One consistent view of the stand-in radio's state; Power is false while it is switched off.</summary>
public sealed record RadioSnapshot(long FrequencyA, long FrequencyB, Vfo ActiveVfo, string Mode, bool Ptt, bool Power = true)
{
    public long FrequencyOf(Vfo vfo) => vfo == Vfo.A ? FrequencyA : FrequencyB;

    public RadioSnapshot WithFrequency(Vfo vfo, long hz) =>
        vfo == Vfo.A ? this with { FrequencyA = hz } : this with { FrequencyB = hz };

    public override string ToString() =>
        $"fa={FrequencyA} fb={FrequencyB} vfo={ActiveVfo} mode={Mode} ptt={(Ptt ? 1 : 0)} power={(Power ? 1 : 0)}";
}

/// <summary>Old and new state of one change.</summary>
public sealed class RadioStateChangedEventArgs(RadioSnapshot oldState, RadioSnapshot newState) : EventArgs
{
    public RadioSnapshot OldState { get; } = oldState;
    public RadioSnapshot NewState { get; } = newState;
}

/// <summary>
/// Thread-safe state of the one stand-in radio (VFO A/B in Hz, active VFO, mode, PTT, power), shared by
/// every protocol front end. <see cref="Changed"/> is raised outside the lock after each real change.
/// </summary>
public sealed class RadioStateStore
{
    private readonly object _gate = new();
    private RadioSnapshot _state;

    public RadioStateStore(long frequencyA = 14_074_000, long frequencyB = 7_074_000, string mode = "USB")
    {
        _state = new RadioSnapshot(frequencyA, frequencyB, Vfo.A, mode, false);
    }

    public event EventHandler<RadioStateChangedEventArgs>? Changed;

    public RadioSnapshot Snapshot
    {
        get { lock (_gate) return _state; }
    }

    public long FrequencyA { get => Snapshot.FrequencyA; set => Update(s => s with { FrequencyA = value }); }
    public long FrequencyB { get => Snapshot.FrequencyB; set => Update(s => s with { FrequencyB = value }); }
    public Vfo ActiveVfo { get => Snapshot.ActiveVfo; set => Update(s => s with { ActiveVfo = value }); }
    public string Mode { get => Snapshot.Mode; set => Update(s => s with { Mode = value.ToUpperInvariant() }); }
    public bool Ptt { get => Snapshot.Ptt; set => Update(s => s with { Ptt = value }); }

    /// <summary>Applies <paramref name="change"/> atomically; returns true when the state changed.</summary>
    public bool Update(Func<RadioSnapshot, RadioSnapshot> change)
    {
        RadioSnapshot before, after;
        lock (_gate)
        {
            before = _state;
            after = change(before);
            if (after == before)
            {
                return false;
            }
            _state = after;
        }
        Changed?.Invoke(this, new RadioStateChangedEventArgs(before, after));
        return true;
    }
}
