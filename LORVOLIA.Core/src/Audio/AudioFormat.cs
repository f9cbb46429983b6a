namespace LORVOLIA.Core.Audio;

/// <summary>Sample rate and channel count of a PCM stream.</summary>
public readonly record struct AudioFormat(int SampleRateHz, int Channels);
