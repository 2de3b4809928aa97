/*
 * Drives the start-up splash screen through ordered stages (TaskList), each holding tasks. The
 * head of _taskLists is the current stage. StartCurrentStage drops stages that have no required
 * work left and starts the waiting or failed tasks of the first stage that does. Each task's
 * NotifyStopped event calls OnTaskStopped, which shows a failure or moves to the next stage once
 * no required task is unfinished. ShowTaskInfo switches the screen between loading text and error
 * details. LoadStarted, LoadFailed and LoadCompleted tell the view which state to show. When no
 * stages remain, NotifyLoadCompleted finishes start-up once for the whole process, because
 * IsLoadCompleted is static.
 */
using System.Collections.ObjectModel;
using BooruNav.Helpers;
using BooruNav.Models.Splash;
using DalbeNia.Emvvm.Base;

namespace BooruNav.ViewModels;

internal class SplashViewModel : ObservableViewModel
{
    /// <summary>
    /// The task currently shown on the screen. RetryTask and SkipTask act on it.
    /// </summary>
    private TaskInfo? CurrentTask;
    /// <summary>
    /// Whether the last shown task had failed. ShowTaskInfo uses it to detect a switch between the
    /// error view and the loading view.
    /// </summary>
    private bool CurrentTaskFailed;

    private List<TaskList> _taskLists = new List<TaskList>();
    private string errorMessage = string.Empty;
    private string errorDetails = string.Empty;
    private string loadingText = "Loading...";

    private ObservableCollection<TaskCheckbox> taskCheckboxes = new ObservableCollection<TaskCheckbox>();
    private ObservableCollection<TaskAction> taskActions = new ObservableCollection<TaskAction>();

    public SplashViewModel() : base()
    {
        Kind = "";
    }

    protected override void Dispose(bool disposing)
    {
        if (IsDisposed)
            return;

        // Clearing the events drops the view's handlers.
        LoadCompleted = null!;
        LoadFailed = null!;
        LoadStarted = null!;
        PermissionsRequested = null!;

        GCHelper.ClearAndSetNull(ref taskCheckboxes);
        GCHelper.DisposeAndSetNull(ref taskActions);
        GCHelper.DisposeAndSetNull(ref _taskLists, disposeItems: false);
        base.Dispose(disposing);
    }

    /// <summary>
    /// Hooks every task's stop event before storing the list, so a stop during the first stage is
    /// seen. If an earlier instance already finished loading, LoadCompleted fires at once and no
    /// stage is started.
    /// </summary>
    internal void NotifyLoadStart(List<TaskList> taskLists)
    {
        foreach (var taskList in taskLists)
        {
            foreach (var task in taskList.Tasks)
            {
                task.NotifyStopped += OnTaskStopped;
            }
        }

        _taskLists = taskLists;
        if (IsLoadCompleted)
        {
            LoadCompleted?.Invoke();
        }
        else
        {
            StartCurrentStage();
            LoadStarted?.Invoke();
        }
    }

    /// <summary>
    /// A failed task is shown and nothing moves forward until retry or skip. Otherwise, once the
    /// head stage has no required task left that is neither Completed nor Skipped, the stage is
    /// removed and the next one starts.
    /// </summary>
    internal void OnTaskStopped(TaskInfo stoppedTask)
    {
        if (_taskLists == null)
            return;

        if (stoppedTask.State == TaskState.Failed)
        {
            ShowTaskInfo(stoppedTask);
            return;
        }

        if (stoppedTask.CountsForProgress && CurrentTask == stoppedTask)
        {
            CurrentTask = null;
        }

        TaskList? nextTask = null;
        lock (_taskLists)
        {
            if (_taskLists.Count > 0)
            {
                nextTask = _taskLists[0];
            }
        }

        if (nextTask != null)
        {
            var firstUnfinishedTask = nextTask.Tasks.FirstOrDefault(x => !x.State.HasFlag(TaskState.Completed) && !x.State.HasFlag(TaskState.Skipped) && !x.IsOptional);
            if (firstUnfinishedTask == null)
            {
                bool removedStage = false;
                lock (_taskLists)
                {
                    // Removal happens only if the same stage is still at the head, so two tasks
                    // stopping at the same time cannot remove two stages.
                    if (_taskLists.Count > 0 && _taskLists[0] == nextTask)
                    {
                        _taskLists.RemoveAt(0);
                        removedStage = true;
                    }
                }
                if (removedStage)
                    StartCurrentStage();
            }
            else
            {
                // Required work remains in this stage, so that task's running message is shown.
                ShowTaskInfo(firstUnfinishedTask);
            }
        }
    }
    /// <summary>
    /// Acts only when the shown task failed. It resets the task, and StartCurrentStage then
    /// restarts every failed or waiting task in the current stage.
    /// </summary>
    internal void RetryTask()
    {
        var task = CurrentTask;
        CurrentTask = null;
        if (task?.State == TaskState.Failed)
        {
            task.Reset();
            StartCurrentStage();
        }
    }
    internal void SkipTask()
    {
        var task = CurrentTask;
        CurrentTask = null;
        if (task?.State == TaskState.Failed)
        {
            // Skip raises NotifyStopped, whose handler already moves on to the next stage.
            task.Skip();
        }
    }

