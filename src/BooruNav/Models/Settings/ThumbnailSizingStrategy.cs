/*
 * Names the two thumbnail sizing strategies, both based on columns.
 */
namespace BooruNav.Models.Settings
{
    enum ThumbnailSizingStrategy
    {
        ColumnRatio,
        ColumnRows,
    }
}
