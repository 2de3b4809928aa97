using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace DalbeNia.Common.Helpers
{
    /// <summary>
    /// Enum display helpers.
    /// </summary>
    public static class EnumHelper
    {
        /// <summary>The value's [Display(Name)], else its name.</summary>
        public static string GetDisplayNameForEnum(this Enum value)
        {
            var name = value.ToString();
            var field = value.GetType().GetField(name);
            return field?.GetCustomAttribute<DisplayAttribute>()?.GetName() ?? name;
        }
    }
}
