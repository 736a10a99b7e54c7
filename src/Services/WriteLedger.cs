/*
 * Records the outcome of each setup write step for one module and logs each entry. Afterwards it
 * can report whether all essential steps succeeded, whether a reboot is needed, and a summary
 * line. Failures are blocking by default, while non-blocking ones are listed but do not clear
 * AllOk. The list is locked for both writes and reads, and each query returns a copy.
 */
using System.Collections.Generic;

namespace DXApplication1.Services
{
    /// <summary>
    /// Blocking separates failures that fail the run from soft ones that are only reported.
    /// </summary>
    public readonly record struct WriteOpEntry(string Op, bool Ok, string Detail, bool NeedsReboot, bool Blocking);

    public sealed class WriteLedger : IWriteLedger
    {
        private readonly string _module;
        private readonly object _lock = new object();
        private readonly List<WriteOpEntry> _ops = new List<WriteOpEntry>();

        public WriteLedger(string module) { _module = module; }

        public void Succeeded(string op, string detail) => Record(new WriteOpEntry(op, true, detail, false, false));
        public void Failed(string op, string detail, bool needsReboot = false, bool blocking = true)
            => Record(new WriteOpEntry(op, false, detail, needsReboot, blocking));

        public void Failed(string op, Exception ex, bool needsReboot = false, bool blocking = true)
            => Failed(op, ex.GetType().Name + ": " + ex.Message, needsReboot, blocking);

        /// <summary>
        /// Returns ok unchanged so a step can be recorded inline; failDetail is used only when ok
        /// is false.
        /// </summary>
        public bool RecordTry(string op, bool ok, string failDetail, bool needsReboot = false, bool blocking = true)
        {
            if (ok) Succeeded(op, "完成");
            else Failed(op, failDetail, needsReboot, blocking);
            return ok;
        }

        /// <summary>
        /// Logging happens outside the lock, so log order across threads may differ from list
        /// order.
        /// </summary>
        private void Record(WriteOpEntry rec)
        {
            lock (_lock)
            {
                _ops.Add(rec);
            }
            if (rec.Ok)
                InstallerLogger.Info(_module, rec.Op + ": " + rec.Detail);
            else
                InstallerLogger.Warn(_module, rec.Op + " 未完成: " + rec.Detail);
        }
        /// <summary>
        /// An empty ledger, or one with only soft failures, counts as all OK.
        /// </summary>
        public bool AllOk { get { lock (_lock) { return !_ops.Exists(o => !o.Ok && o.Blocking); } } }
        public bool AnyNeedsReboot { get { lock (_lock) { return _ops.Exists(o => o.NeedsReboot); } } }
        public IReadOnlyList<WriteOpEntry> Failures { get { lock (_lock) { return _ops.FindAll(o => !o.Ok && o.Blocking); } } }
        public IReadOnlyList<WriteOpEntry> SoftFailures { get { lock (_lock) { return _ops.FindAll(o => !o.Ok && !o.Blocking); } } }
        public IReadOnlyList<WriteOpEntry> All { get { lock (_lock) { return _ops.ToArray(); } } }

        /// <summary>
        /// Example: blocking A(x) plus soft B gives failHeadline, then A(x), then B by name only.
        /// Soft failures alone keep successText and append their details.
        /// </summary>
        public string BuildSummary(string successText, string failHeadline)
        {
            var failures = Failures;
            var soft = SoftFailures;
            if (failures.Count == 0 && soft.Count == 0)
                return successText;

            if (failures.Count > 0)
            {
                string s = failHeadline + " " + string.Join("; ", failures.Select(f => f.Op + "(" + f.Detail + ")"));
                if (soft.Count > 0)
                    s += "; 另有未写上: " + string.Join("; ", soft.Select(f => f.Op));
                return s;
            }

            return successText + " 另有未写上: " + string.Join("; ", soft.Select(f => f.Op + "(" + f.Detail + ")"));
        }
    }
}
