/*
 * Three request outcomes: no more results, failed, or correct.
 */
namespace DalbeNia.BooruClient.Models
{
    public enum ResponseType
    {
        NoMoreResults,
        Failed,
        Correct
    }
}
