/*
 * Six kinds of highlight a tag can carry, numbered 0 to 5.
 */
namespace DalbeNia.Booru.Enums
{
    public enum TagHighlight
    {
        History,
        Favorite,
        Suggestion,
        OptimalSuggestion,
        Separator,
        Rising
    }
}
