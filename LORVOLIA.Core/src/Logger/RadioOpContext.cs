using System;
using System.Threading;

namespace LORVOLIA.Core.Logger
{
    /// <summary>
    /// Propagates a per-call-chain operation tag (e.g. "#118 Ra" or "#119 RaC")
    /// through the async call chain, so every wire-log line within an operation can be
    /// correlated. Set by the caller, not generated here.
    /// </summary>
    internal static class RadioOpContext
    {
        /// <summary>
        /// Immutable record, so a nested Begin never alters the context an outer scope will
        /// restore; only the reference in Current is swapped.
        /// </summary>
        private sealed record Context(int OperationId, string Kind);

        /// <summary>
        /// AsyncLocal lets each async flow see its own tag, and values set inside an awaited callee
        /// do not leak back to the caller.
        /// </summary>
        private static readonly AsyncLocal<Context?> Current = new();

        /// <summary>
        /// Tags the current async flow with an operation id/kind until the returned
        /// scope is disposed. Nested scopes restore the outer context on dispose.
        /// </summary>
        public static IDisposable Begin(int opId, string kind)
        {
            // The parent is captured before overwriting so Dispose can put it back; scopes should
            // be disposed in reverse order of Begin.
            var parent = Current.Value;
            Current.Value = new Context(opId, kind ?? string.Empty);
            return new Scope(parent);
        }

        /// <summary>
        /// Formatted tag for the current operation, or empty if untagged.
        /// Safe to interpolate unconditionally.
        /// </summary>
        public static string TagOrEmpty
        {
            get
            {
                var ctx = Current.Value;
                if (ctx is null) return string.Empty;
                // A blank kind gives just "#118"; otherwise a space separates id and kind, as in
                // "#118 Ra".
                var subtype = string.IsNullOrWhiteSpace(ctx.Kind) ? string.Empty : " " + ctx.Kind;
                return $"#{ctx.OperationId}{subtype}";
            }
        }

        private sealed class Scope : IDisposable
        {
            private readonly Context? _parent;
            private bool _disposed;

            public Scope(Context? parent)
            {
                _parent = parent;
            }

            public void Dispose()
            {
                // Second Dispose is a no-op, so a double dispose cannot restore a context that a
                // later scope has since set.
                if (_disposed) return;
                _disposed = true;
                Current.Value = _parent;
            }
        }
    }
}
