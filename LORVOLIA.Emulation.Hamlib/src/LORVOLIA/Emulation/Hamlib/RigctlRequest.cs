using System.Collections.Generic;

namespace LORVOLIA.Emulation.Hamlib;

/// <summary>A parsed rigctld request line. <see cref="Verb"/> is the first whitespace-separated token after any
/// extended-mode leading char; <see cref="Args"/> are the remaining tokens in order.</summary>
/// <param name="Verb">Command verb (e.g. <c>set_freq</c>, <c>get_freq</c>, <c>dump_state</c>, <c>quit</c>).</param>
/// <param name="Args">Positional arguments in source order. Fixed-arity commands (set_freq, set_mode, set_ptt) read
/// these by index; variable-arity commands (set_vfo) consume the whole list.</param>
/// <param name="Raw">The original line as received.</param>
/// <param name="ExtendedSeparator">The extended-mode leading char (<c>+</c>, <c>,</c>, <c>;</c>, or <c>|</c>) when
/// the client used rigctld extended mode; null on the legacy form.</param>
public sealed record RigctlRequest(string Verb, IReadOnlyList<string> Args, string Raw, char? ExtendedSeparator)
{
    /// <summary>True when the request asks to end the session.</summary>
    public bool IsQuit => Verb is "q" or "quit";
}
