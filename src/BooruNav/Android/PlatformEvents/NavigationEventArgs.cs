/*
 * Describes a navigation by its mode. When built from a view model, it carries that view model as
 * Parameter and sets the mode to Activation; the mode-only constructor leaves Parameter null.
 */
using DalbeNia.Emvvm.Base;

namespace BooruNav.Android.PlatformEvents
{
    internal class NavigationEventArgs
    {
        internal ObservableViewModel? Parameter { get; private set; }
        internal NavigationMode NavigationMode { get; private set; }

        internal NavigationEventArgs(NavigationMode navigationMode)
        {
            NavigationMode = navigationMode;
        }

        internal NavigationEventArgs(ObservableViewModel viewModel)
        {
            Parameter = viewModel;
            NavigationMode = NavigationMode.Activation;
        }
    }
}
