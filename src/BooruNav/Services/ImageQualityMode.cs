/*
 * Three image quality choices with Display names, from Quality (0) to Performance (2).
 */
using System.ComponentModel.DataAnnotations;

namespace BooruNav.Services
{
    public enum ImageQualityMode
    {
        [Display(Name="Quality")]
        Quality,
        [Display(Name = "Balanced")]
        Balanced,
        [Display(Name = "Performance")]
        Performance
    }
}