    internal void ShowTaskInfo(TaskInfo? taskInfo)
    {
        // Ignores a null task. It also keeps a different current task that has not failed from
        // being replaced by a required task that has failed.
        if (taskInfo == null ||
            CurrentTask != null && CurrentTask != taskInfo && !CurrentTask.State.HasFlag(TaskState.Failed) && taskInfo.State.HasFlag(TaskState.Failed) && !taskInfo.IsOptional)
            return;

        CurrentTask = taskInfo;
        // XOR of the new failed state and the previous one. For example, if the last task shown
        // was running (false) and this one failed (true), the result is true, so the lists are
        // rebuilt and LoadFailed fires. Two failures in a row give false, so only the message
        // texts are updated.
        bool stateChangedBetweenErrorAndNew = taskInfo.State.HasFlag(TaskState.Failed) ^ CurrentTaskFailed;
        CurrentTaskFailed = taskInfo.State.HasFlag(TaskState.Failed);
        

        // Only a state exactly equal to Failed takes the error branch. Every other state is
        // treated as running.
        if (taskInfo.State == TaskState.Failed)
        {
            ErrorMessage = taskInfo.ErrorMessage;
            ErrorDetails = taskInfo.ErrorDetails;

            if (stateChangedBetweenErrorAndNew)
            {
                LoadingText = string.Empty;

                TaskCheckboxes.Clear();
                TaskActions.Clear();
                foreach (var checkBox in taskInfo.TaskCheckboxes)
                {
                    TaskCheckboxes.Add(checkBox);
                }
                foreach (var action in taskInfo.TaskActions)
                {
                    TaskActions.Add(action);
                }
                LoadFailed?.Invoke();
            }
        }
        else
        {
            LoadingText = taskInfo.RunningMessage;

            if (stateChangedBetweenErrorAndNew)
            {
                ErrorMessage = string.Empty;
                ErrorDetails = string.Empty;
                TaskCheckboxes.Clear();
                TaskActions.Clear();
                LoadStarted?.Invoke();
            }
        }
        
    }

    /// <summary>
    /// Removes stages recursively until it reaches one with an unfinished required task, then
    /// starts every task in that stage that is waiting or failed, optional ones included. A stage
    /// holding only optional tasks is dropped without being started. With no stages left, loading
    /// completes.
    /// </summary>
    internal void StartCurrentStage()
    {
        TaskList? currentStage = null;
        lock (_taskLists)
        {
            if (_taskLists.Count > 0)
            {
                currentStage = _taskLists[0];
            }
        }

        if (currentStage != null)
        {
            var firstStillNeedsRunning = currentStage.Tasks.FirstOrDefault(x => !x.State.HasFlag(TaskState.Completed) && !x.State.HasFlag(TaskState.Skipped) && !x.IsOptional);
            // Both queries run on the stage's task list outside the lock, which guards only the
            // list of stages.
            var needsRunningTasks = currentStage.Tasks.Where(x => x.State.HasFlag(TaskState.WaitingToRun) || x.State.HasFlag(TaskState.Failed)).ToList();
            var firstNeedsRunning = needsRunningTasks.FirstOrDefault();

            if (firstStillNeedsRunning == null)
            {
                lock (_taskLists)
                {
                    // Another thread may have dropped this stage already.
                    if (_taskLists.Count == 0 || _taskLists[0] != currentStage) return;
                    _taskLists.RemoveAt(0);
                }
                StartCurrentStage();
            }
            else
            {
                // The first task to run is shown before any is started, so a task that stops at
                // once replaces it through OnTaskStopped.
                ShowTaskInfo(firstNeedsRunning);

                foreach (var task in needsRunningTasks)
                {
                    task.Start();
                }
            }
        }
        else
        {
            NotifyLoadCompleted();
        }
    }

    /// <summary>
    /// An error counts as present whenever the message is not empty, so clearing ErrorMessage hides
    /// the error state.
    /// </summary>
    internal bool IsError => !string.IsNullOrEmpty(errorMessage);
    internal string ErrorMessage
    {
        get => errorMessage;
        set
        {
            if (SetProperty(ref errorMessage, value))
                OnPropertyChanged(nameof(IsError));
        }
    }
    internal string ErrorDetails { get => errorDetails; set => SetProperty(ref errorDetails, value); }

    internal event Action LoadStarted = null!;
    internal event Action LoadFailed = null!;
    internal event Action LoadCompleted = null!;

    internal string LoadingText { get => loadingText; set => SetProperty(ref loadingText, value); }

    internal ObservableCollection<TaskCheckbox> TaskCheckboxes => taskCheckboxes;
    internal ObservableCollection<TaskAction> TaskActions => taskActions;

    internal event Action PermissionsRequested = null!;

    internal void PerformPermissionsRequest()
    {
        PermissionsRequested.Invoke();
    }

    internal void NotifyLoadCompleted()
    {
        // Start-up completion is signalled and the themes are initialized before the view is told.
        // The flag and the LoadCompleted event are then passed through the marshaller.
        DalbeNia.Emvvm.State.NotifyStartComplete();
        Services.ThemeManager.Initialize();
        Services.ThemeManager.PostInitialize();

        DalbeNia.Emvvm.Services.Marshaller.MarshalTask(() =>
        {
            IsLoadCompleted = true;
            LoadCompleted?.Invoke();
        });
    }

    static List<TaskInfo> RunningTasks = new List<TaskInfo>();

    /// <summary>
    /// Static, so it survives across instances and makes a later NotifyLoadStart finish at once.
    /// </summary>
    internal static bool IsLoadCompleted { get; set; } = false;
}
