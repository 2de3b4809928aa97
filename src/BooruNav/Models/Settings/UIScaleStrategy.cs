/*
 * Names four UI scaling choices, numbered 0 to 3 in declaration order; each Display attribute
 * gives the text shown for that choice.
 */
using System.ComponentModel.DataAnnotations;

namespace BooruNav.Models.Settings
{
    public enum UIScaleStrategy
    {
        [Display(Name = "No scaling")]
        NoScaling,
        [Display(Name = "Scale to screen or window")]
        ScaleToScreenOrWindow,
        [Display(Name = "Scale to screen")]
        ScaleToScreen,
        [Display(Name = "Scale to window")]
        ScaleToWindow
    }
}
