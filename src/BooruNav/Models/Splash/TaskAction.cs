using BooruNav.Helpers;
using DalbeNia.Emvvm.Base;
using System;
using System.Collections.Generic;

namespace BooruNav.Models.Splash
{
    /// <summary>
    /// Button on the page, along with a function to perform when clicked.
    /// </summary>
    internal sealed class TaskAction : ObservableObject, IDisposable
    {
        /// <summary>
        /// Label for the button.
        /// </summary>
        internal string Label { get; private set; } = string.Empty;

        /// <summary>
        /// Method to call when the button is clicked.
        /// </summary>
        private Action<IEnumerable<TaskCheckbox>> OnClick { get; set; } = taskCheckboxes => { };

        /// <summary>
        /// Constructor for <see cref="TaskAction" />.
        /// </summary>
        /// <param name="label">Button's text.</param>
        /// <param name="onClick">Method to call when the button is clicked.</param>
        internal TaskAction(string label, Action<IEnumerable<TaskCheckbox>> onClick)
        {
            this.Label = label;
            // The no-op default is replaced by whatever is passed in here, including null.
            this.OnClick = onClick;
        }

        /// <summary>
        /// Calls <see cref="OnClick" />.
        /// </summary>
        /// <param name="taskCheckboxes">Task checkboxes from <see cref="TaskInfo" />.</param>
        internal void Clicked(IEnumerable<TaskCheckbox> taskCheckboxes)
        {
            // The handler receives the checkboxes from outside, so it reads their state at the
            // moment of the click.
            OnClick.Invoke(taskCheckboxes);
        }

        public void Dispose()
        {
            // Clearing OnClick drops the references held by its closure.
            Label = null;
            OnClick = null;
        }
    }
}
