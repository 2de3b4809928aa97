/*
 * Ranks connection speed into nine buckets, slowest first, so a larger value means more bandwidth;
 * each Display name gives the bucket's bound, e.g. 700 Kbps falls in Low (<1Mbps), and only
 * Fantastic is open-ended, at 20 Mbps and up.
 */
using System.ComponentModel.DataAnnotations;

namespace BooruNav.Services
{
    public enum BandwidthLevel
    {
        [Display(Name = "Disastrous! (<56Kbps)")]
        Disastrous,
        [Display(Name = "Extremely low (<256Kbps)")]
        ExtremelyLow,
        [Display(Name = "Very low (<512Kbps)")]
        VeryLow,
        [Display(Name = "Low (<1Mbps)")]
        Low,
        [Display(Name = "Regular (<2Mbps)")]
        Regular,
        [Display(Name = "Good (<5Mbps)")]
        Good,
        [Display(Name = "Very good (<10Mbps)")]
        VeryGood,
        [Display(Name = "Awesome (<20Mbps)")]
        Awesome,
        [Display(Name = "Fantastic (>=20Mbps)")]
        Fantastic
    }
}
