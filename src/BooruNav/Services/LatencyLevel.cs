/*
 * Ranks latency into six buckets, best first, so a larger value means slower; each Display name
 * gives the bound, e.g. 150 ms falls in Good.
 */
using System.ComponentModel.DataAnnotations;

namespace BooruNav.Services
{
    public enum LatencyLevel
    {
        [Display(Name = "Excellent (<40ms)")]
        Excellent,
        [Display(Name = "Awesome (<100ms)")]
        Awesome,
        [Display(Name = "Good (<200ms)")]
        Good,
        [Display(Name = "Bad (<500ms)")]
        Bad,
        [Display(Name = "Really bad (<1000ms)")]
        ReallyBad,
        [Display(Name = "Awful (>=1000ms)")]
        Awful
    }
}
