using System;
using System.Collections.Generic;
using System.Linq;

using DalbeNia.Booru.Models;

namespace BooruNav.Services
{
    /// <summary>
    /// Collects the tests by which the screens over one navigation engine say which images they
    /// want loaded; an image keeps its bitmap while any test still yields it.
    /// </summary>
    internal class InterestManager
    {
        private readonly List<Func<IEnumerable<BasicImageData>>> interestTests = new List<Func<IEnumerable<BasicImageData>>>();

        internal void AddInterestTest(Func<IEnumerable<BasicImageData>> interestTest)
        {
            lock (interestTests)
            {
                if (!interestTests.Contains(interestTest)) interestTests.Add(interestTest);
            }
        }

        internal void RemoveInterestTest(Func<IEnumerable<BasicImageData>> interestTest)
        {
            lock (interestTests)
                interestTests.Remove(interestTest);
        }

        /// <summary>
        /// The union of what every registered test currently yields; a failing test counts as
        /// wanting nothing.
        /// </summary>
        private HashSet<BasicImageData> GetInterests()
        {
            Func<IEnumerable<BasicImageData>>[] tests;
            lock (interestTests)
                tests = interestTests.ToArray();

            var interests = new HashSet<BasicImageData>(ReferenceEqualityComparer.Instance);
            foreach (var test in tests)
            {
                try
                {
                    foreach (var image in test() ?? Enumerable.Empty<BasicImageData>())
                        if (image != null) interests.Add(image);
                }
                catch (Exception)
                {
                }
            }
            return interests;
        }

        /// <summary>
        /// Enables the bitmap of each given image some test wants, and disables the rest.
        /// </summary>
        internal void UpdateEnabledBasedOnInterests(IEnumerable<BasicImageData> images)
        {
            if (images == null) return;
            var interests = GetInterests();
            foreach (var image in images.ToList())
            {
                if (image == null) continue;
                bool wanted = interests.Contains(image);
                if (image.BitmapEnabled != wanted) image.BitmapEnabled = wanted;
            }
        }

        internal bool ThereIsInterestIn(BasicImageData image) => image != null && GetInterests().Contains(image);
    }
}
