using System.Text;

namespace LORVOLIA.Emulation.Tci;

public enum TciCommandOutcome { Write, Read, Rejected, Unknown }

public readonly record struct TciStatement(string Command, IReadOnlyList<string> Arguments);

/// <summary>
/// Splits a stream into semicolon-ended statements, keeping an unfinished tail between Read calls.
/// </summary>
public sealed class TciStatementReader
{
    public const int MaxPendingLength = 8192;
    private readonly StringBuilder _pending = new();

    public bool OverflowDiscarded { get; private set; }

    public IReadOnlyList<TciStatement> Read(string chunk)
    {
        // The flag covers only the current chunk.
        OverflowDiscarded = false;
        var statements = new List<TciStatement>();
        if (string.IsNullOrEmpty(chunk)) return statements;

        foreach (var c in chunk)
        {
            if (c == ';')
            {
                var raw = _pending.ToString();
                _pending.Clear();
                if (TryParse(raw, out var statement)) statements.Add(statement);
            }
            else
            {
                _pending.Append(c);
                // Past 8192 pending characters the partial statement is dropped; text up to the
                // next semicolon then starts a new, likely malformed statement.
                if (_pending.Length > MaxPendingLength)
                {
                    _pending.Clear();
                    OverflowDiscarded = true;
                }
            }
        }
        return statements;
    }

    private static bool TryParse(string raw, out TciStatement statement)
    {
        var text = raw.Trim();
        if (text.Length == 0) { statement = default; return false; }
        // Only the first colon separates the name; later colons stay inside the arguments.
        var separator = text.IndexOf(':');
        if (separator < 0)
        {
            statement = new TciStatement(TciCommandCodec.Canonical(text), []);
            return true;
        }
        var command = TciCommandCodec.Canonical(text[..separator]);
        // A statement with an empty name before the colon is skipped.
        if (command.Length == 0) { statement = default; return false; }
        // Split keeps empty entries, so "a:1,,2" yields three arguments with an empty middle one.
        var arguments = text[(separator + 1)..].Split(',');
        for (var i = 0; i < arguments.Length; i++) arguments[i] = arguments[i].Trim();
        statement = new TciStatement(command, arguments);
        return true;
    }
}

/// <summary>
/// The text form of TCI statements: names are compared in lower case, and a statement is written as
/// <c>name:arg1,arg2</c> (or <c>name</c> without arguments); the session ends each line it sends with ';'.
/// </summary>
public static class TciCommandCodec
{
    /// <summary>The form in which a received command name is matched, e.g. " VFO " gives "vfo".</summary>
    public static string Canonical(string name) => name.Trim().ToLowerInvariant();

    /// <summary>One statement line, e.g. <c>Format("vfo", 0, 1, 7074000L)</c> gives "vfo:0,1,7074000".</summary>
    public static string Format(string command, params object?[] args) =>
        args.Length == 0 ? command : command + ":" + string.Join(",", args.Select(FormatArgument));

    /// <summary>One argument: booleans as true/false, numbers in invariant form, lists joined by commas.</summary>
    public static string FormatArgument(object? arg) => arg switch
    {
        bool value => value ? "true" : "false",
        string text => text,
        IEnumerable<string> items => string.Join(",", items),
        _ => Convert.ToString(arg, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
    };
}
