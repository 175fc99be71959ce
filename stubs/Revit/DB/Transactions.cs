// Stand-in for Revit's API (transactions and failures): not the real Revit.
// A commit looks the changed elements over the way Revit does for a few of its own failures (identical
// instances in one place, overlapping walls, joined elements apart), passes them to the failures
// preprocessor, and rolls back on an error nobody resolved (Revit would ask the user; no one is asked here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Transaction : IDisposable
    {
        private readonly Document doc;
        private UndoFrame frame;
        private FailureHandlingOptions options = new FailureHandlingOptions();
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public Transaction(Document document) : this(document, "") { }
        public Transaction(Document document, string name) { doc = document; Name = name; }

        public string Name { get; private set; }
        /// <summary>
        /// Always true in this stub; in Revit, IsValidObject turns false once the object can no
        /// longer be used, for example after its document is closed.
        /// </summary>
        public bool IsValidObject => true;

        public TransactionStatus Start()
        {
            if (frame != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has started already.");
            if (doc.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Another transaction is open in the document.");
            if (doc.IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is read-only.");
            doc.OpenFrame(FrameKind.Transaction);
            frame = doc.Frame;
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Start(string name) { Name = name; return Start(); }

        public bool HasStarted() => frame != null;
        public bool HasEnded() => status == TransactionStatus.Committed || status == TransactionStatus.RolledBack;
        public string GetName() => Name;

        public FailureHandlingOptions GetFailureHandlingOptions() => options.Copy();
        public void SetFailureHandlingOptions(FailureHandlingOptions value) { options = value.Copy(); }

        public TransactionStatus Commit() => Commit(options);

        public TransactionStatus Commit(FailureHandlingOptions failureOptions)
        {
            if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not started.");
            var failures = doc.Check(frame);
            bool rollBack = false;
            if (failures.Count > 0)
            {
                var accessor = new FailuresAccessor(doc, Name, failures);
                FailureProcessingResult r = FailureProcessingResult.Continue;
                if (failureOptions.Preprocessor != null) r = failureOptions.Preprocessor.PreprocessFailures(accessor);
                if (r == FailureProcessingResult.ProceedWithRollBack) rollBack = true;
                foreach (FailureMessageAccessor m in accessor.Live)
                {
                    if (m.Resolved) { m.Message.Resolve(doc); continue; }
                    if (m.GetSeverity() == FailureSeverity.Error)
                    {
                        rollBack = true;   // Revit would ask; with no one to ask, it is not kept
                        Console.Error.WriteLine("Revit (stand-in): " + m.GetDescriptionText() + " (transaction \"" + Name + "\" not kept)");
                    }
                }
                if (!rollBack)
                    foreach (FailureMessageAccessor m in accessor.Live.Where(x => !x.Resolved && x.GetSeverity() == FailureSeverity.Warning))
                        doc.State.Warnings.Add(new DocWarning { Key = m.Message.Key, Message = m.Message });
                foreach (FailureMessageAccessor m in accessor.Deleted) doc.State.Dismissed.Add(m.Message.Key);
            }
            if (rollBack)
            {
                doc.RollBackFrame(frame);
                return status = TransactionStatus.RolledBack;
            }
            doc.State.Warnings.RemoveAll(w => w.Message.GetFailingElements().Any(id => doc.GetElement(id) == null));
            var changed = frame;
            doc.CommitFrame(frame);
            status = TransactionStatus.Committed;
            doc.Application.Changed(doc, changed);
            return status;
        }

        public TransactionStatus RollBack() => RollBack(options);

        /// <summary>
        /// The failure handling options passed here are ignored and nothing is reviewed or
        /// reported, so this only undoes the frame. In Revit, the options given to RollBack do take
        /// effect.
        /// </summary>
        public TransactionStatus RollBack(FailureHandlingOptions failureOptions)
        {
            if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not started.");
            doc.RollBackFrame(frame);
            return status = TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }

    public partial class SubTransaction : IDisposable
    {
        private readonly Document doc;
        private UndoFrame frame;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public SubTransaction(Document document) { doc = document; }

        public TransactionStatus Start()
        {
            if (!doc.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            doc.OpenFrame(FrameKind.SubTransaction);
            frame = doc.Frame;
            return status = TransactionStatus.Started;
        }

        public bool HasStarted() => frame != null;
        public bool HasEnded() => status == TransactionStatus.Committed || status == TransactionStatus.RolledBack;

        public TransactionStatus Commit()
        {
            if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not started.");
            doc.CommitFrame(frame);
            return status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not started.");
            doc.RollBackFrame(frame);
            return status = TransactionStatus.RolledBack;
        }

        public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
    }

    public partial class TransactionGroup : IDisposable
    {
        private readonly Document doc;
        private UndoFrame frame;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public TransactionGroup(Document document) : this(document, "") { }
        public TransactionGroup(Document document, string name) { doc = document; Name = name; }

        public string Name { get; }

        public TransactionStatus Start()
        {
            if (doc.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is open: a group cannot start inside it.");
            doc.OpenFrame(FrameKind.Group);
            frame = doc.Frame;
            return status = TransactionStatus.Started;
        }

        public bool HasStarted() => frame != null;
        public bool HasEnded() => status == TransactionStatus.Committed || status == TransactionStatus.RolledBack;

        /// <summary>
        /// Commit and Assimilate end the group in the same way here. In Revit they differ: Commit
        /// keeps each transaction of the group as its own undo step, while Assimilate merges them
        /// into one.
        /// </summary>
        public TransactionStatus Commit() => End();
        /// <summary>Makes the transactions of the group one (one undo).</summary>
        public TransactionStatus Assimilate() => End();

        private TransactionStatus End()
        {
            if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The group has not started.");
            if (doc.Frame != frame) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction of the group is still open.");
            doc.CommitFrame(frame);
            return status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The group has not started.");
            doc.RollBackFrame(frame);
            return status = TransactionStatus.RolledBack;
        }

        public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
    }

    public partial class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor;

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        /// <summary>
        /// The flag is ignored and this stub keeps no such setting. In Revit, it sets whether
        /// failures are cleared after a rollback.
        /// </summary>
        public FailureHandlingOptions SetClearAfterRollback(bool clear) => this;
        internal FailureHandlingOptions Copy() => (FailureHandlingOptions)MemberwiseClone();
    }

    public partial interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    /// <summary>A failure: its text, how bad it is, the elements it names, and the fix Revit offers, if any.</summary>
    public partial class FailureMessage
    {
        private readonly List<ElementId> failing = new List<ElementId>();
        internal Action<Document> Fix;   // the resolution Revit offers

        internal FailureMessage(string text, FailureSeverity severity, IEnumerable<ElementId> ids, Action<Document> fix = null)
        {
            Description = text; Severity = severity; failing.AddRange(ids); Fix = fix;
        }

        internal string Description { get; }
        internal FailureSeverity Severity { get; }
        internal string Key => Description + "|" + string.Join(",", failing.Select(i => i.Value).OrderBy(v => v));

        public string GetDescriptionText() => Description;
        public FailureSeverity GetSeverity() => Severity;
        public ICollection<ElementId> GetFailingElements() => failing.ToList();
        public bool HasResolutions() => Fix != null;
        internal void Resolve(Document doc) { Fix?.Invoke(doc); }
    }

    public partial class FailureMessageAccessor
    {
        internal readonly FailureMessage Message;
        internal bool Resolved;
        internal FailureMessageAccessor(FailureMessage m) { Message = m; }
        public string GetDescriptionText() => Message.GetDescriptionText();
        public FailureSeverity GetSeverity() => Message.GetSeverity();
        public bool HasResolutions() => Message.HasResolutions();
    }

    public partial class FailuresAccessor
    {
        private readonly Document doc;
        internal readonly List<FailureMessageAccessor> Live;
        internal readonly List<FailureMessageAccessor> Deleted = new List<FailureMessageAccessor>();
        private readonly string transactionName;

        internal FailuresAccessor(Document document, string name, List<FailureMessage> failures)
        {
            doc = document; transactionName = name;
            Live = failures.Select(f => new FailureMessageAccessor(f)).ToList();
        }

        public Document GetDocument() => doc;
        public IList<FailureMessageAccessor> GetFailureMessages() => Live.Where(m => !m.Resolved).ToList();
        public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity)
            => Live.Where(m => !m.Resolved && m.GetSeverity() == severity).ToList();
        public FailureSeverity GetSeverity()
            => Live.Where(m => !m.Resolved).Select(m => m.GetSeverity()).DefaultIfEmpty(FailureSeverity.None).Max();

        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure.GetSeverity() != FailureSeverity.Warning)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Only a warning can be deleted.");
            Live.Remove(failure);
            Deleted.Add(failure);
        }

        /// <summary>Takes the resolution Revit offers for the failure.</summary>
        public void ResolveFailure(FailureMessageAccessor failure)
        {
            if (!failure.HasResolutions()) throw new Autodesk.Revit.Exceptions.ArgumentException("The failure has no resolution.");
            failure.Resolved = true;
        }
    }

    public partial class Document
    {
        /// <summary>The failures of a transaction about to be committed: those posted, and those found.</summary>
        internal List<FailureMessage> Check(UndoFrame frame)
        {
            var found = new List<FailureMessage>(frame.Posted);
            var changed = frame.Changed.Select(id => GetElement(new ElementId(id))).Where(e => e != null).ToList();
            var known = new HashSet<string>(State.Warnings.Select(w => w.Key));
            known.UnionWith(State.Dismissed);

            // Identical instances in the same place.
            foreach (FamilyInstance a in changed.OfType<FamilyInstance>())
                foreach (FamilyInstance b in Elements.Values.OfType<FamilyInstance>())
                    if (!ReferenceEquals(a, b) && a.SameAs(b))
                        found.Add(new FailureMessage("There are identical instances in the same place. This will result in double counting in schedules.",
                            FailureSeverity.Warning, new[] { a.Id, b.Id }.OrderBy(i => i.Value)));

            // Walls that overlap, not joined.
            foreach (Wall a in changed.OfType<Wall>())
                foreach (Wall b in Elements.Values.OfType<Wall>())
                {
                    if (ReferenceEquals(a, b) || JoinGeometryUtils.AreElementsJoined(this, a, b)) continue;
                    if (!Element.BoxesMeet(a, b, 0)) continue;
                    if (Element.SharedVolume(a, b, false) > 1e-6)
                        found.Add(new FailureMessage("Highlighted walls overlap. One of them may be ignored when Revit finds room boundaries. Use Cut Geometry to embed one wall within the other.",
                            FailureSeverity.Warning, new[] { a.Id, b.Id }.OrderBy(i => i.Value)));
                }

            // Joined elements that have come apart.
            foreach (JoinLink j in State.Joins.ToList())
            {
                Element a = GetElement(new ElementId(j.Cutter)), b = GetElement(new ElementId(j.Cut));
                if (a == null || b == null) continue;
                if (!frame.Changed.Contains(j.Cutter) && !frame.Changed.Contains(j.Cut)) continue;
                if (Element.BoxesMeet(a, b, 1e-4)) continue;
                long x = j.Cutter, y = j.Cut;
                found.Add(new FailureMessage("Can't keep elements joined.", FailureSeverity.Error, new[] { a.Id, b.Id },
                    d => d.State.Joins.RemoveAll(k => k.Cutter == x && k.Cut == y)));
            }
            return found.GroupBy(f => f.Key).Select(g => g.First())
                .Where(f => f.Severity != FailureSeverity.Warning || !known.Contains(f.Key)).ToList();
        }
    }
}
