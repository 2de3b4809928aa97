using BooruNav.Helpers;
using DalbeNia.Emvvm.Base;
using System;
using System.Collections.Generic;

namespace BooruNav.Models.Splash
{
    /// <summary>
    /// List of <see cref="TaskInfo" />.
    /// </summary>
    internal sealed class TaskList : ObservableObject, IDisposable
    {
        /// <summary>
        /// Tasks to run.
        /// </summary>
        private IEnumerable<TaskInfo> _tasks;

        /// <summary>
        /// Tasks to run.
        /// </summary>
        internal IEnumerable<TaskInfo> Tasks
        {
            get
            {
                return _tasks;
            }
            set
            {
                _tasks = value;
            }
        }

        /// <summary>
        /// The only existing constructor.
        /// </summary>
        /// <param name="tasks">Collection of tasks.</param>
        internal TaskList(params TaskInfo[] tasks)
        {
            Tasks = tasks;
        }

        public void Dispose()
        {
            // Disposing the list disposes the tasks it holds and then clears the field, so Tasks
            // should not be used afterwards.
            GCHelper.DisposeAndSetNull(ref _tasks, false);
        }
    }
}
