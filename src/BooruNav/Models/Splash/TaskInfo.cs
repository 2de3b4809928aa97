using BooruNav.Helpers;
using BooruNav.Services;
using DalbeNia.Emvvm.Base;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace BooruNav.Models.Splash
{
    /// <summary>
    /// Boot operation info.
    /// </summary>
    internal sealed class TaskInfo : ObservableObject, IDisposable
    {
        /// <summary>
        /// Whether the task is completed.
        /// </summary>
        internal bool IsCompleted
        {
            get
            {
                // Completion is tracked through EndTime, not through State. A task that reaches
                // State Completed still reports false here until EndTime is set.
                return EndTime.HasValue;
            }
        }

        /// <summary>
        /// Whether this task has failed to execute.
        /// </summary>
        internal bool IsFaulted
        {
            get
            {
                // Whether a task counts as faulted depends on State, not on the error message
                // text.
                return State == TaskState.Failed;
            }
        }

        /// <summary>
        /// Task name.
        /// </summary>
        internal string Name { get; private set; } = string.Empty;

        /// <summary>
        /// Task message when running.
        /// </summary>
        internal string RunningMessage { get; private set; } = string.Empty;

        /// <summary>
        /// Error message when <see cref="StartFunc" /> fails.
        /// </summary>
        internal string ErrorMessage { get; set; }

        /// <summary>
        /// Error details when <see cref="StartFunc" /> fails.
        /// </summary>
        internal string ErrorDetails { get; set; }

        /// <summary>
        /// Task start time.
        /// </summary>
        internal DateTime StartTime = DateTime.Now;
        
        /// <summary>
        /// Task end time.
        /// </summary>
        internal DateTime? EndTime { get; set; }

        /// <summary>
        /// Boot method.
        /// </summary>
        private Func<Task> StartFunc { get; set; }

        /// <summary>
        /// Collection of <see cref="TaskCheckbox" /> to be displayed during user input.
        /// </summary>
        internal IEnumerable<TaskCheckbox> TaskCheckboxes
        {
            get
            {
                return taskCheckboxes;
            }
            set
            {
                taskCheckboxes = value;
            }
        }
        private IEnumerable<TaskCheckbox> taskCheckboxes = Array.Empty<TaskCheckbox>();

        /// <summary>
        /// Collection of <see cref="TaskAction" /> to be displayed during user input.
        /// </summary>
        internal IEnumerable<TaskAction> TaskActions
        {
            get
            {
                return taskActions;
            }
            set
            {
                taskActions = value;
            }
        }
        private IEnumerable<TaskAction> taskActions = Array.Empty<TaskAction>();

        /// <summary>
        /// Whether the task is optional and should be skipped in case of failure.
        /// </summary>
        internal bool IsOptional { get; set; } = false;

        /// <summary>
        /// Whether the task should count for progress.
        /// </summary>
        internal bool CountsForProgress
        {
            get
            {
                // An optional task never counts for progress. A required task counts once it is
                // either completed or skipped.
                return !IsOptional && (State == TaskState.Completed || State == TaskState.Skipped);
            }
        }

        /// <summary>
        /// Task state.
        /// </summary>
        internal TaskState State { get; private set; } = TaskState.WaitingToRun;

        /// <summary>
        /// Method to call when task stops running.
        /// </summary>
        internal event Action<TaskInfo> NotifyStopped;

        /// <summary>
        /// This parameterless constructor leaves StartFunc unset.
        /// </summary>
        internal TaskInfo() { }

        /// <summary>
        /// Constructor for basic <see cref="TaskInfo" />.
        /// </summary>
        /// <param name="name">Task name.</param>
        /// <param name="runningMessage">Message to display when task is running.</param>
        /// <param name="errorMessage">Message to display if task fails.</param>
        /// <param name="startFunc">Function to call when task should start.</param>
        /// <param name="taskCheckboxes">Collection of <see cref="TaskCheckbox" /> to be displayed during user input.</param>
        /// <param name="taskActions">Collection of <see cref="TaskAction" /> to be displayed during user input.</param>
        /// <param name="isOptional">Whether the task is optional and should be skipped in case of failure.</param>
        internal TaskInfo(string name, string runningMessage, string errorMessage, Func<Task> startFunc, IEnumerable<TaskCheckbox> taskCheckboxes = null, IEnumerable<TaskAction> taskActions = null, bool isOptional = false)
        {
            this.Name = name;
            this.RunningMessage = runningMessage;
            this.ErrorMessage = errorMessage;
            this.StartFunc = startFunc;
            // If null is passed, the empty array from the field initializer is kept, so the
            // collection is never null after construction.
            this.TaskCheckboxes = taskCheckboxes ?? this.TaskCheckboxes;
            this.TaskActions = taskActions ?? this.TaskActions;
            this.IsOptional = isOptional;
        }

        /// <summary>
        /// Starts boot process.
        /// </summary>
        internal void Start()
        {
            // The task is queued with OperationsManager rather than awaited here. Callers learn
            // the outcome through NotifyStopped.
            OperationsManager.AddImmediateOperation(this,
                                                    null,
                                                    StartAsync,
                                                    false);
        }

        /// <summary>
        /// Skips operation.
        /// </summary>
        internal void Skip()
        {
            // Skipping does not run StartFunc, but it still raises NotifyStopped, so listeners
            // handle a skip the same way as a finished run.
            State = TaskState.Skipped;
            NotifyStopped?.Invoke(this);
        }

        /// <summary>
        /// Resets state to <see cref="TaskState.WaitingToRun" />.
        /// </summary>
        internal void Reset()
        {
            // Only State is reset; ErrorDetails and EndTime keep their earlier values.
            State = TaskState.WaitingToRun;
        }

        /// <summary>
        /// Starts task.
        /// </summary>
        /// <param name="sender">The <see cref="TaskInfo" />.</param>
        /// <param name="parameter">A parameter... unused in this case.</param>
        private static async Task StartAsync(object sender, object parameter)
        {
            // StartAsync is static and gets its task through sender, so it works only when the
            // queued sender is a TaskInfo.
            if (sender is TaskInfo task)
            {
                try
                {
                    task.State = TaskState.Running;
                    // A StartFunc that returns null instead of a Task is treated as "no option
                    // chosen" and marked Failed, not awaited.
                    if (task.StartFunc() is Task assignFunc)
                    {
                        await assignFunc;
                        // State becomes Completed only after the returned task finishes without
                        // throwing.
                        task.State = TaskState.Completed;
                    } else
                    {
                        task.State = TaskState.Failed;
                        task.ErrorDetails = "Please select an option.";
                    }
                } catch (Exception failure)
                {
                    // Any exception from StartFunc, or from the task it returns, is stored as
                    // ErrorDetails instead of being thrown further.
                    task.State = TaskState.Failed;
                    task.ErrorDetails = failure.Message;
                }

                // This is raised on every exit path, whether the task completed or failed.
                task.NotifyStopped?.Invoke(task);
            }
        }

        public void Dispose()
        {
            // Clearing the delegates drops anything their closures captured, and it stops
            // listeners from being called after disposal.
            StartFunc = null;
            NotifyStopped = null;
            // Only the actions are disposed here, because TaskCheckbox does not implement
            // IDisposable.
            GCHelper.DisposeAndSetNull(ref taskActions, true);
        }
    }
}
