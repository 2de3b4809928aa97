using System;

namespace DalbeNia.Common.Services
{
    /// <summary>
    /// Random numbers shared by the app.
    /// </summary>
    public static class RandomGenerator
    {
        /// <summary>A random number from min (inclusive) to max (exclusive).</summary>
        public static int GetRandom(int min, int max) => max <= min ? min : Random.Shared.Next(min, max);
    }
}
