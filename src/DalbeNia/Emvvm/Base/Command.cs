using System;
using System.ComponentModel;
using System.Windows.Input;

namespace DalbeNia.Emvvm.Base
{
    /// <summary>
    /// A command without parameter, owned by a view model. It can execute only while its view model
    /// is alive and no blocking asynchronous execution is running; <see cref="CanExecuteChanged"/>
    /// follows the view model's property changes.
    /// </summary>
    public abstract class Command<TViewModel> : ICommand, IDisposable where TViewModel : ObservableViewModel
    {
        private readonly CommandState<TViewModel> state;

        /// <summary>
        /// Creates the command for its view model.
        /// </summary>
        protected Command(TViewModel forViewModel)
        {
            ViewModel = forViewModel;
            state = new CommandState<TViewModel>(forViewModel, () => CanExecuteChanged?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// The view model this command acts on.
        /// </summary>
        protected TViewModel ViewModel { get; }

        /// <summary>
        /// Whether Dispose has run.
        /// </summary>
        protected bool IsDisposed => state.IsDisposed;

        /// <inheritdoc/>
        public event EventHandler CanExecuteChanged;

        bool ICommand.CanExecute(object parameter) => CanExecute();

        void ICommand.Execute(object parameter) => Execute();

        /// <summary>
        /// True while the command and its view model are alive (view models run commands while
        /// activating, before they are marked active) and no blocking asynchronous
        /// execution is running. Overrides add their own conditions to this.
        /// </summary>
        protected virtual bool CanExecute() => state.CanExecute;

        /// <summary>
        /// Runs the command.
        /// </summary>
        protected abstract void Execute();

        /// <summary>
        /// Marks an asynchronous execution started by <see cref="Execute"/> without awaiting it.
        /// </summary>
        /// <param name="blockExecution">Whether the command refuses to run again until it completes.</param>
        protected void NotifyAsyncExecutionStarted(bool blockExecution = true) => state.NotifyAsyncExecutionStarted(blockExecution);

        /// <summary>
        /// Marks the end of the asynchronous execution, so the command can run again.
        /// </summary>
        protected void NotifyAsyncExecutionCompleted() => state.NotifyAsyncExecutionCompleted();

        /// <summary>
        /// Stops tracking the view model.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Overrides release their own resources and call the base.
        /// </summary>
        protected virtual void Dispose(bool disposing) => state.Dispose();
    }

    /// <summary>
    /// A command taking a <typeparamref name="TParameter"/>, owned by a view model; the same rules
    /// as <see cref="Command{TViewModel}"/> apply.
    /// </summary>
    public abstract class Command<TViewModel, TParameter> : ICommand, IDisposable where TViewModel : ObservableViewModel
    {
        private readonly CommandState<TViewModel> state;

        /// <summary>
        /// Creates the command for its view model.
        /// </summary>
        protected Command(TViewModel forViewModel)
        {
            ViewModel = forViewModel;
            state = new CommandState<TViewModel>(forViewModel, () => CanExecuteChanged?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// The view model this command acts on.
        /// </summary>
        protected TViewModel ViewModel { get; }

        /// <summary>
        /// Whether Dispose has run.
        /// </summary>
        protected bool IsDisposed => state.IsDisposed;

        /// <inheritdoc/>
        public event EventHandler CanExecuteChanged;

        bool ICommand.CanExecute(object parameter) => CanExecute(parameter is TParameter p ? p : default);

        void ICommand.Execute(object parameter) => Execute(parameter is TParameter p ? p : default);

        /// <summary>
        /// True while the command and its view model are alive (view models run commands while
        /// activating, before they are marked active) and no blocking asynchronous
        /// execution is running. Overrides add their own conditions to this.
        /// </summary>
        protected virtual bool CanExecute(TParameter parameter) => state.CanExecute;

        /// <summary>
        /// Runs the command for the parameter.
        /// </summary>
        protected abstract void Execute(TParameter parameter);

        /// <summary>
        /// Marks an asynchronous execution started by <see cref="Execute"/> without awaiting it.
        /// </summary>
        /// <param name="blockExecution">Whether the command refuses to run again until it completes.</param>
        protected void NotifyAsyncExecutionStarted(bool blockExecution = true) => state.NotifyAsyncExecutionStarted(blockExecution);

        /// <summary>
        /// Marks the end of the asynchronous execution, so the command can run again.
        /// </summary>
        protected void NotifyAsyncExecutionCompleted() => state.NotifyAsyncExecutionCompleted();

        /// <summary>
        /// Stops tracking the view model.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Overrides release their own resources and call the base.
        /// </summary>
        protected virtual void Dispose(bool disposing) => state.Dispose();
    }

    /// <summary>
    /// The execution state both command kinds share: it follows the view model and the
    /// asynchronous execution, and reports changes to the command.
    /// </summary>
    internal sealed class CommandState<TViewModel> where TViewModel : ObservableViewModel
    {
        private readonly Action raiseCanExecuteChanged;
        private TViewModel viewModel;
        private volatile bool isBlockedByAsyncExecution;

        internal CommandState(TViewModel viewModel, Action raiseCanExecuteChanged)
        {
            this.viewModel = viewModel;
            this.raiseCanExecuteChanged = raiseCanExecuteChanged;
            if (viewModel != null)
                viewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        internal bool IsDisposed { get; private set; }

        internal bool CanExecute => !IsDisposed && !isBlockedByAsyncExecution && viewModel is { IsDisposed: false };

        internal void NotifyAsyncExecutionStarted(bool blockExecution)
        {
            if (!blockExecution)
                return;
            isBlockedByAsyncExecution = true;
            raiseCanExecuteChanged();
        }

        internal void NotifyAsyncExecutionCompleted()
        {
            bool wasBlocked = isBlockedByAsyncExecution;
            isBlockedByAsyncExecution = false;
            if (wasBlocked && !IsDisposed)
                raiseCanExecuteChanged();
        }

        // Overrides of CanExecute read view model properties, so any change may change the answer.
        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e) => raiseCanExecuteChanged();

        internal void Dispose()
        {
            if (IsDisposed)
                return;
            IsDisposed = true;
            if (viewModel != null)
                viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            viewModel = null;
        }
    }
}
