using DalbeNia.Emvvm.Base;

namespace BooruNav.Models.Splash
{
    /// <summary>
    /// Input info.
    /// </summary>
    internal class TaskInput : ObservableObject
    {
        /// <summary>
        /// Text field label.
        /// </summary>
        internal string Label { get; private set; } = string.Empty;
        
        /// <summary>
        /// Text field placeholder.
        /// </summary>
        internal string Placeholder { get; private set; } = string.Empty;
    }
}
