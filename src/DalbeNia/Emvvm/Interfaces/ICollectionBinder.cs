using System.Collections.ObjectModel;
using Android.App;
using Android.Content;

namespace DalbeNia.Emvvm.Interfaces
{
    /// <summary>
    /// Keeps something in step with a view model's collection while bound.
    /// </summary>
    public interface ICollectionBinder<TViewModel, TViewModelBinder, TItem>
    {
        /// <summary>Whether it is bound.</summary>
        bool IsBound { get; }

        /// <summary>Binds to the collection of the view model shown by the activity.</summary>
        void BindTo(Activity activity, Context context, TViewModel viewModel, TViewModelBinder viewModelBinder, ObservableCollection<TItem> items);

        /// <summary>Stops following the collection.</summary>
        void Unbind();
    }
}
