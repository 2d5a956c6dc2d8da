/*
 * Holds one panel's current snapshot, query options and latest query result, and reruns the query
 * in the background whenever the snapshot or a compared option changes. QueueQuery cancels the
 * previous run, captures the snapshot and options, and tags the run with a request number. The
 * result is applied on the Rhino UI thread only while that number is still the newest. Notify
 * raises Changed and calls the invalidate callback on the UI thread. Dispose advances the request
 * number so late results are dropped.
 */
using BetterGhPanel.Core;
using Rhino;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BetterGhPanel.Runtime
{
    public sealed class PanelSession : IDisposable
    {
        private readonly Action _invalidate;
        private CancellationTokenSource _queryCancellation;
        private PanelQueryOptions _options = new PanelQueryOptions();
        /// <summary>
        /// Request counter: a background result is applied only when the number it captured still
        /// equals this value.
        /// </summary>
        private long _request;
        private bool _disposed;
        private Func<int, string> _detailResolver;

        public PanelSession(Action invalidate)
        {
            _invalidate = invalidate;
            Snapshot = PanelSnapshot.Empty;
            // Runs the engine synchronously on the empty snapshot so Result holds an engine result
            // from construction on, before any background query finishes.
            Result = PanelQueryEngine.Execute(Snapshot, _options, CancellationToken.None);
        }

        public PanelSnapshot Snapshot { get; private set; }
        public PanelQueryResult Result { get; private set; }
        /// <summary>
        /// Hands out a copy so callers cannot change the options that UpdateQuery compares against.
        /// </summary>
        public PanelQueryOptions Options => _options.Clone();
        public long QueryRevision { get; private set; }
        public bool IsBusy { get; private set; }
        public string Error { get; private set; }

        public event EventHandler Changed;
        public event EventHandler QueryChanged;

        public void AttachSnapshot(PanelSnapshot snapshot)
        {
            if (_disposed)
                return;

            Snapshot = snapshot ?? PanelSnapshot.Empty;
            QueueQuery();
        }

        public void SetDetailResolver(Func<int, string> resolver)
        {
            _detailResolver = resolver;
        }

        public string GetDisplayValue(PanelSnapshot snapshot, int sourcePosition)
        {
            if (sourcePosition < 0 || sourcePosition >= snapshot.Rows.Count)
                return string.Empty;

            PanelRow row = snapshot.Rows[sourcePosition];
            // The resolver is only consulted for the current snapshot, so a row from an older
            // snapshot falls back to its precomputed DisplayValue.
            if (!ReferenceEquals(snapshot, Snapshot))
                return row.DisplayValue;

            try
            {
                return _detailResolver?.Invoke(sourcePosition) ?? row.DisplayValue;
            }
            catch (Exception ex)
            {
                // A throwing resolver does not propagate: the row's plain value is shown with the
                // error message appended.
                return row.DisplayValue + "\nValue formatting failed: " + ex.Message;
            }
        }

        public void UpdateQuery(PanelQueryOptions options)
        {
            if (_disposed)
                return;

            PanelQueryOptions next = (options ?? new PanelQueryOptions()).Clone();
            // Only these six fields decide whether the query reruns. When none differ, the options
            // are still replaced, but only Notify runs, so views redraw without a new engine pass.
            bool changed = _options.Search != next.Search
                || _options.TypeName != next.TypeName
                || _options.BranchPath != next.BranchPath
                || _options.BranchPrefix != next.BranchPrefix
                || _options.OnlyInvalid != next.OnlyInvalid
                || _options.SortMode != next.SortMode;
            _options = next;
            QueryRevision++;

            if (changed)
                QueryChanged?.Invoke(this, EventArgs.Empty);

            if (changed)
                QueueQuery();
            else
                Notify();
        }

        public void ResetView()
        {
            UpdateQuery(new PanelQueryOptions());
        }

        private void QueueQuery()
        {
            // Cancelling lets a still-running engine call observe its token, and the stale run's
            // result is also rejected by the request check below.
            _queryCancellation?.Cancel();
            _queryCancellation?.Dispose();
            CancellationTokenSource cancellation = new CancellationTokenSource();
            _queryCancellation = cancellation;
            CancellationToken token = cancellation.Token;
            // The snapshot and a cloned options object are captured here, so later AttachSnapshot
            // or UpdateQuery calls cannot change the inputs of this run.
            PanelSnapshot snapshot = Snapshot;
            PanelQueryOptions options = _options.Clone();
            long request = ++_request;
            IsBusy = true;
            Error = null;
            Notify();

            Task.Run(() =>
            {
                try
                {
                    PanelQueryResult result = PanelQueryEngine.Execute(snapshot, options, token);
                    RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        // Drops the result if the session was disposed, a newer query was queued,
                        // or this run was cancelled, so an old result never overwrites a newer
                        // one.
                        if (_disposed || request != _request || token.IsCancellationRequested)
                            return;
                        Result = result;
                        IsBusy = false;
                        Notify();
                    }));
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        // Failures are reported through Error under the same request check, and
                        // the previous Result is left in place.
                        if (_disposed || request != _request)
                            return;
                        Error = ex.Message;
                        IsBusy = false;
                        Notify();
                    }));
                }
            });
        }

        private void Notify()
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                if (_disposed)
                    return;
                Changed?.Invoke(this, EventArgs.Empty);
                _invalidate?.Invoke();
            }));
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            // Advancing the counter makes every pending UI-thread callback fail its request check.
            _request++;
            _queryCancellation?.Cancel();
            _queryCancellation?.Dispose();
            _queryCancellation = null;
            Changed = null;
            QueryChanged = null;
            _detailResolver = null;
            Snapshot = PanelSnapshot.Empty;
        }
    }
}
