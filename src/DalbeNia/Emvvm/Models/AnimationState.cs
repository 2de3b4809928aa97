using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalbeNia.Emvvm.Models
{
    /// <summary>
    /// Paces a stepped animation. Each <see cref="Start"/> begins a new generation; a newer start or
    /// a <see cref="Cancel"/> makes the steps of older generations stop.
    /// </summary>
    public class AnimationState
    {
        private int generation;

        /// <summary>Duration of one step.</summary>
        public TimeSpan StepDuration { get; set; }

        /// <summary>Number of steps of an animation.</summary>
        public int StepsCount { get; set; }

        /// <summary>The current generation.</summary>
        public int Generation => Volatile.Read(ref generation);

        /// <summary>Steps done in the current generation.</summary>
        public int CurrentStep { get; private set; }

        /// <summary>When the current generation's last step ends.</summary>
        public DateTime EndTime { get; private set; }

        /// <summary>
        /// Starts a new generation.
        /// </summary>
        /// <returns>The generation number to pass to the step methods.</returns>
        public int Start()
        {
            int started = Interlocked.Increment(ref generation);
            CurrentStep = 0;
            EndTime = DateTime.Now + StepDuration * StepsCount;
            return started;
        }

        /// <summary>
        /// Waits one step.
        /// </summary>
        /// <returns>True if the step was done for a still current generation; false once all steps
        /// are done or the generation was superseded.</returns>
        public async Task<bool> NextStepAsync(int generation)
        {
            if (generation != Generation || CurrentStep >= StepsCount)
                return false;

            await Task.Delay(StepDuration).ConfigureAwait(false);
            if (generation != Generation)
                return false;

            CurrentStep++;
            return true;
        }

        /// <summary>
        /// Waits until the generation's end time, returning early if it is superseded.
        /// </summary>
        public async Task LastStepAsync(int generation)
        {
            TimeSpan step = StepDuration > TimeSpan.Zero ? StepDuration : TimeSpan.FromMilliseconds(50);
            while (generation == Generation)
            {
                TimeSpan left = EndTime - DateTime.Now;
                if (left <= TimeSpan.Zero)
                    break;
                await Task.Delay(left < step ? left : step).ConfigureAwait(false);
            }

            if (generation == Generation)
                CurrentStep = StepsCount;
        }

        /// <summary>
        /// Stops the current generation.
        /// </summary>
        public void Cancel()
        {
            Interlocked.Increment(ref generation);
            EndTime = DateTime.Now;
        }
    }
}
