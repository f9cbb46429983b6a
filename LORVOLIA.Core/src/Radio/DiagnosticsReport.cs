using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVOLIA.Core.Radio
{
    /// <summary>
    /// One diagnostic step's outcome; see <see cref="DiagTestStatus"/>.
    /// </summary>
    /// <param name="Name">Short human-readable step name (e.g. "CI-V Link").</param>
    /// <param name="Status">Outcome category.</param>
    /// <param name="Detail">What was read/verified, or why it failed/was skipped.</param>
    /// <param name="Duration">Wall-clock time this step took, measured by the caller.</param>
    public sealed record DiagTestResult(string Name, DiagTestStatus Status, string Detail, TimeSpan Duration)
    {
        /// <summary>Command was sent and the expected reply came back as designed.</summary>
        public static DiagTestResult Pass(string name, string detail, TimeSpan duration) =>
            new(name, DiagTestStatus.Pass, detail, duration);

        /// <summary>Sent or flow-tested but no expected reply arrived — a real failure.</summary>
        public static DiagTestResult Fail(string name, string detail, TimeSpan duration) =>
            new(name, DiagTestStatus.Fail, detail, duration);

        /// <summary>Deliberately not run — not a failure.</summary>
        public static DiagTestResult Skip(string name, string reason) =>
            new(name, DiagTestStatus.Skip, reason, TimeSpan.Zero);

        /// <summary>
        /// Command was sent without error, but no observable reply was expected or
        /// could be verified. Distinct from <see cref="Fail"/> (expected a reply,
        /// got none) and from <see cref="Skip"/> (deliberately not attempted).
        /// </summary>
        public static DiagTestResult ExecutedUnverified(string name, string detail, TimeSpan duration) =>
            new(name, DiagTestStatus.ExecutedUnverified, detail, duration);
    }

    /// <summary>
    /// Outcome of a complete system diagnostics run. <see cref="Cancelled"/>
    /// distinguishes a completed run from one cancelled partway.
    /// <see cref="Unverified"/> counts <see cref="DiagTestStatus.ExecutedUnverified"/>
    /// steps separately from <see cref="Passed"/>.
    /// </summary>
    /// <param name="Results">Every step, in the order they ran, including skipped ones.</param>
    /// <param name="Duration">Total wall-clock time for the whole run.</param>
    /// <param name="Cancelled">True if the run was aborted by the caller's cancellation token.</param>
    public sealed record DiagnosticsReport(IReadOnlyList<DiagTestResult> Results, TimeSpan Duration, bool Cancelled)
    {
        /// <summary>
        /// Total always equals Passed + Failed + Unverified + Skipped, since every status is
        /// counted exactly once.
        /// </summary>
        public int Total => Results.Count;
        /// <summary>
        /// Each count re-enumerates Results on access; with large lists, read once and keep the
        /// value.
        /// </summary>
        public int Passed => Results.Count(r => r.Status == DiagTestStatus.Pass);
        public int Failed => Results.Count(r => r.Status == DiagTestStatus.Fail);
        /// <summary>
        /// Kept apart from Passed so a run with sent-but-unconfirmed commands does not look fully
        /// verified.
        /// </summary>
        public int Unverified => Results.Count(r => r.Status == DiagTestStatus.ExecutedUnverified);
        /// <summary>
        /// Skipped steps are included in Total, so Total alone does not show how many steps
        /// actually ran; a cancelled run may also hold fewer results than planned.
        /// </summary>
        public int Skipped => Results.Count(r => r.Status == DiagTestStatus.Skip);
    }
}
