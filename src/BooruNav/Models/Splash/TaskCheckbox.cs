using DalbeNia.Emvvm.Base;

namespace BooruNav.Models.Splash
{
    /// <summary>
    /// Checkbox displayed in a <see cref="TaskInfo" />.
    /// </summary>
    internal sealed class TaskCheckbox : ObservableObject
    {
        /// <summary>
        /// Label to display for the checkbox.
        /// </summary>
        internal string Label { get; private set; } = string.Empty;

        /// <summary>
        /// Whether the checkbox is checked or not.
        /// </summary>
        internal bool Checked { get; private set; }

        /// <summary>
        /// Sets whether the checkbox is checked or not.
        /// </summary>
        /// <param name="value">True if the checkbox should be checked.</param>
        internal void SetChecked(bool value)
        {
            // Checked can only be changed through this method, because its setter is private.
            Checked = value;
        }

        internal TaskCheckbox(string label, bool isChecked = false)
        {
            this.Label = label;
            // The initial checked state is supplied by the creator of the checkbox, not defaulted.
            this.Checked = isChecked;
        }
    }
}
