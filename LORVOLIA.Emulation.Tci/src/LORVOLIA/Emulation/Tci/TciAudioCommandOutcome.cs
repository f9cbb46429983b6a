/*
 * Four possible outcomes of an audio command: applied, read, rejected or unknown.
 */
namespace LORVOLIA.Emulation.Tci;

public enum TciAudioCommandOutcome { Applied, Read, Rejected, Unknown }
