/*
 * Lists the three presence states, each with a Display name for showing in the UI.
 */
using System.ComponentModel.DataAnnotations;

namespace BooruNav.Models.ApiService
{
    enum UserStatus
    {
        [Display(Name = "Offline")]
        Offline,
        [Display(Name = "Idle")]
        Idle,
        [Display(Name = "Online")]
        Online,
    }
}
