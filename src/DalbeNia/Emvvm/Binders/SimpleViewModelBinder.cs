using System;
using System.Collections.Generic;
using System.ComponentModel;
using Android.App;
using Android.Content;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Services;

namespace DalbeNia.Emvvm.Binders
{
    /// <summary>
    /// Binds a view model to the views of an activity. Subclasses look their views up and subscribe
    /// in <see cref="DoBind"/>, undo it in <see cref="DoUnbind"/>, and show property changes in
    /// <see cref="DoViewModel_PropertyChanged"/>, which always runs on the UI thread while bound.
    /// </summary>
    public class SimpleViewModelBinder<TViewModel> : IDisposable where TViewModel : ObservableViewModel
    {
        private bool isDisposed;

        /// <summary>
        /// Creates an unbound binder.
        /// </summary>
        public SimpleViewModelBinder()
        {
        }

        /// <summary>
        /// The activity whose views are bound.
        /// </summary>
        public Activity Activity { get; private set; }

        /// <summary>
        /// The context the views are created with.
        /// </summary>
        public Context Context { get; private set; }

        /// <summary>
        /// The bound view model.
        /// </summary>
        public TViewModel ViewModel { get; protected set; }

        /// <summary>
        /// Whether the binder is bound.
        /// </summary>
        public bool IsBound { get; private set; }

        /// <summary>
        /// Binds the view model to the activity's views; a bound binder is unbound first.
        /// </summary>
        public void BindTo(Activity activity, Context context, TViewModel viewModel)
        {
            if (IsBound)
                Unbind();

            Activity = activity;
            Context = context;
            ViewModel = viewModel;
            IsBound = true;
            DoBind();
        }

        /// <summary>
        /// Unbinds; the references stay until the binder is bound again or disposed.
        /// </summary>
        public void Unbind()
        {
            if (!IsBound)
                return;

            DoUnbind();
            IsBound = false;
        }

        /// <summary>
        /// Shows the view model's current state on the UI thread, while bound.
        /// </summary>
        public void EnforceUpdate()
        {
            if (!IsBound)
                return;

            Marshaller.MarshalTask(() =>
            {
                if (IsBound)
                    DoEnforceUpdate();
            }, Activity);
        }

        /// <summary>
        /// Sets the views up and subscribes to the view model.
        /// </summary>
        protected virtual void DoBind()
        {
        }

        /// <summary>
        /// Undoes <see cref="DoBind"/>. The base stops listening to the view model; overrides call it
        /// first, while <see cref="ViewModel"/> is still set.
        /// </summary>
        protected virtual void DoUnbind()
        {
            if (ViewModel != null)
                ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        /// <summary>
        /// Shows every property of the view model.
        /// </summary>
        protected virtual void DoEnforceUpdate()
        {
        }

        /// <summary>
        /// Shows one property change; runs on the UI thread while bound.
        /// </summary>
        protected virtual void DoViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Handler for the view model's <see cref="INotifyPropertyChanged.PropertyChanged"/>, which may
        /// be raised from any thread: it hands the change to <see cref="DoViewModel_PropertyChanged"/> on
        /// the UI thread, if still bound by then.
        /// </summary>
        protected void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!IsBound)
                return;

            Marshaller.MarshalTask(() =>
            {
                if (IsBound)
                    DoViewModel_PropertyChanged(sender, e);
            }, Activity);
        }

        /// <summary>
        /// Calls <paramref name="handler"/> for each property name, on the UI thread and only while
        /// bound.
        /// </summary>
        protected void InvokeUpdate(PropertyChangedEventHandler handler, IEnumerable<string> propertyNames)
        {
            if (!IsBound || handler == null || propertyNames == null)
                return;

            Marshaller.MarshalTask(() =>
            {
                foreach (var propertyName in propertyNames)
                {
                    if (!IsBound)
                        return;
                    handler(ViewModel, new PropertyChangedEventArgs(propertyName));
                }
            }, Activity);
        }

        /// <summary>
        /// Unbinds and drops the references.
        /// </summary>
        public void Dispose()
        {
            if (isDisposed)
                return;
            isDisposed = true;
            Unbind();
            Activity = null;
            Context = null;
            ViewModel = null;
            GC.SuppressFinalize(this);
        }
    }
}
