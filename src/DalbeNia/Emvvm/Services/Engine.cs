using System;
using System.Threading;
using System.Threading.Tasks;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Enums;
using DalbeNia.Emvvm.Interfaces;

namespace DalbeNia.Emvvm.Services
{
    /// <summary>
    /// A background loop that calls <see cref="OnLoopTick"/> over and over. The tick's result is the
    /// amount of pending work: with work pending the next tick comes soon, otherwise after an idle
    /// pause. A tick that throws ends the loop and raises <see cref="OnExecutionFailed"/>.
    /// </summary>
    public abstract class Engine : ObservableObject, IEngine<EngineStatusCode>
    {
        private const int BusyDelayMilliseconds = 10;
        private const int MaxBusyDelayMilliseconds = 1000;
        private const int IdleDelayMilliseconds = 250;

        // Marks the loop running on the current flow, so a stop requested from inside it does not
        // wait for itself.
        private static readonly AsyncLocal<Engine> currentLoop = new();

        private readonly object sync = new();
        private CancellationTokenSource loopCancellation;
        private Task loop = Task.CompletedTask;
        private EngineStatusCode status = EngineStatusCode.InitialState;

        /// <summary>
        /// Held by a tick while it runs; whoever else holds it keeps the loop between ticks.
        /// </summary>
        private protected SemaphoreSlim TickGate { get; } = new(1, 1);

        /// <summary>
        /// Where the engine is in its life cycle; changes are raised from the changing thread.
        /// </summary>
        public EngineStatusCode Status => status;

        /// <summary>
        /// Whether the loop is ticking.
        /// </summary>
        public bool IsRunning => status == EngineStatusCode.Running;

        /// <summary>
        /// Raised, from the loop's thread, when a tick fails and the loop ends.
        /// </summary>
        public event Action<IEngine<EngineStatusCode>, EngineStatusCode> OnExecutionFailed;

        /// <summary>
        /// Starts the loop. A running engine stays as it is; a stopped one starts again only when
        /// forced.
        /// </summary>
        /// <returns>True if the engine is running afterwards.</returns>
        public virtual bool Start(bool force = false)
        {
            lock (sync)
            {
                if (status == EngineStatusCode.Running)
                    return true;
                if (!force && (status == EngineStatusCode.Stopping || status == EngineStatusCode.Stopped))
                    return false;

                var cancellation = new CancellationTokenSource();
                loopCancellation = cancellation;
                status = EngineStatusCode.Running;
                loop = Task.Run(() => RunLoopAsync(cancellation.Token));
            }
            OnPropertyChanged(nameof(Status));
            return true;
        }

        /// <summary>
        /// Stops the loop and waits for its last tick to end.
        /// </summary>
        /// <returns>True once the engine is stopped.</returns>
        public virtual async Task<bool> StopAsync()
        {
            CancellationTokenSource cancellation;
            Task stopping;
            lock (sync)
            {
                cancellation = loopCancellation;
                loopCancellation = null;
                stopping = loop;
                status = EngineStatusCode.Stopping;
            }
            OnPropertyChanged(nameof(Status));
            cancellation?.Cancel();

            if (currentLoop.Value != this)
            {
                try
                {
                    await stopping.ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
            }

            bool stopped;
            lock (sync)
            {
                // A start that came in meanwhile wins.
                stopped = loopCancellation == null;
                if (stopped)
                    status = EngineStatusCode.Stopped;
            }
            if (stopped)
                OnPropertyChanged(nameof(Status));
            return stopped;
        }

        /// <summary>
        /// Stops the engine, then forces it to start.
        /// </summary>
        public virtual async Task<bool> RestartAsync()
        {
            await StopAsync().ConfigureAwait(false);
            return Start(true);
        }

        /// <summary>
        /// Ends the loop without waiting and leaves the engine in <paramref name="status"/>, from
        /// which it can be started again.
        /// </summary>
        protected void Abort(EngineStatusCode status)
        {
            CancellationTokenSource cancellation;
            lock (sync)
            {
                cancellation = loopCancellation;
                loopCancellation = null;
                this.status = status;
            }
            OnPropertyChanged(nameof(Status));
            cancellation?.Cancel();
        }

        /// <summary>
        /// One pass of the engine's work.
        /// </summary>
        /// <returns>The amount of pending work; 0 when there is nothing to do.</returns>
        protected abstract Task<int> OnLoopTick(CancellationToken cancellationToken);

        private async Task RunLoopAsync(CancellationToken cancellationToken)
        {
            currentLoop.Value = this;
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    int pending;
                    await TickGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        pending = await OnLoopTick(cancellationToken).ConfigureAwait(false);
                    }
                    finally
                    {
                        TickGate.Release();
                    }

                    int delay = pending > 0 ? Math.Min(pending * BusyDelayMilliseconds, MaxBusyDelayMilliseconds) : IdleDelayMilliseconds;
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                bool current;
                lock (sync)
                {
                    current = loopCancellation != null && loopCancellation.Token == cancellationToken;
                    if (current)
                    {
                        loopCancellation = null;
                        status = EngineStatusCode.Stop;
                    }
                }
                if (current)
                {
                    OnPropertyChanged(nameof(Status));
                    OnExecutionFailed?.Invoke(this, EngineStatusCode.Stop);
                }
            }
        }
    }
}
