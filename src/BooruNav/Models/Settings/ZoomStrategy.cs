/*
 * Names four zoom strategies, numbered 0 to 3 by declaration order.
 */
namespace BooruNav.Models.Settings
{
    public enum ZoomStrategy
    {
        FitToScreen,
        FillScreen,
        Average,
        Smart
    }
}
