using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BooruNav.Services
{
    /// <summary>
    /// Keyed background work pumped by the application engine's tick. Immediate operations start
    /// on the next tick; pending ones start once their delay has passed and fewer than
    /// <see cref="MaxRunningPendingOperations"/> are running; queued ones run one at a time, in
    /// the order added. One key holds at most one waiting operation per kind.
    /// </summary>
    internal static class OperationsManager
    {
        private sealed class Operation
        {
            internal object Key;
            internal object Parameter;
            internal Func<object, object, Task> Function;
            internal DateTime NotBefore;
        }

        private const int MaxRunningPendingOperations = 6;

        private static readonly object sync = new object();
        private static List<Operation> immediateOperations = new List<Operation>();
        private static List<Operation> pendingOperations = new List<Operation>();
        private static List<Operation> queuedOperations = new List<Operation>();
        private static int runningPendingOperations;
        private static bool queuedOperationRunning;

        internal static void Initialize()
        {
            lock (sync)
            {
                immediateOperations.Clear();
                pendingOperations.Clear();
                queuedOperations.Clear();
            }
        }

        /// <summary>
        /// Queues an operation for the next tick. With the same key already waiting, the newer
        /// parameter and function replace the waiting ones only when overrideSameKeyValue is set.
        /// Returns whether the operation was added or replaced.
        /// </summary>
        internal static bool AddImmediateOperation(object key, object parameter, Func<object, object, Task> operation, bool overrideSameKeyValue = false)
        {
            lock (sync)
            {
                var existing = immediateOperations.FirstOrDefault(x => Equals(x.Key, key));
                if (existing != null)
                {
                    if (!overrideSameKeyValue) return false;
                    existing.Parameter = parameter;
                    existing.Function = operation;
                    return true;
                }
                // An immediate request supersedes a waiting pending one for the same key.
                pendingOperations.RemoveAll(x => Equals(x.Key, key));
                immediateOperations.Add(new Operation { Key = key, Parameter = parameter, Function = operation });
                return true;
            }
        }

        /// <summary>
        /// Queues an operation that runs after the ones queued before it have finished; a waiting
        /// operation with the same key is replaced in place, so only the newest one runs.
        /// </summary>
        internal static bool AddQueuedPendingOperation(object key, object parameter, Func<object, object, Task> operation)
        {
            lock (sync)
            {
                var existing = queuedOperations.FirstOrDefault(x => Equals(x.Key, key));
                if (existing != null)
                {
                    existing.Parameter = parameter;
                    existing.Function = operation;
                    return false;
                }
                queuedOperations.Add(new Operation { Key = key, Parameter = parameter, Function = operation });
                return true;
            }
        }

        /// <summary>
        /// Queues an operation that starts no sooner than delayMs from now and only while the
        /// manager is not busy; a waiting operation with the same key is replaced.
        /// </summary>
        internal static void AddPendingOperation(object key, object parameter, Func<object, object, Task> operation, int delayMs = 0)
        {
            lock (sync)
            {
                pendingOperations.RemoveAll(x => Equals(x.Key, key));
                pendingOperations.Add(new Operation { Key = key, Parameter = parameter, Function = operation, NotBefore = DateTime.Now.AddMilliseconds(Math.Max(0, delayMs)) });
            }
        }

        /// <summary>
        /// Drops every operation with this key that has not started yet; running ones finish.
        /// </summary>
        internal static void CancelIfHasPendingOperation(object key)
        {
            lock (sync)
            {
                immediateOperations.RemoveAll(x => Equals(x.Key, key));
                pendingOperations.RemoveAll(x => Equals(x.Key, key));
                queuedOperations.RemoveAll(x => Equals(x.Key, key));
            }
        }

        /// <summary>
        /// Starts what is due without waiting for it to finish, so a long operation never holds up
        /// the engine's tick. Returns the amount of work still waiting.
        /// </summary>
        internal static Task<int> ExecuteIfPendingAndNotBusy()
        {
            var toStart = new List<(Operation operation, bool isPending, bool isQueued)>();
            lock (sync)
            {
                foreach (var operation in immediateOperations)
                    toStart.Add((operation, false, false));
                immediateOperations.Clear();

                var now = DateTime.Now;
                var due = pendingOperations.Where(x => x.NotBefore <= now).Take(Math.Max(0, MaxRunningPendingOperations - runningPendingOperations)).ToList();
                foreach (var operation in due)
                {
                    pendingOperations.Remove(operation);
                    runningPendingOperations++;
                    toStart.Add((operation, true, false));
                }

                if (!queuedOperationRunning && queuedOperations.Count > 0)
                {
                    var operation = queuedOperations[0];
                    queuedOperations.RemoveAt(0);
                    queuedOperationRunning = true;
                    toStart.Add((operation, false, true));
                }
            }

            foreach (var (operation, isPending, isQueued) in toStart)
                _ = Task.Run(() => RunAsync(operation, isPending, isQueued));

            lock (sync)
                return Task.FromResult(immediateOperations.Count + pendingOperations.Count + queuedOperations.Count);
        }

        /// <summary>
        /// A failing operation is swallowed: its owner reports its own errors.
        /// </summary>
        private static async Task RunAsync(Operation operation, bool isPending, bool isQueued)
        {
            try
            {
                var task = operation.Function?.Invoke(operation.Key, operation.Parameter);
                if (task != null) await task.ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            finally
            {
                lock (sync)
                {
                    if (isPending) runningPendingOperations--;
                    if (isQueued) queuedOperationRunning = false;
                }
            }
        }
    }
}
