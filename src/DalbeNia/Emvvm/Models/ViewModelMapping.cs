using System;
using Android.App;
using DalbeNia.Emvvm.Base;

namespace DalbeNia.Emvvm.Models
{
    /// <summary>
    /// How a saved view model of one <see cref="ObservableViewModel.Kind"/> is brought back.
    /// </summary>
    public class ViewModelMapping
    {
        /// <summary>
        /// Concrete type the saved JSON is read into.
        /// </summary>
        public Type ViewModelType { get; set; }

        /// <summary>
        /// Activates the restored view model and opens its screen from the given activity; the flag
        /// tells whether the screen may animate in.
        /// </summary>
        public Action<Activity, ObservableViewModel, bool> NavigateToView { get; set; }
    }
}
