/*
 * Four data saving levels, from Greater (0) down to No (3).
 */
using System.ComponentModel.DataAnnotations;

namespace BooruNav.Services
{
    public enum DataSavingMode
    {
        Greater,
        Normal,
        Lesser,
        No
    }
}
