// Stand-in for the Revit API (Autodesk.Revit.DB): transactions, sub-transactions and the failure
// handling hooks. A transaction that rolls back restores the model as it was when it started.
namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error }
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
    public enum FailureProcessingResult { Continue, ProceedWithRollBack, ProceedWithCommit, WaitForUserInput }

    public class Transaction : IDisposable
    {
        private readonly Document _doc;
        private FailureHandlingOptions _options = new FailureHandlingOptions();
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document doc) : this(doc, null) { }
        public Transaction(Document doc, string name) { _doc = doc; Name = name; }

        public string Name { get; private set; }

        public TransactionStatus Start()
        {
            if (_status == TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has already started.");
            if (_doc.Depth > 0) throw new Exceptions.InvalidOperationException("Another transaction is already open.");
            if (string.IsNullOrEmpty(Name)) throw new Exceptions.InvalidOperationException("A transaction needs a name.");
            _doc.Begin();
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Start(string name) { Name = name; return Start(); }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not started.");
            var result = _options.Preprocessor?.PreprocessFailures(new FailuresAccessor()) ?? FailureProcessingResult.Continue;
            if (result == FailureProcessingResult.ProceedWithRollBack)
            {
                _doc.End(false, Name);
                return _status = TransactionStatus.RolledBack;
            }
            _doc.End(true, Name);
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not started.");
            _doc.End(false, Name);
            return _status = TransactionStatus.RolledBack;
        }

        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status is TransactionStatus.Committed or TransactionStatus.RolledBack;
        public TransactionStatus GetStatus() => _status;
        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public class SubTransaction : IDisposable
    {
        private readonly Document _doc;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public SubTransaction(Document doc) { _doc = doc; }

        public TransactionStatus Start()
        {
            if (_doc.Depth == 0) throw new Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            _doc.Begin();
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The sub-transaction has not started.");
            _doc.End(true, null);
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The sub-transaction has not started.");
            _doc.End(false, null);
            return _status = TransactionStatus.RolledBack;
        }

        public bool HasStarted() => _status == TransactionStatus.Started;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public class TransactionGroup : IDisposable
    {
        private readonly Document _doc;
        private readonly string _name;
        private (Document.Snapshot, int)? _start;

        public TransactionGroup(Document doc, string name) { _doc = doc; _name = name; }

        public TransactionStatus Start()
        {
            _start = _doc.BeginGroup();
            return TransactionStatus.Started;
        }

        public TransactionStatus Assimilate() => Commit();

        public TransactionStatus Commit()
        {
            if (_start == null) throw new Exceptions.InvalidOperationException("The group has not started.");
            _start = null;
            return TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_start is not { } start) throw new Exceptions.InvalidOperationException("The group has not started.");
            _start = null;
            _doc.RollBackGroup(start, _name);
            return TransactionStatus.RolledBack;
        }

        public bool HasStarted() => _start != null;

        public void Dispose()
        {
            if (_start != null) RollBack();
        }
    }

    public sealed class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool clear) => this;
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    /// <summary>The failures a commit posted: the model here posts none.</summary>
    public sealed class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> _messages = new List<FailureMessageAccessor>();

        public IList<FailureMessageAccessor> GetFailureMessages() => _messages;
        public void DeleteWarning(FailureMessageAccessor message) => _messages.Remove(message);
    }

    public sealed class FailureMessageAccessor
    {
        internal FailureMessageAccessor(FailureSeverity severity, string text) { Severity = severity; Text = text; }
        private FailureSeverity Severity { get; }
        private string Text { get; }
        public FailureSeverity GetSeverity() => Severity;
        public string GetDescriptionText() => Text;
    }
}
