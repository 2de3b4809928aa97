using System;
using System.Threading;
using System.Threading.Tasks;
using DalbeNia.Common.Interfaces;
using Newtonsoft.Json;

namespace DalbeNia.Emvvm.Services
{
    /// <summary>
    /// An engine behind one navigation (a feed of items that screens show), whose state is saved as
    /// JSON with the navigation state. It is referenced by the view models that show it, belongs to
    /// the depth of the first of them, and can be frozen between ticks for a consistent save.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class StatefulNavigationEngine : Engine, IStatefulAsJson
    {
        private static readonly TimeSpan FreezeTimeout = TimeSpan.FromSeconds(5);

        private int references;
        private int frozen;
        private bool isReadyToStart;
        private bool isMaterialized;

        /// <summary>
        /// Creates the engine; the root engine is the one of the first screen.
        /// </summary>
        protected StatefulNavigationEngine(bool isRoot)
        {
            IsRoot = isRoot;
        }

        /// <summary>
        /// Whether this is the engine of the first screen.
        /// </summary>
        [JsonProperty("ir")]
        public bool IsRoot { get; private set; }

        /// <summary>
        /// Activation depth of the view model that first referenced this engine.
        /// </summary>
        [JsonProperty("ad")]
        public int ActivationDepth { get; private set; }

        /// <summary>
        /// The JSON last saved or loaded; null when it must be produced again.
        /// </summary>
        string IStatefulAsJson.StateJson { get; set; }

        /// <summary>
        /// Set when a reset of the engine's data was asked for; the loop performs it.
        /// </summary>
        protected internal bool ResetRequested { get; set; }

        /// <summary>
        /// True while a reset is under way.
        /// </summary>
        public bool IsResetting { get; protected set; }

        /// <summary>
        /// True when saving now would race the loop: it is running and nobody holds it frozen.
        /// </summary>
        public bool ThreadConflict => IsRunning && Volatile.Read(ref frozen) == 0;

        /// <summary>
        /// Whether a view model still uses the engine.
        /// </summary>
        public bool IsReferenced => Volatile.Read(ref references) > 0;

        /// <summary>
        /// Whether the engine's data changed since it was last saved or loaded.
        /// </summary>
        public bool ShouldMaterialize => !isMaterialized || ((IStatefulAsJson)this).StateJson == null;

        /// <summary>
        /// Called by a view model that starts using the engine. The first reference gives the engine
        /// its depth (unless restored with one) and makes it ready to start.
        /// </summary>
        public void NotifyAsReferenced()
        {
            if (Interlocked.Increment(ref references) == 1 && ActivationDepth == 0)
                ActivationDepth = State.ActivatingDepth;
            EnsureReadyToStart();
        }

        /// <summary>
        /// Called by a view model that stops using the engine.
        /// </summary>
        public void NotifyAsDereferenced()
        {
            if (Interlocked.Decrement(ref references) < 0)
                Interlocked.Exchange(ref references, 0);
        }

        /// <summary>
        /// Gives a restored engine the depth it belongs to.
        /// </summary>
        public void NotifyRestored(int activationDepth)
        {
            ActivationDepth = activationDepth;
        }

        /// <summary>
        /// Marks the data as changed since the last save.
        /// </summary>
        public void InvalidateMaterialized()
        {
            isMaterialized = false;
        }

        /// <summary>
        /// Marks the data as saved or freshly loaded.
        /// </summary>
        public void NotifyMaterialized()
        {
            isMaterialized = true;
        }

        /// <summary>
        /// Waits for the current tick to end and keeps the loop from ticking until
        /// <see cref="Unfreeze"/>.
        /// </summary>
        /// <exception cref="TimeoutException">The tick did not end in time.</exception>
        public async Task RequestFreezeAsync()
        {
            if (!await TickGate.WaitAsync(FreezeTimeout).ConfigureAwait(false))
                throw new TimeoutException("The engine could not be frozen.");
            Volatile.Write(ref frozen, 1);
        }

        /// <summary>
        /// Lets the loop tick again; nothing happens if the engine is not frozen.
        /// </summary>
        public void Unfreeze()
        {
            if (Interlocked.Exchange(ref frozen, 0) == 1)
                TickGate.Release();
        }

        /// <inheritdoc/>
        public override bool Start(bool force = false)
        {
            EnsureReadyToStart();
            return base.Start(force);
        }

        /// <summary>
        /// Runs once, before the engine first starts (also after a restore).
        /// </summary>
        protected virtual void OnReadyToStart()
        {
        }

        private void EnsureReadyToStart()
        {
            if (isReadyToStart)
                return;
            isReadyToStart = true;
            OnReadyToStart();
        }
    }
}
